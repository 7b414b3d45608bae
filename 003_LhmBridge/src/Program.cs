/*
 * Polls hardware sensors through LibreHardwareMonitor and writes one compact JSON object per poll
 * to standard output, then sleeps for the configured interval. Main opens a Computer and then, on
 * every pass, refreshes readings with UpdateVisitor. It then walks each hardware node recursively
 * with CollectHardware, which fills one flat list of sample rows and one set of GPU names shared
 * across the walk, and wraps both in an envelope with PawnIO and elevation status. A failed poll
 * prints an ok=false envelope and the loop carries on. The loop has no exit, so Close in finally
 * runs only when an exception escapes Open or the loop itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;

namespace LhmBridge
{
    internal static class Program
    {
        /// <summary>Assembly version so you can confirm dotnet rebuilt (not a stale .exe).</summary>
        private static string BuildStamp()
        {
            // Any reflection failure yields "unknown" so the stamp can never break the envelope.
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "unknown" : v.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Whether this process has a full (elevated) admin token. Standard users — even admins
        /// before UAC consent — get a filtered token, so IsInRole(Administrator) is false.
        /// </summary>
        private static bool IsProcessElevated()
        {
            // Any failure while reading the current identity is reported as not elevated.
            try
            {
                using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(id);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        private static string SensorTypeName(SensorType t)
        {
            // Unlisted sensor types return an empty string, which CollectHardware treats as a
            // signal to skip that sensor.
            switch (t)
            {
                case SensorType.Temperature:
                    return "temperature";
                case SensorType.Load:
                    return "load";
                case SensorType.Clock:
                    return "clock";
                case SensorType.Power:
                    return "power";
                case SensorType.Voltage:
                    return "voltage";
                case SensorType.Fan:
                    return "fan";
                case SensorType.Throughput:
                    return "throughput";
                case SensorType.Data:
                    return "data";
                case SensorType.Frequency:
                    return "frequency";
                case SensorType.Current:
                    return "current";
                default:
                    return string.Empty;
            }
        }

        private static string DeviceKindFromHardwareType(HardwareType ht)
        {
            // Only these hardware types map directly; any other, such as the motherboard, gets an
            // empty string so the caller falls back to identifier matching.
            switch (ht)
            {
                case HardwareType.Cpu:
                    return "cpu";
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    return "gpu";
                case HardwareType.Memory:
                    return "ram";
                case HardwareType.Network:
                    return "nic";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Substring checks run in order and the first match wins; for example
        /// "/intelcpu/0/temperature/1" hits the cpu rule, but an identifier containing "gpu"
        /// anywhere is classed gpu before any other rule is tried.
        /// </summary>
        private static string DeviceKindFromIdentifier(string id)
        {
            var lower = (id ?? string.Empty).ToLowerInvariant();
            if (lower.Length == 0)
                return "unknown";
            if (lower.Contains("gpu"))
                return "gpu";
            if (lower.Contains("amdcpu") || lower.Contains("intelcpu") || lower.Contains("/cpu/"))
                return "cpu";
            if (lower.Contains("/ram") || lower.Contains("/vram") || lower.Contains("/memory/"))
                return "ram";
            if (lower.Contains("/nic") || lower.Contains("network"))
                return "nic";
            return "unknown";
        }

        private static string SafeText(string? s)
        {
            // Null or empty becomes empty; tabs and line breaks become spaces so a label can never
            // split the one-line-per-object output.
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static void CollectHardware(
            IHardware? hardware,
            IList<Dictionary<string, object?>> rows,
            ISet<string> gpuCards)
        {
            // Recursion is depth-first: this node's sensors are added before those of its
            // subhardware, and rows and gpuCards accumulate across the whole walk.
            if (hardware is null)
                return;

            var hardwareName = SafeText(hardware.Name);
            foreach (ISensor sensor in hardware.Sensors)
            {
                var typeStr = SensorTypeName(sensor.SensorType);
                if (string.IsNullOrEmpty(typeStr))
                    continue;

                var keyStr = sensor.Identifier.ToString();
                var deviceKind = DeviceKindFromHardwareType(hardware.HardwareType);
                if (string.IsNullOrEmpty(deviceKind))
                    deviceKind = DeviceKindFromIdentifier(keyStr + " " + hardware.Identifier?.ToString());

                var hasValue = sensor.Value.HasValue;
                double value;
                if (sensor.Value.HasValue)
                {
                    value = Convert.ToDouble(sensor.Value.Value, CultureInfo.InvariantCulture);
                    // NaN or infinite readings drop the sensor entirely, unlike a null reading,
                    // which is kept with hasValue false and value 0.
                    if (double.IsNaN(value) || double.IsInfinity(value))
                        continue;
                }
                else
                {
                    // null = sensor exists but not readable (e.g. CPU Bus Speed without elevation).
                    value = 0d;
                }

                // Real throughput readings are divided by 1024, e.g. 2048 becomes 2.0; the
                // placeholder 0 for unreadable sensors is left alone.
                if (sensor.SensorType == SensorType.Throughput && hasValue)
                    value /= 1024.0;

                // The set is case-insensitive, so GPU names differing only in case are listed
                // once.
                if (deviceKind == "gpu" && !string.IsNullOrEmpty(hardwareName))
                    gpuCards.Add(hardwareName);

                var labelText = SafeText(sensor.Name);
                // With no usable sensor name, the cleaned identifier serves as the label.
                if (string.IsNullOrEmpty(labelText))
                    labelText = SafeText(keyStr);

                rows.Add(new Dictionary<string, object?>
                {
                    ["key"] = SafeText(keyStr),
                    ["label"] = labelText,
                    ["type"] = typeStr,
                    ["value"] = value,
                    ["hasValue"] = hasValue,
                    ["hardwareName"] = hardwareName,
                    ["deviceKind"] = deviceKind,
                });
            }

            foreach (IHardware sub in hardware.SubHardware)
                CollectHardware(sub, rows, gpuCards);
        }

        /// <summary>
        /// Non-indented output keeps each envelope on a single line, which the one-object-per-line
        /// stream depends on.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
        };

        private static int ParseIntervalMs(string[] args)
        {
            // The scan stops one short of the end because the flag needs a following value; an
            // unparsable value is skipped and scanning continues.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--interval-ms", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(args[i + 1], out var ms))
                        return System.Math.Max(200, ms);
                }
            }

            return 500;
        }

        [System.STAThread]
        private static void Main(string[] args)
        {
            var intervalMs = ParseIntervalMs(args);

            var visitor = new UpdateVisitor();
            // Only the motherboard, CPU, GPU and network groups are enabled.
            var computer = new Computer
            {
                IsMotherboardEnabled = true,
                IsCpuEnabled = true,
                IsMemoryEnabled = false,
                IsGpuEnabled = true,
                IsNetworkEnabled = true,
                IsStorageEnabled = false,
                IsControllerEnabled = false,
                IsBatteryEnabled = false,
                IsPsuEnabled = false,
            };

            try
            {
                // Open sits outside the per-poll handler, so a failure here ends Main through
                // finally instead of producing an error envelope.
                computer.Open();

                while (true)
                {
                    try
                    {
                        // Refreshes every hardware node before any sensor Value is read; without
                        // it the rows would repeat stale readings.
                        computer.Accept(visitor);

                        var rows = new List<Dictionary<string, object?>>();
                        var gpuCards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (IHardware hw in computer.Hardware)
                            CollectHardware(hw, rows, gpuCards);

                        // Both checks are repeated on every poll and only add warnings to detail;
                        // they never stop sampling.
                        var pawnIo = PawnIo.IsInstalled;
                        var isElevated = IsProcessElevated();
                        var detail = "LHM bridge connected, samples=" + rows.Count;
                        if (!pawnIo)
                            detail += ", warning=PawnIO not installed (CPU MSR sensors may be unavailable)";
                        if (!isElevated)
                            detail += ", warning=process not elevated (CPU MSR sensors may be unavailable)";

                        var envelope = new Dictionary<string, object?>
                        {
                            ["ok"] = true,
                            ["detail"] = detail,
                            ["bridgeBuild"] = BuildStamp(),
                            ["pawnIoInstalled"] = pawnIo,
                            ["isElevated"] = isElevated,
                            ["samples"] = rows,
                            ["gpuCards"] = gpuCards.OrderBy(x => x).ToArray(),
                            ["timestampMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        };
                        Console.WriteLine(JsonSerializer.Serialize(envelope, JsonOptions));
                    }
                    catch (Exception inner)
                    {
                        // The failure envelope leaves out bridgeBuild, pawnIoInstalled and
                        // isElevated, so those keys are absent when ok is false.
                        var envelope = new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["detail"] = "LHM bridge sample failed: " + inner.Message,
                            ["samples"] = Array.Empty<object>(),
                            ["gpuCards"] = Array.Empty<string>(),
                            ["timestampMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        };
                        Console.WriteLine(JsonSerializer.Serialize(envelope, JsonOptions));
                    }

                    // The sleep follows the poll, so the real period is the interval plus the time
                    // a poll takes.
                    Thread.Sleep(intervalMs);
                }
            }
            finally
            {
                // Releases what Open acquired, whether Open succeeded or a later step threw.
                computer.Close();
            }
        }
    }
}
