/*
 * Reads CPU package temperature and, on Intel, thermal-throttle state by sending requests to the
 * \\.\PawnIO device. CpuIdentity decides once, from CPUID and the registry, whether the CPU is
 * Intel, a supported AMD family, or unsupported. Read locks the instance, loads the module that
 * matches the vendor with EnsureModuleLoaded, then calls ReadIntel or ReadAmd, both of which issue
 * named module functions through Execute. On any failure the device handle is dropped so the next
 * Read opens the device and loads the module again. ReadIntel keeps state across calls to tell a
 * throttle log bit that was already set when monitoring began from one raised afterwards.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using Microsoft.Win32;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Reads CPU package temperatures through PawnIO kernel modules.
/// </summary>
internal sealed class PawnIoThermalReader : IDisposable
{
    /// <summary>
    /// Active and Logged are true exactly when the matching reason is not null.
    /// </summary>
    internal sealed record IntelThermalThrottle(bool Active, bool Logged, string? ActiveReason, string? LoggedReason);

    private const uint IoctlLoadBinary = 0xa1b2_2084;
    private const uint IoctlExecuteFunction = 0xa1b2_2104;
    private const ulong IntelTemperatureTarget = 0x1a2;
    private const ulong IntelPackageThermalStatus = 0x1b1;
    private const ulong AmdCurrentTemperature = 0x59800;
    /// <summary>
    /// Serializes Read calls, because the handle, the loaded module name and the throttle-tracking
    /// fields are shared across calls.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _moduleDirectory = Path.Combine(AppContext.BaseDirectory, "modules");
    private readonly CpuIdentity _cpu = CpuIdentity.Read();
    private SafeFileHandle? _handle;
    private string? _loadedModule;
    /// <summary>
    /// Holds the log state seen on the first successful Intel read; it stays null until that read.
    /// </summary>
    private bool? _initialIntelThrottleLog;
    /// <summary>
    /// Becomes true once a log bit that was clear on the first read has been seen set.
    /// </summary>
    private bool _intelThrottleObserved;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inputSize, byte[]? output, int outputSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Reads the current package temperature for the detected CPU family.
    /// </summary>
    public ThermalReading Read()
    {
        lock (_sync)
        {
            // Unsupported CPUs return a status result without touching the device.
            if (!_cpu.Supported)
            {
                return new ThermalReading(null, null, false, false, false, null, "unsupported_cpu");
            }

            try
            {
                // The module name depends only on the vendor, so after the first successful load
                // the check inside EnsureModuleLoaded returns without reopening the device.
                EnsureModuleLoaded(_cpu.IsIntel ? "IntelMSR.bin" : "AMDFamily17.bin");
                return _cpu.IsIntel ? ReadIntel() : ReadAmd();
            }
            catch (Exception ex)
            {
                // Closes the handle so a failing device or module is opened and loaded from
                // scratch on the next call.
                ResetHandle();
                TechnicalLog.Write("PawnIO read failed.", ex);
                return new ThermalReading(null, null, false, false, false, null, "pawnio_unavailable");
            }
        }
    }

    private ThermalReading ReadIntel()
    {
        var temperatureTarget = Execute("ioctl_read_msr", IntelTemperatureTarget);
        var status = Execute("ioctl_read_msr", IntelPackageThermalStatus);
        // When bit 31 of the status is clear, no temperature is computed, but throttle state
        // already observed is still reported.
        if ((status & (1UL << 31)) == 0)
        {
            return new ThermalReading(null, "intel_package", true, false, _intelThrottleObserved, null, "sensor_invalid");
        }

        // The target comes from bits 16–23 and the readout from bits 16–22, and the readout counts
        // down from the target; for example, target 100 and readout 35 give 65.
        double target = (temperatureTarget >> 16) & 0xff;
        double digitalReadout = (status >> 16) & 0x7f;
        var temperature = target - digitalReadout;
        var throttle = DecodeIntelThermalThrottle(status);
        var active = throttle.Active;
        var wasLogged = throttle.Logged;
        // Records the first read's log bit once; every later read compares against that stored
        // value.
        var loggedOnFirstRead = _initialIntelThrottleLog ??= wasLogged;
        // A log bit that was already set on the first read is never reported on its own, and a
        // newly raised one is reported on one read only. Trace: first read clear, next read set
        // gives true and marks it observed, so the read after that gives false unless throttling
        // is active.
        var logThrottle = active || (!loggedOnFirstRead && wasLogged && !_intelThrottleObserved);
        if (!loggedOnFirstRead && wasLogged)
        {
            _intelThrottleObserved = true;
        }

        // An active reason takes precedence, and the logged reason is used only when that read
        // reports a logged-only throttle.
        var reason = throttle.ActiveReason ?? (!active && logThrottle ? throttle.LoggedReason : null);
        return new ThermalReading(Math.Round(temperature, 2), "intel_package", true, active, logThrottle, reason, "ok");
    }

    internal static IntelThermalThrottle DecodeIntelThermalThrottle(ulong status)
    {
        // The even bits 0, 2 and 4 are the current states, and each odd bit above them is the
        // matching log bit.
        var thermal = (status & (1UL << 0)) != 0;
        var thermalLog = (status & (1UL << 1)) != 0;
        var prochot = (status & (1UL << 2)) != 0;
        var prochotLog = (status & (1UL << 3)) != 0;
        var critical = (status & (1UL << 4)) != 0;
        var criticalLog = (status & (1UL << 5)) != 0;

        // When several bits are set, critical wins over external PROCHOT, which wins over thermal,
        // so a status of 0b10101 gives "critical_temperature".
        var activeReason = critical ? "critical_temperature" : prochot ? "external_prochot" : thermal ? "thermal" : null;
        var loggedReason = criticalLog ? "critical_temperature" : prochotLog ? "external_prochot" : thermalLog ? "thermal" : null;
        return new IntelThermalThrottle(activeReason is not null, loggedReason is not null, activeReason, loggedReason);
    }

    private ThermalReading ReadAmd()
    {
        // Any process that opens this named mutex shares it, so PCI access is taken in turns with
        // those processes.
        using var pciLock = new Mutex(false, @"Global\Access_PCI");
        var locked = false;
        try
        {
            try
            {
                locked = pciLock.WaitOne(TimeSpan.FromSeconds(1));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so the read goes ahead
                // and the mutex is released afterwards.
                locked = true;
            }

            if (!locked)
            {
                return new ThermalReading(null, "amd_tctl_tdie", false, false, false, null, "pci_busy");
            }

            var encoded = Execute("ioctl_read_smn", AmdCurrentTemperature);
            // Bits 21–31 count eighths of a degree; for example, a field value of 600 gives 75.0,
            // which becomes 26.0 when the adjustment of 49 applies.
            var temperature = ((encoded >> 21) & 0x7ff) * 0.125;
            var hasAdjustment = (encoded & 0x80000) != 0 || (encoded & 0x30000) == 0x30000;
            if (hasAdjustment)
            {
                temperature -= 49;
            }

            temperature += AmdModelOffset(_cpu.ProcessorName);
            // The range check runs after the model offset, and values outside -20 to 150 inclusive
            // are reported as invalid rather than returned.
            if (temperature is < -20 or > 150)
            {
                return new ThermalReading(null, "amd_tctl_tdie", false, false, false, null, "sensor_invalid");
            }

            return new ThermalReading(Math.Round(temperature, 2), "amd_tctl_tdie", false, false, false, null, "ok");
        }
        finally
        {
            if (locked)
            {
                pciLock.ReleaseMutex();
            }
        }
    }

    private static double AmdModelOffset(string name)
    {
        // The substrings are checked in order and the first match decides the offset; names with
        // no match get 0.
        if (name.Contains("1600X", StringComparison.OrdinalIgnoreCase)
            || name.Contains("1700X", StringComparison.OrdinalIgnoreCase)
            || name.Contains("1800X", StringComparison.OrdinalIgnoreCase))
        {
            return -20;
        }

        if (name.Contains("Threadripper 19", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Threadripper 29", StringComparison.OrdinalIgnoreCase))
        {
            return -27;
        }

        return name.Contains("2700X", StringComparison.OrdinalIgnoreCase) ? -10 : 0;
    }

    private void EnsureModuleLoaded(string moduleName)
    {
        // Reuses the open handle only when it is still valid and already holds the requested
        // module; otherwise it reopens the device and loads the module.
        if (_handle is not null && !_handle.IsInvalid && !_handle.IsClosed && _loadedModule == moduleName)
        {
            return;
        }

        ResetHandle();
        _handle = CreateFile(@"\\.\PawnIO", 0xc0000000, 0x7, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (_handle.IsInvalid)
        {
            throw new IOException("PawnIO device is unavailable.", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!);
        }

        // The module is read from disk on every reload, so a missing file throws and Read then
        // reports the device as unavailable.
        var binary = File.ReadAllBytes(Path.Combine(_moduleDirectory, moduleName));
        if (!DeviceIoControl(_handle, IoctlLoadBinary, binary, binary.Length, null, 0, out _, IntPtr.Zero))
        {
            throw new IOException("PawnIO module could not be loaded.", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!);
        }

        _loadedModule = moduleName;
    }

    private ulong Execute(string functionName, ulong input)
    {
        // The request is 40 bytes: the ASCII function name in bytes 0–31, cut to 31 bytes so at
        // least one zero byte follows it, then the 64-bit input at offset 32.
        var request = new byte[40];
        var function = Encoding.ASCII.GetBytes(functionName);
        Buffer.BlockCopy(function, 0, request, 0, Math.Min(function.Length, 31));
        Buffer.BlockCopy(BitConverter.GetBytes(input), 0, request, 32, sizeof(ulong));

        var response = new byte[sizeof(ulong)];
        // A call that succeeds but returns anything other than exactly eight bytes is treated as a
        // failure.
        if (!DeviceIoControl(_handle!, IoctlExecuteFunction, request, request.Length, response, response.Length, out var returned, IntPtr.Zero)
            || returned != sizeof(ulong))
        {
            throw new IOException($"PawnIO function {functionName} failed.", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!);
        }

        return BitConverter.ToUInt64(response);
    }

    private void ResetHandle()
    {
        // Also clears the module name, so EnsureModuleLoaded cannot skip the reload with a closed
        // handle.
        _handle?.Dispose();
        _handle = null;
        _loadedModule = null;
    }

    public void Dispose()
    {
        ResetHandle();
    }

    private sealed record CpuIdentity(bool IsIntel, bool Supported, int Family, int Model, string ProcessorName)
    {
        public static CpuIdentity Read()
        {
            // Without CPUID the CPU counts as unsupported, with an empty name, which makes
            // AmdModelOffset return 0.
            if (!X86Base.IsSupported)
            {
                return new CpuIdentity(false, false, 0, 0, string.Empty);
            }

            var vendor = X86Base.CpuId(0, 0);
            // The 12-byte vendor string is assembled in EBX, EDX, ECX order.
            var vendorName = RegisterText(vendor.Ebx, vendor.Edx, vendor.Ecx);
            var signature = X86Base.CpuId(1, 0);
            var eax = (uint)signature.Eax;
            var baseModel = (int)((eax >> 4) & 0xF);
            var baseFamily = (int)((eax >> 8) & 0xF);
            // The extended family is added only when the base family is 0xF; for example, base 0xF
            // with extended 0x8 gives 0x17.
            var family = baseFamily == 0xF ? baseFamily + (int)((eax >> 20) & 0xFF) : baseFamily;
            var extendedModel = (int)((eax >> 16) & 0xF);
            // The extended model becomes the high nibble only for base families 6 and 0xF; for
            // example, base model 1 with extended model 7 gives 0x71.
            var model = baseFamily is 0x06 or 0x0F ? baseModel | (extendedModel << 4) : baseModel;
            var intel = vendorName == "GenuineIntel";
            // Any Intel CPU counts as supported, but AMD only in families 0x17 to 0x1A inclusive.
            var supportedAmd = vendorName == "AuthenticAMD" && family is >= 0x17 and <= 0x1A;
            var processorName = ReadProcessorName();
            return new CpuIdentity(intel, intel || supportedAmd, family, model, processorName);
        }

        private static string RegisterText(params int[] registers)
        {
            // Each register contributes its four bytes in little-endian order, and every byte
            // becomes one character.
            var bytes = registers.SelectMany(BitConverter.GetBytes).Select(value => (char)value);
            return new string(bytes.ToArray()).TrimEnd('\0');
        }

        private static string ReadProcessorName()
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // A missing key or value yields an empty string, which no offset name matches.
            return key?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? string.Empty;
        }
    }
}
