// Stand-in for the LibreHardwareMonitor desktop program's web server: reads LibreHardwareMonitor.config
// beside itself and serves GET /data.json on 127.0.0.1 at the configured port, behind Basic
// authentication, with this machine's sensor tree read through the LibreHardwareMonitorLib stand-in
// at each request. It runs until it is killed.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using LibreHardwareMonitor.Hardware;

var settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "LibreHardwareMonitor.config")).Root!
    .Element("appSettings")!.Elements("add")
    .ToDictionary(x => (string)x.Attribute("key")!, x => (string?)x.Attribute("value") ?? string.Empty);
var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
    settings["authenticationUserName"] + ":" + settings["authenticationPassword"]));

var computer = new Computer
{
    IsCpuEnabled = true,
    IsGpuEnabled = true,
    IsMemoryEnabled = true,
    IsMotherboardEnabled = true,
    IsControllerEnabled = true,
    IsNetworkEnabled = true,
    IsBatteryEnabled = true,
    IsPsuEnabled = true,
    IsStorageEnabled = Environment.GetEnvironmentVariable("OBVOTRO_STORAGE_ALLOWLIST") != "none",
};
computer.Open();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{settings["listenerPort"]}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    if (context.Request.Headers["Authorization"] != expected)
    {
        response.StatusCode = 401;
        response.AddHeader("WWW-Authenticate", "Basic realm=\"LibreHardwareMonitor\"");
    }
    else if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != "/data.json")
    {
        response.StatusCode = 404;
    }
    else
    {
        var tree = new Node(Environment.MachineName, string.Empty, computer.Hardware.Select(HardwareNode).ToList());
        var body = JsonSerializer.SerializeToUtf8Bytes(tree);
        response.ContentType = "application/json";
        response.OutputStream.Write(body);
    }
    response.Close();
}

static Node HardwareNode(IHardware hardware)
{
    hardware.Update();
    var groups = hardware.Sensors.GroupBy(s => s.SensorType)
        .Select(g => new Node(g.Key.ToString(), string.Empty, g.Select(s => new Node(s.Name, Format(s), new List<Node>())).ToList()));
    return new Node(hardware.Name, string.Empty, hardware.SubHardware.Select(HardwareNode).Concat(groups).ToList());
}

static string Format(ISensor sensor)
{
    if (sensor.Value is not { } value)
        return "-";
    var (scaled, unit) = sensor.SensorType switch
    {
        SensorType.Load => (value, "%"),
        SensorType.Clock => (value, "MHz"),
        SensorType.Temperature => (value, "°C"),
        SensorType.Throughput => (value / 1024, "KB/s"),
        SensorType.Data => (value, "GB"),
        SensorType.Voltage => (value, "V"),
        SensorType.Power => (value, "W"),
        SensorType.Fan => (value, "RPM"),
        SensorType.Current => (value, "A"),
        _ => (value, "Hz"),
    };
    return scaled.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit;
}

/// <summary>
/// Only Text, Value and Children are written here; the real program's data.json nodes also carry
/// fields such as an id, Min and Max.
/// </summary>
internal sealed record Node(string Text, string Value, List<Node> Children);
