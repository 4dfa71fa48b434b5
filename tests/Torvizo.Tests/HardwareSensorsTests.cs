/*
 * Tests that HardwareSensors returns CPU load, memory use and temperatures within plausible
 * ranges.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class HardwareSensorsTests
{
    [Fact]
    public void ReadGivesSnapshotWithMemoryAndCpuLoad()
    {
        using var sensors = new HardwareSensors();
        var snapshot = sensors.Read(storage: true);
        // The load is measured between two reads.
        for (var until = DateTime.UtcNow.AddSeconds(30); snapshot.CpuLoad is null && DateTime.UtcNow < until; Thread.Sleep(50))
            snapshot = sensors.Read(storage: true);
        Assert.InRange(snapshot.CpuLoad!.Value, 0, 100);
        Assert.InRange(snapshot.RamPct!.Value, 0.1f, 100);
        Assert.True(HardwareSensors.TotalMemoryGb() > 0);
        // Assert.All also passes when no temperature sensor is present.
        Assert.All(snapshot.Temps, t => Assert.InRange(t.Value, 1, 150));
    }
}
