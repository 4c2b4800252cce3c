/*
 * Low-latency audio plumbing built on AudioClock's 100-ns timestamps. CaptureQueue turns captured
 * packets into a stereo float ring and resamples them on read by a measured device-clock ratio
 * plus a fill correction, tagging output with its capture time. StereoContinuity ramps over the
 * gaps and jumps it reports. MonitoringBuffer sizes periods and fill levels, BlockPump slices
 * fixed render blocks into requests of any size, and RecordAligner delays the backing track by a
 * delay measured from capture and hearing times before adding the live take.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Separatit;

/// <summary>Monotonic Windows clock; never wall-clock adjustments or local low-resolution ticks.</summary>
internal static class AudioClock
{
  internal const long Second = 10_000_000;
  /// <summary>
  /// Splits the count into whole seconds and a remainder before scaling, so ticks times Second
  /// cannot overflow; the is-var patterns only bind names.
  /// </summary>
  internal static long Now => Stopwatch.GetTimestamp() is var ticks
    && Stopwatch.Frequency is var frequency
      ? ticks / frequency * Second + ticks % frequency * Second / frequency
      : 0;

  /// <summary>True when the timestamp is set and lies within one second of now.</summary>
  internal static bool IsRecent(long timestamp, long now) => timestamp > 0 && timestamp >= now - Second && timestamp <= now + Second;
}

/// <summary>Turns jittery packet clocks into stable playback while keeping capture-to-render drift invisible.</summary>
internal static class MonitoringBuffer
{
  // 64 frames is 1.333 ms at 48 kHz.
  internal const int MixerFrames = 64;
  internal const int InstrumentFrames = 128;
  internal const int CaptureMarginMs = 1;
  internal const int MaxCaptureMarginMs = 2;

  /// <summary>
  /// Returns a multiple of fundamental that is at least the larger of minimum and the target, and
  /// at most maximum rounded down; 0 for invalid bounds or when no multiple fits. Example: rate
  /// 44100 with render gives target ceil(58.8) = 59, which rounds up to 64 with fundamental 32;
  /// rate 48000 without render gives (48000+499)/500 = 96.
  /// </summary>
  internal static int SelectPeriod(int rate, int fundamental, int minimum, int maximum,
    bool render = false)
  {
    if (fundamental <= 0 || minimum <= 0 || maximum < minimum) return 0;
    int target = render ? (int)Math.Ceiling(rate * (double)MixerFrames / AudioMixer.Rate) : (rate + 499) / 500;
    int frames = Math.Min((int)(((long)Math.Max(minimum, target) + fundamental - 1)
      / fundamental * fundamental), maximum / fundamental * fundamental);
    return frames < minimum ? 0 : frames;
  }

  /// <summary>One period plus a quarter period of cushion, at most 48 frames, capped by the capacity.</summary>
  internal static int OutputTarget(int period, int capacity) => Math.Min(capacity,
    period + Math.Min(period / 4, 48));

  /// <summary>One period plus half a period of headroom, at most 96 frames, capped by the capacity.</summary>
  internal static int OutputCeiling(int period, int capacity) => Math.Min(capacity,
    period + Math.Min(period / 2, 96));
}

/// <summary>Intentionally resamples microphone speed drift without repeating or inventing sound.</summary>
internal sealed class CaptureQueue : NAudio.Wave.ISampleProvider
{
  private enum SampleType
    {Float32, Pcm8, Pcm16, Pcm24, Pcm32}
  private readonly SampleType type;
  private readonly int frameBytes;
  private readonly int leftOffset;
  private readonly int rightOffset;
  private readonly int rate;
  private readonly int capacity;
  private readonly int windowFrames; // one stable estimate per half second
  private readonly int marginStep; // margin growth after an early repeated underrun
  private readonly int marginLimit;
  private readonly bool live;
  private readonly float[] ring; // interleaved float ring
  private readonly long[] frameTimes; // hardware QPC time for each captured stereo frame
  private readonly StereoContinuity continuity; // returns finite stereo samples during gaps
  private readonly object gate = new();
  /// <summary>
  /// Extra frames held before playback starts; grows by marginStep up to marginLimit.
  /// </summary>
  private int margin;
  private long lowest = long.MaxValue;
  /// <summary>
  /// Fill level the rate correction aims for; -1 until the first full window sets it.
  /// </summary>
  private int target = -1;

  internal int Underruns {get; private set;}
  internal int RateCorrections {get; private set;}
  internal int QueuedFrames
  {
    get
    {
      lock (gate) return (int)(written - read);
    }
  }
  internal long LastFrameTime {get; private set;} = long.MinValue;
  /// <summary>
  /// clockRatio is captured frames per nominal frame; phase is the fractional read position carried
  /// between reads.
  /// </summary>
  private double clockRatio = 1, phase;
  private double bufferCorrection;
  private long clockTime = long.MinValue, clockFrame;
  private int packetFrames;
  /// <summary>
  /// Absolute frame counters, so written minus read is the fill; requested also times underrunAt.
  /// </summary>
  private long written, read, requested, windowRead;
  private bool primed, jumped;
  private long underrunAt = -1;
  public NAudio.Wave.WaveFormat WaveFormat {get;}

  /// <summary>The margin starts at marginMs and grows up to marginLimitMs after repeated underruns.</summary>
  internal CaptureQueue(NAudio.Wave.WaveFormat format, int channel, int marginMs,
    int marginLimitMs, bool live = false)
  {
    this.live = live;
    var standard = format is NAudio.Wave.WaveFormatExtensible extensible
      ? extensible.ToStandardWaveFormat() : format;
    type = standard switch
    {
      {Encoding: NAudio.Wave.WaveFormatEncoding.IeeeFloat, BitsPerSample: 32} => SampleType.Float32,
      {Encoding: NAudio.Wave.WaveFormatEncoding.Pcm, BitsPerSample: 8} => SampleType.Pcm8,
      {Encoding: NAudio.Wave.WaveFormatEncoding.Pcm, BitsPerSample: 16} => SampleType.Pcm16,
      {Encoding: NAudio.Wave.WaveFormatEncoding.Pcm, BitsPerSample: 24} => SampleType.Pcm24,
      {Encoding: NAudio.Wave.WaveFormatEncoding.Pcm, BitsPerSample: 32} => SampleType.Pcm32,
      _ => throw new NotSupportedException($"Unsupported capture format: {format}.")
    };
    // A negative channel with multi-channel input reads the first two channels; otherwise the
    // clamped channel feeds both sides.
    int channels = Math.Max(1, format.Channels);
    frameBytes = format.BlockAlign;
    int sampleBytes = frameBytes / channels;
    int left = Math.Clamp(channel, 0, channels - 1);
    leftOffset = left * sampleBytes;
    rightOffset = (channel < 0 && channels > 1 ? 1 : left) * sampleBytes;
    rate = format.SampleRate;
    WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
    // marginStep is 1 ms of frames when live, otherwise 3 ms; margins convert milliseconds to
    // frames, e.g. 2 ms at 48 kHz is 96.
    capacity = rate; // one-second buffer
    ring = new float[capacity * 2];
    frameTimes = new long[capacity];
    continuity = new(rate);
    windowFrames = rate / 2;
    marginStep = rate * (live ? 1 : 3) / 1000;
    margin = rate * marginMs / 1000;
    marginLimit = rate * marginLimitMs / 1000;
  }

  internal void Write(byte[] data, int frames, bool silent, long time,
    bool discontinuity = false, bool reliableTime = true)
  {
    if (frames <= 0) return;
    lock (gate)
    {
      // Drops everything queued, forces re-priming and restarts clock measurement.
      if (discontinuity)
      {
        read = written;
        primed = false;
        jumped = true;
        clockTime = long.MinValue;
      }
      if (live && reliableTime && time != long.MinValue) TrackClock(time);
      // Tracks recent packet size: each write lowers it by 1 ms of frames, never below this
      // packet.
      packetFrames = Math.Max(packetFrames - rate / 1000, frames);
      for (int i = 0; i < frames; i++)
      {
        int slot = Slot(written + i);
        // Capture times are extrapolated at the nominal rate; an unknown time stays long.MinValue.
        frameTimes[slot / 2] = time == long.MinValue ? time : time + i * AudioClock.Second / rate;
        if (silent) ring[slot] = ring[slot + 1] = 0;
        else
        {
          int at = i * frameBytes;
          ring[slot] = Sample(data, at + leftOffset);
          ring[slot + 1] = Sample(data, at + rightOffset);
        }
      }
      written += frames;
      // The oldest unread frames are already overwritten, so read moves to the oldest frame still
      // held.
      if (written - read > capacity)
      {
        read = written - capacity; // resync the consumer during trace-free overload
        primed = false;
        jumped = true;
      }
    }
  }

  /// <summary>Estimates the capture clock/sample clock ratio and retains only plausible updates.</summary>
  private void TrackClock(long time)
  {
    if (clockTime != long.MinValue)
    {
      long delta = time - clockTime;
      // A negative delta falls through, fails the range check and just resets the reference.
      if (delta >= 0 && delta < 500_000) return; // measure over at least 50 ms
      double observed = (written - clockFrame) * (double)AudioClock.Second / ((double)delta * rate);
      // Accepts only ratios within 1% and moves 35% toward them. Example: 2410 frames in 50 ms at
      // 48 kHz observes 1.00417, moving a ratio of 1 to about 1.00146.
      if (observed is > 0.99 and < 1.01) clockRatio += (observed - clockRatio) * 0.35;
    }
    clockFrame = written;
    clockTime = time;
  }

  /// <summary>Resamples by the measured clock ratio while holding the queue near its target fill.</summary>
  public int Read(float[] buffer, int offset, int count)
  {
    int frames = count / 2;
    if (frames == 0) return 0;
    var output = buffer.AsSpan(offset, frames * 2);
    lock (gate)
    {
      requested += frames;
      long available = written - read;
      // Far too much queued: prime again to drop the excess latency.
      if (primed && available > frames + margin + (live ? 2L : 3) * packetFrames)
      {
        primed = false;
        jumped = true; // old continuity is stale after a producer overrun/resync
      }
      if (!primed)
      {
        // Priming waits for the margin plus about one request and one to one-and-a-half packets.
        long threshold = margin + (live ? Math.Max(frames, packetFrames) + packetFrames / 2
          : frames + packetFrames);
        // An underrun within 100 ms of requested frames grows the margin by one step, once per
        // underrun.
        if (packetFrames > 0 && available >= threshold && underrunAt >= 0
          && requested - underrunAt < rate / 10)
        {
          threshold -= margin;
          margin = Math.Min(marginLimit, margin + marginStep);
          threshold += margin;
          underrunAt = -1;
        }
        // Until enough is queued the request gets the ramp to silence and no capture time, yet
        // count is still returned.
        if (packetFrames == 0 || available < threshold)
        {
          continuity.Fill(output, 0, false);
          LastFrameTime = long.MinValue;
          return count;
        }
        underrunAt = -1;
        // Anything beyond the threshold is skipped so playback starts at the primed latency, and
        // all correction state restarts.
        available = Math.Min(available, threshold);
        read = written - available;
        primed = true;
        lowest = long.MaxValue;
        windowRead = 0;
        target = -1;
        phase = 0;
        bufferCorrection = 0;
      }
      lowest = Math.Min(lowest, available - frames);
      if ((windowRead += frames) >= windowFrames)
      {
        // The first window's low-water mark becomes the target; later windows nudge the
        // resampling ratio toward it.
        if (target < 0) target = (int)Math.Clamp(lowest, margin, margin + packetFrames);
        long targetError = lowest - target;
        // Errors within 1 ms are ignored; larger ones become a ratio offset capped at 0.5%.
        // Example at 48 kHz: lowest 440 against target 200 gives 240/48000 = 0.005, so the queue
        // is consumed faster until it drains.
        bufferCorrection = Math.Abs(targetError)
          <= rate / 1000 ? 0 : Math.Clamp(targetError / (double)rate, -0.005, 0.005);
        if (bufferCorrection != 0) RateCorrections++;
        lowest = long.MaxValue;
        windowRead = 0;
      }
      double ratio = clockRatio + bufferCorrection;
      // Position phase + j*ratio must not exceed available - 1. Example: available 10, phase 0.5,
      // ratio 1 gives floor(8.5) + 1 = 9 frames, the last interpolating frames 8 and 9.
      int produced = available < 1
        ? 0 : (int)Math.Clamp(Math.Floor((available - 1 - phase) / ratio) + 1, 0, frames);

      for (int j = 0; j < produced; j++)
      {
        double position = phase + j * ratio;
        int whole = (int)position;
        float step = (float)(position - whole);
        int a = Slot(read + whole);
        float left = ring[a], right = ring[a + 1];
        // Skipping whole-number positions avoids reading a frame that may not be queued yet.
        if (step > 0)
        {
          int b = Slot(read + whole + 1);
          left += (ring[b] - left) * step;
          right += (ring[b + 1] - right) * step;
        }
        output[2 * j] = left;
        output[2 * j + 1] = right;
      }
      // Ramps in after a jump and fills any shortfall with a ramp toward silence.
      continuity.Fill(output, produced * 2, jumped);
      jumped = false;
      // A short read drops everything and re-primes; underrunAt lets that priming grow the margin.
      if (produced < frames)
      {
        read = written;
        primed = false;
        underrunAt = requested;
        Underruns++;
        LastFrameTime = long.MinValue;
      }
      else
      {
        // Capture time of the last output frame.
        double last = phase + (frames - 1) * ratio;
        int whole = (int)last;
        long captured = frameTimes[Slot(read + whole) / 2];
        // Adds the fractional frame, in 100-ns units, to the stored time of the frame before it.
        LastFrameTime = captured == long.MinValue
          ? captured : captured + (long)((last - whole) * AudioClock.Second / rate);
        // Example: phase 0.3, 64 frames at ratio 1.001 gives 64.364, so read advances 64 and phase
        // becomes 0.364.
        double next = phase + frames * ratio;
        int advanced = (int)next;
        read += advanced;
        phase = next - advanced;
      }
    }
    return count;
  }
  private int Slot(long frame) => (int)(frame % capacity) * 2;
  private float Sample(byte[] data, int at)
  {
    float value = type switch
    {
      SampleType.Float32 => BitConverter.ToSingle(data, at),
      SampleType.Pcm8 => (data[at] - 128) / 128f,
      SampleType.Pcm16 => BitConverter.ToInt16(data, at) / 32768f,
      SampleType.Pcm24 => (data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16) / 8388608f,
      _ => BitConverter.ToInt32(data, at) / (float)int.MaxValue
    };
    // Non-finite floats become silence so they cannot spread through interpolation.
    return float.IsFinite(value) ? value : 0;
  }
}

/// <summary>Renders in fixed-size blocks and hands them out to requests of any size.</summary>
internal sealed class BlockPump(int channels, Action<float[], float[], long> render,
  int framesPerBlock = AudioMixer.FramesPerBlock)
{
  private readonly float[] block = new float[framesPerBlock * 2];
  private readonly float[] take = new float[framesPerBlock * 2];
  private int used = framesPerBlock;
  /// <summary>
  /// Renders only when the block is used up, passing the stream frame where it starts. Example:
  /// with 256-frame blocks, three 100-frame requests copy 100, 100, then 56, render again and copy
  /// 44.
  /// </summary>
  internal void Fill(float[] output, float[] recording, int frames, long streamFrame)
  {
    for (int i = 0; i < frames; )
    {
      if (used == framesPerBlock)
      {
        render(block, take, streamFrame + i);
        used = 0;
      }
      int part = Math.Min(framesPerBlock - used, frames - i);
      // Mono output averages left and right; the recording is always stereo.
      if (channels == 2)
        Array.Copy(block, used * 2, output, i * 2, part * 2);
      else for (int j = 0; j < part; j++)
        output[i + j] = (block[(used + j) * 2] + block[(used + j) * 2 + 1]) * .5f;
      Array.Copy(take, used * 2, recording, i * 2, part * 2);
      used += part;
      i += part;
    }
  }
}

/// <summary>
/// Delays the backing track by the measured heard delay before mixing in the live take.
/// </summary>
internal sealed class RecordAligner
{
  private const int Capacity = AudioMixer.Rate;
  private const int FadeFrames = 480;
  internal const int MaxDelay = 24000;
  private readonly float[] history = new float[Capacity * 2];
  private long written;
  private double estimate = -1;
  private int previous, fading;
  internal int Delay {get; private set;}
  private bool measured;
  /// <summary>
  /// The first delay applies at once; later changes crossfade, and one arriving mid-fade is
  /// dropped.
  /// </summary>
  internal void SetDelay(int frames)
  {
    frames = Math.Clamp(frames, 0, MaxDelay);
    if (!measured) { Delay = frames; measured = true; }
    else if (frames != Delay && fading == 0) { previous = Delay; Delay = frames; fading = FadeFrames; }
  }
  internal int MeasureDelay(long lastCaptured, long firstHeard, int framesPerBlock)
  {
    if (lastCaptured == long.MinValue) return -1;
    // Example: a 20,000-unit (2 ms) gap is 96 frames, plus 127 for 128-frame blocks gives 223.
    double observed = (firstHeard - lastCaptured) * (double)AudioMixer.Rate / AudioClock.Second + framesPerBlock - 1;
    if (observed <= 0 || observed > MaxDelay) return -1;
    // Smooth single measurements with a slow running average.
    estimate = estimate < 0 ? observed : estimate + (observed - estimate) * .05;
    int frames = (int)Math.Round(estimate);
    // Only moves of more than 96 frames start a crossfade; the smoothed value is returned either
    // way.
    if (!measured || Math.Abs(frames - Delay) > FadeFrames / 5) SetDelay(frames);
    return frames;
  }
  internal void Mix(ReadOnlySpan<float> bed, ReadOnlySpan<float> live, Span<float> output)
  {
    int frames = bed.Length / 2;
    long start = written;
    // Storing the bed first lets a zero delay return the current frame.
    for (int i = 0; i < frames; i++)
    {
      int slot = (int)((start + i) % Capacity) * 2;
      history[slot] = bed[2 * i];
      history[slot + 1] = bed[2 * i + 1];
    }
    written += frames;
    for (int i = 0; i < frames; i++)
    {
      long frame = start + i;
      float left = Bed(frame - Delay, 0), right = Bed(frame - Delay, 1);
      if (fading > 0)
      {
        // ramp rises from 0 to 479/480 as fading counts down, so the mix moves from the previous
        // delay to the new one.
        float ramp = 1 - fading-- / (float)FadeFrames;
        // Crossfade from the previous delay to the new one.
        left = Bed(frame - previous, 0) + (left - Bed(frame - previous, 0)) * ramp;
        right = Bed(frame - previous, 1) + (right - Bed(frame - previous, 1)) * ramp;
      }
      output[2 * i] = Math.Clamp(left + live[2 * i], -1, 1);
      output[2 * i + 1] = Math.Clamp(right + live[2 * i + 1], -1, 1);
    }
  }
  /// <summary>
  /// Frames before the start or over one second old read as silence.
  /// </summary>
  private float Bed(long frame, int channel) =>
    frame >= 0 && frame >= written - Capacity ? history[(int)(frame % Capacity) * 2 + channel] : 0;
}

/// <summary>Smooths jitter/gaps by holding one sample, then ramping to silence or to playback.</summary>
internal sealed class StereoContinuity
{
  private readonly int rampFrames;
  private float lastLeft, lastRight, startLeft, startRight;
  private int remaining;
  private bool inGap;
  public StereoContinuity(int rate = AudioMixer.Rate)
  {
    rampFrames = rate * 2 / 1000;
  }

  /// <summary>
  /// valid counts floats. Audio after a gap or jump fades in from the last held sample; the
  /// remainder is cleared and fades to zero.
  /// </summary>
  internal void Fill(Span<float> samples, int valid, bool discontinuity = false)
  {
    if (valid > 0)
    {
      if (discontinuity || inGap) BeginRamp();
      RenderRamp(samples[..valid]);
      lastLeft = samples[valid - 2];
      lastRight = samples[valid - 1];
      inGap = false;
    }
    if (valid == samples.Length) return;
    if (!inGap) BeginRamp();
    inGap = true;
    var tail = samples[valid..];
    tail.Clear();
    RenderRamp(tail);
    // The held value follows the ramp, so a gap longer than the ramp settles at zero.
    lastLeft = tail[^2];
    lastRight = tail[^1];
  }

  private void BeginRamp()
  {
    startLeft = lastLeft;
    startRight = lastRight;
    remaining = rampFrames;
  }

  private void RenderRamp(Span<float> samples)
  {
    int frames = Math.Min(samples.Length / 2, remaining);
    for (int i = 0; i < frames * 2; i += 2)
    {
      // Example: with 96 ramp frames the first sample keeps 95/96 of the held value, the 96th
      // none.
      float to = --remaining / (float)rampFrames;
      samples[i] = startLeft * to + samples[i] * (1 - to);
      samples[i + 1] = startRight * to + samples[i + 1] * (1 - to);
    }
  }
}
