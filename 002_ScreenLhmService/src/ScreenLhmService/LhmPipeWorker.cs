/*
 * Serves LibreHardwareMonitor sensor readings to local clients over a named pipe. The accept loop
 * answers each line a client sends with the latest cached JSON snapshot. A separate sampling loop
 * refreshes that cache about once a second, but only while some client has polled within the last
 * 20 seconds. The two loops share the poll timestamp, the cached JSON and the Computer, each
 * behind its own lock. StopAsync closes and drops the Computer, after which new snapshots report
 * the service as unavailable.
 */
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ScreenLhmService;

internal sealed class LhmPipeWorker : BackgroundService
{
    private const string LogPrefix = "[lhm][server] ";
    private const string PipeName = "ScreenLhmPipe";

    /// <summary>与 <see cref="ShouldRunLhmSample"/> 配合：轮询客户端时，LHM 单次 Update 能获得最新数值。</summary>
    private const int KSampleIntervalMs = 1000;

    /// <summary>最近一次「有进程在拉数据」起若超过该时长未再收到任何管道读请求，则暂停调用 Computer.Update。</summary>
    private const int KIdleStopSamplingMs = 20000;
    private readonly ILogger<LhmPipeWorker> _logger;

    /// <summary>由管道读线程与采样线程同时访问（加锁读写）。</summary>
    private long _lastClientPollMs;

    /// <summary>
    /// Set to null by StopAsync. A failed Open leaves it non-null but with _computerOpened false,
    /// and BuildPayloadJson reports those two states differently.
    /// </summary>
    private Computer? _computer;
    private bool _computerOpened;
    private readonly object _lhmLock = new();
    private readonly object _cacheLock = new();
    private readonly object _clientActivityLock = new();
    /// <summary>
    /// Reused for every sample, since it keeps no state of its own.
    /// </summary>
    private readonly UpdateVisitor _visitor = new();
    /// <summary>
    /// Holds the last Open or sampling failure and is shown by later disabled snapshots. Nothing
    /// here clears it after a later success.
    /// </summary>
    private string _lastError = string.Empty;
    /// <summary>
    /// Empty until the first sample completes; while it is empty, readers get the warming snapshot
    /// instead.
    /// </summary>
    private string _latestPayloadJson = string.Empty;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public LhmPipeWorker(ILogger<LhmPipeWorker> logger)
    {
        _logger = logger;
        // Memory, storage, controller, battery and PSU groups are switched off, so only
        // motherboard, CPU, GPU and network hardware is read.
        _computer = new Computer
        {
            IsMotherboardEnabled = true,
            IsCpuEnabled = true,
            IsMemoryEnabled = false,
            IsGpuEnabled = true,
            IsNetworkEnabled = true,
            IsStorageEnabled = false,
            IsControllerEnabled = false,
            IsBatteryEnabled = false,
            IsPsuEnabled = false
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields first so the host's startup is not held up by the synchronous Open below.
        await Task.Yield();

        lock (_lhmLock)
        {
            if (_computer != null && !_computerOpened)
            {
                try
                {
                    // Open is attempted once. If it throws, the service keeps answering and each
                    // built snapshot carries the stored error.
                    _computer.Open();
                    _computerOpened = true;
                }
                catch (Exception ex)
                {
                    _lastError = $"LHM service init failed: {ex.Message}";
                    _logger.LogError(ex, LogPrefix + "LHM computer open failed");
                }
            }
        }

        // The sampler runs on the thread pool alongside the pipe loop and is awaited at the end,
        // so ExecuteAsync finishes only after both loops have stopped.
        var samplerTask = Task.Run(() => SamplingLoopAsync(stoppingToken));

        // Authenticated users may read and write data and attributes but get no right to change
        // permissions or create pipe instances, while LocalSystem gets full control.
        var pipeSecurity = new PipeSecurity();
        var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            authenticatedUsers,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(localSystem, PipeAccessRights.FullControl, AccessControlType.Allow));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The instance cap is 4, but this loop creates the next instance only after the
                // current client leaves, so clients are served one at a time. Buffer sizes of 0
                // leave sizing to the system.
                using var pipe = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    4,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0,
                    pipeSecurity);
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                // AutoFlush pushes each reply to the client as soon as it is written rather than
                // holding it in the writer's buffer.
                using var writer = new StreamWriter(pipe) { AutoFlush = true };

