/*
 * Engine-side tests against the native stand-in (stubs/separatit_native.c): the --test-gpu report,
 * PreparedSeparator's stream reuse, the built-in piano and a VST instrument that cannot open.
 * Where the CPU lacks AVX2 or FMA, NativeAudio refuses before any native call and the separator
 * tests expect that refusal instead.
 */
using System.IO;
using System.Runtime.Intrinsics.X86;

namespace Separatit.Tests;

public class EngineTests
{
    static bool CpuSupported => Avx2.IsSupported && Fma.IsSupported;

    [Fact]
    public void GpuDiagnosticsReportsTheCpuDeviceAndSucceeds()
    {
        var log = Path.GetTempFileName();
        try
        {
            var code = GpuDiagnostics.Run(log);
            var report = File.ReadAllText(log);
            Assert.Equal(CpuSupported ? 0 : 1, code);
            Assert.Contains(CpuSupported ? "device=CPU · SCNet" : nameof(PlatformNotSupportedException), report);
        }
        finally { File.Delete(log); }
    }

    [Fact]
    public void PreparedSeparatorReusesResetsRefusesAndCloses()
    {
        using var models = new PreparedSeparator();
        if (!CpuSupported)
        {
            Assert.Throws<PlatformNotSupportedException>(() => models.Acquire(EngineMode.Automatic));
            return;
        }
        var stream = models.Acquire(EngineMode.Automatic);
        Assert.Throws<InvalidOperationException>(() => models.Acquire(EngineMode.Automatic));
        NativeAudio.sep_split_process(stream, new float[256], new float[256], 256, new float[2048]);
        Assert.Equal(1, NativeAudio.sep_split_steps(stream));
        models.Release();
        // Automatic without a GPU is the CPU mode, which ignores the tier: the same stream, reset.
        Assert.Equal(stream, models.Acquire(EngineMode.Cpu, SeparationTier.Tier2));
        Assert.Equal(0, NativeAudio.sep_split_steps(stream));
        models.Release();
        models.Dispose();
        Assert.Throws<ObjectDisposedException>(() => models.Acquire(EngineMode.Cpu));
    }

    [Fact]
    public void PianoSoundsWhileHeldAndFallsSilentAfterEitherNoteOff()
    {
        var piano = new Piano();
        float Loudest(int samples) => Enumerable.Range(0, samples).Max(_ => Math.Abs(piano.Sample()));
        foreach (var off in new uint[] { 0x80, 0x90 })
        {
            piano.Midi(0x90, 60, 100);
            Assert.True(Loudest(4800) > 0.05f);
            piano.Midi(off, 60, 0);
            Loudest(4800);
            Assert.Equal(0f, Loudest(480));
        }
    }

    [Fact]
    public void VstInstrumentOnAMissingPathThrowsTheLibraryMessage()
    {
        var path = Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.vst3");
        var error = Assert.Throws<InvalidOperationException>(() => new VstInstrument(new Instrument(path, "id", "Missing")));
        Assert.Equal($"The instrument {path} does not exist.", error.Message);
    }
}
