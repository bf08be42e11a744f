// Stand-in for LibreHardwareMonitorLib, which this machine cannot get. The sensor chips are
// replaced by a JSON file named by the environment variable LHM_SENSORS_FILE: a list of hardware
// { "HardwareType", "Name", "Sensors": [ { "SensorType", "Name", "Value" } ], "SubHardware": [ ... ] }.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LibreHardwareMonitor.Hardware;

public sealed class Computer : IComputer
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public bool IsMotherboardEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

    /// <summary>
    /// Reads the sensor file and keeps the top-level hardware whose kind is enabled; a missing or
    /// unparsable file throws.
    /// </summary>
    public void Open()
    {
        var path = Environment.GetEnvironmentVariable("LHM_SENSORS_FILE")
            ?? throw new InvalidOperationException("LHM_SENSORS_FILE is not set.");
        var hardware = Load(path).Where(IsEnabled).ToList();
        hardware.ForEach(x => x.Bind(path));
        Hardware = hardware.ToList<IHardware>();
    }

    public void Close() => Hardware = new List<IHardware>();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware)
        {
            hardware.Accept(visitor);
        }
    }

    internal static FileHardware[] Load(string path) =>
        JsonSerializer.Deserialize<FileHardware[]>(File.ReadAllText(path), Options)!;

    private bool IsEnabled(FileHardware hardware) => hardware.HardwareType switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.Motherboard => IsMotherboardEnabled,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Psu => IsPsuEnabled,
        HardwareType.Cooler => IsControllerEnabled,
        _ => false
    };
}

internal sealed class FileHardware : IHardware
{
    private string _path = "";

    public HardwareType HardwareType { get; set; }
    public string Name { get; set; } = "";
    public FileSensor[] Sensors { get; set; } = [];
    public FileHardware[] SubHardware { get; set; } = [];

    ISensor[] IHardware.Sensors => Sensors;
    IHardware[] IHardware.SubHardware => SubHardware;

    internal void Bind(string path)
    {
        _path = path;
        foreach (var sensor in Sensors)
        {
            sensor.Hardware = this;
        }
        foreach (var sub in SubHardware)
        {
            sub.Bind(path);
        }
    }

    /// <summary>
    /// Reads the file again and sets this hardware's own sensor values; sub-hardware is left to the
    /// visitor. A file that no longer parses, or lacks this hardware or one of its sensors, throws.
    /// </summary>
    public void Update()
    {
        var fresh = All(Computer.Load(_path)).First(x => x.HardwareType == HardwareType && x.Name == Name);
        foreach (var sensor in Sensors)
        {
            sensor.Value = fresh.Sensors.First(x => x.SensorType == sensor.SensorType && x.Name == sensor.Name).Value;
        }
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    private static IEnumerable<FileHardware> All(FileHardware[] hardware) =>
        hardware.Concat(hardware.SelectMany(x => All(x.SubHardware)));
}

internal sealed class FileSensor : ISensor
{
    [JsonIgnore]
    public IHardware Hardware { get; set; } = null!;
    public SensorType SensorType { get; set; }
    public string Name { get; set; } = "";
    public float? Value { get; set; }
}
