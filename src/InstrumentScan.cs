/*
 * Finds VST plugin files in the standard install folders and lists each one's instruments by
 * starting this same executable with --probe, the plugin path and a temporary output path, then
 * reading the JSON id/name array left in that file. Paths yields candidates lazily. Probe handles
 * one path at a time and turns a failed start, a timeout, a nonzero exit or unreadable output into
 * an empty array, deleting the file in every case.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Separatit;

static class InstrumentScan
{
    /// <summary>
    /// Shape of one entry in the child's JSON output; the attributes map the lowercase keys id and
    /// name.
    /// </summary>
    record Class(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name);

    internal static IEnumerable<string> Paths()
    {
        // A bundled VST3 is a folder, so we walk for it.
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        (string directory, string pattern)[] locations =
        [
            (Path.Combine(common, "VST3"), "*.vst3"),
            (Path.Combine(local, "Programs", "Common", "VST3"), "*.vst3"),
            (Path.Combine(programFiles, "VstPlugins"), "*.dll"),
            (Path.Combine(programFiles, "Steinberg", "VstPlugins"), "*.dll"),
        ];
        // The walk goes at most eight levels deep, and unreadable folders are skipped instead of
        // ending it.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 8 };
        foreach (var (directory, pattern) in locations)
            if (Directory.Exists(directory))
                foreach (var path in Directory.EnumerateFileSystemEntries(directory, pattern, options))
                    // Skip the entries inside a VST3 bundle's Contents folder.
                    if (pattern != "*.vst3" || !path.Contains($"{Path.DirectorySeparatorChar}Contents{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                        yield return path;
    }

    internal static async Task<Instrument[]> Probe(string path)
    {
        // A plugin that hangs or crashes must not freeze the app, so it is probed in a child process.
        var output = Path.Combine(Path.GetTempPath(), $"Separatit-plugin-{Guid.NewGuid():N}.json");
        try
        {
            var child = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            child.ArgumentList.Add("--probe");
            child.ArgumentList.Add(path);
            child.ArgumentList.Add(output);
            using var process = Process.Start(child);
            if (process is null) return [];
            // A child still running after eight seconds is killed and awaited, so the finally
            // block can delete its file.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try { await process.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException)
            {
                if (!process.HasExited) process.Kill();
                await process.WaitForExitAsync();
                return [];
            }
            if (process.ExitCode != 0 || !File.Exists(output)) return [];
            // Entries with blank names are discarded, and each kept entry carries the probed path.
            return (JsonSerializer.Deserialize<Class[]>(await File.ReadAllTextAsync(output)) ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => new Instrument(path, item.Id, item.Name))
                .ToArray();
        }
        catch (IOException) { return []; }
        catch (JsonException) { return []; }
        finally { if (File.Exists(output)) File.Delete(output); }
    }
}
