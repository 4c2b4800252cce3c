/*
 * The route rules: SeparationHealth's overload check, the Route predicates, the output frame mix
 * and the engine choice.
 */
namespace Separatit.Tests;

public class RouteTests
{
    /// <summary>
    /// Nothing enabled and MIDI device −1; each case switches on one field with a with-expression.
    /// </summary>
    static readonly Route Idle = new(0, null, null, false, false, null, -1, -1, false, null, false);

    [Fact]
    public void OnlyLossOverTwoIntervalsIsOverload()
    {
        var health = new SeparationHealth();
        (bool, long, long) Check(long total) => (health.Overloaded(total), health.MissingFrames, health.NextCheck);
        // The first call only sets the baseline and the next check at 192000; each call moves
        // NextCheck by 48000, and MissingFrames sums the losses of the last two intervals: 30000,
        // then 30000+30000.
        Assert.Equal((false, 0, 192_000), Check(0));
        Assert.Equal((false, 30_000, 240_000), Check(30_000));
        Assert.Equal((true, 60_000, 288_000), Check(60_000));
        // One clean interval breaks the run, and loss must again last two intervals.
        Assert.Equal((false, 30_000, 336_000), Check(60_000));
        Assert.Equal((false, 30_000, 384_000), Check(90_000));
        Assert.True(health.Overloaded(120_000));
        // Loss of 24000 frames or less per interval never counts.
        health = new SeparationHealth();
        // The first call is the baseline, and the two later intervals lose exactly 24000 each,
        // which is not over the limit.
        Assert.False(health.Overloaded(100_000) | health.Overloaded(124_000) | health.Overloaded(148_000));
    }

    [Fact]
    public void RoutePredicates()
    {
        Assert.False(Idle.RendersAudio);
        // Separation, an isolation endpoint or the cable each render audio, as does jam with any
        // source; MIDI device 0 counts as a source.
        Assert.All(new[] { Idle with { Separate = true }, Idle with { IsolationEndpoint = "e" }, Idle with { SendToCable = true },
            Idle with { Jam = true, Input = "mic" }, Idle with { Jam = true, ComputerKeys = true }, Idle with { Jam = true, MidiDevice = 0 } },
            route => Assert.True(route.RendersAudio));
        // Jam without a source, or sources without jam, render nothing.
        Assert.All(new[] { Idle with { Jam = true }, Idle with { Input = "mic", ComputerKeys = true, MidiDevice = 0 } },
            route => Assert.False(route.RendersAudio));

        var endpoint = Idle with { IsolationEndpoint = "e" };
        // An endpoint is captured either way unless a process is set, in which case only for
        // false.
        Assert.True(endpoint.CaptureEndpoint(true) && endpoint.CaptureEndpoint(false));
        Assert.True((endpoint with { Process = 5 }).CaptureEndpoint(false));
        Assert.False((endpoint with { Process = 5 }).CaptureEndpoint(true) || Idle.CaptureEndpoint(false));

        // Exclusive output needs exclusive audio, jam with a live source, an isolation endpoint
        // and no cable; record-input-only with just the mic is not exclusive, but adding computer
        // keys makes it so.
        var live = endpoint with { ExclusiveAudio = true, Jam = true, Input = "mic" };
        Assert.True(live.ExclusiveOutput);
        Assert.True((live with { Input = null, MidiDevice = 1 }).ExclusiveOutput);
        Assert.True((live with { RecordInputOnly = true, ComputerKeys = true }).ExclusiveOutput);
        Assert.All(new[] { live with { RecordInputOnly = true }, live with { SendToCable = true }, live with { IsolationEndpoint = null },
            live with { ExclusiveAudio = false }, live with { Jam = false, ComputerKeys = true } }, route => Assert.False(route.ExclusiveOutput));

        // A hardware-monitored input needs record-input-only, jam and a mic, without the cable.
        var monitored = Idle with { RecordInputOnly = true, Jam = true, Input = "mic" };
        Assert.True(monitored.HardwareMonitoredInput);
        Assert.All(new[] { monitored with { RecordInputOnly = false }, monitored with { Jam = false }, monitored with { Input = null },
            monitored with { SendToCable = true } }, route => Assert.False(route.HardwareMonitoredInput));
    }

    static (float, float) Mix(float left, float right, float jamLeft, float jamRight, bool twoTrack, bool microphone, float master = 1)
    {
        AudioMixer.MixOutputFrame(ref left, ref right, jamLeft, jamRight, twoTrack, microphone, master);
        // Rounding to five places removes float noise before the equality checks.
        return (MathF.Round(left, 5), MathF.Round(right, 5));
    }

    [Fact]
    public void OutputFrameMix()
    {
        // Two tracks: the backing 0.6/0.2 gives 0.4, the jam 0.5/0.5 gives 0.5.
        Assert.Equal((0.4f, 0.5f), Mix(0.6f, 0.2f, 0.5f, 0.5f, true, true));
        // Without the microphone, the backing 0.4 and the jam 0.5 go together on the left, 0.9,
        // and the right stays 0.
        Assert.Equal((0.9f, 0f), Mix(0.6f, 0.2f, 0.5f, 0.5f, true, false));
        Assert.Equal((0.2f, 0.25f), Mix(0.6f, 0.2f, 0.5f, 0.5f, true, true, 0.5f));
        // 1+1 = 2 is clamped to 1, and the master 2 in the next line gives −2, clamped to −1.
        Assert.Equal((1f, 0f), Mix(1, 1, 1, 1, true, false));
        Assert.Equal((-1f, -1f), Mix(-1, -1, -1, -1, true, true, 2));
        // Otherwise each side is summed, scaled by the master, then clamped.
        Assert.Equal((0.25f, -0.1f), Mix(0.3f, -0.4f, 0.2f, 0.2f, false, true, 0.5f));
        // 1.3 and −1.3 are clamped to ±1.
        Assert.Equal((1f, -1f), Mix(0.8f, -0.9f, 0.5f, -0.4f, false, false));
    }

    [Fact]
    public void EngineChoice()
    {
        // Only Automatic follows GPU availability; an explicit mode is kept even when availability
        // says otherwise.
        Assert.Equal(EngineMode.Gpu, NativeAudio.ResolveEngine(EngineMode.Automatic, true));
        Assert.Equal(EngineMode.Cpu, NativeAudio.ResolveEngine(EngineMode.Automatic, false));
        Assert.Equal(EngineMode.Cpu, NativeAudio.ResolveEngine(EngineMode.Cpu, true));
        Assert.Equal(EngineMode.Gpu, NativeAudio.ResolveEngine(EngineMode.Gpu, false));
    }
}
