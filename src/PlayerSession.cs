/*
 * Finds every non-expired audio session owned by a given root process or any of its descendants,
 * across all active render endpoints. Descendants first reads one process snapshot and turns its
 * parent links into the set of process IDs in the tree. Read then walks each endpoint's session
 * list, keeping sessions whose process ID is in that set and recording the endpoint ID and whether
 * the session is active. It also requires that the cable endpoint ID appear among the active
 * render endpoints, and throws otherwise.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Separatit;

/// <summary>An audio session of a process within the selected Player tree.</summary>
internal readonly record struct PlayerSession(
    uint Pid,
    string Endpoint,
    bool Active);

/// <summary>Discovers compatible Windows audio sessions below Player's process tree.</summary>
internal static class PlayerSessions
{
    /// <summary>Takes a snapshot of the running processes.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(
        uint flags,
        uint pid);

    /// <summary>Reads the first process entry into its caller-supplied structure.</summary>
    [DllImport(
        "kernel32.dll",
        SetLastError = true,
        CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32FirstW(
        SafeFileHandle snapshot,
        ref ProcessEntry entry);

    /// <summary>Reads the next process entry from a snapshot.</summary>
    [DllImport(
        "kernel32.dll",
        CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32NextW(
        SafeFileHandle snapshot,
        ref ProcessEntry entry);

    /// <summary>Enumerates live sessions of the process tree on all active render endpoints.</summary>
    internal static List<PlayerSession> Read(
        MMDeviceEnumerator devices,
        uint root,
        string cable)
    {
        // The tree is fixed here, so a process started after the snapshot is not matched by this
        // call.
        HashSet<uint> pids = Descendants(root);
        List<PlayerSession> sessions = [];
        bool cableSeen = false;
        foreach (MMDevice endpoint in devices.EnumerateAudioEndPoints(
                     DataFlow.Render,
                     DeviceState.Active))
        {
            using MMDevice device = endpoint;
            // The ID is read and compared before the try, so an endpoint whose sessions throw the
            // caught error still counts as the cable being seen.
            string id = device.ID;
            if (id == cable) cableSeen = true;
            try
            {
                SessionCollection found = device.AudioSessionManager
                    .Sessions;
                // Each session control is disposed after its ID and state are read, whether or not
                // it matches.
                for (int index = 0; index < found.Count; index++)
                {
                    using AudioSessionControl session = found[index];
                    uint pid = session.GetProcessID;
                    // Sessions of processes outside the tree are skipped before their state is
                    // read.
                    if (!pids.Contains(pid)) continue;
                    AudioSessionState state = session.State;
                    // Inactive sessions are kept with Active set to false, so the caller receives
                    // both active and inactive sessions, but never expired ones.
                    if (state != AudioSessionState.AudioSessionStateExpired)
                        sessions.Add(new PlayerSession(
                            pid,
                            id,
                            state == AudioSessionState.AudioSessionStateActive));
                }
            }
            catch (COMException e)
                when (e.HResult
                          == unchecked((int)0x88890004))
            {
                // The endpoint was invalidated during inspection.
            }
        }
        // The check runs after all endpoints, so a missing cable fails the call even when matching
        // sessions were found on other endpoints.
        if (!cableSeen)
            throw new PlayerRoutingException("playerCableLost");
        return sessions;
    }

    /// <summary>Collects the root and all its descendants from one process snapshot.</summary>
    private static HashSet<uint> Descendants(uint root)
    {
        using SafeFileHandle snapshot = CreateToolhelp32Snapshot(2, 0);
        // An invalid snapshot handle becomes a Win32Exception carrying the last error code.
        if (snapshot.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Size must be set before the first read, because the snapshot APIs consume it.
        ProcessEntry entry = new()
        {
            Size = (uint)Marshal.SizeOf<ProcessEntry>(),
        };
        // A failed first read throws, so the loop below always starts with a valid entry.
        if (!Process32FirstW(snapshot, ref entry))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Maps each parent ID to the IDs of its children, built over the whole snapshot in a
        // single pass.
        Dictionary<uint, List<uint>> children = [];
        do
        {
            // A parent's list is created the first time that parent ID appears.
            if (!children.TryGetValue(entry.Parent, out List<uint>? found))
                children[entry.Parent] = found = [];
            found.Add(entry.Pid);
        }
        while (Process32NextW(snapshot, ref entry));

        // Breadth-first walk from the root. Pending is also the visited set, so a process reached
        // twice is enqueued only once, and the root is included even if the snapshot lacks it.
        // Example: root 10 with entries 11 (parent 10), 12 (parent 11) and 13 (parent 5) yields
        // {10, 11, 12}.
        HashSet<uint> pending = [root];
        Queue<uint> queue = new();
        queue.Enqueue(root);
        while (queue.TryDequeue(out uint current))
        {
            if (!children.TryGetValue(current, out List<uint>? next))
                continue;
            foreach (uint pid in next)
                if (pending.Add(pid)) queue.Enqueue(pid);
        }
        // The returned set always contains at least the root.
        return pending;
    }

    /// <summary>Represents PROCESSENTRY32W for fixed Kernel32 marshalling.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        /// <summary>Structure size consumed by the snapshot APIs.</summary>
        public uint Size;

        /// <summary>Reserved classifier retained by Windows versions.</summary>
        public uint Usage;

        /// <summary>Process identifier in the snapshot.</summary>
        public uint Pid;

        /// <summary>Process heap identifier.</summary>
        public nuint Heap;

        /// <summary>Module identifier.</summary>
        public uint Module;

        /// <summary>Thread count.</summary>
        public uint Threads;

        /// <summary>Parent process identifier.</summary>
        public uint Parent;

        /// <summary>Base thread priority.</summary>
        public int Priority;

        /// <summary>Reserved flags retained by Windows versions.</summary>
        public uint Flags;

        /// <summary>Executable name; bounds the API-owned string copy.</summary>
        [MarshalAs(
            UnmanagedType.ByValTStr,
            SizeConst = 260)]
        public string Exe;
    }
}
