/*
 * Route holds one captured process's routing settings and derives from them which devices open
 * exclusively, whether an endpoint is captured and whether anything renders. SeparationHealth
 * takes a running gap-frame total at each check. SeparationOverload is an IOException whose
 * Describe formats its device, missing milliseconds, p95 and budget through Labels.
 */
using System.IO;

namespace Separatit;

record Route(
    uint Process,
    string? IsolationEndpoint,
    string? Output,
    bool Separate,
    bool Jam,
    string? Input,
    int InputChannel,
    int MidiDevice,
    bool ComputerKeys,
    VstInstrument? Instrument,
    bool SendToCable,
    bool SynthDrums = false,
    EngineMode Engine = EngineMode.Automatic,
    bool RedirectPlayer = false,
    SeparationTier Tier = SeparationTier.Automatic,
    bool RecordInputOnly = false,
    bool ExclusiveAudio = false)
{
    internal bool HardwareMonitoredInput => RecordInputOnly && Jam && Input != null && !SendToCable;
    internal bool PlaysInstrument => Jam && (ComputerKeys || MidiDevice >= 0);
    internal bool ExclusiveInput => ExclusiveAudio && Jam && Input != null && !SendToCable;
    /// <summary>
    /// Output is exclusive only with an isolation endpoint, no cable, and a live player: an
    /// instrument, or an input that is not record-only.
    /// </summary>
    internal bool ExclusiveOutput => ExclusiveAudio && IsolationEndpoint != null
        && !SendToCable && (PlaysInstrument || Jam && Input != null && !RecordInputOnly);
    internal bool HasMonitor => IsolationEndpoint != null || SendToCable;
    internal bool RendersAudio => Separate || HasMonitor
        || Jam && (Input != null || ComputerKeys || MidiDevice >= 0);
    /// <summary>
    /// Process 0 captures the endpoint even with process loopback; any other process only without
    /// it.
    /// </summary>
    internal bool CaptureEndpoint(bool processLoopback) =>
        IsolationEndpoint != null && (Process == 0 || !processLoopback);
};

sealed class SeparationOverload(string device, double missingMs, double p95, double budget)
    : IOException("separation overload")
{
    internal string Describe(Labels labels) =>
        labels.Get("separationOverload", device, missingMs, p95, budget);
}

/// Accumulates gap frames across successive health intervals. Only loss that
/// persists over two consecutive intervals reports overload.
sealed class SeparationHealth
{
    internal long MissingFrames { get; private set; }
    /// <summary>
    /// The first check falls at 144000 frames, and each call moves it 48000 later.
    /// </summary>
    internal long NextCheck { get; private set; } = 144_000;
    long? previousTotal;
    long previousGap;

    /// <summary>
    /// With totals 0, 30000, 60000, the calls return false, false, true, and MissingFrames becomes
    /// 0, 30000, 60000.
    /// </summary>
    internal bool Overloaded(long total)
    {
        var deltaFromPrevious = previousTotal == null ? 0 : total - previousTotal.Value;
        var sustained = deltaFromPrevious > 24_000 && previousGap > 24_000;
        MissingFrames = previousGap + deltaFromPrevious;
        previousGap = deltaFromPrevious;
        previousTotal = total;
        NextCheck += 48_000;
        return sustained;
    }
}
