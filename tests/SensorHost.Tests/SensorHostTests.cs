/*
 * Integration tests that run the built SensorHost.dll under dotnet as a child process, point
 * LHM_SENSORS_FILE at a temporary copy of the sample sensor file, and poll the host's log and
 * snapshot files in the common application data folder. The constructor deletes any old snapshot
 * and records how long the log already is. Most tests call Start, wait on Log or Snapshot, and
 * some then rewrite the temporary file while the host runs to change its readings. Dispose kills
 * the hosts that were started and removes the temporary file.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace powerQ.SensorHost.Tests;

/// <summary>
/// Each test starts the built host as its own process on a sensor file of its own and reads what
/// it writes. The hosts share one folder and one mutex, so the tests stay in this one class and run
/// one after another.
/// </summary>
public sealed class SensorHostTests : IDisposable
{
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "powerQ");
    private static readonly string SnapshotPath = Path.Combine(BaseDir, "sensorhost.json");
    private static readonly string LogPath = Path.Combine(BaseDir, "sensorhost.log");
    /// <summary>
    /// Read once from the test output folder, then copied into each test's own temporary file.
    /// </summary>
    private static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sensors.json"));

    private readonly string _sensors = Path.GetTempFileName();
    private readonly List<Process> _hosts = new();
    private readonly long _logStart;

    public SensorHostTests()
    {
        Directory.CreateDirectory(BaseDir);
        File.Delete(SnapshotPath);
        // The log is never deleted, so Log reads only from this offset and earlier runs' lines
        // cannot satisfy a Contains check.
        _logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        File.WriteAllText(_sensors, Sample);
    }

    [Fact]
    public void StartWritesSnapshotOfCpuAndBoard()
    {
        Start();
        // The first-snapshot log line marks that startup is done, so the checks below see the
        // startup lines already written.
        Wait(() => Log().Contains("Erster Sensor-Snapshot erfolgreich geschrieben."));
        Assert.Contains("SensorHost gestartet.", Log());
        Assert.Contains("Komponenten: 2.", Log());
        Assert.Contains("Hardware: Cpu: AMD Ryzen 7 5800X | Motherboard: B550 Board" + Environment.NewLine, Log());
        // EndsWith pins the exact key order and number text of the snapshot's tail, for example 48
        // rather than 48.0.
        Assert.EndsWith("\"CpuPackagePowerW\":71.2,\"CpuTemperatureC\":54.5,\"VrmTemperatureC\":48,\"PchTemperatureC\":52,"
            + "\"CpuVddV\":1.3,\"CpuSocV\":1.05,\"DimmVoltageV\":1.35,\"Standby33VoltageV\":3.39,\"Board12VoltageV\":12.1,"
            + "\"Board5VoltageV\":5.04,\"Board33VoltageV\":3.31}", Snapshot());
    }

    [Fact]
    public void NameRulesPickTheRightSensor()
    {
        // CPU: an earlier sensor under a later name, a package power under its minimum and a
        // voltage the board values must not take; board: a "+3.5V" rail before the 5 V one.
        File.WriteAllText(_sensors, """
            [ { "HardwareType": "Cpu", "Name": "CPU", "Sensors": [
                { "SensorType": "Temperature", "Name": "Core #1", "Value": 70 },
                { "SensorType": "Temperature", "Name": "CPU Package", "Value": 60 },
                { "SensorType": "Power", "Name": "CPU Package", "Value": 0.5 },
                { "SensorType": "Power", "Name": "PPT", "Value": 30 },
                { "SensorType": "Voltage", "Name": "Vcore", "Value": 1.4 } ] },
              { "HardwareType": "Motherboard", "Name": "Board", "Sensors": [
                { "SensorType": "Voltage", "Name": "+3.5V", "Value": 3.5 },
                { "SensorType": "Voltage", "Name": "5V", "Value": 5.02 },
                { "SensorType": "Voltage", "Name": "CPU VDD", "Value": 1.2 } ] } ]
            """);
        Start();
        Wait(() => Snapshot() != "");
        // The expected 30 comes from PPT because the 0.5 package power is below the minimum. The
        // expected 60 comes from "CPU Package", not from the earlier "Core #1" at 70.
        Assert.Contains("\"CpuPackagePowerW\":30,\"CpuTemperatureC\":60,", Snapshot());
        // Gives 1.2 from the board's "CPU VDD", not 1.4 from the CPU's "Vcore".
        Assert.Contains("\"CpuVddV\":1.2,", Snapshot());
        Assert.Contains("\"Board5VoltageV\":5.02,", Snapshot());
    }

    [Fact]
    public void EditedReadingShowsInLaterSnapshot()
    {
        Start();
        Wait(() => Snapshot() != "");
        // Only these two values change, and the stub reads the file again on each Update, so a
        // later snapshot picks them up.
        File.WriteAllText(_sensors, Sample.Replace("71.2", "80.5").Replace("12.1", "11.9"));
        Wait(() => Snapshot().Contains("\"CpuPackagePowerW\":80.5,") && Snapshot().Contains("\"Board12VoltageV\":11.9,"));
    }

    [Fact]
    public void SecondInstanceExitsWhileFirstGoesOn()
    {
        var first = Start();
        Wait(() => Snapshot() != "");
        // The second host must exit within 10 seconds while the first keeps the mutex.
        Assert.True(Start().WaitForExit(10000));
        Assert.Contains("Bereits aktiv – zweite Instanz beendet.", Log());
        // Deleting the snapshot and waiting for a new one shows that the first host is still
        // writing.
        File.Delete(SnapshotPath);
        Wait(() => Snapshot() != "");
        Assert.False(first.HasExited);
    }

    [Fact]
    public void UnparsableReadingIsLoggedAndHostRecovers()
    {
        Start();
        Wait(() => Snapshot() != "");
        // A string where a float is expected makes the stub's Update throw during deserialization,
        // which the host logs as a measurement error.
        File.WriteAllText(_sensors, Sample.Replace("71.2", "\"hot\""));
        Wait(() => Log().Contains("Messfehler: "));
        File.WriteAllText(_sensors, Sample.Replace("71.2", "80.5"));
        Wait(() => Snapshot().Contains("\"CpuPackagePowerW\":80.5,"));
    }

    [Fact]
    public void MissingSensorFileEndsHostWithStartError()
    {
        // Without the file the stub's Open throws, so the host ends before it writes any snapshot.
        File.Delete(_sensors);
        Assert.True(Start().WaitForExit(10000));
        Assert.Contains("Startfehler: ", Log());
        Assert.False(File.Exists(SnapshotPath));
    }

    public void Dispose()
    {
        foreach (var host in _hosts)
        {
            host.Kill(entireProcessTree: true);
            host.WaitForExit();
        }
        File.Delete(_sensors);
    }

    private Process Start()
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SensorHost.dll"));
        info.Environment["LHM_SENSORS_FILE"] = _sensors;
        var host = Process.Start(info)!;
        _hosts.Add(host);
        return host;
    }

    private string Log()
    {
        var bytes = File.ReadAllBytes(LogPath);
        // Decodes only the bytes appended since the constructor ran.
        return Encoding.UTF8.GetString(bytes, (int)_logStart, bytes.Length - (int)_logStart);
    }

    /// <summary>
    /// Returns an empty string while no snapshot exists, so waiting for a non-empty result waits
    /// for the host's first write.
    /// </summary>
    private static string Snapshot() => File.Exists(SnapshotPath) ? File.ReadAllText(SnapshotPath) : "";

    private static void Wait(Func<bool> done)
    {
        // Polls every 100 ms and fails the test once 20 seconds have passed.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "The host did not get there within 20 seconds.");
            Thread.Sleep(100);
        }
    }
}
