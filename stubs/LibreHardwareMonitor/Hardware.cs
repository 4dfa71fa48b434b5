// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which NuGet
// does not serve here: only the members that HardwareSensors calls, reading what Linux exposes:
// the hwmon chips under /sys/class/hwmon (temperatures and fans) and the CPU load from
// /proc/stat. Where Linux exposes nothing, the lists stay empty.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }

public enum SensorType { Temperature, Load, Fan, Level }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    // The memory hardware carries only load and data sensors, which no caller reads: none is made.
    public bool IsMemoryEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        Device? cpu = null;
        if (IsCpuEnabled)
        {
            cpu = new Device(CpuName(), HardwareType.Cpu);
            var last = CpuTimes();
            cpu.Add("CPU Total", SensorType.Load, () =>
            {
                // Busy share of the CPU time since the previous reading.
                var now = CpuTimes();
                long total = now.Total - last.Total, idle = now.Idle - last.Idle;
                last = now;
                return total > 0 ? 100f * (total - idle) / total : null;
            });
            Hardware.Add(cpu);
        }

        var folder = "/sys/class/hwmon";
        if (!Directory.Exists(folder)) return;
        foreach (var chip in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = Read(Path.Combine(chip, "name")) ?? Path.GetFileName(chip);
            var type = name switch
            {
                "coretemp" or "k10temp" or "zenpower" => HardwareType.Cpu,
                "nouveau" => HardwareType.GpuNvidia,
                "amdgpu" => HardwareType.GpuAmd,
                "i915" => HardwareType.GpuIntel,
                "nvme" or "drivetemp" => HardwareType.Storage,
                _ => HardwareType.Motherboard,
            };
            bool enabled = type switch
            {
                HardwareType.Cpu => IsCpuEnabled,
                HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
                HardwareType.Storage => IsStorageEnabled,
                _ => IsMotherboardEnabled,
            };
            if (!enabled) continue;
            // The CPU's temperatures join the CPU, as in the library; a disk goes by its model.
            var device = type == HardwareType.Cpu ? cpu!
                : new Device(type == HardwareType.Storage ? Read(Path.Combine(chip, "device", "model")) ?? name : name, type);
            foreach (var input in Directory.GetFiles(chip, "*_input").OrderBy(f => f, StringComparer.Ordinal))
            {
                var file = Path.GetFileName(input);
                var kind = file.StartsWith("temp", StringComparison.Ordinal) ? SensorType.Temperature
                    : file.StartsWith("fan", StringComparison.Ordinal) ? SensorType.Fan : (SensorType?)null;
                if (kind is not { } sensorType) continue;
                var label = Read(Path.Combine(chip, file.Replace("_input", "_label")))
                    ?? (sensorType == SensorType.Fan ? "Fan #" : "Temperature #") + new string(file.Where(char.IsDigit).ToArray());
                if (type == HardwareType.Cpu) label = CpuLabel(label);
                // Temperatures are in thousandths of a degree, fans in RPM.
                float scale = sensorType == SensorType.Temperature ? 1000f : 1f;
                device.Add(label, sensorType, () => long.TryParse(Read(input), out var v) ? v / scale : null);
            }
            if (device != cpu && device.Sensors.Length > 0) Hardware.Add(device);
        }
    }

    public void Close() => Hardware.Clear();

    /// <summary>The library's names for the CPU package and the AMD dies.</summary>
    static string CpuLabel(string label) =>
        label.StartsWith("Package id", StringComparison.Ordinal) ? "CPU Package"
        : label is "Tctl" or "Tdie" ? "Core (" + label + ")"
        : label.StartsWith("Tccd", StringComparison.Ordinal) ? "CCD" + label.Substring(4) + " (Tdie)"
        : label;

    static string CpuName() =>
        (Read("/proc/cpuinfo") ?? "").Split('\n').Where(l => l.StartsWith("model name", StringComparison.Ordinal))
            .Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? "CPU";

    /// <summary>All and idle jiffies of the first line of /proc/stat (user nice system idle iowait irq softirq steal).</summary>
    static (long Total, long Idle) CpuTimes()
    {
        var fields = (Read("/proc/stat") ?? "").Split('\n')[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 9 || fields[0] != "cpu") return (0, 0);
        var t = fields.Skip(1).Take(8).Select(long.Parse).ToArray();
        return (t.Sum(), t[3] + t[4]);
    }

    /// <summary>A file's text, trimmed, or null when it cannot be read.</summary>
    static string? Read(string path)
    {
        try { return File.ReadAllText(path).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    sealed class Sensor(string name, SensorType type) : ISensor
    {
        public string Name => name;
        public SensorType SensorType => type;
        public float? Value { get; set; }
    }

    sealed class Device(string name, HardwareType type) : IHardware
    {
        readonly List<(Sensor Sensor, Func<float?> Read)> _sensors = new();
        public string Name => name;
        public HardwareType HardwareType => type;
        public ISensor[] Sensors => _sensors.Select(s => (ISensor)s.Sensor).ToArray();
        public IHardware[] SubHardware => Array.Empty<IHardware>();
        public void Add(string sensor, SensorType sensorType, Func<float?> read) => _sensors.Add((new Sensor(sensor, sensorType), read));
        public void Update() { foreach (var (sensor, read) in _sensors) sensor.Value = read(); }
    }
}
