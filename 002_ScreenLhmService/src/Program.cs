/*
 * Builds a generic host that runs the sensor pipe worker. It logs at every level to the console
 * and to daily files under the common application data folder. It attaches the Windows service
 * lifetime when the arguments ask for it or when the process is detected as a service.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using ScreenLhmService;

// When both flags are given, --console wins over --run-as-service; both are matched
// case-insensitively. With neither flag, the result comes from checking whether the service
// control manager started the process.
static bool UseWindowsServiceLifetime(string[] args)
{
    foreach (var a in args)
    {
        if (string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase))
            return false;
    }

    foreach (var a in args)
    {
        if (string.Equals(a, "--run-as-service", StringComparison.OrdinalIgnoreCase))
            return true;
    }

    return WindowsServiceHelpers.IsWindowsService();
}

const string ServiceName = "PelroVexScreenLhmService";

var useSvcLifetime = UseWindowsServiceLifetime(args);
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.SetMinimumLevel(LogLevel.Trace);
builder.Logging.AddConsole();
var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "PelroVex", "ScreenLhmService", "logs");
builder.Logging.AddProvider(new FileLoggerProvider(logDir));

if (useSvcLifetime)
{
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = ServiceName;
    });
}

builder.Services.AddHostedService<LhmPipeWorker>();
var host = builder.Build();
await host.RunAsync();
