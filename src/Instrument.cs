/*
 * Describes an installed instrument plug-in and wraps one opened instance from the native library,
 * whose handle every later call passes back. The instance renders audio through Process, can place
 * its editor inside a caller window, and is freed by Dispose.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Separatit;

record Instrument(string Path, string Id, string Name)
{
    /// <summary>
    /// An Id of "legacy" is labelled VST2; any other Id is labelled VST3.
    /// </summary>
    internal string Display => Name + " · " + (Id == "legacy" ? "VST2" : "VST3");
}

sealed class VstInstrument : IDisposable
{
    private readonly nint handle;

    private const string Library = "separatit_native.dll";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sm_vst_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string id, double rate, byte[] error, int errorSize);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void sm_vst_close(nint plugin);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void sm_vst_process(nint plugin, [In] uint[] midi, int count, [In, Out] float[] left, [In, Out] float[] right, int frames);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sm_vst_editor_window(nint plugin, nint parent);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void sm_vst_remove_editor(nint plugin);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sm_vst_probe([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string resultPath);

    internal Instrument Instrument { get; }

    internal VstInstrument(Instrument instrument)
    {
        Instrument = instrument;
        var error = new byte[512];
        // Opens at a rate of 48000. On failure the message is read up to its first zero byte, or
        // the whole 512-byte buffer if there is none.
        handle = sm_vst_open(instrument.Path, instrument.Id, AudioMixer.Rate, error, error.Length);
        if (handle == 0)
        {
            var end = Array.IndexOf(error, (byte)0);
            throw new InvalidOperationException(Encoding.UTF8.GetString(error, 0, end < 0 ? error.Length : end));
        }
    }
    /// <summary>
    /// messages supplies count entries to the native call. left and right are passed in and copied
    /// back, so the rendered frames land in the caller's arrays.
    /// </summary>
    internal void Process(uint[] messages, int count, float[] left, float[] right, int frames)
        => sm_vst_process(handle, messages, count, left, right, frames);

    /// <summary>
    /// True when the native call returns a nonzero editor window for the given parent.
    /// </summary>
    internal bool AttachEditor(nint parent)
        => sm_vst_editor_window(handle, parent) != 0;

    internal void RemoveEditor()
        => sm_vst_remove_editor(handle);

    public void Dispose() => sm_vst_close(handle);
}
