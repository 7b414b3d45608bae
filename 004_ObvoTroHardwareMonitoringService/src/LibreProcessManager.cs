/*
 * Starts Libre Hardware Monitor from the "libre" folder under the service's base directory and
 * fetches its sensor tree as raw JSON over the loopback HTTP endpoint. ReadSensorTreeAsync
 * serializes callers with a semaphore, makes sure the child process is alive, reads the Basic-auth
 * credentials from Libre's own config file, and retries the request while the API starts.
 * EnsureProcessRunning restarts the child when it has exited, logging the exit. StopManagedProcess
 * and Dispose kill the whole child process tree and release the handle, client and semaphore.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Owns the Libre Hardware Monitor process and communicates with its localhost web API.
/// </summary>
internal sealed class LibreProcessManager : IDisposable
{
    private const string LibreExecutableName = "LibreHardwareMonitor.exe";
    private const string ApiUrl = "http://127.0.0.1:18085/data.json";
    /// <summary>
    /// Allows one caller at a time, so concurrent reads cannot start the child process twice or
    /// race on _managedProcess.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private readonly HttpClient _client = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Stays null until the first read starts the process, and is replaced each time the process is
    /// restarted.
    /// </summary>
    private Process? _managedProcess;

    /// <summary>
    /// Reads the complete Libre sensor tree.
    /// </summary>
    public async Task<string> ReadSensorTreeAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);
        try
        {
            // The process is started before the credentials are read, so a missing executable is
            // reported before a missing config file.
            EnsureProcessRunning();
            var credentials = ReadCredentials();
            Exception? lastError = null;
            // Gives the API up to 20 attempts with 250 ms pauses between them, which is at least
            // about five seconds of waiting, to let a freshly started process begin listening.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl);
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password)));

                    // Returns as soon as the headers arrive, so a non-success status is detected
                    // before the body is read.
                    using var response = await _client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    lastError = ex;
                    // Restarts the child within the same call when it died between attempts, so
                    // the remaining attempts hit a live process.
                    if (_managedProcess?.HasExited == true)
                    {
                        EnsureProcessRunning();
                    }

                    await Task.Delay(250, cancellationToken);
                }
            }

            throw new InvalidOperationException("Libre Hardware Monitor API is unavailable: " + lastError?.Message, lastError);
        }
        finally
        {
            _sync.Release();
        }
    }

    private void EnsureProcessRunning()
    {
        if (_managedProcess is { HasExited: false })
        {
            return;
        }

        if (_managedProcess?.HasExited == true)
        {
            // ExitCode can throw when the exit status is not available, in which case the fallback
            // message is logged instead.
            try
            {
                TechnicalLog.Write($"Managed Libre Hardware Monitor process exited with code {_managedProcess.ExitCode}.");
            }
            catch
            {
                TechnicalLog.Write("Managed Libre Hardware Monitor process exited before its API became available.");
            }
        }

        // Frees the handle of the previous, exited process before it is replaced.
        _managedProcess?.Dispose();
        var libreDirectory = Path.Combine(AppContext.BaseDirectory, "libre");
        var executable = Path.Combine(libreDirectory, LibreExecutableName);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("Libre Hardware Monitor executable is missing.", executable);
        }

        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = libreDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The variable is set only in the child's environment and leaves the service's own
        // environment unchanged.
        startInfo.Environment["OBVOTRO_STORAGE_ALLOWLIST"] = "none";
        TechnicalLog.Write("Libre storage access is disabled; smartctl is the sole SMART provider.");
        _managedProcess = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Libre Hardware Monitor could not be started.");
        try
        {
            _managedProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
            // Lower priority is optional.
        }

        TechnicalLog.Write($"Managed Libre Hardware Monitor process started (PID {_managedProcess.Id}).");
    }

    private static (string UserName, string Password) ReadCredentials()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "libre", "LibreHardwareMonitor.config");
        // Collects every "add" element under appSettings into a key-to-value map; a missing value
        // attribute becomes an empty string, and a duplicate key makes ToDictionary throw.
        var settings = XDocument.Load(configPath).Root?.Element("appSettings")?
            .Elements("add")
            .Where(x => x.Attribute("key") is not null)
            .ToDictionary(x => (string)x.Attribute("key")!, x => (string)x.Attribute("value") ?? string.Empty, StringComparer.Ordinal)
            ?? throw new InvalidDataException("Libre Hardware Monitor settings are missing.");

        // An absent or blank user name or password fails the same way, so a request is never sent
        // with empty credentials.
        if (!settings.TryGetValue("authenticationUserName", out var userName)
            || !settings.TryGetValue("authenticationPassword", out var password)
            || string.IsNullOrWhiteSpace(userName)
            || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidDataException("Libre Hardware Monitor credentials are missing.");
        }

        return (userName, password);
    }

    /// <summary>
    /// Stops the managed Libre process if it is running.
    /// </summary>
    public void StopManagedProcess()
    {
        try
        {
            // Kills the child and all its descendants, then waits up to ten seconds for the exit.
            if (_managedProcess is not null && !_managedProcess.HasExited)
            {
                _managedProcess.Kill(entireProcessTree: true);
                _managedProcess.WaitForExit(10_000);
                return;
            }
        }
        catch (Exception ex)
        {
            TechnicalLog.Write("Managed Libre Hardware Monitor process could not be stopped.", ex);
        }
        finally
        {
            _managedProcess?.Dispose();
            _managedProcess = null;
        }
    }

    public void Dispose()
    {
        StopManagedProcess();
        _client.Dispose();
        _sync.Dispose();
    }
}
