/*
 * The audio plumbing: CaptureQueue's decoding, priming, underruns and resyncs, StereoContinuity's
 * ramps, BlockPump's slicing, RecordAligner's delay and crossfade, and MonitoringBuffer's sizes.
 */
using NAudio.Wave;

namespace Separatit.Tests;

public class AudioQueueTests
{
    /// <summary>
    /// Most tests use this 48 kHz stereo float format, so 96 frames are 2 ms and two floats make
    /// one frame.
    /// </summary>
    static readonly WaveFormat Float = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    /// Queues one frame twice and reads the first back.
    static float[] Decode(WaveFormat format, int channel, params byte[] frame)
    {
        var queue = new CaptureQueue(format, channel, 0, 0);
        queue.Write(frame, 1, false, 0);
        queue.Write(frame, 1, false, 0);
        var output = new float[2];
        // A two-float read is one stereo frame, so each assertion below gives a left and a right
        // value; mono sources show the same value on both sides.
        queue.Read(output, 0, 2);
        return output;
    }

    static byte[] Floats(params float[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void CaptureFormatsAndChannels()
    {
        Assert.Equal([0.25f, -0.5f], Decode(Float, -1, Floats(0.25f, -0.5f)));
        // A NaN sample is read back as 0 while its neighbour passes through.
        Assert.Equal([0f, 1f], Decode(Float, -1, Floats(float.NaN, 1)));
        Assert.Equal([0.25f, -0.5f], Decode(new WaveFormatExtensible(48_000, 32, 2), -1, Floats(0.25f, -0.5f)));
        // An 8-bit sample is unsigned around 128, so 192 gives (192 - 128) / 128 = 0.5.
        Assert.Equal([0.5f, 0.5f], Decode(new WaveFormat(48_000, 8, 1), -1, 192));
        // Little-endian 16-bit: 0x4000 is 16384 / 32768 = 0.5, and 0x8000 is the most negative
        // value, -1.
        Assert.Equal([0.5f, -1f], Decode(new WaveFormat(48_000, 16, 2), -1, 0, 0x40, 0, 0x80));
        // The bytes form 0xC00000, which as a signed 24-bit value is -4194304 / 8388608 = -0.5.
        Assert.Equal([-0.5f, -0.5f], Decode(new WaveFormat(48_000, 24, 1), -1, 0, 0, 0xC0));
        // The largest 32-bit integer rounds to exactly 1 as a float.
        Assert.Equal([1f, 1f], Decode(new WaveFormat(48_000, 32, 1), -1, 0xFF, 0xFF, 0xFF, 0x7F));
        // Four 16-bit channels holding 0.125, 0.25, 0.375 and 0.5.
        byte[] four = [0, 0x10, 0, 0x20, 0, 0x30, 0, 0x40];
        // Channel -1 takes the first two channels as left and right.
        Assert.Equal([0.125f, 0.25f], Decode(new WaveFormat(48_000, 16, 4), -1, four));
        // Channel 2 picks the third channel for both sides.
        Assert.Equal([0.375f, 0.375f], Decode(new WaveFormat(48_000, 16, 4), 2, four));
        // A channel past the last one yields the last channel's 0.5.
        Assert.Equal([0.5f, 0.5f], Decode(new WaveFormat(48_000, 16, 4), 9, four));
        Assert.Throws<NotSupportedException>(() => new CaptureQueue(WaveFormat.CreateALawFormat(8_000, 1), -1, 0, 0));
    }

    [Fact]
    public void CapturePrimesUnderrunsAndResyncs()
    {
        // No margin at first; an early repeated underrun grows it to the 2 ms (96-frame) limit.
        var queue = new CaptureQueue(Float, -1, 0, 2);
        // 128 floats are 64 stereo frames of 0.5, and each Write is told 64 frames.
        var packet = Floats(Enumerable.Repeat(0.5f, 128).ToArray());
        var output = new float[128];
        const long time = 1_000_000;
        queue.Write(packet, 64, false, time);
        // A read that cannot be primed still returns the full count, filled with silence, and
        // LastFrameTime stays unset.
        Assert.Equal(128, queue.Read(output, 0, 128));
        Assert.All(output, sample => Assert.Equal(0f, sample));
        Assert.Equal(long.MinValue, queue.LastFrameTime);
        queue.Write(packet, 64, false, time + 13_333);
        queue.Read(output, 0, 128);
        Assert.Equal(time + 13_125, queue.LastFrameTime);
        queue.Read(output, 0, 128);
        Assert.Equal(0, queue.Underruns);
        // The fourth read finds the queue drained, counts one underrun and clears LastFrameTime.
        queue.Read(output, 0, 128);
        Assert.Equal((1, long.MinValue), (queue.Underruns, queue.LastFrameTime));

        // Re-priming right after the underrun waits for the grown margin too.
        queue.Write(packet, 64, false, time);
        // Two packets are 128 frames, which is not enough to prime again, so the read gives
        // silence and leaves all 128 queued.
        queue.Write(packet, 64, false, time);
        queue.Read(output, 0, 128);
        Assert.Equal((128, 0f), (queue.QueuedFrames, output[^1]));
        queue.Write(packet, 64, false, time);
        queue.Write(packet, 64, false, time);
        queue.Read(output, 0, 128);
        Assert.Equal(160, queue.QueuedFrames);
        // Far more than a request, the margin and three packets queued primes again.
        for (int i = 0; i < 5; i++) queue.Write(packet, 64, false, time);
        queue.Read(output, 0, 128);
        // Underruns stays at 1, so dropping the excess down to 160 frames is not counted as an
        // underrun.
        Assert.Equal((160, 1), (queue.QueuedFrames, queue.Underruns));

        // Overflow keeps the newest second, and the next read primes from it.
        queue = new CaptureQueue(Float, -1, 0, 0);
        // Empty data with the flag set still queues 1000 frames per call, 49000 in all, which the
        // queue cuts to 48000, one second.
        for (int i = 0; i < 49; i++) queue.Write([], 1_000, true, time);
        Assert.Equal(48_000, queue.QueuedFrames);
        queue.Read(output, 0, 128);
        Assert.Equal(1_000, queue.QueuedFrames);
    }

    [Fact]
    public void ContinuityRampsOverGapsAndJumps()
    {
        var continuity = new StereoContinuity();
        float[] audio = [1, -1, 1, -1];
        continuity.Fill(audio, 4);
        Assert.Equal([1, -1, 1, -1], audio);
        // A gap fades from the held sample over 96 frames and then stays silent.
        var gap = new float[200];
        continuity.Fill(gap, 0);
        Assert.Equal(95 / 96f, gap[0], 5);
        Assert.Equal(-95 / 96f, gap[1], 5);
        Assert.All(gap[190..], sample => Assert.Equal(0f, sample));
        // Audio after the gap fades in from silence.
        var after = Enumerable.Repeat(0.5f, 192).ToArray();
        continuity.Fill(after, 192);
        // The first fade-in step is 1/96 of the sample, mirroring the fade-out's first step of
        // 95/96.
        Assert.Equal(0.5f / 96, after[0], 5);
        Assert.Equal(0.5f, after[^1], 5);
        // A jump fades from the held sample into the new audio.
        var jump = new float[4];
        continuity.Fill(jump, 4, true);
        Assert.Equal(0.5f * 95 / 96, jump[0], 5);
    }

    [Fact]
    public void PumpSlicesBlocksIntoRequests()
    {
        var starts = new List<long>();
        // Each call renders a 256-frame block starting at the requested frame, plus a matching
        // recording take.
        void Render(float[] block, float[] take, long at)
        {
            starts.Add(at);
            for (int f = 0; f < 256; f++)
            {
                block[2 * f] = at + f;
                block[2 * f + 1] = at + f + 1;
                take[2 * f] = take[2 * f + 1] = -(at + f);
            }
        }
        // Both pumps share Render, so starts logs the block requests of both.
        BlockPump stereo = new(2, Render), mono = new(1, Render);
        for (long at = 0; at < 300; at += 100)
        {
            float[] output = new float[200], recording = new float[200], single = new float[100];
            var frames = Enumerable.Range(0, 100);
            stereo.Fill(output, recording, 100, at);
            Assert.Equal(frames.SelectMany(f => new float[] { at + f, at + f + 1 }), output);
            Assert.Equal(frames.SelectMany(f => new float[] { -(at + f), -(at + f) }), recording);
            mono.Fill(single, recording, 100, at);
            // The mono pump averages the two channels: (at + f + at + f + 1) / 2 = at + f + 0.5.
            Assert.Equal(frames.Select(f => at + f + 0.5f), single);
        }
        // For requests at 0, 100 and 200, each pump renders at 0 and needs a new block only when
        // frames 256 to 299 are reached at 200, giving 0, 0, 256, 256.
        Assert.Equal([0, 0, 256, 256], starts);
    }

    [Fact]
    public void AlignerDelaysTheBedAndCrossfades()
    {
        var aligner = new RecordAligner();
        const long captured = 5_000_000;
        // An unset capture time, a negative gap and a one-second gap each give -1.
        Assert.Equal(-1, aligner.MeasureDelay(long.MinValue, captured, 128));
        Assert.Equal(-1, aligner.MeasureDelay(captured, captured - 1_000_000, 128));
        Assert.Equal(-1, aligner.MeasureDelay(captured, captured + 10_000_000, 128));
        // A 2 ms gap is 96 frames, plus 127 for 128-frame blocks.
        Assert.Equal((223, 223), (aligner.MeasureDelay(captured, captured + 20_000, 128), aligner.Delay));
        // The estimate moves 5% toward each reading, and the delay follows only moves over 96 frames.
        Assert.Equal((233, 223), (aligner.MeasureDelay(captured, captured + 61_875, 128), aligner.Delay));
        // 50 ms is 2400 frames, plus 127 gives 2527; 233 + 0.05 × (2527 - 233) rounds to 348, and
        // the 125-frame move past 223 exceeds 96, so the delay follows.
        Assert.Equal((348, 348), (aligner.MeasureDelay(captured, captured + 500_000, 128), aligner.Delay));

        // The bed reads (n + 1) / 1000 at frame n, negated on the right.
        aligner = new RecordAligner();
        aligner.SetDelay(2);
        float[] Mix(int start, int frames, params float[] live)
        {
            var bed = Enumerable.Range(start, frames).SelectMany(n => new[] { (n + 1) / 1000f, -(n + 1) / 1000f }).ToArray();
            var output = new float[bed.Length];
            aligner.Mix(bed, [.. live, .. new float[bed.Length - live.Length]], output);
            return output;
        }
        // With a delay of 2, the output is silent for two frames before the bed's frame 0 appears.
        Assert.Equal([0, 0, 0, 0, .001f, -.001f, 1, -1], Mix(0, 4, 0, 0, 0, 0, 0, 0, 1, -1));
        // A new delay crossfades over 480 frames, and one set meanwhile is dropped.
        aligner.SetDelay(0);
        aligner.SetDelay(10);
        var fade = Mix(4, 480);
        // Frame 4 under the old delay of 2 reads bed frame 2, that is .003.
        Assert.Equal(.003f, fade[0], 5);
        // Output frame 244 halfway through the fade averages bed frame 242 (.243) under the old
        // delay with bed frame 244 (.245) under the new delay of 0.
        Assert.Equal(.244f, fade[480], 5);
        // Once the fade ends at frame 484, delay 0 reads bed frame 484 directly, that is .485.
        Assert.Equal(.485f, Mix(484, 4)[0], 5);
        aligner.SetDelay(10);
        // After the crossfade ends, a new SetDelay takes effect.
        Assert.Equal(10, aligner.Delay);
    }

    [Fact]
    public void MonitoringSizes()
    {
        Assert.Equal(64, MonitoringBuffer.SelectPeriod(44_100, 32, 32, 1024, true));
        Assert.Equal(96, MonitoringBuffer.SelectPeriod(48_000, 32, 32, 1024));
        Assert.Equal(224, MonitoringBuffer.SelectPeriod(48_000, 32, 200, 1024));
        Assert.Equal(64, MonitoringBuffer.SelectPeriod(48_000, 32, 32, 80));
        // A zero size, or a range that admits no period, gives 0.
        Assert.Equal([0, 0, 0, 0], new[] { MonitoringBuffer.SelectPeriod(48_000, 0, 32, 1024), MonitoringBuffer.SelectPeriod(48_000, 32, 0, 1024),
            MonitoringBuffer.SelectPeriod(48_000, 32, 64, 32), MonitoringBuffer.SelectPeriod(48_000, 100, 150, 190) });
        // The second argument caps the target, as 500 shows for a period of 480.
        Assert.Equal([80, 528, 500], new[] { MonitoringBuffer.OutputTarget(64, 1000), MonitoringBuffer.OutputTarget(480, 1000), MonitoringBuffer.OutputTarget(480, 500) });
        Assert.Equal([96, 576, 500], new[] { MonitoringBuffer.OutputCeiling(64, 1000), MonitoringBuffer.OutputCeiling(480, 1000), MonitoringBuffer.OutputCeiling(480, 500) });
    }
}
