/*
 * The --test-gpu check. Run opens a separator as the mixer does with the engine on Automatic,
 * probing every adapter and preset again, feeds it three seconds of generated stereo audio in
 * 256-frame blocks at the pace of real time, and writes what it saw as a plain-text report: the
 * adapters, the tuning attempts and choice, the device, the delay, the Vulkan details and the
 * stream's statistics. The result is 0 when a separator opened and ran and 1 otherwise, with the
 * failure in the report; the stream is closed on every path.
 */
using System.IO;

namespace Separatit;

internal static class GpuDiagnostics
{
    private const int Block = AudioMixer.FramesPerBlock, Seconds = 3;

    internal static int Run(string logPath)
    {
        var report = new DiagnosticLog();
        GpuTuning? tuning = null;
        nint stream = 0;
        var result = 1;
        try
        {
            report.Record("discrete_gpu=" + (NativeAudio.DiscreteGpu() ?? "none"));
            stream = NativeAudio.OpenSelectedSeparator(EngineMode.Automatic, out tuning, exhaustive: true);
            Tuning(report, tuning);
            report.Record("device=" + NativeAudio.DeviceLabel(stream));
            report.Record(FormattableString.Invariant($"delay_frames={NativeAudio.sep_split_delay(stream)}"));
            report.Record("vulkan=" + (NativeAudio.VulkanInfo(stream) ?? "none"));
            Feed(stream);
            report.Record(FormattableString.Invariant(
                $"seconds={Seconds}, steps={NativeAudio.sep_split_steps(stream)}, total_ms={NativeAudio.sep_split_total_ms(stream):F1}, p95_ms={NativeAudio.sep_split_p95_ms(stream):F2}, step_audio_ms={NativeAudio.sep_split_step_audio_ms(stream):F2}, starved={NativeAudio.sep_split_starved(stream)}, peak_model_bytes={NativeAudio.sep_split_peak_model_bytes(stream)}"));
            if (NativeAudio.sep_split_p95_profile(stream, out var profile) != 0)
                report.Record(FormattableString.Invariant(
                    $"p95_profile, total_ms={profile.TotalMs:F2}, analysis_ms={profile.AnalysisMs:F2}, prepare_ms={profile.PrepareMs:F2}, compute_ms={profile.ComputeMs:F2}, readback_ms={profile.ReadbackMs:F2}, masks_ms={profile.MasksMs:F2}, synthesis_ms={profile.SynthesisMs:F2}, publish_ms={profile.PublishMs:F2}"));
            result = 0;
        }
        catch (Exception e)
        {
            // A failed open keeps the attempts made so far, which say why no adapter was taken.
            if (stream == 0 && tuning is not null) Tuning(report, tuning);
            report.Record($"failed, {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            if (stream != 0) NativeAudio.sep_split_close(stream);
        }
        File.WriteAllText(logPath, report.ToString());
        return result;
    }

    /// <summary>tuning is null on the explicit CPU path and has no attempts when no adapter exists.</summary>
    private static void Tuning(DiagnosticLog report, GpuTuning? tuning)
    {
        if (tuning is null) { report.Record("tuning=none"); return; }
        foreach (var attempt in tuning.Attempts)
            report.Record(FormattableString.Invariant($"attempt, device={attempt.Device}, budget_ms={attempt.BudgetMs}, ")
                + (attempt.Error is null ? FormattableString.Invariant($"p95_ms={attempt.P95Ms:F2}") : "error=" + attempt.Error));
        report.Record(FormattableString.Invariant(
            $"selected={(tuning.Selected is { } choice ? $"{choice.AdapterKey} tier {choice.Tier}" : "none")}, used_cache={tuning.UsedCache}"));
    }

    /// <summary>
    /// A 220 Hz tone in the centre, 330 Hz on the left only and 495 Hz on the right only, paced
    /// like the mixer's own loop when it has no output device.
    /// </summary>
    private static void Feed(nint stream)
    {
        var left = new float[Block];
        var right = new float[Block];
        var stems = new float[Block * 8];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 0; frame < Seconds * AudioMixer.Rate; frame += Block)
        {
            while (frame > clock.Elapsed.TotalSeconds * AudioMixer.Rate) Thread.Sleep(2);
            for (var index = 0; index < Block; index++)
            {
                var time = (frame + index) / (double)AudioMixer.Rate;
                var centre = 0.3 * Math.Sin(2 * Math.PI * 220 * time);
                left[index] = (float)(centre + 0.2 * Math.Sin(2 * Math.PI * 330 * time));
                right[index] = (float)(centre + 0.2 * Math.Sin(2 * Math.PI * 495 * time));
            }
            if (NativeAudio.sep_split_process(stream, left, right, Block, stems) < 0)
                throw new IOException(NativeAudio.StreamError(stream));
        }
    }
}
