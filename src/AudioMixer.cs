/*
 * Mixes the separated parts of the playing audio with the player's microphone and instrument into
 * one 48 kHz stereo float stream, and records practice takes from it. Configure serializes route
 * changes, stops the previous worker and starts a long-running audio thread that runs either Run
 * or RunSilentRecording. Run opens the devices, the separator and the instruments, then Mix
 * produces blocks through Produce, paced by the output endpoint or by a stopwatch. The UI thread
 * and the audio thread share faders, meters, statistics and the queued MIDI messages through
 * volatile and interlocked fields. A route stop that was not requested through cancellation
 * interrupts the active recording and raises Failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Separatit;

/// <summary>One mixer for backing audio, virtual-device analysis and local jamming.</summary>
internal sealed class AudioMixer : IDisposable
{
    /// <summary>
    /// COM must be initialized on the audio thread before the device enumerator and the capture and
    /// render streams are used there.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, int mode);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();

    /// <summary>
    /// The shared mix format is 48 kHz stereo IEEE float, and Rate and the block sizes below assume
    /// it.
    /// </summary>
    internal static readonly WaveFormat MixFormat = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
    internal const int Rate = 48_000;
    /// <summary>
    /// The default block is 256 frames, about 5.3 ms at 48 kHz, and the meter decay is scaled
    /// against it.
    /// </summary>
    internal const int FramesPerBlock = 256;
    internal static readonly string[] Names = { "Vocals", "Bass", "Drums", "Other", "Sing/Jam" };
    // A separated slice summed with its neighbouring slices can overshoot.
    // Trim the vector once before the fader, without muting that source on its own.
    /// <summary>
    /// 10^-0.1 is about 0.794, a cut of 2 dB applied to every stem gain.
    /// </summary>
    private static readonly float StemTrim = MathF.Pow(10f, -0.1f);
    /// <summary>
    /// Per-track fader levels in percent, indexed like Names, from 0 to 150, so a track can reach a
    /// gain of 1.5.
    /// </summary>
    private readonly int[] volumes = { 100, 100, 100, 100, 100 };
    /// <summary>
    /// 1 means muted. Ints let the audio thread read these with Volatile.Read.
    /// </summary>
    private readonly int[] muted = new int[5];
    private int masterVolume = 100;
    private PlayerRouting playerRouting;
    private readonly float[] peaks = new float[5];
    internal DiagnosticLog Diagnostics { get; } = new();
    /// <summary>
    /// Reports the separator's latest statistics, which Produce publishes at each health check.
    /// </summary>
    internal string? DiagnosticPlayback => !SeparationRunning ? "Separation: off"
        : FormattableString.Invariant($"Playback: separating, missed_frames={Volatile.Read(ref _missedFrames)}, p95_ms={Volatile.Read(ref _stepP95):F1}, budget_ms={Volatile.Read(ref _stepBudget):F1}");
    internal int InputDelayFrames => Volatile.Read(ref _inputDelayFrames);
    /// <summary>
    /// True only if a non-silent backing block was seen in the last 1.4 s. Starting from
    /// long.MinValue keeps it false until the first sound arrives.
    /// </summary>
    internal bool ReceivingSound => Volatile.Read(ref _lastInputTick) >= Environment.TickCount64 - 1_400;
    private float _inputPeak;
    private long _missedFrames;
    private double _stepP95;
    private double _stepBudget;
    /// <summary>
    /// -1 means no microphone delay has been measured yet. StopRoute and Run's cleanup reset it to
    /// -1.
    /// </summary>
    private int _inputDelayFrames = -1;
    /// <summary>
    /// Each entry packs a MIDI message as status &lt;&lt; 16 | data1 &lt;&lt; 8 | data2.
    /// </summary>
    private readonly ConcurrentQueue<uint> midi = new();
    /// <summary>
    /// Holds one permit, so only one Configure runs at a time.
    /// </summary>
    private readonly SemaphoreSlim changes = new(1);
    private CancellationTokenSource? cancellation;
    private Task? worker;
    private Route? applied;
    private OutputRecording? recording;
    private TaskCompletionSource? monitorFadeOut;
    private readonly PreparedSeparator models = new();
    internal Task Preload(EngineMode mode, SeparationTier tier) => models.Preload(mode, tier);
    internal volatile bool SeparationRunning;
    private long _lastInputTick = long.MinValue;
    internal event Action<Route, Exception>? Failed;
    internal event Action<OutputRecording>? RecordingInterrupted;
    internal volatile bool ExclusiveUnavailable;
    internal string? ActiveDevice { get; private set; }
    internal int LatencyMilliseconds { get; private set; }

    public AudioMixer(PlayerRouting playerRouting) => this.playerRouting = playerRouting;

    internal void SetTrack(int index, int volume, bool mute)
    {
        // Throws for an index outside 0 to 4. The audio thread picks the new level up as a ramp
        // target on its next block.
        Volatile.Write(ref volumes[index], Math.Clamp(volume, 0, 150)); Volatile.Write(ref muted[index], mute ? 1 : 0);
    }

    internal float Peak(int index) => Volatile.Read(ref peaks[index]);
    internal float TakeInputPeak() => Interlocked.Exchange(ref _inputPeak, 0f);
    /// <summary>
    /// Mute is stored as a volume of 0, and the master is capped at 100 rather than 150.
    /// </summary>
    internal void SetMaster(int volume, bool muted) => Volatile.Write(ref masterVolume, muted ? 0 : Math.Clamp(volume, 0, 100));
    /// <summary>
    /// Velocity 0 becomes note-off (0x80), otherwise note-on (0x90), on the first MIDI channel.
    /// Note 60 at velocity 100 packs to 0x903C64.
    /// </summary>
    internal void Note(int note, int velocity) => midi.Enqueue((uint)(((velocity == 0 ? 0x80 : 0x90) << 16) | (note << 8) | velocity));
    internal void Midi(uint message) => midi.Enqueue(message);

    /// <summary>
    /// Keeps the largest finite peak since the last TakeInputPeak. The compare-exchange loop
    /// retries when another thread raised the value in between, and it stops as soon as the stored
    /// value is not lower.
    /// </summary>
    private void RecordInputPeak(float peak)
    {
        if (!float.IsFinite(peak)) return;
        float current = Volatile.Read(ref _inputPeak);
        while (peak > current)
        {
            float observed = Interlocked.CompareExchange(ref _inputPeak, peak, current);
            if (observed == current) return;
            current = observed;
        }
    }

    /// <summary>Starts a practice recording and configures the route that feeds it.</summary>
    internal async Task<OutputRecording> StartRecording(Route route)
    {
        // Only one take can be active. Configure is then called with the route, so that a route
        // that renders nothing still writes silence to the take.
        if (Volatile.Read(ref recording) is not null) throw new InvalidOperationException("A practice recording is already active.");
        OutputRecording take = new(); Volatile.Write(ref recording, take);
        try { await Configure(route); return take; }
        catch
        {
            // If configuring fails, the take is finished and its partial file deleted. Cleanup
            // errors are swallowed so that the original exception is rethrown.
            try { if (await FinishRecording(take) is { } partial) RecordingTake.TryDelete(partial.Path); } catch (Exception) { }
            throw;
        }
    }

    internal Task<RecordingTake> FinishRecording(OutputRecording take)
    {
        // The slot is cleared only if it still holds this take, so finishing an older take never
        // detaches a newer one.
        Interlocked.CompareExchange(ref recording, null, take);
        return take.Finish();
    }

    private void InterruptRecording(OutputRecording? take)
    {
        // RecordingInterrupted is raised only when Stop reports true.
        if (take?.Stop() == true) RecordingInterrupted?.Invoke(take);
    }

    private void RecordSamples(ReadOnlySpan<float> samples, bool splitVirtualTracks)
    {
        // A failed Append interrupts the take instead of throwing on the audio thread.
        if (Volatile.Read(ref recording) is { } take && !take.Append(samples, splitVirtualTracks))
            InterruptRecording(take);
    }

    internal async Task Configure(Route route)
    {
        await changes.WaitAsync();
        try
        {
            // Fast path: the worker is alive and the route differs from the applied one at most in
            // engine or tier. If it separates, SameSeparator (run on the thread pool) must also
            // accept the change. Only the stored route is then updated, and playback is not
            // restarted.
            if (route.RendersAudio && worker is { IsCompleted: false } && applied is not null &&
                route == applied with { Engine = route.Engine, Tier = route.Tier } &&
                (!route.Separate || await Task.Run(() => SameSeparator(route, applied))))
            {
                applied = route; return;
            }
            // One separation model must never overlap its replacement. Separation
            // also replaces the directly heard audio until the new model has a
            // complete analysis window, so a live tier change is audible for one
            // stream reconstruction instead of leaving two analyses playing at once.
            bool reconnecting = route.Separate && SeparationRunning;
            // A model change is a reconnect whose engine or tier differs. A reconnect with the
            // same model skips the connection cue later on.
            bool changingModel = reconnecting &&
                (route.Engine != applied?.Engine || route.Tier != applied?.Tier);
            // The fade request is published for Mix, which completes it after 576 frames (12 ms).
            // The 65 ms timeout stops this wait from hanging when the worker is not producing
            // blocks.
            if (changingModel && applied?.SendToCable == false)
            {
                TaskCompletionSource fadedOut = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Volatile.Write(ref monitorFadeOut, fadedOut);
                await Task.WhenAny(fadedOut.Task, Task.Delay(65));
            }
            await StopRoute();
            // Cleared after the old worker stopped, so the new Mix does not start faded out.
            Volatile.Write(ref monitorFadeOut, null);
            applied = route;
            // A route that renders nothing keeps a worker only while a recording is active. That
            // worker then writes silence to the take.
            OutputRecording? idleTake = route.RendersAudio ? null : Volatile.Read(ref recording);
            if (!route.RendersAudio && idleTake is null) return;
            cancellation = new CancellationTokenSource();
            TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            CancellationToken token = cancellation.Token;
            // Audio is part of the application's critical execution. Keeping it on a dedicated
            // thread prevents render-side pacing from competing with UI work.
            worker = Task.Factory.StartNew(() =>
                { if (idleTake is null) Run(route, !reconnecting | changingModel, token, ready); else RunSilentRecording(idleTake, token, ready); },
                token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // Run and RunSilentRecording complete ready once audio flows, or fault it on a startup
            // error, which then surfaces here while the semaphore is still held.
            await ready.Task;
        }
        finally { changes.Release(); }
    }

    private static bool SameSeparator(Route next, Route current)
    {
        // Example: two engines that route to the CPU mode match even with different tiers. Two
        // accelerated engines match only with the same tier.
        if (next.Engine == current.Engine && next.Tier == current.Tier) return true;
        EngineMode mode = NativeAudio.RoutingMode(next.Engine);
        // Accelerated providers can load different routines for a selected size.
        // CPU inference within one provider may change size.
        return mode == NativeAudio.RoutingMode(current.Engine) &&
            (mode == EngineMode.Cpu || next.Tier == current.Tier);
    }

    /// <summary>
    /// Writes silent 256-frame blocks to the take, paced to the wall clock. After 0.1 s, 4800
    /// frames are allowed, so it writes until frames passes 4800 and then waits in 3 ms steps.
    /// </summary>
    private void RunSilentRecording(OutputRecording take, CancellationToken token, TaskCompletionSource ready)
    {
        float[] empty = new float[FramesPerBlock * 2];
        Stopwatch clock = Stopwatch.StartNew();
        long frames = 0;
        // Ends on cancellation or once another take, or none, is in the recording slot.
        while (!token.IsCancellationRequested && Volatile.Read(ref recording) == take)
        {
            if (frames > clock.Elapsed.TotalSeconds * Rate) { token.WaitHandle.WaitOne(3); continue; }
            if (!take.Append(empty, false)) { InterruptRecording(take); break; }
            frames += FramesPerBlock;
            ready.TrySetResult();
        }
        // Also releases Configure when the loop never ran.
        ready.TrySetResult();
    }

    private async Task StopRoute()
    {
        // Run catches its own exceptions, so awaiting the worker mainly waits for its cleanup.
        // Cancellations are ignored.
        cancellation?.Cancel();
        if (worker is not null) { try { await worker; } catch (OperationCanceledException) { } }
        cancellation?.Dispose(); cancellation = null; worker = null; midi.Clear();
        Volatile.Write(ref _lastInputTick, long.MinValue);
        Volatile.Write(ref _inputDelayFrames, -1);
        // Meters and input indicators are reset so the UI shows nothing stale between routes.
        Array.Clear(peaks);
    }

    private void Run(Route route, bool playConnectionCue, CancellationToken cancellationToken, TaskCompletionSource ready)
    {
        // Keep the split handle independent from the captured lambda's cleanup
        // order. The outer finally always closes it, including startup failures.
        IntPtr split = IntPtr.Zero;
        IntPtr cue = IntPtr.Zero;
        IntPtr drums = IntPtr.Zero;
        // Mode 0 is the multithreaded apartment. Only a non-negative result must be balanced by
        // CoUninitialize in the finally block.
        bool comOwned = CoInitializeEx(IntPtr.Zero, 0) >= 0;
        try
        {
            using MMDeviceEnumerator enumerator = new();
            // Refuses to send the mix into the cable when the cable checks report a conflict with
            // the output or the capture endpoint.
            if (route.SendToCable && route.Output is { } outputId && VBCable.SendConflicts(enumerator, outputId, route.IsolationEndpoint))
                throw new InvalidOperationException("Use speakers as the Windows default and free VB-CABLE from Audio routing before sending the mix to it.");
            bool processCapture = ProcessAudio.IsSupported;
            if (route.Separate)
            {
                string captureKind = route.CaptureEndpoint(processCapture) ? "virtual_audio" : "process_loopback";
                string outputKind = route.SendToCable ? "virtual_audio" : route.Output is null ? "default" : "selected";
                Diagnostics.Record($"route requested, engine={route.Engine}, tier={route.Tier}, capture={captureKind}, output={outputKind}");
                // The statistics are cleared per separating route, so the diagnostics describe
                // only this run.
                Volatile.Write(ref _missedFrames, 0);
                Volatile.Write(ref _stepP95, 0);
                Volatile.Write(ref _stepBudget, 0);
            }
            // Without per-process capture, separation needs an isolation endpoint to capture from.
            if (!processCapture && route.Separate && route.IsolationEndpoint is null) throw new PlayerRoutingException("olderWindowsCapture");
            using CaptureStream? loopback = route.CaptureEndpoint(processCapture)
                ? new CaptureStream(enumerator.GetDevice(route.IsolationEndpoint), true, -1, false) : null;
            using CaptureStream? input = route.Jam && route.Input is { } inputId
                ? new CaptureStream(enumerator.GetDevice(inputId), false, route.InputChannel, route.ExclusiveInput) : null;
            using MidiIn? midiIn = route.Jam && route.MidiDevice >= 0 ? new(route.MidiDevice) : null;
            // The synth drum kit opens only for jamming with computer keys or a MIDI device and
            // with SynthDrums set.
            if (route.Jam && (route.ComputerKeys || midiIn is not null) && route.SynthDrums)
            {
                drums = NativeAudio.sep_drums_open(Rate);
                if (drums == IntPtr.Zero) throw new InvalidOperationException("Could not open the synth drum kit.");
            }
            // NAudio's raw message holds status in the low byte, then data1 and data2. It is
            // repacked into the queue layout. System messages (0xF0 and up) and bytes without a
            // status (below 0x80) are dropped.
            if (midiIn is not null) { midiIn.MessageReceived += (_, e) => { uint raw = (uint)e.RawMessage; uint status = raw & 0xFF; if (status is >= 0x80 and < 0xF0) midi.Enqueue((status << 16) | (raw & 0xFF00) | (raw >> 16 & 0xFF)); }; midiIn.Start(); }

            // Keep the inexpensive acquire/prepare path off the thread that runs WASAPI.
            if (route.Separate)
            {
                // Every Acquire is paired with models.Release in the finally block, which runs
                // only when split is non-zero.
                split = models.Acquire(route.Engine, route.Tier);
                ActiveDevice = NativeAudio.DeviceLabel(split);
                // Delay frames become milliseconds, so 4800 frames give 100 ms.
                LatencyMilliseconds = (int)Math.Round(NativeAudio.sep_split_delay(split) * 1000d / Rate);
            }

            // Acquiring the model can take time. A stop requested meanwhile cancels ready and
            // exits before any output is opened.
            if (cancellationToken.IsCancellationRequested) { ready.TrySetCanceled(cancellationToken); return; }
            using MMDevice? monitor = route.Jam || route.HasMonitor ? route.Output is { } id ? enumerator.GetDevice(id) : enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : null;
            // Monitoring on the endpoint being captured, or on the same cable, would feed the
            // output back into the capture.
            if (monitor is not null && (monitor.ID == route.IsolationEndpoint || VBCable.IsSameCable(enumerator, monitor, route.IsolationEndpoint)))
                throw new InvalidOperationException("Choose a different monitor output to prevent an audio loop.");
            // The player's route and capture are declared before the output, so they are disposed
            // only after its render thread, which reads them, has stopped.
            using PlayerRouting.MonitorRoute? player = route.Process != 0 && route.IsolationEndpoint is { } endpoint && !route.SendToCable
                ? new PlayerRouting.MonitorRoute(playerRouting, route.Process, endpoint, route.RedirectPlayer) : null;
            player?.WaitUntilReady(cancellationToken);
            using ProcessAudio? process = processCapture && route.HasMonitor && loopback is null ? new ProcessAudio(route.Process) : null;
            using RenderStream? output = monitor is null ? null : new RenderStream(monitor, (input is not null || route.PlaysInstrument) && !route.SendToCable, route.ExclusiveOutput);
            // True when exclusive mode was requested but a stream opened shared.
            ExclusiveUnavailable = route.ExclusiveInput && input?.Exclusive == false || route.ExclusiveOutput && output?.Exclusive == false;
            if (output is not null && (input is not null || route.PlaysInstrument)) Diagnostics.Record($"monitor, output={(output.Exclusive ? "exclusive" : "shared")}, period_frames={output.PeriodFrames}, input={(input is null ? "none" : input.Exclusive ? "exclusive" : "shared")}");
            // The cue is sized from the separator's delay and plays only on a real monitor, not
            // into the cable or a basic adapter.
            if (playConnectionCue && split != IntPtr.Zero && monitor is not null && !route.SendToCable && !VBCable.IsBasicAdapter(monitor))
                cue = NativeAudio.sep_connection_cue_open(NativeAudio.sep_split_delay(split));
            // In two-track mode each cable channel carries its own mono signal, and MixOutputFrame
            // builds them.
            bool twoTrack = route.SendToCable && output?.Channels == 2;
            ISampleProvider? backing = process is not null ? AtMixRate(process) : loopback?.Source;
            if (split != IntPtr.Zero)
            {
                // The diagnostic model label is derived from the device label alone.
                string modelName = ActiveDevice == "CPU · SCNet" ? "SCNet" : "SPrime-v2";
                Diagnostics.Record($"route started, model={modelName}, device={ActiveDevice}, latency_ms={LatencyMilliseconds}");
            }
            SeparationRunning = split != IntPtr.Zero;
            // Mix blocks until cancellation or an error. Its exceptions reach the catch below.
            Mix(route, split, cue, drums, backing, loopback, input, output, twoTrack, player, ready, cancellationToken);
        }
        catch (Exception ex)
        {
            // A failure caused by a requested stop is not logged.
            if (!cancellationToken.IsCancellationRequested)
                Diagnostics.Record($"route failed, reason={ex.GetType().Name}, code=0x{ex.HResult:X8}");
            // If ready is still pending, the error goes to Configure's caller. After startup it is
            // raised through Failed instead.
            if (!ready.TrySetException(ex) && !cancellationToken.IsCancellationRequested) Failed?.Invoke(route, ex);
        }
        finally
        {
            Volatile.Write(ref _inputPeak, 0f);
            Volatile.Write(ref _inputDelayFrames, -1);
            SeparationRunning = false;
            ExclusiveUnavailable = false;
            // Only an unrequested stop interrupts the take. A requested stop leaves it for the
            // next route.
            if (!cancellationToken.IsCancellationRequested) InterruptRecording(Volatile.Read(ref recording));
            ActiveDevice = null;
            if (cue != IntPtr.Zero) NativeAudio.sep_connection_cue_close(cue);
            if (drums != IntPtr.Zero) NativeAudio.sep_drums_close(drums);
            if (split != IntPtr.Zero)
            {
                Diagnostics.Record(FormattableString.Invariant($"route stopped, missed_frames={Volatile.Read(ref _missedFrames)}, p95_ms={Volatile.Read(ref _stepP95):F1}, budget_ms={Volatile.Read(ref _stepBudget):F1}"));
                // Returns the handle taken by models.Acquire.
                models.Release();
            }
            if (comOwned) CoUninitialize();
        }
    }

    private void Mix(Route route, IntPtr split, IntPtr cue, IntPtr drums, ISampleProvider? backing, CaptureStream? loopback, CaptureStream? input, RenderStream? output, bool twoTrack, PlayerRouting.MonitorRoute? player, TaskCompletionSource ready, CancellationToken token)
    {
        // On exclusive monitoring the endpoint's own period is the graph clock. Otherwise
        // microphone monitoring and instrument playing use shorter blocks for lower latency.
        int blockFrames = output is { Exclusive: true } ? output.PeriodFrames : input is not null ? MonitoringBuffer.MixerFrames
            : route.PlaysInstrument && !route.SendToCable ? MonitoringBuffer.InstrumentFrames : FramesPerBlock;
        // Decays meters at the same rate per second for any block size. For 64 frames, 0.9^0.25 is
        // about 0.974 per block.
        float meterDecay = MathF.Pow(0.9f, blockFrames / (float)FramesPerBlock);
        float[] dry = new float[blockFrames * 2];
        float[] left = new float[blockFrames];
        float[] right = new float[blockFrames];
        // Four stems, each stored as blockFrames left samples followed by blockFrames right
        // samples.
        float[] stems = new float[blockFrames * 8];
        // The first half holds a per-frame gain for the mix, the second half a signal added to it.
        float[] cueOutput = cue == IntPtr.Zero ? Array.Empty<float>() : new float[blockFrames * 2];
        bool cueRunning = cue != IntPtr.Zero;
        // A model change leaves an analysis gap. Fade the monitor to silence
        // before the route stops, then restore the level with the stem ramps.
        int fadeRemaining = 576;
        float[] jam = new float[blockFrames * 2];
        // Stem gains start at 0, so every route fades its stems in from silence.
        float[] gain = new float[5];
        // The master starts at its current level, so the master fader does not ramp in on start.
        float master = Volatile.Read(ref masterVolume) / 100f;
        float[] target = new float[5];
        float[] peak = new float[5];
        Piano voice = new();
        uint[] messages = new uint[256];
        float[] instrumentLeft = new float[blockFrames];
        float[] instrumentRight = new float[blockFrames];
        VstInstrument? instrument = route.Jam && (route.ComputerKeys || route.MidiDevice >= 0) ? route.Instrument : null;
        bool bufferedInstrument = instrument is not null || drums != IntPtr.Zero;
        // The bass stem is low-passed; the other stems keep their top end.
        BiQuadFilter bassLeft = BiQuadFilter.LowPassFilter(Rate, 700, .7071f);
        BiQuadFilter bassRight = BiQuadFilter.LowPassFilter(Rate, 700, .7071f);
        long elapsedFrames = 0;
        SeparationHealth health = new();
        // Alignment needs both a microphone and a monitor, and it is not used in two-track mode.
        RecordAligner? aligner = input is not null && output is not null && !twoTrack ? new RecordAligner() : null;
        float[]? bed = aligner is null ? null : new float[blockFrames * 2];
        float[]? live = aligner is null ? null : new float[blockFrames * 2];

        // Builds one block. mix goes to the output and take to the recording. Called by BlockPump
        // or by the self-paced loop.
        void Produce(float[] mix, float[] take, long streamFrame)
        {
            player?.Check();
            Exception? inputFault = loopback?.Error ?? input?.Error;
            // Capture errors are rethrown on the audio thread, so Run's catch handles them like
            // any other failure.
            if (inputFault is not null) ExceptionDispatchInfo.Throw(inputFault);
            elapsedFrames += blockFrames;
            Array.Clear(mix);
            Array.Clear(jam);

            for (int index = 0; index < target.Length; index++) target[index] = Volatile.Read(ref muted[index]) == 1 ? 0 : Volatile.Read(ref volumes[index]) / 100f;
            backing?.Read(dry, 0, dry.Length);
            // When the player cannot play, the backing is replaced by silence.
            if (player is { CanPlay: false }) Array.Clear(dry);
            float masterTarget = Volatile.Read(ref masterVolume) / 100f;
            bool cueAudible = false;
            if (split != IntPtr.Zero)
            {
                float inputLevel = 0;
                // Splits the interleaved backing into the separator's left and right arrays and
                // tracks the block's peak.
                for (int frame = 0; frame < blockFrames; ++frame)
                {
                    left[frame] = dry[frame * 2]; right[frame] = dry[frame * 2 + 1];
                    inputLevel = Math.Max(inputLevel, Math.Max(Math.Abs(left[frame]), Math.Abs(right[frame])));
                }
                // Any sample above 0.0001 (-80 dBFS) counts as sound for ReceivingSound.
                if (inputLevel > .0001f) Volatile.Write(ref _lastInputTick, Environment.TickCount64);
                RecordInputPeak(inputLevel);
                // A negative result is a stream error and ends the route.
                if (NativeAudio.sep_split_process(split, left, right, blockFrames, stems) < 0)
                    throw new IOException(ActiveDevice + " — " + NativeAudio.StreamError(split));
                if (cueRunning)
                {
                    // A positive result means the cue is audible this block. A negative result
                    // stops rendering the cue.
                    int result = NativeAudio.sep_connection_cue_render(cue, blockFrames, 1, cueOutput);
                    cueAudible = result > 0;
                    cueRunning = result >= 0;
                }
                // Statistics are published only at the intervals set by health. Overload ends the
                // route with SeparationOverload.
                if (elapsedFrames >= health.NextCheck)
                {
                    long missing = NativeAudio.sep_split_starved(split);
                    double p95 = NativeAudio.sep_split_p95_ms(split);
                    double budget = NativeAudio.sep_split_step_audio_ms(split);
                    Volatile.Write(ref _missedFrames, missing);
                    Volatile.Write(ref _stepP95, p95);
                    Volatile.Write(ref _stepBudget, budget);
                    if (health.Overloaded(missing)) throw new SeparationOverload(ActiveDevice!, health.MissingFrames * 1000.0 / Rate, p95, budget);
                }
            }

            // Without separation, a monitor route hears the backing unchanged.
            if (split == IntPtr.Zero && route.HasMonitor) Array.Copy(dry, mix, dry.Length);
            Array.Clear(peak);
            input?.Source.Read(jam, 0, jam.Length);
            int inputDelay = -1;
            // A negative delay leaves the last published value in place.
            if (aligner is not null) inputDelay = aligner.MeasureDelay(input!.Queue.LastFrameTime, output!.HearTime(streamFrame), blockFrames);
            if (inputDelay >= 0) Volatile.Write(ref _inputDelayFrames, inputDelay);
            // At most 256 messages per block. The rest wait in the queue for the next block.
            int midiCount = 0; while (midiCount < messages.Length && midi.TryDequeue(out uint message)) messages[midiCount++] = message;
            // The VST instrument comes first, then the drum kit. Otherwise the built-in piano gets
            // the status with the channel bits masked off, the note and the velocity.
            if (instrument is not null) instrument.Process(messages, midiCount, instrumentLeft, instrumentRight, blockFrames);
            else if (drums != IntPtr.Zero) NativeAudio.sep_drums_render(drums, messages, midiCount, instrumentLeft, instrumentRight, blockFrames);
            else if (route.Jam && (route.ComputerKeys || route.MidiDevice >= 0))
                for (int index = 0; index < midiCount; index++) voice.Midi(messages[index] >> 16 & 0xF0, (int)(messages[index] >> 8 & 0x7F), (int)(messages[index] & 0x7F));
            for (int frame = 0; frame < blockFrames; ++frame)
            {
                int o = frame * 2;
                // The master ramps once per frame and scales everything heard, including the jam.
                float point = Ramp(ref master, masterTarget);
                if (split != IntPtr.Zero)
                    for (int stem = 0; stem < 4; ++stem)
                    {
                        // Example: with 256 frames, stem 2 at frame 10 reads left at 1034 and
                        // right at 1290.
                        int offset = stem * 2 * blockFrames + frame;
                        float l = stems[offset], r = stems[offset + blockFrames];
                        // Only stem 1 (Bass) passes through the 700 Hz low-pass.
                        if (stem == 1) { l = bassLeft.Transform(l); r = bassRight.Transform(r); }
                        float g = Ramp(ref gain[stem], target[stem]) * StemTrim;
                        mix[o] += l * g; mix[o + 1] += r * g;
                        // Stem meters show the level after the fader and trim.
                        peak[stem] = Math.Max(peak[stem], Math.Max(Math.Abs(l), Math.Abs(r)) * g);
                    }

                if (cueAudible)
                {
                    // Both channels use the same cue gain and the same cue sample.
                    mix[o] = mix[o] * cueOutput[frame] + cueOutput[blockFrames + frame];
                    mix[o + 1] = mix[o + 1] * cueOutput[frame] + cueOutput[blockFrames + frame];
                }

                float jl = 0, jr = 0, microphoneL = 0, microphoneR = 0;
                if (route.Jam)
                {
                    // The piano yields a mono sample only when no buffered instrument is
                    // rendering.
                    float synth = bufferedInstrument ? 0f : voice.Sample();
                    // Instrument and microphone share the Sing/Jam fader.
                    float g = Ramp(ref gain[4], target[4]);
                    jl = (bufferedInstrument ? instrumentLeft[frame] : synth) * g;
                    jr = (bufferedInstrument ? instrumentRight[frame] : synth) * g;
                    microphoneL = jam[o] * g;
                    microphoneR = jam[o + 1] * g;
                    peak[4] = Math.Max(peak[4], Math.Max(Math.Abs(jl + microphoneL), Math.Abs(jr + microphoneR)));
                }

                if (bed is not null)
                {
                    // The aligner gets the mix with the instrument (bed) and the microphone (live)
                    // separately, both after the master.
                    bed[o] = (mix[o] + jl) * point; bed[o + 1] = (mix[o + 1] + jr) * point;
                    live![o] = microphoneL * point; live[o + 1] = microphoneR * point;
                    // The recording's input alignment has its own copy above; avoid also
                    // returning that microphone to the hardware monitor output.
                    if (route.HardwareMonitoredInput) microphoneL = microphoneR = 0;
                }

                MixOutputFrame(ref mix[o], ref mix[o + 1], jl + microphoneL, jr + microphoneR, twoTrack, input is not null, point);
            }
            // Each meter keeps the new peak or its decayed old value, whichever is larger.
            for (int index = 0; index < peak.Length; index++)
                Volatile.Write(ref peaks[index], Math.Max(peak[index], Volatile.Read(ref peaks[index]) * meterDecay));
            TaskCompletionSource? fadedOut = output is null ? null : Volatile.Read(ref monitorFadeOut);
            if (fadedOut is not null)
                for (int frame = 0; frame < blockFrames; ++frame)
                {
                    // The countdown continues across blocks and stays at 0, so the output stays
                    // silent until the route is stopped.
                    fadeRemaining = Math.Max(0, fadeRemaining - 1);
                    float fade = fadeRemaining / 576f;
                    for (int channel = frame * 2; channel < frame * 2 + 2; ++channel)
                    {
                        mix[channel] *= fade;
                        if (bed is not null) { bed[channel] *= fade; live![channel] *= fade; }
                    }
                }

            // The aligner combines bed and live into the take. Otherwise the take is the output
            // mix.
            if (aligner is not null) aligner.Mix(bed!, live!, take);
            else Array.Copy(mix, take, mix.Length);
            // Configure's wait is released only once the fade has reached silence.
            if (fadeRemaining == 0) fadedOut?.TrySetResult();
        }

        // With no output, Produce runs on a stopwatch and sleeps in 2 ms steps whenever production
        // is ahead of real time.
        if (output is null)
        {
            ready.TrySetResult();
            float[] scratch = new float[blockFrames * 2];
            float[] take = new float[blockFrames * 2];
            Stopwatch clock = Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                if (elapsedFrames >= clock.Elapsed.TotalSeconds * Rate) { token.WaitHandle.WaitOne(2); continue; }
                Produce(scratch, take, elapsedFrames); RecordSamples(take, twoTrack);
            }
            return;
        }

        // Playback keeps the active monitor mode's latency; without a monitor endpoint
        // the loop above paces the analysis on its own clock.
        output.Start(new BlockPump(output.Channels, Produce, blockFrames), (samples, count) => RecordSamples(samples.AsSpan(0, count), twoTrack));
        ready.TrySetResult();
        // Output errors are polled every 20 ms and rethrown so Run can clean up.
        while (!token.IsCancellationRequested)
        {
            Exception? error = output.Error;
            if (error is not null) ExceptionDispatchInfo.Throw(error);
            output.FollowEndpointVolume(); token.WaitHandle.WaitOne(20);
        }
    }

    /// <summary>
    /// Two-track example: backing 0.6/0.2 gives 0.4 and jam 0.5/0.5 gives 0.5. With a microphone,
    /// left is 0.4 and right is 0.5, each times master. Without one, left is 0.9 and right is 0.
    /// Otherwise each channel is summed and clamped to [-1, 1].
    /// </summary>
    internal static void MixOutputFrame(ref float left, ref float right,
        float jamLeft, float jamRight, bool twoTrack, bool microphone, float master = 1)
    {
        if (twoTrack)
        {
            float instrument = (left + right) * .5f, liveInput = (jamLeft + jamRight) * .5f;
            left = Math.Clamp((microphone ? instrument : instrument + liveInput) * master, -1, 1);
            right = microphone ? Math.Clamp(liveInput * master, -1, 1) : 0;
        }
        else
        {
            // the fader is post-mix on every target: exactly this single gain in
            // capture mode, a pure click-free control everywhere
            left = Math.Clamp((left + jamLeft) * master, -1, 1);
            right = Math.Clamp((right + jamRight) * master, -1, 1);
        }
    }

    // A ~4 ms slew keeps volume and mute changes click-free.
    private static float Ramp(ref float current, float target) =>
        current += Math.Clamp(target - current, -0.005208333f, 0.005208333f);

    /// <summary>
    /// Sources already at 48 kHz pass through without resampling.
    /// </summary>
    internal static ISampleProvider AtMixRate(ISampleProvider source) => source.WaveFormat.SampleRate == Rate ? source
        : new WdlResamplingSampleProvider(source, Rate);

    public void Dispose()
    {
        // Detaching the take first stops the worker from appending to it while it shuts down.
        OutputRecording? take = Interlocked.Exchange(ref recording, null);
        cancellation?.Cancel();
        // Blocks until the audio thread has finished its cleanup.
        try { worker?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        cancellation?.Dispose();
        // The worker has stopped. An unfinished take is discarded rather than
        // left behind as a partial WAV.
        if (take is not null) try { if (take.Finish().GetAwaiter().GetResult() is { } partial) RecordingTake.TryDelete(partial.Path); } catch (Exception) { }
        // Runs after the worker has stopped, so no Configure or cleanup still uses the semaphore
        // or the models.
        changes.Dispose();
        models.Dispose();
    }
}