                while (!stoppingToken.IsCancellationRequested && pipe.IsConnected)
                {
                    // Each line, whatever its text, counts as one request and gets exactly one
                    // JSON line back. A null line means the client closed its end.
                    var line = await reader.ReadLineAsync(stoppingToken);
                    if (line == null)
                        break;
                    if (string.IsNullOrWhiteSpace(line))
                        line = "poll";

                    // Recording the poll is what wakes the sampling loop. The first request after
                    // an idle spell therefore gets the warming snapshot or the last cached one,
                    // and fresh data follows about a second later.
                    TouchClientActivity();
                    var json = GetLatestPayloadJson();
                    await writer.WriteLineAsync(json);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors other than cancellation are logged, and the loop pauses 500 ms before
                // creating a new pipe instance.
                _logger.LogError(ex, LogPrefix + "Named pipe loop failed");
                await Task.Delay(500, stoppingToken);
            }
        }

        await samplerTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Shares the lock with BuildPayloadJson, so Close waits for a running sample to finish.
        // Close errors are ignored and the field is nulled either way, all before the base class
        // cancels the stopping token.
        lock (_lhmLock)
        {
            try
            {
                _computer?.Close();
            }
            catch { }
            _computer = null;
        }
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Builds one JSON snapshot while holding the hardware lock. With no opened Computer it returns
    /// a disabled object; otherwise it refreshes all hardware and flattens the sensors into rows.
    /// On success the error field still carries a status message, such as samples=42, plus a
    /// warning when PawnIo reports it is not installed.
    /// </summary>
    private string BuildPayloadJson()
    {
        lock (_lhmLock)
        {
            if (_computer == null)
            {
                return JsonSerializer.Serialize(new
                {
                    enabled = false,
                    error = string.IsNullOrEmpty(_lastError) ? "LHM service unavailable" : _lastError,
                    devices = Array.Empty<object>(),
                    gpuCards = Array.Empty<string>(),
                    tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, JsonOptions);
            }

            if (!_computerOpened)
            {
                return JsonSerializer.Serialize(new
                {
                    enabled = false,
                    error = string.IsNullOrEmpty(_lastError) ? "LHM initializing" : _lastError,
                    devices = Array.Empty<object>(),
                    gpuCards = Array.Empty<string>(),
                    tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, JsonOptions);
            }

            try
            {
                // The visitor calls Update on each hardware node before any values are read below,
                // so this single call refreshes the whole tree.
                _computer.Accept(_visitor);
                var rows = new List<Dictionary<string, object>>();
                // GPU names are deduplicated ignoring case and sorted before serialization.
                var gpuCards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var hw in _computer.Hardware)
                    CollectHardware(hw, rows, gpuCards);

                var msg = $"LHM service connected, samples={rows.Count}";
                if (!PawnIo.IsInstalled)
                    msg += ", warning=PawnIO not installed";

                return JsonSerializer.Serialize(new
                {
                    enabled = true,
                    error = msg,
                    tool = "ScreenLhmService",
                    devices = rows,
                    gpuCards = gpuCards.OrderBy(x => x).ToArray(),
                    tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, JsonOptions);
            }
            catch (Exception ex)
            {
                // A failed sample marks only this snapshot as disabled; the next sampling pass
                // tries again.
                _lastError = $"LHM service sample failed: {ex.Message}";
                return JsonSerializer.Serialize(new
                {
                    enabled = false,
                    error = _lastError,
                    devices = Array.Empty<object>(),
                    gpuCards = Array.Empty<string>(),
                    tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, JsonOptions);
            }
        }
    }

    private void TouchClientActivity()
    {
        lock (_clientActivityLock)
            _lastClientPollMs = Environment.TickCount64;
    }

    /// <summary>
    /// Returns false before any poll, and true when the last poll is at most KIdleStopSamplingMs
    /// old. With a poll at tick 100000, a check at 115000 (delta 15000) samples, while one at
    /// 125000 (delta 25000) does not. A negative delta is treated as recent.
    /// </summary>
    private static bool ShouldRunLhmSample(long lastPollMs)
    {
        if (lastPollMs == 0)
            return false;
        var now = Environment.TickCount64;
        var delta = now - lastPollMs;
        if (delta < 0)
            return true;
        return delta <= KIdleStopSamplingMs;
    }

    /// <summary>
    /// Reads the poll time about once a second and rebuilds the cache only while clients are
    /// active. When idle, it sleeps without touching the hardware, and the cache keeps its last
    /// snapshot.
    /// </summary>
    private async Task SamplingLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                long lastPoll;
                lock (_clientActivityLock)
                    lastPoll = _lastClientPollMs;

                if (lastPoll == 0)
                {
                    await Task.Delay(KSampleIntervalMs, stoppingToken);
                    continue;
                }

                if (!ShouldRunLhmSample(lastPoll))
                {
                    await Task.Delay(KSampleIntervalMs, stoppingToken);
                    continue;
                }

                UpdateLatestPayload();
                await Task.Delay(KSampleIntervalMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, LogPrefix + "Sampling loop failed");
                // After an unexpected error the loop waits 500 ms and then resumes checking.
                await Task.Delay(500, stoppingToken);
            }
        }
    }

    private void UpdateLatestPayload()
    {
        // The snapshot is built outside the cache lock, so pipe requests that only fetch the
        // cached string never wait for a hardware update.
        var payload = BuildPayloadJson();
        lock (_cacheLock)
            _latestPayloadJson = payload;
    }

    /// <summary>
    /// Returns the most recent snapshot however old it is; its tsMs still records when it was
    /// built.
    /// </summary>
    private string GetLatestPayloadJson()
    {
        lock (_cacheLock)
        {
            if (!string.IsNullOrEmpty(_latestPayloadJson))
                return _latestPayloadJson;
        }

        return WarmingSnapshotJson();
    }

    private string WarmingSnapshotJson()
    {
        return JsonSerializer.Serialize(new
        {
            enabled = false,
            error = "LHM cache warming (sampling on demand, retry in ~1s)",
            devices = Array.Empty<object>(),
            gpuCards = Array.Empty<string>(),
            tool = "ScreenLhmService",
            tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, JsonOptions);
    }

    /// <summary>
    /// Adds one row per sensor of a mapped type, then recurses into sub-hardware, so nested devices
    /// follow their parent. Sensors reading NaN or infinity are skipped. Sensors with no value are
    /// kept with value 0 and hasValue false.
    /// </summary>
    private static void CollectHardware(IHardware? hardware, IList<Dictionary<string, object>> rows, ISet<string> gpuCards)
    {
        if (hardware == null)
            return;
        var hardwareName = SafeText(hardware.Name);

        foreach (var sensor in hardware.Sensors)
        {
            var typeName = SensorTypeName(sensor.SensorType);
            if (string.IsNullOrEmpty(typeName))
                continue;

            var key = sensor.Identifier.ToString();
            // The hardware type decides the kind where it can. For other types, the sensor and
            // hardware identifiers are searched for keywords instead.
            var deviceKind = DeviceKindFromHardwareType(hardware.HardwareType);
            if (string.IsNullOrEmpty(deviceKind))
                deviceKind = DeviceKindFromIdentifier(key + " " + hardware.Identifier?.ToString());

            var hasValue = sensor.Value.HasValue;
            double value;
            if (hasValue)
            {
                value = Convert.ToDouble(sensor.Value!.Value, System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(value)) continue;
                if (double.IsInfinity(value)) continue;
            }
            else
            {
                value = 0;
            }

            // Throughput readings are divided by 1024, so 2048 becomes 2; missing values stay 0.
            if (sensor.SensorType == SensorType.Throughput && hasValue)
                value /= 1024.0;

            // This runs for each sensor of a GPU, but the set keeps the card name only once.
            if (deviceKind == "gpu" && !string.IsNullOrWhiteSpace(hardwareName))
                gpuCards.Add(hardwareName);

            var sensorName = SafeText(sensor.Name);
            if (string.IsNullOrEmpty(sensorName))
                sensorName = SafeText(key);

            rows.Add(new Dictionary<string, object>
            {
                ["key"] = SafeText(key),
                ["label"] = sensorName,
                ["type"] = typeName,
                ["value"] = value,
                ["hasValue"] = hasValue,
                ["hardwareName"] = hardwareName,
                ["deviceKind"] = deviceKind
            });
        }

        foreach (var child in hardware.SubHardware)
            CollectHardware(child, rows, gpuCards);
    }

    /// <summary>
    /// Sensor types not listed map to an empty string, which makes CollectHardware drop those
    /// sensors.
    /// </summary>
    private static string SensorTypeName(SensorType t) =>
        t switch
        {
            SensorType.Temperature => "temperature",
            SensorType.Load => "load",
            SensorType.Clock => "clock",
            SensorType.Power => "power",
            SensorType.Voltage => "voltage",
            SensorType.Fan => "fan",
            SensorType.Throughput => "throughput",
            SensorType.Data => "data",
            SensorType.Frequency => "frequency",
            SensorType.Current => "current",
            _ => string.Empty
        };

    private static string DeviceKindFromHardwareType(HardwareType ht) =>
        ht switch
        {
            HardwareType.Cpu => "cpu",
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
            HardwareType.Memory => "ram",
            HardwareType.Network => "nic",
            _ => string.Empty
        };

    /// <summary>
    /// Keywords are tested in order and the first match wins, so an id containing both gpu and
    /// /memory/ gives gpu. An id such as /motherboard/fan/0 /motherboard matches nothing and gives
    /// unknown.
    /// </summary>
    private static string DeviceKindFromIdentifier(string? id)
    {
        var s = (id ?? string.Empty).ToLowerInvariant();
        if (s.Length == 0)
            return "unknown";
        if (s.Contains("gpu"))
            return "gpu";
        if (s.Contains("amdcpu") || s.Contains("intelcpu") || s.Contains("/cpu/"))
            return "cpu";
        if (s.Contains("/ram") || s.Contains("/vram") || s.Contains("/memory/"))
            return "ram";
        if (s.Contains("/nic") || s.Contains("network"))
            return "nic";
        return "unknown";
    }

    /// <summary>
    /// Replaces tabs and line breaks with spaces and trims, keeping names on one line; null or
    /// empty gives an empty string.
    /// </summary>
    private static string SafeText(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}

/// <summary>
/// Refreshes the hardware tree: Accept on the Computer calls VisitComputer, whose Traverse hands
/// each top-level hardware to VisitHardware. That method updates the hardware and then recurses
/// into its sub-hardware. Sensors and parameters need no work because their values are read after
/// the update.
/// </summary>
internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var child in hardware.SubHardware)
            child.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }
    public void VisitParameter(IParameter parameter) { }
}
