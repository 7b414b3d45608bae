/*
 * Tests of the hardware monitoring service and its parts. The first two start the Libre Hardware
 * Monitor server from the libre folder of the test output: once through the whole service run as a
 * child process, and once through LibreProcessManager directly. The second also checks that a
 * killed server is restarted and that disposal ends it. A third test breaks the executable and
 * then the credentials, and restores both. The last two check decoders of PawnIoThermalReader.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ObvoTro.HardwareMonitoring.Service.Tests;

// One class, so the tests run one at a time: each stand-in binds the configured port.
public class ServiceTests
{
    /// <summary>
    /// Folder in the test output holding the executable and the config that LibreProcessManager
    /// uses.
    /// </summary>
    private static readonly string Libre = Path.Combine(AppContext.BaseDirectory, "libre");

    /// <summary>
    /// Calls the C library's signal function, so this test needs a system with libc.
    /// </summary>
    [DllImport("libc", EntryPoint = "signal")]
    private static extern IntPtr SetSignal(int signal, IntPtr handler);

    /// <summary>
    /// Reads the private _managedProcess field to learn which process the manager runs at the
    /// moment.
    /// </summary>
    private static Process? Managed(LibreProcessManager manager) =>
        (Process?)typeof(LibreProcessManager).GetField("_managedProcess", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager);

    /// <summary>
    /// GetProcessById throws ArgumentException once no process has that id, which counts as not
    /// running.
    /// </summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            return !Process.GetProcessById(pid).HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expects root, then hardware, then sensor-type groups, then sensors. Exactly one hardware
    /// node may have a Load group, since Single throws otherwise, and its CPU Total value must end
    /// with a percent sign.
    /// </summary>
    private static void AssertCpuLoads(string tree)
    {
        var root = JsonDocument.Parse(tree).RootElement;
        var cpu = root.GetProperty("Children").EnumerateArray()
            .Single(h => h.GetProperty("Children").EnumerateArray().Any(g => g.GetProperty("Text").GetString() == "Load"));
        var loads = cpu.GetProperty("Children").EnumerateArray().First(g => g.GetProperty("Text").GetString() == "Load");
        Assert.Contains(loads.GetProperty("Children").EnumerateArray(),
            s => s.GetProperty("Text").GetString() == "CPU Total" && s.GetProperty("Value").GetString()!.EndsWith(" %"));
    }

    [Fact]
    public void Service_prints_the_tree_each_cycle_and_ctrl_c_stops_the_libre_process()
    {
        // A signal ignored here would stay ignored in the child, and Ctrl+C could not reach it.
        SetSignal(2, IntPtr.Zero);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ObvoTro.HardwareMonitoring.Service.dll"))
        {
            RedirectStandardOutput = true,
        };
        using var service = Process.Start(start)!;
        // One line per cycle, so two lines mean two full cycles of reading and printing.
        AssertCpuLoads(service.StandardOutput.ReadLine()!);
        AssertCpuLoads(service.StandardOutput.ReadLine()!);

        // kill -INT sends the service the same signal as Ctrl+C.
        Process.Start("kill", $"-INT {service.Id}")!.WaitForExit();
        Assert.True(service.WaitForExit(15_000));
        var log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "technical.log"));
        // Taking the last match skips any earlier start entries in the log.
        var pid = int.Parse(Regex.Matches(log, @"process started \(PID (\d+)\)").Last().Groups[1].Value);
        Assert.False(IsRunning(pid));
    }

    [Fact]
    public async Task Reads_the_tree_restarts_a_killed_process_and_leaves_none_after_dispose()
    {
        var manager = new LibreProcessManager();
        // The first read starts the server process; its id is kept so a restart can be told apart.
        AssertCpuLoads(await manager.ReadSensorTreeAsync(CancellationToken.None));
        var first = Managed(manager)!.Id;

        // One handle for both calls: once the killed child is reaped, GetProcessById would throw.
        using (var killed = Process.GetProcessById(first))
        {
            killed.Kill();
            killed.WaitForExit();
        }
        // The next read finds the process gone and starts another one, so the id changes.
        AssertCpuLoads(await manager.ReadSensorTreeAsync(CancellationToken.None));
        var second = Managed(manager)!.Id;
        Assert.NotEqual(first, second);

        manager.Dispose();
        Assert.False(IsRunning(second));
    }

    [Fact]
    public async Task A_missing_executable_or_blank_credentials_fail_the_read()
    {
        var config = Path.Combine(Libre, "LibreHardwareMonitor.config");
        var executable = Path.Combine(Libre, "LibreHardwareMonitor.exe");
        var text = File.ReadAllText(config);
        using var manager = new LibreProcessManager();
        try
        {
            // With the executable renamed, the read fails with FileNotFoundException; the file is
            // moved back before the next case.
            File.Move(executable, executable + ".off");
            await Assert.ThrowsAsync<FileNotFoundException>(() => manager.ReadSensorTreeAsync(CancellationToken.None));
            File.Move(executable + ".off", executable);

            // A credential value of a single space counts as missing, so a value holding only
            // whitespace is rejected.
            File.WriteAllText(config, text.Replace("value=\"obvotro-monitor\"", "value=\" \""));
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => manager.ReadSensorTreeAsync(CancellationToken.None));
            Assert.Equal("Libre Hardware Monitor credentials are missing.", error.Message);
        }
        finally
        {
            // Restores the executable and the config text whatever failed, so the other tests in
            // this class start from the real files.
            if (File.Exists(executable + ".off"))
                File.Move(executable + ".off", executable);
            File.WriteAllText(config, text);
        }
    }

    [Fact]
    public void Intel_throttle_reasons_rank_critical_then_prochot_then_thermal()
    {
        // Bit 0 alone gives the first flag with reason thermal. Adding bit 2 ranks
        // external_prochot above that, and bit 4 ranks critical_temperature above both. Bits 1, 3
        // and 5 set the second flag and reason the same way. The last case shows the two halves
        // decode independently: bits 0 and 5 give thermal and critical_temperature, and setting
        // bit 31 changes nothing.
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(false, false, null, null), PawnIoThermalReader.DecodeIntelThermalThrottle(0));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(true, false, "critical_temperature", null), PawnIoThermalReader.DecodeIntelThermalThrottle(0b10101));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(true, false, "external_prochot", null), PawnIoThermalReader.DecodeIntelThermalThrottle(0b00101));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(true, false, "thermal", null), PawnIoThermalReader.DecodeIntelThermalThrottle(0b00001));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(false, true, null, "critical_temperature"), PawnIoThermalReader.DecodeIntelThermalThrottle(0b101010));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(false, true, null, "external_prochot"), PawnIoThermalReader.DecodeIntelThermalThrottle(0b001010));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(false, true, null, "thermal"), PawnIoThermalReader.DecodeIntelThermalThrottle(0b000010));
        Assert.Equal(new PawnIoThermalReader.IntelThermalThrottle(true, true, "thermal", "critical_temperature"), PawnIoThermalReader.DecodeIntelThermalThrottle(0b100001 | (1UL << 31)));
    }

    [Fact]
    public void Amd_offsets_follow_the_processor_name()
    {
        // AmdModelOffset is private and static, so it is called by reflection. Each listed model
        // name maps to a fixed offset, and a model not listed, here the 7950X, gets 0.
        var offset = typeof(PawnIoThermalReader).GetMethod("AmdModelOffset", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(-20.0, offset.Invoke(null, new object[] { "AMD Ryzen 7 1800X Eight-Core Processor" }));
        Assert.Equal(-27.0, offset.Invoke(null, new object[] { "AMD Ryzen Threadripper 2950X 16-Core Processor" }));
        Assert.Equal(-10.0, offset.Invoke(null, new object[] { "AMD Ryzen 7 2700X Eight-Core Processor" }));
        Assert.Equal(0.0, offset.Invoke(null, new object[] { "AMD Ryzen 9 7950X 16-Core Processor" }));
    }
}
