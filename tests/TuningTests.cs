/*
 * GpuTuning.Select through a probe of the test's: each (adapter key + tier) gives a list of P95
 * readings, one per probe, the last repeating; a negative reading throws, and 0 or NaN comes
 * with a handle. Every test checks that only the returned handle is left open.
 */
using System.IO;

namespace Separatit.Tests;

public class TuningTests : IDisposable
{
    static readonly GpuAdapter Small = new("1", "Small", "ks", 4, 8), Big = new("2", "Big", "kb", 8, 8);

    sealed class Rig(params (string Pair, double[] P95)[] table)
    {
        internal readonly List<string> Calls = [];
        internal readonly HashSet<nint> Open = [];
        nint next;

        internal (nint, double) Probe(GpuAdapter adapter, int tier)
        {
            var pair = adapter.Key + tier;
            var readings = Array.Find(table, t => t.Pair == pair).P95 ?? throw new KeyNotFoundException(pair);
            var p95 = readings[Math.Min(Calls.Count(c => c == pair), readings.Length - 1)];
            Calls.Add(pair);
            if (p95 < 0) throw new InvalidOperationException("failed " + pair);
            Open.Add(++next);
            return (next, p95);
        }

        internal void Close(nint handle) => Assert.True(Open.Remove(handle));

        internal nint Select(GpuTuning tuning, GpuChoice? cached = null, bool exhaustive = false, int? tier = null)
        {
            var handle = tuning.Select(cached!, exhaustive, Probe, Close, tier);
            Assert.Equal([handle], Open);
            return handle;
        }
    }

    // Local app data points at a fresh temporary folder while a test runs; Save is called only
    // when that took effect (not on Windows), so no test writes outside it.
    readonly string? appData;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string? saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TuningTests()
    {
        if (OperatingSystem.IsWindows()) return;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) == dir) appData = dir;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PicksTheFirstFittingPairOfTheTopTierAndCachesIt()
    {
        var rig = new Rig(("kb2", [70]), ("ks2", [60]));
        var tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning);
        Assert.Equal(["kb2", "ks2"], rig.Calls);
        Assert.Equal(new GpuChoice("ks", 2), tuning.Selected);
        if (appData == null) return;
        tuning.Save("sig");
        Assert.Equal(new GpuChoice("ks", 2), GpuTuning.Read("sig"));
        Assert.Null(GpuTuning.Read("other"));
    }

    [Fact]
    public void CachedPairsAndRequestedTier()
    {
        // A cached pair that fits wins without the tier loop, and Save writes nothing for it.
        var rig = new Rig(("ks1", [100]));
        var tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning, new GpuChoice("ks", 1));
        Assert.Equal(["ks1"], rig.Calls);
        Assert.True(tuning.UsedCache);
        if (appData != null) tuning.Save("sig");
        Assert.Null(GpuTuning.Read("sig"));

        // A cached pair over budget is kept, and the tier loop does not probe it again.
        rig = new Rig(("kb2", [70]), ("ks2", [75]), ("kb1", [100]), ("ks1", [120]));
        tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning, new GpuChoice("kb", 2));
        Assert.Equal(["kb2", "ks2", "kb1", "ks1", "kb1"], rig.Calls);
        Assert.False(tuning.UsedCache);

        // A requested tier limits the search, a cached pair outside it is not tried, and its pick
        // is not cached for Automatic.
        rig = new Rig(("kb1", [100]), ("ks1", [80]));
        tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning, new GpuChoice("kb", 2), tier: 1);
        Assert.Equal(["kb1", "ks1"], rig.Calls);
        if (appData != null) tuning.Save("tier");
        Assert.Null(GpuTuning.Read("tier"));
    }

    [Fact]
    public void LowerTiersFailedConfirmationsAndOverBudgetFallThrough()
    {
        // Tier 2 runs over budget on both; in tier 1 Big reads faster but fails to confirm.
        var rig = new Rig(("kb2", [90]), ("ks2", [75]), ("kb1", [90, 150]), ("ks1", [100]));
        var tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning);
        Assert.Equal(["kb2", "ks2", "kb1", "ks1", "kb1", "ks1"], rig.Calls);
        Assert.Equal(new GpuChoice("ks", 1), tuning.Selected);

        // Nothing fits: by load, Small at tier 2 fails to run again (a handle with a NaN reading),
        // so Big at tier 1 wins over budget and Save writes nothing.
        rig = new Rig(("kb2", [90]), ("ks2", [66, double.NaN]), ("kb1", [150]), ("ks1", [170]), ("kb0", [250]), ("ks0", [-1]));
        tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning);
        Assert.Equal(["kb2", "ks2", "kb1", "ks1", "kb0", "ks0", "ks2", "kb1"], rig.Calls);
        Assert.Equal(new GpuChoice("kb", 1), tuning.Selected);
        if (appData != null) tuning.Save("over");
        Assert.Null(GpuTuning.Read("over"));

        // Exhaustive ignores the cache and measures every pair; 0.7 at budget 160 beats 0.5 at 240.
        rig = new Rig(("kb2", [90]), ("ks2", [90]), ("kb1", [112]), ("ks1", [-1]), ("kb0", [200]), ("ks0", [120]));
        tuning = new GpuTuning([Small, Big]);
        rig.Select(tuning, new GpuChoice("ks", 0), exhaustive: true);
        Assert.Equal(["kb2", "ks2", "kb1", "ks1", "kb0", "ks0", "kb1"], rig.Calls);
        Assert.Equal(new GpuChoice("kb", 1), tuning.Selected);
    }

    [Fact]
    public void AllProbesFailingThrowsTheLastError()
    {
        var rig = new Rig(("kb2", [-1]), ("ks2", [-1]), ("kb1", [-1]), ("ks1", [-1]), ("kb0", [-1]), ("ks0", [0]));
        var error = Assert.Throws<InvalidOperationException>(() => new GpuTuning([Small, Big]).Select(null!, false, rig.Probe, rig.Close));
        Assert.Equal("Invalid GPU step measurement.", error.Message);
        Assert.Empty(rig.Open);
        error = Assert.Throws<InvalidOperationException>(() => new GpuTuning([]).Select(null!, false, rig.Probe, rig.Close));
        Assert.Equal("No Vulkan profile could run the model.", error.Message);
    }
}
