// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware): only the types and
// members that this code base calls. It reads this Linux machine for real at each Update: CPU load
// and clocks, thermal zones, and network interfaces. Groups it cannot read here give no hardware.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Memory,
    Network,
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Data,
    Throughput,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IParameter
{
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    Identifier Identifier { get; }
    float? Value { get; }
}

/// <summary>A path such as /cpu/0/load/1.</summary>
public sealed class Identifier
{
    private readonly string _path;

    /// <summary>
    /// Unlike the library's Identifier, this one overrides neither equality nor ordering, so two
    /// identifiers with the same path are different objects to Equals.
    /// </summary>
    public Identifier(params string[] parts) => _path = "/" + string.Join("/", parts);

    public override string ToString() => _path;
}

internal sealed class Sensor : ISensor
{
    public Sensor(string name, SensorType type, Identifier identifier)
    {
        Name = name;
        SensorType = type;
        Identifier = identifier;
    }

    public string Name { get; }
    public SensorType SensorType { get; }
    public Identifier Identifier { get; }
    public float? Value { get; set; }
}

internal abstract class Hardware : IHardware
{
    protected readonly List<ISensor> SensorList = new();

    protected Hardware(string name, HardwareType type, Identifier identifier)
    {
        Name = name;
        HardwareType = type;
        Identifier = identifier;
    }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public Identifier Identifier { get; }
    public ISensor[] Sensors => SensorList.ToArray();
    public IHardware[] SubHardware => Array.Empty<IHardware>();
    public abstract void Update();
    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
}

public sealed class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsMotherboardEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.ToArray();

    /// <summary>Finds the hardware of the enabled groups that this machine exposes.</summary>
    public void Open()
    {
        // Only the CPU and network flags are read here, and the other groups stay empty even when
        // enabled, whereas the library opens the hardware it detects for each enabled group.
        _hardware.Clear();
        if (IsCpuEnabled && File.Exists(Cpu.StatPath))
            _hardware.Add(new Cpu());
        if (IsNetworkEnabled)
        {
            foreach (var name in Network.ReadCounters().Keys)
                _hardware.Add(new Network(name));
        }
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware.ToArray())
            hardware.Accept(visitor);
    }
}

/// <summary>
/// Load from /proc/stat between two updates (the first since boot), clocks from
/// /proc/cpuinfo, temperatures from /sys/class/thermal.
/// </summary>
internal sealed class Cpu : Hardware
{
    internal const string StatPath = "/proc/stat";
    private const string ThermalPath = "/sys/class/thermal";
    private readonly Dictionary<string, Sensor> _loads = new();
    private readonly List<Sensor> _clocks = new();
    private readonly List<(Sensor Sensor, string File)> _temperatures = new();
    private Dictionary<string, (ulong Idle, ulong Total)> _lastTimes = new();

    public Cpu() : base(ReadModelName(), HardwareType.Cpu, new Identifier("cpu", "0"))
    {
        var index = 0;
        foreach (var name in ReadTimes().Keys)
        {
            // "cpu" is the total, "cpuN" core N; the total is load sensor 0, core N is sensor N + 1.
            var label = name == "cpu" ? "CPU Total" : "CPU Core #" + (int.Parse(name[3..], CultureInfo.InvariantCulture) + 1);
            var sensor = new Sensor(label, SensorType.Load, new Identifier("cpu", "0", "load", index++.ToString(CultureInfo.InvariantCulture)));
            _loads[name] = sensor;
            SensorList.Add(sensor);
        }

        var clocks = ReadClocks();
        for (var i = 0; i < clocks.Count; i++)
        {
            var sensor = new Sensor("CPU Core #" + (i + 1), SensorType.Clock, new Identifier("cpu", "0", "clock", i.ToString(CultureInfo.InvariantCulture)));
            _clocks.Add(sensor);
            SensorList.Add(sensor);
        }

        if (Directory.Exists(ThermalPath))
        {
            foreach (var zone in Directory.GetDirectories(ThermalPath, "thermal_zone*").Order())
            {
                var typeFile = Path.Combine(zone, "type");
                var name = File.Exists(typeFile) ? File.ReadAllText(typeFile).Trim() : Path.GetFileName(zone);
                var sensor = new Sensor(name, SensorType.Temperature, new Identifier("cpu", "0", "temperature", _temperatures.Count.ToString(CultureInfo.InvariantCulture)));
                _temperatures.Add((sensor, Path.Combine(zone, "temp")));
                SensorList.Add(sensor);
            }
        }
    }

