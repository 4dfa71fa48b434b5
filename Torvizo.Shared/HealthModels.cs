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
