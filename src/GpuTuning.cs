/*
 * Picks a Vulkan adapter and preset tier for the model by timing trial runs through a
 * caller-supplied probe, and stores the choice in a JSON file under local app data. A caller
 * computes Signature for the model, passes Read's result to Select as the cached choice, then
 * calls Save with the same signature. Select fills Selected, UsedCache and Attempts, which Save
 * and callers read afterwards. Select holds at most one probed handle at a time and returns only
 * the winning one to the caller.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Separatit;

sealed class GpuTuning(IReadOnlyList<GpuAdapter> adapters)
{
    /// <summary>
    /// A run fits when its P95 is at most this fraction of the preset budget: with budget 80, a P95
    /// of 60 gives load 0.75 and fits, while 70 gives 0.875 and does not.
    /// </summary>
    internal const double Headroom = 0.8;

    /// <summary>
    /// Set by Select only when the winner fit within Headroom and no tier was requested, so Save
    /// never stores a choice that ran over budget or one Automatic did not make.
    /// </summary>
    private bool canCache;

    internal static string CacheFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Separatit", "gpu-profile.json");

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        internal byte AcLine;
        internal byte BatteryFlag;
        internal byte BatteryPercent;
        internal byte BatterySaver;
        internal uint BatteryLife;
        internal uint FullLife;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);

    internal IReadOnlyList<GpuAdapter> Adapters { get; } = adapters;
    internal GpuChoice Selected { get; private set; }
    internal bool UsedCache { get; private set; }
    internal List<GpuAttempt> Attempts { get; } = [];

    /// <summary>
    /// Hashes the module version id, the model file's size and write time, the AC-line and
    /// battery-saver bytes, and the ordinally sorted adapter keys. A change to any of these stops a
    /// cached choice from matching, but a change in adapter enumeration order does not.
    /// </summary>
    internal string Signature(string modelPath)
    {
        var model = new FileInfo(modelPath);
        var adapters = string.Join("|", Adapters.Select(a => a.Key).Order(StringComparer.Ordinal));
        string power;
        if (OperatingSystem.IsWindows() && GetSystemPowerStatus(out PowerStatus status))
        {
            power = $"{status.AcLine}/{status.BatterySaver}";
        }
        else
        {
            power = "";
        }
        var value = $"{typeof(GpuTuning).Module.ModuleVersionId}|{model.Length}|{model.LastWriteTimeUtc.Ticks}|{power}|{adapters}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal static GpuChoice Read(string signature)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(CacheFile));
            // A missing, unreadable or malformed file, a JSON null, or a different signature all
            // give null, so the caller tunes from scratch.
            return saved?.Signature == signature ? saved.Choice : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Save(string signature)
    {
        // Nothing is written for a choice read back from the cache, for one that ran over Headroom
        // or for one limited to a requested tier, which Automatic would otherwise read back.
        if (Selected == null || !canCache || UsedCache) return;
        var file = CacheFile;
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(temp, JsonSerializer.Serialize(new Saved(signature, Selected)));
            // The cache is written to a uniquely named temp file and then moved over the target,
            // so it is replaced whole rather than rewritten in place; the finally removes the temp
            // file if the move did not happen.
            File.Move(temp, file, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        finally
        {
            try { File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// probe returns a handle and its P95 for an adapter and tier, and close frees a handle.
    /// requestedTier limits the search to that preset. exhaustive skips both the cache and the
    /// per-tier early exit, and measures every pair before picking.
    /// </summary>
    internal nint Select(GpuChoice cached, bool exhaustive, Func<GpuAdapter, int, (nint Handle, double P95)> probe, Action<nint> close, int? requestedTier = null)
    {
        var presets = Presets.Where(preset => requestedTier is not { } tier || preset.Tier == tier).ToArray();
        var measured = new List<Candidate>();
        nint held = 0;
        Candidate current = null;

        void CloseHeld()
        {
            if (held != 0) close(held);
            held = 0;
            current = null;
        }

        Candidate Measure(GpuAdapter adapter, int tier, int budget)
        {
            CloseHeld();
            try
            {
                var result = probe(adapter, tier);
                // Stored before validation so that an open handle with a bad reading is still
                // closed in the catch.
                held = result.Handle;
                if (result.Handle == 0 || !double.IsFinite(result.P95) || result.P95 <= 0) throw new InvalidOperationException("Invalid GPU step measurement.");
                Attempts.Add(new(adapter.Name, budget, Math.Round(result.P95, 2), null));
                return current = new(adapter, tier, budget, result.P95);
            }
            catch (InvalidOperationException e)
            {
                Attempts.Add(new(adapter.Name, budget, null, e.Message));
                CloseHeld();
                return null;
            }
        }

        nint Winner(Candidate winner)
        {
            Selected = new(winner.Adapter.Key, winner.Tier);
            canCache = winner.Load <= Headroom && requestedTier is null;
            var handle = held;
            // Clearing held hands the winning handle to the caller, so the finally's CloseHeld
            // leaves it open.
            held = 0;
            return handle;
        }

        try
        {
            // Adapters with the most available memory are tried first; ties break on key so the
            // order is stable.
            var adapters = Adapters.OrderByDescending(a => a.AvailableBytes).ThenBy(a => a.Key, StringComparer.Ordinal).ToArray();
            if (!exhaustive && cached != null)
            {
                var adapter = adapters.FirstOrDefault(a => a.Key == cached.AdapterKey);
                if (adapter is not null)
                {
                    var preset = presets.FirstOrDefault(p => p.Tier == cached.Tier);
                    // A tier missing from presets yields the default tuple, whose budget is zero,
                    // so the cached path is skipped.
                    if (preset.Budget > 0)
                    {
                        var hit = Measure(adapter, preset.Tier, preset.Budget);
                        if (hit is { Load: <= Headroom })
                        {
                            UsedCache = true;
                            return Winner(hit);
                        }
                        // A cached pair that runs but over budget is kept, so the tier loop does
                        // not probe it again.
                        if (hit != null) measured.Add(hit);
                    }
                }
            }

            foreach (var (tier, budget) in presets)
            {
                foreach (var adapter in adapters)
                {
                    if (measured.Any(c => c.Tier == tier && c.Adapter == adapter)) continue;
                    var candidate = Measure(adapter, tier, budget);
                    if (candidate != null) measured.Add(candidate);
                }
                if (exhaustive) continue;
                // Fitting candidates of this tier are confirmed fastest first. Each fresh Measure
                // closes the handle still held, so only the one in current is reused without
                // probing again. A failed confirmation drops the old entry and keeps any new
                // reading.
                foreach (var winner in measured.Where(c => c.Tier == tier && c.Load <= Headroom).OrderBy(c => c.P95).ToArray())
                {
                    var result = winner == current ? current : Measure(winner.Adapter, tier, budget);
                    if (result is { Load: <= Headroom })
                        return Winner(result);
                    measured.Remove(winner);
                    if (result is not null) measured.Add(result);
                }
            }

            // Fitting candidates come first, ordered by smallest budget and then lowest load;
            // over-budget ones follow, ordered by load. For example, load 0.7 at budget 160 beats
            // 0.5 at 240. The first that runs again wins even over Headroom, which leaves canCache
            // false.
            foreach (var winner in measured.OrderBy(c => c.Load > Headroom).ThenBy(c => c.Load <= Headroom ? c.Budget : int.MaxValue).ThenBy(c => c.Load).ToArray())
            {
                var result = winner == current ? current : Measure(winner.Adapter, winner.Tier, winner.Budget);
                if (result != null) return Winner(result);
            }

            // Uses the last attempt's error, or a generic message when there were no attempts or
            // the last one had no error.
            throw new InvalidOperationException(Attempts.LastOrDefault()?.Error ?? "No Vulkan profile could run the model.");
        }
        finally
        {
            CloseHeld();
        }
    }

    /// <summary>
    /// Tried in this order, starting with the highest tier and the tightest budget.
    /// </summary>
    internal static readonly (int Tier, int Budget)[] Presets = [(2, 80), (1, 160), (0, 240)];

    sealed record Candidate(GpuAdapter Adapter, int Tier, int Budget, double P95)
    {
        internal double Load => P95 / Budget;
    }

    sealed record Saved(string Signature, GpuChoice Choice);
}
