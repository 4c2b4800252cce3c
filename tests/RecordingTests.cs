/*
 * Practice takes: OutputRecording's queue and temporary WAV, RecordingTake.Save, and AudioMixer
 * recording silence for a route that renders nothing, as the window starts and stops a take.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Separatit.Tests;

/// <summary>
/// Each test gets its own folder, so Wavs sees only that test's files.
/// </summary>
public class RecordingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// A recording names its temporary WAV from the temp path when it is made, so the temp path
    /// points at the test's folder only while it is made.
    T MadeHere<T>(Func<T> make)
    {
        // Both variables are swapped because the temp path comes from TMPDIR on Unix and TMP on
        // Windows; restoring a null value removes the variable again.
        string? tmpdir = Environment.GetEnvironmentVariable("TMPDIR"), tmp = Environment.GetEnvironmentVariable("TMP");
        Environment.SetEnvironmentVariable("TMPDIR", dir);
        Environment.SetEnvironmentVariable("TMP", dir);
        try { return make(); }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
            Environment.SetEnvironmentVariable("TMP", tmp);
        }
    }

    /// <summary>
    /// The whole data chunk is read and reinterpreted as 32-bit floats, which holds only for
    /// IEEE-float WAVs.
    /// </summary>
    static (WaveFormat, float[]) Read(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        return (reader.WaveFormat, MemoryMarshal.Cast<byte, float>(bytes).ToArray());
    }

    /// <summary>
    /// The search covers subfolders, so files saved into "saved" are counted too.
    /// </summary>
    string[] Wavs() => Directory.GetFiles(dir, "*.wav", SearchOption.AllDirectories);

    [Fact]
    public async Task RecordingKeepsItsBlocksUntilStopAndSaveReplacesWhole()
    {
        var recording = MadeHere(() => new OutputRecording());
        // The temporary WAV exists as soon as the recording is made, before any audio arrives.
        var temporary = Assert.Single(Wavs());
        // Split virtual tracks sum each pair, clamped, onto both sides.
        Assert.True(recording.Append([0.7f, 0.6f, -0.9f, -0.5f], true));
        Assert.True(recording.Append([0.1f, 0.2f], false));
        Assert.True(recording.Append([], false));
        Assert.True(recording.Stop());
        // Only the first Stop reports true, and a block appended after it is refused and never
        // written.
        Assert.False(recording.Stop());
        Assert.False(recording.Append([0.3f, 0.3f], false));
        var take = await recording.Finish();
        Assert.Equal(temporary, take!.Path);
        float[] samples = [1, 1, -1, -1, 0.1f, 0.2f];
        Assert.Equal(samples, Read(take.Path).Item2);

        var destination = Path.Combine(dir, "take.wav");
        // The destination is prefilled with 100000 bytes, so an equal size afterwards shows the
        // file was replaced whole, not overwritten in place.
        File.WriteAllBytes(destination, new byte[100_000]);
        var size = new FileInfo(take.Path).Length;
        take.Save(destination);
        Assert.Equal(size, new FileInfo(destination).Length);
        Assert.Equal(samples, Read(destination).Item2);
        // The temporary WAV is gone after Save, leaving only the destination.
        Assert.Equal([destination], Wavs());
    }

    [Fact]
    public async Task RecordingWithoutAudioGivesNoTake()
    {
        var recording = MadeHere(() => new OutputRecording());
        Assert.True(recording.Append([], false));
        // With no samples the take is null and its temporary WAV is removed.
        Assert.Null(await recording.Finish());
        Assert.Empty(Wavs());
    }

    [Fact]
    public async Task MixerRecordsSilenceForARouteThatRendersNothing()
    {
        using var mixer = new AudioMixer(new PlayerRouting(Path.Combine(dir, "journal.json")));
        // Every option is off, so the route renders no audio.
        var idle = new Route(0, null, null, false, false, null, -1, -1, false, null, false);
        var take = await MadeHere(() => mixer.StartRecording(idle));
        // A second start while a take is running is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => mixer.StartRecording(idle));
        await Task.Delay(100);
        var finished = await mixer.FinishRecording(take);
        var (format, samples) = Read(finished!.Path);
        Assert.Equal((48_000, 2, WaveFormatEncoding.IeeeFloat), (format.SampleRate, format.Channels, format.Encoding));
        // At least one full block of stereo frames must have been written, all silent.
        Assert.True(samples.Length >= 2 * AudioMixer.FramesPerBlock);
        Assert.All(samples, sample => Assert.Equal(0f, sample));

        var destination = Path.Combine(dir, "saved", "take.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        finished.Save(destination);
        Assert.Equal([destination], Wavs());
    }
}
