/*
 * Holds at most one open native separator stream, with every state change guarded by one lock.
 * Preload opens it on a background task, and Acquire opens or reuses it, resets it if an earlier
 * route used it, and marks it borrowed until Release. Each Acquire must be matched by Release
 * before the next Acquire. A generation counter lets any later Preload or Acquire make earlier
 * queued Preloads skip their work. Dispose closes the stream for good.
 */
namespace Separatit;

/// <summary>One native separator whose prepared state belongs to one audio route.</summary>
internal sealed class PreparedSeparator : IDisposable
{
    /// <summary>Serializes background preparation and separator use.</summary>
    private readonly object gate = new();

    /// <summary>The native stream; zero while none is open.</summary>
    private IntPtr stream;

    /// <summary>The runtime whose resident state this aggregate owns.</summary>
    private EngineMode preparedMode;

    /// <summary>The quality tier whose plan this aggregate owns.</summary>
    private SeparationTier preparedTier;

    /// <summary>True while the enable flow exclusively uses the stream.</summary>
    private bool borrowed;

    /// <summary>True after one flow has used the stream and it must be reset.</summary>
    private bool needsReset;

    /// <summary>True after route teardown closes the stream exactly once.</summary>
    private bool disposed;

    /// <summary>Separate enable/settings requests without serializing the work.</summary>
    private int generation;

    /// <summary>Starts bounded background initialization of the current output mode.</summary>
    internal Task Preload(
        EngineMode mode,
        SeparationTier tier = SeparationTier.Automatic)
    {
        // The request number is taken before the task is queued, so any later Preload or Acquire
        // makes this one stale.
        int request = Interlocked.Increment(ref generation);
        return Task.Run(() =>
        {
            lock (gate)
            {
                // An explicit Enable/Disable has higher priority while waiting
                // for this monitor; abandoning a stale preload is success.
                if (disposed || borrowed ||
                    request != Volatile.Read(ref generation)) return;
                try
                {
                    // If preparation fails here, the stream can be left at zero, and the next
                    // Acquire retries Prepare and surfaces the error.
                    Prepare(mode, tier);
                }
                catch (Exception)
                {
                    // The first explicit Enable reports this persistent failure.
                }
            }
        });
    }

    /// <summary>Grants exclusive use of the prepared separator to the next Enable.</summary>
    internal IntPtr Acquire(
        EngineMode mode,
        SeparationTier tier = SeparationTier.Automatic)
    {
        // Incremented outside the lock, so a Preload already waiting on the lock sees it is stale
        // and returns without work.
        Interlocked.Increment(ref generation);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (borrowed)
                throw new InvalidOperationException(
                    "The previous audio route is still using the separator.");
            // Reuses the open stream when the mode and tier match, otherwise reopens it.
            Prepare(mode, tier);
            // Only a stream handed out before is reset. A freshly opened stream arrives with
            // needsReset false because Clear sets it so.
            if (needsReset)
            {
                // A stream that fails to reset is reopened.
                if (NativeAudio.sep_split_reset(stream) != 0)
                {
                    // Clear zeroes the stream and needsReset, so the following Prepare always
                    // opens a new stream.
                    Clear();
                    Prepare(mode, tier);
                }
            }
            // Marking needsReset now makes the next Acquire reset the stream before lending it
            // again.
            borrowed = needsReset = true;
            return stream;
        }
    }

    /// <summary>Returns the separator to the standby prepared state after teardown.</summary>
    internal void Release()
    {
        // Release leaves the stream open and unreset. The reset is deferred to the next Acquire.
        lock (gate) borrowed = false;
    }

    /// <summary>Prepares the mode chosen by Settings, retaining matching resident state.</summary>
    private void Prepare(
        EngineMode mode,
        SeparationTier tier)
    {
        // The mode is normalized before comparison, so requests that map to the same routing mode
        // share one stream.
        mode = NativeAudio.RoutingMode(mode);
        // CPU ignores the tier; normalizing avoids an identical reload.
        if (mode == EngineMode.Cpu) tier = SeparationTier.Automatic;
        // Example: a stream prepared for Cpu with Automatic is kept for a later Cpu request with
        // any tier, because the tier was normalized above.
        if (stream != nint.Zero && preparedMode == mode &&
            preparedTier == tier) return;
        Clear();
        stream = NativeAudio.OpenSelectedSeparator(mode, tier);
        preparedMode = mode;
        preparedTier = tier;
    }

    /// <summary>Closes the stream pointer without invalidating this reusable aggregate.</summary>
    private void Clear()
    {
        // Only a nonzero stream is closed, so repeated Clear calls close it once.
        if (stream != nint.Zero) NativeAudio.sep_split_close(stream);
        stream = nint.Zero;
        needsReset = false;
    }

    /// <summary>Permanently closes this reusable aggregate.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            // Setting disposed first makes later Preloads return and later Acquires throw
            // ObjectDisposedException.
            disposed = true;
            Clear();
        }
    }
}
