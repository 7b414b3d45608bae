/*
 * Tests of LhmPipeWorker and FileLoggerProvider. The worker's non-public methods are reached by
 * reflection through Call, and Reply parses the JSON text one of them returns, so a renamed
 * private method fails here only at run time. The first test runs the worker's real start and stop
 * against this machine's sensors. The others check the polling window, the cached reply, how rows
 * are built from fake hardware, and the daily log format.
 */
using System.Reflection;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ScreenLhmService.Tests;

public class WorkerTests
{
    /// <summary>
    /// Looks a method up by name among instance and static non-public members; pass null as target
    /// for static ones. A missing name throws NullReferenceException, and an exception inside the
    /// method arrives wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(object? target, string method, params object?[] args) =>
        typeof(LhmPipeWorker).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!
            .Invoke(target, args);

    private static JsonElement Reply(LhmPipeWorker worker, string method = "BuildPayloadJson") =>
        JsonDocument.Parse((string)Call(worker, method)!).RootElement;

    [Fact]
    public async Task Reply_holds_this_machines_readings_while_the_computer_is_open()
    {
        var worker = new LhmPipeWorker(NullLogger<LhmPipeWorker>.Instance);
        // Before StartAsync the payload already answers, reporting that the hardware is still
        // initializing.
        Assert.Equal("LHM initializing", Reply(worker).GetProperty("error").GetString());

        await worker.StartAsync(CancellationToken.None);
        // The background loop is expected to end with PlatformNotSupportedException here, yet the
        // reply built afterwards still holds readings.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => worker.ExecuteTask!);
        var reply = Reply(worker);

        Assert.True(reply.GetProperty("enabled").GetBoolean());
        Assert.Equal("ScreenLhmService", reply.GetProperty("tool").GetString());
        Assert.EndsWith(", warning=PawnIO not installed", reply.GetProperty("error").GetString());
        Assert.Equal(0, reply.GetProperty("gpuCards").GetArrayLength());
        var devices = reply.GetProperty("devices").EnumerateArray().ToList();
        // The CPU total is load sensor 0, so its key is /cpu/0/load/0.
        var total = devices.Single(d => d.GetProperty("key").GetString() == "/cpu/0/load/0");
        Assert.Equal("CPU Total", total.GetProperty("label").GetString());
        Assert.Equal("load", total.GetProperty("type").GetString());
        Assert.Equal("cpu", total.GetProperty("deviceKind").GetString());
        Assert.True(total.GetProperty("hasValue").GetBoolean());
        Assert.InRange(total.GetProperty("value").GetDouble(), 0, 100);
        Assert.False(string.IsNullOrEmpty(total.GetProperty("hardwareName").GetString()));
        Assert.Contains(devices, d => d.GetProperty("type").GetString() == "throughput" && d.GetProperty("deviceKind").GetString() == "nic");

        // After StopAsync the reply turns disabled and carries the unavailable message.
        await worker.StopAsync(CancellationToken.None);
        reply = Reply(worker);
        Assert.False(reply.GetProperty("enabled").GetBoolean());
        Assert.Equal("LHM service unavailable", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void Sampling_stops_20_seconds_after_the_last_poll()
    {
        // The argument is the tick of the last poll. 0 means never polled and gives false. 1 s ago
        // gives true. 21 s ago is past the 20 s window and gives false. A tick 5 s in the future
        // still counts as recent.
        var now = Environment.TickCount64;
        Assert.Equal(false, Call(null, "ShouldRunLhmSample", 0L));
        Assert.Equal(true, Call(null, "ShouldRunLhmSample", now - 1000));
        Assert.Equal(false, Call(null, "ShouldRunLhmSample", now - 21000));
        Assert.Equal(true, Call(null, "ShouldRunLhmSample", now + 5000));
    }

    [Fact]
    public void Clients_get_the_warming_reply_until_a_sample_is_cached()
    {
        var worker = new LhmPipeWorker(NullLogger<LhmPipeWorker>.Instance);
        // With nothing cached, the reply is disabled and reports the cache as warming, but it
        // still names the tool.
        var warming = Reply(worker, "GetLatestPayloadJson");
        Assert.False(warming.GetProperty("enabled").GetBoolean());
        Assert.StartsWith("LHM cache warming", warming.GetProperty("error").GetString());
        Assert.Equal("ScreenLhmService", warming.GetProperty("tool").GetString());

        // UpdateLatestPayload stores the current build, here the initializing reply, which
        // GetLatestPayloadJson then returns instead of the warming one.
        Call(worker, "UpdateLatestPayload");
        Assert.Equal("LHM initializing", Reply(worker, "GetLatestPayloadJson").GetProperty("error").GetString());
    }

    [Fact]
    public void Throughput_rows_are_divided_by_1024_and_unread_values_sent_as_zero()
    {
        var rows = new List<Dictionary<string, object>>();
        // 2048 becomes 2.0, and a sensor without a value still gives a row, with 0.0 and hasValue
        // false; the values are boxed doubles, so the expected array uses 2.0 and 0.0.
        var nic = new FakeHardware(new FakeSensor(SensorType.Throughput, 2048f), new FakeSensor(SensorType.Throughput, null));
        Call(null, "CollectHardware", nic, rows, new HashSet<string>());
        Assert.Equal(new object[] { 2.0, 0.0 }, rows.Select(r => r["value"]));
        Assert.Equal(new object[] { true, false }, rows.Select(r => r["hasValue"]));
    }

    [Fact]
    public void File_logger_appends_padded_lines_to_the_daily_file()
    {
        // A fresh folder per run keeps earlier log files out of the line count.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Two providers in turn append to the same daily file rather than replacing it, which is
        // why it ends with three lines.
        using (var first = new FileLoggerProvider(dir))
            first.CreateLogger("Worker").LogInformation("started");
        using (var second = new FileLoggerProvider(dir))
            second.CreateLogger("Pipe").LogError(new InvalidOperationException("boom"), "failed");

        var lines = File.ReadAllLines(Path.Combine(dir, $"lhm-service-{DateTime.Now:yyyy-MM-dd}.log"));
        // Level names are padded to 12 characters: Information plus one space, Error plus seven.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[Information \] \[Worker\] started$", lines[0]);
        Assert.EndsWith("] [Error       ] [Pipe] failed", lines[1]);
        // The exception follows the message as its own line, giving its type and message.
        Assert.EndsWith("] [EXCEPTION   ] System.InvalidOperationException: boom", lines[2]);
        Assert.Equal(3, lines.Length);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Every instance shares one name and identifier; only the type and value vary.
    /// </summary>
    private sealed class FakeSensor(SensorType type, float? value) : ISensor
    {
        public string Name => "Speed";
        public SensorType SensorType => type;
        public Identifier Identifier { get; } = new("nic", "eth0", "throughput", "0");
        public float? Value => value;
    }

    private sealed class FakeHardware(params ISensor[] sensors) : IHardware
    {
        public string Name => "eth0";
        public HardwareType HardwareType => HardwareType.Network;
        public Identifier Identifier { get; } = new("nic", "eth0");
        public ISensor[] Sensors => sensors;
        public IHardware[] SubHardware => Array.Empty<IHardware>();
        /// <summary>
        /// Update does nothing, so the sensors keep the values they were built with.
        /// </summary>
        public void Update() { }
        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }
}
