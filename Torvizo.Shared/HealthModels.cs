using System;

namespace Torvizo.Shared;

/// <summary>
/// Both timestamp parameters default to null, so callers may omit them.
/// </summary>
public record HealthTemps(bool Sensors, float? CpuNow, float? CpuAvg, float? CpuMax,
    float? GpuMax, float? CpuLoadAvg, float? RamPctAvg,
    DateTimeOffset? CpuMaxAt = null, DateTimeOffset? GpuMaxAt = null);

public record DiskHealth(string Name, string Media, string Health, bool? PredictFailure,
    float? LifePct, float? TempC, double SizeGb);

/// <summary>One fixed volume's capacity.</summary>
public record VolumeHealth(string Letter, string Label, double TotalGb, double FreeGb);

/// <summary>Laptop battery capacity / charge.</summary>
public record BatteryHealth(int? CapacityPct, int? ChargePct);

/// <summary>A recent notable system event.</summary>
public record EventItem(DateTimeOffset At, string Source, int Id, string Text);

/// <summary>Counts in a window + the most recent notable events.</summary>
public record EventSummary(int BlueScreens, int UnexpectedShutdowns, int DiskErrors,
    int DiskWarnings, List<EventItem> Recent);

/// <summary>Antivirus + firewall + BitLocker posture.</summary>
public record SecurityHealth(string? Antivirus, bool? AvEnabled, bool? RealTime,
    DateTimeOffset? SignatureAt, DateTimeOffset? LastScanAt, int ActiveThreats,
    bool? FirewallOn, bool? BitLocker);

/// <summary>Backup posture — when last completed and whether the last run failed.</summary>
public record BackupHealth(string Source, DateTimeOffset? LastOk, bool LastFailed, string Detail);
