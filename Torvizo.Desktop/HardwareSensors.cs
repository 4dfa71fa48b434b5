/*
 * Collects hardware sensor readings through LibreHardwareMonitor into a Snapshot holding CPU
 * temperature and load, GPU temperature, RAM use, labelled temperatures and fan speeds, and
 * optionally per-disk life and temperature. The Computer is opened lazily by the first Read and
 * kept for later reads. Reopen closes it so the next Read opens it again, and Dispose closes it.
 * Read, Reopen and Dispose all run under one lock. Values pass through Valid, which drops NaN and
 * out-of-range readings. RAM figures come from the Win32 GlobalMemoryStatusEx call.
 */
using System.Runtime.InteropServices;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using Torvizo.Shared;

namespace Torvizo.Desktop;

sealed class HardwareSensors : IDisposable
{
    Computer? _computer;
    bool _opened;
    readonly Lock _gate = new();

    void EnsureOpen()
    {
        if (_opened) return;
        // Set before the attempt, so a failed Open is not retried on every Read; only Reopen
        // clears it.
        _opened = true;
        try
        {
            var c = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true, IsMemoryEnabled = true };
            c.Open();
            _computer = c;
        }
        catch (Exception ex) { LocalSessionLog.Write("Sensori non disponibili: " + ex.Message); _computer = null; }
    }

    /// <param name="storage">Include the disks.</param>
    public Snapshot Read(bool storage)
    {
        static IEnumerable<ISensor> Sub(IHardware sub)
        {
            try { sub.Update(); } catch { return Array.Empty<ISensor>(); }
            return sub.Sensors;
        }

        // EnsureOpen and the hardware walk share _computer, so both stay inside the lock that
        // Reopen and Dispose also take.
        using var _ = _gate.EnterScope();
        EnsureOpen();
        float? cpuTemp = null, cpuLoad = null, gpuTemp = null;
        var temps = new List<NamedValue>();
        var fans = new List<NamedValue>();
        var disks = new List<StorageInfo>();

        // When opening failed, the loop sees no hardware and the snapshot holds only the RAM
        // figure.
        foreach (var hw in _computer?.Hardware ?? new List<IHardware>())
        {
            if (hw.HardwareType == HardwareType.Storage && !storage) continue;
            // Hardware whose Update throws is skipped entirely. A failing sub-hardware only loses
            // its own sensors.
            try { hw.Update(); } catch { continue; }
            var sensors = hw.Sensors.Concat(hw.SubHardware.SelectMany(Sub)).ToList();
            switch (hw.HardwareType)
            {
                case HardwareType.Cpu:
                    // The ??= keeps the first CPU or GPU that gives a valid value, so on
                    // multi-socket or multi-GPU systems later devices only feed the Temps list.
                    cpuTemp ??= CpuTemperature(sensors);
                    // Load uses the range 0 to 100, so an idle 0% reading is kept. The default
                    // minimum of 1 would drop it.
                    cpuLoad ??= Valid(sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name == "CPU Total")?.Value, 0, 100);
                    break;
                case HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel:
                    gpuTemp ??= Valid(sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name == "GPU Core")?.Value);
                    break;
                case HardwareType.Storage:
                    disks.Add(new StorageInfo(hw.Name,
                        Valid(sensors.FirstOrDefault(s => s.SensorType == SensorType.Level && s.Name == "Life")?.Value, 0, 100),
                        Valid(sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && !IsLimit(s.Name))?.Value)));
                    break;
            }
            foreach (var s in sensors)
            {
                if (s.SensorType == SensorType.Temperature && !IsLimit(s.Name) && Valid(s.Value) is { } t)
                    temps.Add(new NamedValue(Label(hw, s), MathF.Round(t, 1)));
                else if (s.SensorType == SensorType.Fan && s.Value is { } rpm && rpm > 0 && rpm < 20000)
                    fans.Add(new NamedValue(Label(hw, s), MathF.Round(rpm)));
            }
        }

        // The caps of 64 temperatures and 32 fans keep the first entries in hardware order.
        return new Snapshot(cpuTemp, cpuLoad, MemoryLoad(), gpuTemp, temps.Take(64).ToList(), fans.Take(32).ToList(), disks);
    }

    /// <summary>The package or Tctl/Tdie reading by preference, otherwise the hottest core or CCD.</summary>
    static float? CpuTemperature(List<ISensor> sensors)
    {
        var temps = sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();

        // The first of these names that is present decides the result, even if its value is out of
        // range and Valid returns null.
        foreach (var name in new[] { "CPU Package", "Core (Tctl/Tdie)", "Core (Tdie)", "Core (Tctl)", "CPU Cores" })
            if (temps.FirstOrDefault(s => s.Name == name) is { } best)
                return Valid(best.Value);

        // Max over nullable floats ignores nulls and gives null when none remain, such as when no
        // Core or CCD sensor exists.
        return temps.Where(s => s.Name.StartsWith("Core", StringComparison.Ordinal) || s.Name.StartsWith("CCD", StringComparison.Ordinal))
            .Select(s => Valid(s.Value)).Max();
    }

    /// <summary>
    /// Excludes threshold sensors such as a Warning or Critical temperature, which report fixed
    /// limits rather than readings.
    /// </summary>
    static bool IsLimit(string name) => name.Contains("Warning", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Critical", StringComparison.OrdinalIgnoreCase) || name.Contains("Limit", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Resolution", StringComparison.OrdinalIgnoreCase);

    static string Label(IHardware hw, ISensor s)
    {
        var l = hw.Name + " - " + s.Name;
        // Labels longer than 80 characters are cut, not ellipsized.
        return l.Length <= 80 ? l : l[..80];
    }

    /// <summary>
    /// Defaults fit temperatures: 45.26 becomes 45.3, while 0, 151 and NaN become null.
    /// </summary>
    static float? Valid(float? value, float min = 1, float max = 150) =>
        value is { } v && !float.IsNaN(v) && v >= min && v <= max ? MathF.Round(v, 1) : null;

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    public static float? MemoryLoad()
    {
        // Length must be filled with the structure size before the call, or Windows rejects the
        // request.
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // Worked from physical bytes, not the MemoryLoad field: 16 GiB total and 4 GiB available
        // give 75.0.
        return !GlobalMemoryStatusEx(ref m) || m.TotalPhys == 0 ? null : MathF.Round(100f * (m.TotalPhys - m.AvailPhys) / m.TotalPhys, 1);
    }

    /// <summary>Installed RAM in GiB (binary), or 0 if Windows did not answer.</summary>
    public static double TotalMemoryGb()
    {
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // 17179869184 bytes divided by 2^30 gives 16.0.
        return !GlobalMemoryStatusEx(ref m) ? 0 : Math.Round(m.TotalPhys / 1073741824.0, 1);
    }

    /// <summary>Drop the sensor handles so the next read reopens them.</summary>
    public void Reopen()
    {
        using (var _ = _gate.EnterScope())
        {
            try { _computer?.Close(); } catch { }
            _computer = null;
            // Clearing _opened is what makes the next Read call EnsureOpen again.
            _opened = false;
        }
    }

    public void Dispose()
    {
        // Dispose leaves _opened set, so a later Read does not reopen and reports only RAM.
        lock (_gate)
        {
            try { _computer?.Close(); } catch { }
            _computer = null;
        }
    }

    public sealed record StorageInfo(string Name, float? LifePct, float? TempC);

    public sealed record Snapshot(float? CpuTemp, float? CpuLoad, float? RamPct, float? GpuTemp,
        List<NamedValue> Temps, List<NamedValue> Fans, List<StorageInfo> Storage);
}
