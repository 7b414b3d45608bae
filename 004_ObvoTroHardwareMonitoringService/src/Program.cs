using ObvoTro.HardwareMonitoring.Service;

using var stopping = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Ctrl+C ends the loop; both readers are then disposed, which stops the managed Libre process.
    e.Cancel = true;
    stopping.Cancel();
};

using var libre = new LibreProcessManager();
using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
PawnIoThermalReader? thermal = null;
try
{
    do
    {
        // A failure of either reader is logged and the next cycle tries again.
        try
        {
            thermal ??= new PawnIoThermalReader();
            Console.WriteLine(thermal.Read());
        }
        catch (Exception ex)
        {
            TechnicalLog.Write("Thermal reading failed.", ex);
        }

        try
        {
            Console.WriteLine(await libre.ReadSensorTreeAsync(stopping.Token));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TechnicalLog.Write("Libre sensor tree read failed.", ex);
        }
    }
    while (await timer.WaitForNextTickAsync(stopping.Token));
}
catch (OperationCanceledException)
{
}
finally
{
    thermal?.Dispose();
}