    public override void Update()
    {
        var times = ReadTimes();
        foreach (var (name, sensor) in _loads)
        {
            if (!times.TryGetValue(name, out var now))
                continue;
            var before = _lastTimes.GetValueOrDefault(name);
            var total = now.Total - before.Total;
            // Too short a gap leaves the previous reading in place.
            if (total == 0)
                continue;
            sensor.Value = (float)(100.0 * (total - Math.Min(total, now.Idle - before.Idle)) / total);
        }
        _lastTimes = times;

        var clocks = ReadClocks();
        for (var i = 0; i < _clocks.Count; i++)
            _clocks[i].Value = i < clocks.Count ? clocks[i] : null;

        foreach (var (sensor, file) in _temperatures)
        {
            try
            {
                sensor.Value = float.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture) / 1000f;
            }
            catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
            {
                sensor.Value = null;
            }
        }
    }

    /// <summary>Idle (idle + iowait) and total jiffies of each "cpu" line.</summary>
    private static Dictionary<string, (ulong Idle, ulong Total)> ReadTimes()
    {
        var times = new Dictionary<string, (ulong, ulong)>();
        foreach (var line in File.ReadLines(StatPath))
        {
            if (!line.StartsWith("cpu", StringComparison.Ordinal))
                continue;
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = fields.Skip(1).Take(8).Select(v => ulong.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            times[fields[0]] = (values[3] + values[4], values.Aggregate(0UL, (a, b) => a + b));
        }
        return times;
    }

    private static List<float> ReadClocks() => ReadCpuInfo("cpu MHz")
        .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToList();

    private static string ReadModelName() => ReadCpuInfo("model name").FirstOrDefault() ?? "CPU";

    private static IEnumerable<string> ReadCpuInfo(string key)
    {
        const string path = "/proc/cpuinfo";
        if (!File.Exists(path))
            return Array.Empty<string>();
        return File.ReadLines(path)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2 && parts[0].Trim() == key)
            .Select(parts => parts[1].Trim())
            .ToList();
    }
}

/// <summary>One interface of /proc/net/dev: throughput in bytes/s between two updates, data in GB.</summary>
internal sealed class Network : Hardware
{
    private const string DevPath = "/proc/net/dev";
    private readonly Sensor _uploadSpeed;
    private readonly Sensor _downloadSpeed;
    private readonly Sensor _uploaded;
    private readonly Sensor _downloaded;
    private (ulong Received, ulong Sent) _lastCounters;
    private long _lastTicks;

    public Network(string name) : base(name, HardwareType.Network, new Identifier("nic", name))
    {
        _uploadSpeed = Add("Upload Speed", SensorType.Throughput, 0);
        _downloadSpeed = Add("Download Speed", SensorType.Throughput, 1);
        _uploaded = Add("Data Uploaded", SensorType.Data, 0);
        _downloaded = Add("Data Downloaded", SensorType.Data, 1);
    }

    private Sensor Add(string name, SensorType type, int index)
    {
        var sensor = new Sensor(name, type, new Identifier("nic", Name, type.ToString().ToLowerInvariant(), index.ToString(CultureInfo.InvariantCulture)));
        SensorList.Add(sensor);
        return sensor;
    }

    public override void Update()
    {
        var ticks = Environment.TickCount64;
        if (!ReadCounters().TryGetValue(Name, out var counters))
        {
            foreach (var sensor in SensorList.Cast<Sensor>())
                sensor.Value = null;
            return;
        }

        var seconds = (ticks - _lastTicks) / 1000.0;
        if (_lastTicks != 0 && seconds > 0)
        {
            _uploadSpeed.Value = (float)((counters.Sent - Math.Min(counters.Sent, _lastCounters.Sent)) / seconds);
            _downloadSpeed.Value = (float)((counters.Received - Math.Min(counters.Received, _lastCounters.Received)) / seconds);
        }
        _uploaded.Value = (float)(counters.Sent / (1024.0 * 1024 * 1024));
        _downloaded.Value = (float)(counters.Received / (1024.0 * 1024 * 1024));
        _lastCounters = counters;
        _lastTicks = ticks;
    }

    /// <summary>Received and sent bytes of each interface.</summary>
    internal static Dictionary<string, (ulong Received, ulong Sent)> ReadCounters()
    {
        var counters = new Dictionary<string, (ulong, ulong)>();
        if (!File.Exists(DevPath))
            return counters;
        foreach (var line in File.ReadLines(DevPath).Skip(2))
        {
            var parts = line.Split(':', 2);
            if (parts.Length != 2)
                continue;
            var fields = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            counters[parts[0].Trim()] = (ulong.Parse(fields[0], CultureInfo.InvariantCulture), ulong.Parse(fields[8], CultureInfo.InvariantCulture));
        }
        return counters;
    }
}
