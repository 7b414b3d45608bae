/*
 * Tests of the LhmBridge console program. One test starts the built LhmBridge.dll with dotnet and
 * reads two JSON envelopes from its standard output. The others call private static methods of
 * LhmBridge.Program by reflection, with crafted arguments and fake hardware. The fakes build their
 * identifiers from a path string, so each sensor's key and device kind can be chosen.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace LhmBridge.Tests;

public class BridgeTests
{
    private static readonly Type Program = Assembly.Load("LhmBridge").GetType("LhmBridge.Program")!;

    /// <summary>
    /// Only non-public static methods are searched, and they are invoked with no target; a missing
    /// name throws NullReferenceException.
    /// </summary>
    private static object? Call(string method, params object?[] args) =>
        Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void Bridge_prints_one_envelope_per_interval_with_this_machines_readings()
    {
        // Runs the built DLL from the test output folder with a 300 ms interval and captures its
        // standard output.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LhmBridge.dll"));
        start.ArgumentList.Add("--interval-ms");
        start.ArgumentList.Add("300");
        using var bridge = Process.Start(start)!;
        try
        {
            // Each output line is one JSON envelope, so reading two makes the test wait through
            // two intervals.
            var lines = new[] { bridge.StandardOutput.ReadLine()!, bridge.StandardOutput.ReadLine()! }
                .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
            foreach (var envelope in lines)
            {
                Assert.True(envelope.GetProperty("ok").GetBoolean());
                var detail = envelope.GetProperty("detail").GetString()!;
                Assert.Contains("warning=PawnIO not installed", detail);
                // Both warnings are expected on a test machine that has no PawnIO and does not run
                // elevated.
                Assert.Contains("warning=process not elevated", detail);
                Assert.Equal(0, envelope.GetProperty("gpuCards").GetArrayLength());
                var samples = envelope.GetProperty("samples").EnumerateArray().ToList();
                var loads = samples.Where(s => s.GetProperty("type").GetString() == "load").ToList();
                Assert.Contains(loads, s => s.GetProperty("key").GetString() == "/cpu/0/load/0");
                // Load rows must include at least the total and one core, all of kind cpu and
                // within 0 to 100.
                Assert.True(loads.Count >= 2, "the total and at least one core");
                Assert.All(loads, s =>
                {
                    Assert.Equal("cpu", s.GetProperty("deviceKind").GetString());
                    Assert.True(s.GetProperty("hasValue").GetBoolean());
                    Assert.InRange(s.GetProperty("value").GetDouble(), 0, 100);
                });
                Assert.Contains(samples, s => s.GetProperty("type").GetString() == "throughput"
                    && s.GetProperty("deviceKind").GetString() == "nic");
            }
            var times = lines.Select(e => e.GetProperty("timestampMs").GetInt64()).ToArray();
            // The envelopes are nominally 300 ms apart; the range allows 10 ms early and up to 5 s
            // late on a slow machine.
            Assert.InRange(times[1] - times[0], 290, 5000);
        }
        finally
        {
            // The bridge stops only when killed, so it is killed even when an assertion fails.
            bridge.Kill();
        }
    }

    [Fact]
    public void Interval_is_at_least_200_ms_and_defaults_to_500()
    {
        // Values under 200 are raised to 200, the flag matches in any case, and an unparsable or
        // missing value falls back to 500.
        Assert.Equal(200, Call("ParseIntervalMs", (object)new[] { "--interval-ms", "50" }));
        Assert.Equal(800, Call("ParseIntervalMs", (object)new[] { "--INTERVAL-MS", "800" }));
        Assert.Equal(500, Call("ParseIntervalMs", (object)new[] { "--interval-ms", "fast" }));
        Assert.Equal(500, Call("ParseIntervalMs", (object)new[] { "--interval-ms" }));
    }

    [Fact]
    public void Device_kind_from_identifier_takes_the_first_matching_rule()
    {
        // This path holds both gpu and ram yet gives gpu, so the gpu rule is tried first;
        // mixed-case AmdCpu still gives cpu, and a null identifier gives unknown.
        Assert.Equal("gpu", Call("DeviceKindFromIdentifier", "/gpu-nvidia/0/ram/1"));
        Assert.Equal("cpu", Call("DeviceKindFromIdentifier", "/AmdCpu/0/load/0"));
        Assert.Equal("ram", Call("DeviceKindFromIdentifier", "/memory/0/data/0"));
        Assert.Equal("nic", Call("DeviceKindFromIdentifier", "/nic/eth0/throughput/0"));
        Assert.Equal("unknown", Call("DeviceKindFromIdentifier", "/lpc/it8688e/fan/0"));
        Assert.Equal("unknown", Call("DeviceKindFromIdentifier", new object?[] { null }));
    }

    [Fact]
    public void Rows_follow_the_value_label_and_hardware_rules()
    {
        // One card with five sensors under a board with one sensor. A NaN value and an unknown
        // sensor type give no row, while a null value does.
        var card = new FakeHardware("  GeForce\tRTX ", HardwareType.GpuNvidia, "/gpu-nvidia/0",
            new FakeSensor("GPU Core", SensorType.Temperature, "/gpu-nvidia/0/temperature/0", 61f),
            new FakeSensor("", SensorType.Throughput, "/gpu-nvidia/0/throughput/0", 2048f),
            new FakeSensor("Bus", SensorType.Clock, "/gpu-nvidia/0/clock/1", null),
            new FakeSensor("Broken", SensorType.Power, "/gpu-nvidia/0/power/0", float.NaN),
            new FakeSensor("Odd", (SensorType)99, "/gpu-nvidia/0/odd/0", 1f));
        var board = new FakeHardware("", (HardwareType)99, "/motherboard",
            new FakeSensor("Line\nOne", SensorType.Voltage, "/lpc/nct6798d/voltage/0", 1.2f)) { Sub = new IHardware[] { card } };
        var rows = new List<Dictionary<string, object?>>();
        var cards = new HashSet<string>();

        // The board's own sensors come before those of its sub hardware.
        Call("CollectHardware", board, rows, cards);

        // A newline in a name becomes a space, and an empty name falls back to the sensor's
        // identifier.
        Assert.Equal(new[] { "Line One", "GPU Core", "/gpu-nvidia/0/throughput/0", "Bus" }, rows.Select(r => r["label"]));
        // The device kind comes from the sensor's identifier, not the hardware's: /lpc gives
        // unknown, /gpu-nvidia gives gpu.
        Assert.Equal("unknown", rows[0]["deviceKind"]);
        Assert.Equal("gpu", rows[1]["deviceKind"]);
        // Throughput 2048 is divided by 1024 to give 2.0; the null value is sent as 0.0 with
        // hasValue false.
        Assert.Equal(2.0, rows[2]["value"]);
        Assert.Equal(false, rows[3]["hasValue"]);
        Assert.Equal(0.0, rows[3]["value"]);
        // Only the card's name is collected, trimmed and with its inner tab turned into a space;
        // the board, with an empty name and an unknown type, adds nothing.
        Assert.Equal(new[] { "GeForce RTX" }, cards);
    }

    private sealed class FakeSensor(string name, SensorType type, string id, float? value) : ISensor
    {
        public string Name => name;
        public SensorType SensorType => type;
        /// <summary>
        /// Identifier joins the split parts behind a leading slash, so ToString gives back the path
        /// passed in.
        /// </summary>
        public Identifier Identifier { get; } = new(id.TrimStart('/').Split('/'));
        public float? Value => value;
    }

    private sealed class FakeHardware(string name, HardwareType type, string id, params ISensor[] sensors) : IHardware
    {
        /// <summary>
        /// Set through an initializer to hang the card under the board.
        /// </summary>
        public IHardware[] Sub { get; init; } = Array.Empty<IHardware>();
        public string Name => name;
        public HardwareType HardwareType => type;
        public Identifier Identifier { get; } = new(id.TrimStart('/').Split('/'));
        public ISensor[] Sensors => sensors;
        public IHardware[] SubHardware => Sub;
        public void Update() { }
        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }
}
