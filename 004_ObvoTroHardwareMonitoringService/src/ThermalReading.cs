namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// One CPU package temperature reading; throttling is reported only for Intel parts.
/// </summary>
internal sealed record ThermalReading(
    double? TemperatureCelsius,
    string? SensorName,
    bool ThrottlingReported,
    bool ThrottleActive,
    bool ThrottleLogged,
    string? ThrottleReason,
    string Status);
