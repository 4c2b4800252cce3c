/*
 * Identifies a process by its full image path and its application user model id, and finds a
 * running process with that identity in the current session. Read opens the process and queries
 * both values. FindRunning tries the remembered pid first, then each process named after the image
 * file, and accepts only one in the same session whose identity reads back equal.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Separatit;

// Recovery finds the intended owner by image and user model id. Matching the
// session avoids driving a same-named instance from another account or remote
// session.
sealed record PlayerIdentity(string Path, string AppId)
{
	/// <summary>
	/// Throws with the last Win32 error instead of returning an invalid handle.
	/// </summary>
	static SafeProcessHandle OpenProcess(int access, uint pid)
	{
		var result = OpenProcess(access, false, pid);
		return result.IsInvalid
			? throw new Win32Exception(Marshal.GetLastWin32Error())
			: result;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern SafeProcessHandle OpenProcess(int access, bool inherit, uint pid);

	[DllImport("kernel32.dll")]
	private static extern bool ProcessIdToSessionId(uint pid, out uint session);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	private static extern bool QueryFullProcessImageNameW(
		SafeProcessHandle process, int flags, StringBuilder path, ref int size);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int GetApplicationUserModelId(
		SafeProcessHandle process, ref int length, StringBuilder appId);

	internal static PlayerIdentity Read(uint pid)
	{
		using var process = OpenProcess(0x1000, pid);

		// UNICODE_STRING/PATHCCH_MAX_CCH can name paths impossible for MAX_PATH.
		var path = new StringBuilder(32768);
		// On input the length is the buffer capacity; on success it holds the count of characters
		// written.
		var pathLength = path.Capacity;
		if (!QueryFullProcessImageNameW(process, 0, path, ref pathLength))
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		var appId = new StringBuilder(256);
		var appIdLength = appId.Capacity;
		// The error comes back as the return value, not as the last error, so it goes to
		// Win32Exception unchanged.
		var result = GetApplicationUserModelId(process, ref appIdLength, appId);
		// A process without a package or application has no model id.
		if (result is 0 or 15700 or 15703)
		{
			return new(path.ToString(), result == 0 ? appId.ToString() : "");
		}

		throw new Win32Exception(result);
	}

	// GetProcessesByName includes background processes in Session 0.
	internal uint? FindRunning(uint lastPid)
	{
		// A match needs this process's session and equal path and model id; a process that can't
		// be opened counts as no match.
		using var self = Process.GetCurrentProcess();
		var session = self.SessionId;
		bool Matches(uint pid)
		{
			if (!ProcessIdToSessionId(pid, out var processSession) || processSession != (uint)session)
			{
				return false;
			}
			try { return Read(pid) == this; }
			catch (Win32Exception) { return false; }
		}
		// An unchanged player is found without enumerating processes.
		if (Matches(lastPid))
		{
			return lastPid;
		}

		uint? resolved = null;
		// The first match wins, and every candidate is still disposed; one whose SessionId throws
		// InvalidOperationException is skipped.
		foreach (var candidate in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Path)))
		{
			using (candidate)
			{
				if (resolved is null)
				{
					try { if (candidate.SessionId == session && Matches((uint)candidate.Id)) resolved = (uint)candidate.Id; }
					catch (InvalidOperationException) { }
				}
			}
		}
		// Null makes Restore keep the entry for a later attempt.
		return resolved;
	}
}
