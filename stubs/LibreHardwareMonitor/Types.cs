// Stand-in for LibreHardwareMonitorLib, which this machine cannot get: only the types and members
// that the sensor host uses.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Psu,
    Cooler
}

/// <summary>
/// LibreHardwareMonitorLib's SensorType has more kinds, such as Clock, Load and Fan; this stub
/// keeps three.
/// </summary>
public enum SensorType
{
    Voltage,
    Temperature,
    Power
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    IHardware Hardware { get; }
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IParameter
{
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}
