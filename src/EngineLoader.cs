/*
 * Wraps the native separation library and a few Windows audio APIs behind small managed types.
 * NativeAudio opens every native handle through one helper that turns a zero handle plus a filled
 * error buffer into an exception, and each handle must later go to its matching close function.
 * OpenSelectedSeparator checks the processor, enumerates Vulkan adapters and either opens the CPU
 * model or lets GpuTuning probe adapters and presets. ProcessAudio pulls captured frames as an
 * NAudio sample provider, and OutputRecording takes mixed blocks from the audio callback without
 * blocking, writing them on a background task to a temporary WAV that RecordingTake later saves or
 * deletes. PlayerAudioPolicy reads and sets one process's render endpoint through a WinRT
 * activation factory's function table.
 * EngineMode and SeparationTier name the engine and quality tier a route asks for, and
 * IPlayerAudioPolicy is the part of PlayerAudioPolicy that PlayerRouteJournal calls.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Intrinsics.X86;
using NAudio.Wave;

namespace Separatit;

/// <summary>Automatic takes the GPU only where a discrete one exists.</summary>
enum EngineMode { Automatic, Cpu, Gpu }

/// <summary>
/// A tier's value is its GpuTuning preset tier; Tier2 has the tightest budget, 80 ms.
/// </summary>
enum SeparationTier { Automatic = -1, Tier0 = 0, Tier1 = 1, Tier2 = 2 }

static class NativeAudio
{
    /// <summary>
    /// Every import below binds to this library name with the C calling convention.
    /// </summary>
    const string Dll = "separatit_native.dll";
    internal const string BalancedModel = "sprime_v2_f16.gguf";
    internal const string ScnetModel = "scnet_plain_t80_f32.gguf";

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern nint sep_drums_open(double rate);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void sep_drums_close(nint kit);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void sep_drums_render(nint kit, [In] uint[] messages, int count,
        [Out] float[] left, [Out] float[] right, int frames);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern nint sep_split_open_on(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string backend,
        byte[] error, int length);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int sep_gpu_adapter(int ordinal, [Out] byte[] id, [Out] byte[] name, [Out] byte[] key,
        int size, out ulong availableBytes, out ulong totalBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern nint sep_gpu_probe([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int tier, out double p95,
        [Out] byte[] error, int length);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong sep_split_peak_model_bytes(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void sep_split_close(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_split_reset(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern nint sep_split_device(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern nint sep_split_error(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double sep_split_step_audio_ms(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double sep_split_p95_ms(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double sep_split_total_ms(nint stream);
    /// <summary>
    /// Sequential layout keeps the eight doubles in declared order, so the native side can fill the
    /// struct through the out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StepProfile
    {
        internal double TotalMs, AnalysisMs, PrepareMs, ComputeMs, ReadbackMs, MasksMs, SynthesisMs, PublishMs;
    }
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_split_p95_profile(nint stream, out StepProfile profile);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int sep_split_vulkan_info(nint stream, [Out] byte[] info, int length);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long sep_split_steps(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_split_delay(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long sep_split_starved(nint stream);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_split_process(nint stream, [In] float[] left, [In] float[] right,
        int frames, [Out] float[] output);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint sep_connection_cue_open(int delay);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void sep_connection_cue_close(nint cue);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_connection_cue_render(nint cue, int frames, int enabled, [Out] float[] output);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern nint sep_capture_open(uint pid, int include, byte[] error, int length);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void sep_capture_close(nint capture);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sep_capture_read(nint capture, [Out] float[] destination, int frames);

    internal static string? VulkanInfo(nint stream)
    {
        // A fixed 768-byte buffer; the native call returns 0 when it has no info, which maps to
        // null.
        var info = new byte[768];
        // The text ends at the first zero byte the native side wrote.
        return sep_split_vulkan_info(stream, info, info.Length) == 0 ? null
            : Encoding.UTF8.GetString(info, 0, Array.IndexOf(info, (byte)0));
    }

    /// <summary>
    /// An explicit CPU or GPU request wins; Automatic becomes Gpu only when a discrete GPU exists,
    /// e.g. (Automatic, true) gives Gpu and (Automatic, false) gives Cpu.
    /// </summary>
    internal static EngineMode ResolveEngine(EngineMode requested, bool hasDiscreteGpu)
    {
        return requested != EngineMode.Automatic ? requested
            : hasDiscreteGpu ? EngineMode.Gpu : EngineMode.Cpu;
    }
    /// <summary>
    /// The &amp;&amp; short-circuits, so adapters are enumerated only for Automatic; other modes
    /// come back unchanged.
    /// </summary>
    internal static EngineMode RoutingMode(EngineMode mode) =>
        ResolveEngine(mode, mode == EngineMode.Automatic && GpuAdapters().Count > 0);

    internal static nint OpenSelectedSeparator(EngineMode requested,
        SeparationTier tier = SeparationTier.Automatic)
        => OpenSelectedSeparator(requested, out _, tier: tier);
    /// <summary>
    /// Returns a native separator handle the caller must release with sep_split_close; tuning stays
    /// null on the CPU path.
    /// </summary>
    internal static nint OpenSelectedSeparator(EngineMode requested, out GpuTuning? tuning,
        bool exhaustive = false, SeparationTier tier = SeparationTier.Automatic)
    {
        // Fails early with PlatformNotSupportedException before any native call on machines
        // without AVX2 and FMA.
        CheckCpu();
        var models = Path.Combine(AppContext.BaseDirectory, "models");
        tuning = null;
        // An explicit CPU request skips adapter enumeration and loads the SCNet model with the
        // "scnet" backend.
        if (requested == EngineMode.Cpu) return OpenSeparator(Path.Combine(models, ScnetModel), "scnet");
        var adapters = GpuAdapters();
        tuning = new GpuTuning(adapters);
        var resolved = ResolveEngine(requested, adapters.Count > 0);
        // Automatic with no adapters falls back to the CPU model here instead of throwing.
        if (resolved == EngineMode.Cpu) return OpenSeparator(Path.Combine(models, ScnetModel), "scnet");
        // Reached only for an explicit GPU request when no adapter was found.
        if (adapters.Count == 0) throw new GpuUnavailableException();
        var path = Path.Combine(models, BalancedModel);
        var signature = tuning.Signature(path);
        // An exhaustive run ignores any earlier result for this signature and probes again.
        var cached = exhaustive ? null : GpuTuning.Read(signature);
        // Select receives the cached result, a probe that opens a candidate on one adapter and
        // preset and reports its p95, sep_split_close for candidate handles, and the tier as an
        // int, or null for Automatic.
        var stream = tuning.Select(cached, exhaustive, (adapter, preset) =>
        {
            var p95 = 0d;
            // The device string is "dev:" followed by the adapter id reported by sep_gpu_adapter.
            var candidate = Open(error => sep_gpu_probe(path, "dev:" + adapter.Id, preset, out p95, error, error.Length));
            return (candidate, p95);
        }, sep_split_close, tier == SeparationTier.Automatic ? null : (int)tier);
        // Saved only after Select returns; if it throws, nothing is saved.
        tuning.Save(signature);
        return stream;
    }

    /// <summary>
    /// "CPU" maps to the SCNet label, a null pointer means the engine reported no device, and any
    /// other string is treated as a Vulkan GPU name.
    /// </summary>
    internal static string DeviceLabel(nint stream) =>
        Marshal.PtrToStringUTF8(sep_split_device(stream)) switch
        {
            "CPU" => "CPU · SCNet",
            null => throw new InvalidOperationException("The separation engine did not report its device."),
            var device => "GPU · " + device + " (Vulkan)"
        };
    /// <summary>
    /// Falls back to a generic message when the native side returns no error text.
    /// </summary>
    internal static string StreamError(nint stream) =>
        Marshal.PtrToStringUTF8(sep_split_error(stream)) ?? "The separation engine stopped.";
    static void CheckCpu()
    {
        if (!Avx2.IsSupported || !Fma.IsSupported)
            throw new PlatformNotSupportedException("Separation on Windows x64 requires a CPU with AVX2 and FMA.");
    }
    internal static nint OpenSeparator(string path, string backend)
    {
        CheckCpu();
        return Open(error => sep_split_open_on(path, backend, error, error.Length));
    }
    /// <summary>
    /// Ordinals run from 0 upward and stop at the first call that does not return 1, so adapters
    /// come back in native order.
    /// </summary>
    internal static System.Collections.Generic.List<GpuAdapter> GpuAdapters()
    {
        // Decodes up to the first zero byte; the three 512-byte buffers are reused for every
        // adapter.
        static string Decode(byte[] bytes) => Encoding.UTF8.GetString(bytes.AsSpan(0, Array.IndexOf(bytes, (byte)0)));
        CheckCpu();
        var adapters = new System.Collections.Generic.List<GpuAdapter>();
        var id = new byte[512]; var name = new byte[512]; var key = new byte[512];
        while (sep_gpu_adapter(adapters.Count, id, name, key, id.Length, out var available, out var total) == 1)
            adapters.Add(new GpuAdapter(Decode(id), Decode(name), Decode(key), available, total));
        return adapters;
    }
    /// <summary>
    /// Returns null when no adapter exists, otherwise all adapter names joined with " / ".
    /// </summary>
    internal static string? DiscreteGpu()
    {
        var adapters = GpuAdapters();
        return adapters.Count == 0 ? null
            : string.Join(" / ", adapters.Select(adapter => adapter.Name));
    }
    /// <summary>
    /// A pid of 0 becomes this process's own id with include flag 0; any other pid is passed as
    /// given with flag 1.
    /// </summary>
    internal static nint OpenCapture(uint pid)
    {
        return Open(error => sep_capture_open(
            pid == 0 ? (uint)Environment.ProcessId : pid, pid == 0 ? 0 : 1, error, error.Length));
    }
    /// <summary>
    /// Shared open path: open fills the 1024-byte error buffer and returns zero on failure.
    /// </summary>
    static nint Open(Func<byte[], nint> open)
    {
        var error = new byte[1024];
        var handle = open(error);
        if (handle != 0) return handle;
        var end = Array.IndexOf(error, (byte)0);
        // Without a terminating zero byte the whole buffer is decoded as the message.
        throw new InvalidOperationException(Encoding.UTF8.GetString(error, 0, end < 0 ? error.Length : end));
    }
}

sealed class GpuUnavailableException : Exception
{
    public GpuUnavailableException()
        : base("No discrete Vulkan GPU was detected. Check the graphics driver or choose SCNet (CPU).") { }
}

/// <summary>One app's raw pre-volume render stream. This is a live stream once engaged; no file is used.</summary>
sealed class ProcessAudio : ISampleProvider, IDisposable
{
    /// <summary>
    /// True only on Windows 10 build 20348 or later.
    /// </summary>
    internal static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);
    readonly nint handle;
    /// <summary>
    /// Scratch buffer of 8192 floats, so one native read moves at most 4096 stereo frames.
    /// </summary>
    readonly float[] read = new float[8192];
    /// <summary>
    /// Interleaved 32-bit float stereo at 44.1 kHz, matching the two floats per frame that Read
    /// copies.
    /// </summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);

    internal ProcessAudio(uint pid)
    {
        handle = NativeAudio.OpenCapture(pid);
    }
    /// <summary>
    /// count is in floats, two per frame, and the method always reports count. For count 10000: the
    /// first pass reads 4096 frames (8192 floats); the second asks for 904, and if only 300 arrive,
    /// written is 8792 and the last 1208 floats are zeroed.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        var written = 0;
        while (written < count)
        {
            var frames = Math.Min((count - written) / 2, read.Length / 2);
            if (frames == 0) break;
            var got = NativeAudio.sep_capture_read(handle, read, frames);
            // A negative frame count from the native read means capture stopped, surfaced as an
            // IOException.
            if (got < 0) throw new IOException("Windows stopped delivering the selected audio source.");
            Array.Copy(read, 0, buffer, offset + written, got * 2);
            written += got * 2;
            // A short read means no more frames are ready now, so the loop stops instead of
            // spinning.
            if (got < frames) break;
        }
        // Zero-filling the gap makes an underrun sound as silence rather than returning fewer
        // samples.
        Array.Clear(buffer, offset + written, count - written);
        return count;
    }
    public void Dispose() => NativeAudio.sep_capture_close(handle);
}

/// <summary>
/// Holds a finished temporary WAV until the user saves or discards it.
/// </summary>
sealed class RecordingTake
{
    public RecordingTake(string path) => Path = path;
    internal string Path { get; }
    /// <summary>
    /// Copies to a hidden temp name in the destination folder, then moves it over the destination,
    /// so an existing file is replaced only by a complete copy.
    /// </summary>
    internal void Save(string destination)
    {
        var temporary = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(destination)!, $".Separatit-{Guid.NewGuid():N}.wav");
        try
        {
            File.Copy(Path, temporary);
            File.Move(temporary, destination, true);
            // The source is removed only after the move succeeds; a failed delete is ignored.
            TryDelete(Path);
        }
        finally { TryDelete(temporary); }
    }
    internal void Discard() => File.Delete(Path);
    /// <summary>
    /// Swallows only IO and access errors, so a file that is locked or already gone does not abort
    /// cleanup.
    /// </summary>
    internal static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Bounded hot-path producer plus one tail-flushing WAV consumer.</summary>
sealed class OutputRecording
{
    /// <summary>
    /// Holds at most 512 blocks with one reader.
    /// </summary>
    readonly System.Threading.Channels.Channel<Block> blocks;
    readonly Task<RecordingTake?> completed;
    /// <summary>
    /// 0 while recording, 1 once Stop has run; set with Interlocked and read with Volatile across
    /// threads.
    /// </summary>
    int stopRequested;

    internal OutputRecording()
    {
        blocks = System.Threading.Channels.Channel.CreateBounded<Block>(
            new System.Threading.Channels.BoundedChannelOptions(512)
            {
                SingleReader = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
            });
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Separatit-{Guid.NewGuid():N}.wav");
        WaveFileWriter writer;
        // If the writer cannot be created, the half-made temp file is removed and the error
        // rethrown.
        try { writer = new WaveFileWriter(path, AudioMixer.MixFormat); }
        catch { RecordingTake.TryDelete(path); throw; }
        // The consumer starts at once and ends when the channel completes.
        completed = Task.Run(() => WriteTake(writer, path));
    }

    /// <summary>
    /// Returns false once stopped or when the block could not be queued; an empty mix counts as
    /// success.
    /// </summary>
    internal bool Append(ReadOnlySpan<float> mix, bool splitVirtualTracks)
    {
        if (Volatile.Read(ref stopRequested) != 0) return false;
        if (mix.IsEmpty) return true; // Successful callback, not a failed write.
        var bytes = mix.Length * sizeof(float);
        // The pool may hand back a larger array, so the real byte count travels in Block.Length.
        var buffer = ArrayPool<byte>.Shared.Rent(bytes);
        if (splitVirtualTracks)
        {
            // Sums each left/right pair, clamps it to [-1, 1] and writes it to both channels, e.g.
            // 0.7 and 0.6 give 1.0 on each side.
            var source = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, bytes));
            for (var i = 0; i < mix.Length; i += 2)
                source[i] = source[i + 1] = Math.Clamp(mix[i] + mix[i + 1], -1f, 1f);
        }
        else MemoryMarshal.AsBytes(mix).CopyTo(buffer);
        // TryWrite does not wait even though the channel is set to Wait when full; on failure the
        // buffer goes straight back to the pool and the block is dropped.
        if (blocks.Writer.TryWrite(new Block(buffer, bytes))) return true;
        ArrayPool<byte>.Shared.Return(buffer);
        return false; // The channel was full or completed; the hot path never waits.
    }

    internal bool Stop()
    {
        // Only the first call completes the channel and returns true; later calls return false.
        if (Interlocked.Exchange(ref stopRequested, 1) != 0) return false;
        blocks.Writer.TryComplete();
        return true;
    }

    /// <summary>
    /// Safe to call after Stop, since Stop only acts once; the task gives the take or null.
    /// </summary>
    internal Task<RecordingTake?> Finish()
    {
        Stop();
        return completed;
    }

    async Task<RecordingTake?> WriteTake(WaveFileWriter writer, string path)
    {
        var wroteAudio = false;
        var keep = false;
        try
        {
            using (writer)
            {
                // Ends when the channel is completed and drained, after Stop.
                await foreach (var block in blocks.Reader.ReadAllAsync())
                {
                    try
                    {
                        writer.Write(block.Bytes, 0, block.Length);
                        wroteAudio = true;
                    }
                    finally { ArrayPool<byte>.Shared.Return(block.Bytes); }
                }
            }
            // A recording that never received audio yields null and its file is deleted.
            keep = wroteAudio;
            return keep ? new RecordingTake(path) : null;
        }
        finally
        {
            // Completing the channel here makes Append return false if the writer fails; leftover
            // queued blocks are then returned to the pool.
            blocks.Writer.TryComplete();
            while (blocks.Reader.TryRead(out var block)) ArrayPool<byte>.Shared.Return(block.Bytes);
            if (!keep) RecordingTake.TryDelete(path);
        }
    }

    readonly record struct Block(byte[] Bytes, int Length);
}
/// <summary>Reads and sets the render endpoint of one process for one role; null is the default.</summary>
interface IPlayerAudioPolicy
{
    string? Get(uint pid, NAudio.CoreAudioApi.Role role);
    void Set(uint pid, NAudio.CoreAudioApi.Role role, string? endpoint);
}

/// <summary>Per-process render endpoint routing for the WASAPI session's roles.</summary>
sealed class PlayerAudioPolicy : IPlayerAudioPolicy, IDisposable
{
    const string RuntimeClass = "Windows.Media.Internal.AudioPolicyConfig";
    static readonly Guid CurrentInterfaceId = new("ab3d4648-e242-459f-b02f-541c70306324");
    static readonly Guid DownlevelInterfaceId = new("2a59116d-6c4f-45e0-a74f-707e3fef9258");

    /// <summary>
    /// Activation factory pointer, held for this object's lifetime and released in Dispose.
    /// </summary>
    readonly nint factory;
    readonly GetEndpoint get;
    readonly SetEndpoint set;

    [DllImport("combase.dll")] static extern int RoInitialize(int apartment);
    [DllImport("combase.dll")] static extern void RoUninitialize();
    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(nint name, in Guid iid, out nint factory);
    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string value, int length, out nint result);
    [DllImport("combase.dll")] static extern nint WindowsGetStringRawBuffer(nint value, out int length);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(nint value);

    /// <summary>
    /// Builds a device interface path by wrapping the endpoint id in a fixed prefix and suffix.
    /// </summary>
    internal static string RenderId(string id) =>
        @"\\?\SWD#MMDEVAPI#" + id + @"#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    internal PlayerAudioPolicy()
    {
        // Initializes WinRT single-threaded on an STA thread, multi-threaded otherwise; Dispose
        // must balance this on the same thread.
        Marshal.ThrowExceptionForHR(RoInitialize(Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? 0 : 1));
        try
        {
            using var name = new HString(RuntimeClass);
            var hr = RoGetActivationFactory(name.Handle, CurrentInterfaceId, out factory);
            // Retries with the second interface id when the first is not supported.
            if (hr == unchecked((int)0x80004002)) // E_NOINTERFACE
                hr = RoGetActivationFactory(name.Handle, DownlevelInterfaceId, out factory);
            Marshal.ThrowExceptionForHR(hr);
            // Reads two entries from the factory's function table by fixed index and wraps them as
            // delegates.
            var vtable = Marshal.ReadIntPtr(factory);
            set = Marshal.GetDelegateForFunctionPointer<SetEndpoint>(
                Marshal.ReadIntPtr(vtable, 25 * nint.Size));
            get = Marshal.GetDelegateForFunctionPointer<GetEndpoint>(
                Marshal.ReadIntPtr(vtable, 26 * nint.Size));
        }
        catch
        {
            // On any failure the factory reference and the WinRT initialization are both undone
            // before rethrowing.
            if (factory != 0) Marshal.Release(factory);
            RoUninitialize();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the process has no endpoint set for this role or the value is empty.
    /// </summary>
    public string? Get(uint pid, NAudio.CoreAudioApi.Role role)
    {
        var hr = get(factory, pid, NAudio.CoreAudioApi.DataFlow.Render, role, out var value);
        try
        {
            if (hr == unchecked((int)0x80070490)) return null; // ERROR_NOT_FOUND
            Marshal.ThrowExceptionForHR(hr);
            // The raw buffer belongs to the HSTRING, so the text is copied out before the finally
            // deletes it.
            var buffer = WindowsGetStringRawBuffer(value, out var length);
            return length == 0 ? null : Marshal.PtrToStringUni(buffer, length);
        }
        finally { WindowsDeleteString(value); }
    }
    public void Set(uint pid, NAudio.CoreAudioApi.Role role, string? endpoint)
    {
        // A null endpoint leaves the handle at zero, so a null string is passed to the policy
        // call.
        using var value = new HString(endpoint);
        Marshal.ThrowExceptionForHR(set(factory, pid, NAudio.CoreAudioApi.DataFlow.Render, role, value.Handle));
    }
    public void Dispose()
    {
        Marshal.Release(factory);
        RoUninitialize();
    }

    /// <summary>
    /// Owns one WinRT string handle; Handle stays zero when constructed with null.
    /// </summary>
    sealed class HString : IDisposable
    {
        internal readonly nint Handle;
        internal HString(string? value)
        {
            if (value != null) Marshal.ThrowExceptionForHR(WindowsCreateString(value, value.Length, out Handle));
        }
        public void Dispose() => WindowsDeleteString(Handle);
    }
    /// <summary>
    /// Both delegates take the factory pointer as their first argument and return an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetEndpoint(nint self, uint pid, NAudio.CoreAudioApi.DataFlow flow,
        NAudio.CoreAudioApi.Role role, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetEndpoint(nint self, uint pid, NAudio.CoreAudioApi.DataFlow flow,
        NAudio.CoreAudioApi.Role role, nint value);
}
