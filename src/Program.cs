/*
 * Runs as a background host that reads CPU and mainboard sensors through LibreHardwareMonitor once
 * per second and publishes them as a small JSON file in a shared data folder, with progress and
 * errors appended to a log beside it. Main lets only one instance run, opens the hardware once and
 * then loops. Each pass, UpdateVisitor refreshes every hardware node, then WriteSnapshot flattens
 * all sensors, picks each value by keyword and plausible range, and swaps the result into place
 * through a temporary file. A failed pass is logged and the next pass still runs.
 */
using System.Text.Json;
using LibreHardwareMonitor.Hardware;

namespace powerQ.SensorHost;

/// <summary>
/// Kleiner, vom UI datei-basiert gekoppelter Sensor-Host. Schreibt jede Sekunde einen Snapshot nach
/// C:\ProgramData\powerQ\sensorhost.json.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Serialized with default JsonSerializer options, so these property names are the JSON keys; a
    /// null field means no sensor matched its keywords and limits.
    /// </summary>
    private sealed class Snapshot
    {
        public DateTime TimestampUtc { get; set; }
        public float? CpuPackagePowerW { get; set; }
        public float? CpuTemperatureC { get; set; }
        public float? VrmTemperatureC { get; set; }
        public float? PchTemperatureC { get; set; }
        public float? CpuVddV { get; set; }
        public float? CpuSocV { get; set; }
        public float? DimmVoltageV { get; set; }
        public float? Standby33VoltageV { get; set; }
        public float? Board12VoltageV { get; set; }
        public float? Board5VoltageV { get; set; }
        public float? Board33VoltageV { get; set; }
    }

    /// <summary>
    /// CommonApplicationData is machine-wide, so every user session resolves to the same folder and
    /// files.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "powerQ");
    private static readonly string SnapshotPath = Path.Combine(BaseDir, "sensorhost.json");
    private static readonly string LogPath = Path.Combine(BaseDir, "sensorhost.log");

    [STAThread]
    private static void Main()
    {
        // Must come before the first Log call, because Log silently drops a line it cannot write.
        Directory.CreateDirectory(BaseDir);

        Log("SensorHost gestartet.");

        // The Global\ prefix makes the name visible across sessions; created is false when another
        // process already owns it, and the using keeps ownership for the whole run.
        using var mutex = new Mutex(true, @"Global\powerQ.SensorHost", out var created);
        if (!created)
        {
            Log("Bereits aktiv – zweite Instanz beendet.");
            return;
        }

        var computer = new Computer
        {
            IsMotherboardEnabled = true,
            IsCpuEnabled = true,
            IsGpuEnabled = false,
            IsControllerEnabled = false,
            IsPsuEnabled = false
        };

        var visitor = new UpdateVisitor();
        // Set only once, so the success line is logged on the first good pass and not every
        // second.
        var firstSuccess = false;
        try
        {
            Log("Hardwarezugriff wird geöffnet (CPU + Mainboard; Controller/GPU/PSU deaktiviert).");
            computer.Open();
            Log($"Hardwarezugriff geöffnet. Komponenten: {computer.Hardware.Count}.");
            if (computer.Hardware.Count > 0)
            {
                Log("Hardware: " + string.Join(" | ", computer.Hardware.Select(h => $"{h.HardwareType}: {h.Name}")));
            }

            // Errors inside one pass are caught below, so the loop keeps running; the finally
            // block runs only when startup fails.
            while (true)
            {
                try
                {
                    computer.Accept(visitor);
                    WriteSnapshot(computer);
                    if (!firstSuccess)
                    {
                        firstSuccess = true;
                        Log("Erster Sensor-Snapshot erfolgreich geschrieben.");
                    }
                }
                catch (Exception ex)
                {
                    Log("Messfehler: " + ex);
                }
                Thread.Sleep(1000);
            }
        }
        catch (Exception ex)
        {
            Log("Startfehler: " + ex);
        }
        finally
        {
            // A failure while closing is ignored so it cannot hide the error already logged.
            try { computer.Close(); } catch { }
        }
    }

    private static void WriteSnapshot(Computer computer)
    {
        // Materialized once so every Find below reads the same enumeration.
        var sensors = Flatten(computer).ToList();
        var cpuSensors = sensors.Where(x => x.Hardware.HardwareType == HardwareType.Cpu).ToList();
        // Board sensors are everything except CPU, Psu and any hardware type whose name starts
        // with "Gpu".
        var boardSensors = sensors.Where(x => x.Hardware.HardwareType != HardwareType.Cpu
            && !x.Hardware.HardwareType.ToString().StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)
            && x.Hardware.HardwareType != HardwareType.Psu).ToList();
        // Find and FindRange try their keywords in the order given. For example, a CPU sensor
        // named "Core (Tctl/Tdie)" reading 62 matches the first temperature keyword, and 62 is
        // returned before "package" is tried.
        var snapshot = new Snapshot
        {
            TimestampUtc = DateTime.UtcNow,
            CpuPackagePowerW = Find(cpuSensors, SensorType.Power, 1f, "cpu package", "package", "cpu ppt", "ppt"),
            CpuTemperatureC = Find(cpuSensors, SensorType.Temperature, 1f, "tctl/tdie", "cpu package", "package", "core"),
            VrmTemperatureC = Find(boardSensors, SensorType.Temperature, 1f, "vrm", "mos", "vcore vrm"),
            PchTemperatureC = Find(boardSensors, SensorType.Temperature, 1f, "pch", "chipset"),
            CpuVddV = Find(boardSensors, SensorType.Voltage, 0.5f, "vcore", "cpu vdd", "vddcr cpu"),
            CpuSocV = Find(boardSensors, SensorType.Voltage, 0.5f, "vcore soc", "soc", "vddcr soc"),
            DimmVoltageV = Find(boardSensors, SensorType.Voltage, 0.5f, "dimm", "dram"),
            Standby33VoltageV = FindRange(boardSensors, SensorType.Voltage, 2.5f, 4f, "+3v standby", "+3.3v standby", "3vsb"),
            Board12VoltageV = FindRange(boardSensors, SensorType.Voltage, 10f, 14f, "+12v", "12v"),
            Board5VoltageV = FindRange(boardSensors, SensorType.Voltage, 4f, 6f, "+5v", "5v"),
            Board33VoltageV = FindRange(boardSensors, SensorType.Voltage, 2.5f, 4f, "+3.3v", "3.3v")
        };

        // Writing the full JSON to a side file and then moving it over the target means the target
        // is never left half-written.
        var tempPath = SnapshotPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(snapshot));
        File.Move(tempPath, SnapshotPath, overwrite: true);
    }

    private static IEnumerable<ISensor> Flatten(Computer computer)
    {
        foreach (var hardware in computer.Hardware)
        {
            foreach (var sensor in Flatten(hardware))
            {
                yield return sensor;
            }
        }
    }

    /// <summary>
    /// Depth-first: a node's own sensors come first, then each sub-hardware's sensors, recursively.
    /// </summary>
    private static IEnumerable<ISensor> Flatten(IHardware hardware)
    {
        foreach (var sensor in hardware.Sensors)
        {
            yield return sensor;
        }
        foreach (var subHardware in hardware.SubHardware)
        {
            foreach (var sensor in Flatten(subHardware))
            {
                yield return sensor;
            }
        }
    }

    /// <summary>
    /// The min bound skips readings below it. With min 0.5, a voltage channel reading 0 is passed
    /// over and the next sensor or keyword is tried.
    /// </summary>
    private static float? Find(IEnumerable<ISensor> sensors, SensorType type, float min, params string[] names)
    {
        foreach (var name in names)
        {
            var sensor = sensors.FirstOrDefault(x => x.SensorType == type && x.Value is { } value && value >= min && x.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (sensor?.Value is { } value)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Same search as Find, but with a closed range. A "+12V" sensor reading 12.1 lies inside 10–14
    /// and is returned; one reading 3.3 is skipped.
    /// </summary>
    private static float? FindRange(IEnumerable<ISensor> sensors, SensorType type, float min, float max, params string[] names)
    {
        foreach (var name in names)
        {
            var sensor = sensors.FirstOrDefault(x => x.SensorType == type && x.Value is { } value && value >= min && value <= max && x.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (sensor?.Value is { } value)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses local time and swallows every error, so a locked or missing log file never stops sensor
    /// reading.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sensor values only change when Update is called, so this visitor must run before each
    /// snapshot. VisitComputer walks the top-level hardware, and VisitHardware updates each node
    /// and then recurses into its sub-hardware.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
            {
                sub.Accept(this);
            }
        }

        /// <summary>
        /// Nothing to do per sensor, because the values are read after the update pass.
        /// </summary>
        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
