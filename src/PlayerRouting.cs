/*
 * Moves one program's audio, and the audio of other processes that own its sessions, onto a cable
 * endpoint through an audio policy, and puts it back afterwards. A MonitorRoute runs Watch on a
 * long-running worker. When redirecting, Watch holds the shared gate, replays any leftover journal
 * and records the program's prior output. It then polls the sessions, redirecting each owner once
 * and reporting when sound can play. PlayerRouteJournal saves an entry before it changes a route
 * and drops it only after that route is restored, so Recover or the next Watch can undo what a
 * crash left.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace Separatit;

sealed class PlayerRouteJournal(string path)
{
	internal sealed record Entry(PlayerIdentity Player, uint Pid, string Cable, string Console, string Multimedia);

	string path = path;
	/// <summary>
	/// A file that deserializes to null raises InvalidDataException instead of counting as an empty
	/// journal.
	/// </summary>
	readonly List<Entry> entries = File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(path)) ?? throw new InvalidDataException(path) : [];

	/// <summary>
	/// Journals the owner's current outputs at most once per identity and cable, so a later call
	/// never overwrites the originals with the cable. With reapply false, a role already on the
	/// cable is left alone; with reapply true, both roles are rewritten.
	/// </summary>
	internal void Redirect(IPlayerAudioPolicy policy, uint pid, PlayerIdentity player, string cable, bool reapply)
	{
		var console = policy.Get(pid, Role.Console);
		var multimedia = policy.Get(pid, Role.Multimedia);

		if (!Same(console, cable) || !Same(multimedia, cable))
		{
			if (!entries.Any(e => e.Player == player && Same(e.Cable, cable)))
			{
				entries.Add(new(player, pid, cable, console, multimedia));
				Save();
			}
		}

		if (reapply || !Same(multimedia, cable))
		{
			Write(policy, pid, Role.Multimedia, cable);
		}

		if (reapply || !Same(console, cable))
		{
			Write(policy, pid, Role.Console, cable);
		}
	}

	/// <summary>
	/// Walks a copy, newest first, so entries can be removed inside the loop. An entry whose player
	/// isn't running stays for a later try. The first failure is rethrown, wrapped, only after
	/// every entry has been tried.
	/// </summary>
	internal void Restore(IPlayerAudioPolicy policy, Func<Entry, uint?> find)
	{
		Exception? failure = null;
		foreach (var entry in entries.ToArray().Reverse())
		{
			try
			{
				if (find(entry) is not { } pid)
				{
					continue;
				}

				var console = Same(policy.Get(pid, Role.Console), entry.Cable);
				// A role is reset only if it is still on the cable, so a change the user made
				// later survives; an original that was the cable itself needs no write.
				if (Same(policy.Get(pid, Role.Multimedia), entry.Cable) && !Same(entry.Multimedia, entry.Cable))
				{
					Write(policy, pid, Role.Multimedia, entry.Multimedia);
				}
				if (console && !Same(entry.Console, entry.Cable))
				{
					Write(policy, pid, Role.Console, entry.Console);
				}

				// Saving after each success means a crash mid-loop leaves only the entries not yet
				// restored.
				entries.Remove(entry);

				Save();
			}
			catch (Exception ex)
			{
				failure ??= ex;
			}
		}

		if (failure is not null)
		{
			throw new PlayerRoutingException("playerRestoreFailed", failure);
		}
	}

	internal static bool Same(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Reading the route back catches a set that took no effect.
	/// </summary>
	static void Write(IPlayerAudioPolicy policy, uint pid, Role role, string id)
	{
		policy.Set(pid, role, id);
		if (!Same(policy.Get(pid, role), id))
		{
			throw new PlayerRoutingException("playerRouteFailed");
		}
	}

	/// <summary>
	/// An empty journal deletes the file, which is what Pending tests. Otherwise the list goes to a
	/// side file, is flushed to disk and is moved over the journal, so a crash mid-write leaves the
	/// previous journal intact.
	/// </summary>
	void Save()
	{
		if (entries.Count == 0)
		{
			File.Delete(path);
			return;
		}

		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp = path + ".tmp";

		using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			JsonSerializer.Serialize(stream, entries);
			stream.Flush(true);
		}

		File.Move(temp, path, true);
	}
}

sealed class PlayerRoutingException(string key, Exception? cause = null) : Exception(key, cause)
{
	internal string Key => Message;
}

sealed class PlayerRouting(string journalPath)
{
	sealed record Original(uint Pid, string? Cable)
	{
	}

	// Keeps the OS audio-policy writes and restore file serialized across all uses.
	readonly object gate = new();
	string journalPath = journalPath;
	/// <summary>
	/// Written by the worker and read by OriginalCable from other threads.
	/// </summary>
	volatile Original? original;
	internal sealed class MonitorRoute : IDisposable
	{
		readonly CancellationTokenSource stop;
		readonly Task worker;
		readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
		internal volatile bool CanPlay;

		/// <summary>
		/// A redirecting Watch holds the owner's gate for its whole life, so no other redirecting
		/// route and no Recover can change routes meanwhile.
		/// </summary>
		internal MonitorRoute(PlayerRouting owner, uint pid, string cable, bool redirect)
		{
			stop = new();
			worker = Task.Factory.StartNew(() =>
			{
				try
				{
					if (redirect)
					{
						lock (owner.gate)
						{
							owner.Watch(this, pid, cable, true, stop.Token);
						}
					}
					else
					{
						owner.Watch(this, pid, cable, false, stop.Token);
					}
				}
				catch (COMException ex)
				{
					var error = new PlayerRoutingException("playerRouteFailed", ex);
					ready.TrySetException(error);
					throw error;
				}
				catch (Exception ex)
				{
					ready.TrySetException(ex);
					throw;
				}
				finally
				{
					// Has no effect once ready has completed; it turns a watch that ends without
					// ever connecting into a cancelled wait.
					ready.TrySetCanceled();
				}
			}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		internal void Connected() => ready.TrySetResult();
		internal void WaitUntilReady(CancellationToken token = default)
			=> ready.Task.WaitAsync(token).GetAwaiter().GetResult();

		/// <summary>
		/// Rethrows the worker's failure; does nothing while the worker runs or after it ended
		/// normally.
		/// </summary>
		internal void Check()
		{
			if (worker.IsFaulted)
			{
				worker.GetAwaiter().GetResult();
			}
		}

		public void Dispose()
		{
			stop.Cancel();
			// Waiting lets Watch's finally restore the journal, and any worker failure is rethrown
			// here.
			try { worker.GetAwaiter().GetResult(); } finally { stop.Dispose(); }
		}
	}

	/// <summary>
	/// Answers only for the pid that the last redirecting Watch set up.
	/// </summary>
	internal string? OriginalCable(uint pid)
	{
		if (original is not { } saved || saved.Pid != pid)
		{
			return null;
		}

		return saved.Cable;
	}

	internal bool Pending => File.Exists(journalPath);

	internal void Recover()
	{
		// Skips when a route holds the gate; that route's Watch restores the journal itself at
		// start and end.
		if (!Pending || !Monitor.TryEnter(gate))
		{
			return;
		}
		try
		{
			using var policy = new PlayerAudioPolicy();
			new PlayerRouteJournal(journalPath).Restore(policy, FindPlayer);
		}
		finally
		{
			Monitor.Exit(gate);
		}
	}

	static uint? FindPlayer(PlayerRouteJournal.Entry e) => e.Player.FindRunning(e.Pid);

	void Watch(MonitorRoute route, uint pid, string cable, bool redirect, CancellationToken token)
	{
		using var source = Process.GetProcessById(checked((int)pid));
		// Reading SafeHandle opens the handle now, so HasExited keeps tracking this process even
		// if its pid is reused.
		_ = source.SafeHandle;
		using var devices = new MMDeviceEnumerator();
		using var policy = redirect ? new PlayerAudioPolicy() : null;
		var journal = policy == null ? null : new PlayerRouteJournal(journalPath);
		var fixedOutputSinceTicks = 0L;
		var redirected = new HashSet<uint>();
		// Policy routes are compared with this form of the id, and session endpoints with cable
		// itself.
		var sessionCableId = PlayerAudioPolicy.RenderId(cable);
		try
		{
			if (policy is not null)
			{
				// Undoing leftovers first keeps cable routes left by a crash from being recorded
				// as originals.
				journal!.Restore(policy, FindPlayer);
				var initial = PlayerSessions.Read(devices, pid, cable);
				var audible = initial.Where(static s => s.Active).ToArray();
				string? sourceOriginal = null;
				if (audible.Length != 0)
				{
					if (audible.All(s => s.Endpoint == audible[0].Endpoint))
					{
						using var device = devices.GetDevice(audible[0].Endpoint);
						if (VBCable.IsBasicAdapter(device))
						{
							sourceOriginal = device.ID;
						}
					}
				}
				else
				{
					// With no active session, the program counts as already on the cable if its
					// route is the cable, or if it has no route and the default multimedia output
					// is the cable.
					using var endpoint = devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
						? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
						: null;
					try
					{
						var current = policy.Get(pid, Role.Multimedia);
						if (PlayerRouteJournal.Same(current, sessionCableId) || (current is null && endpoint?.ID == cable))
						{
							sourceOriginal = cable;
						}
					}
					catch (ArgumentException ex) when (ex.HResult == unchecked((int)0x80070057)) { }
				}
				original = new(pid, sourceOriginal);
			}

			while (!token.IsCancellationRequested)
			{
				if (source.HasExited)
				{
					// PID reuse would make exact restore unsafe.
					throw new PlayerRoutingException("sourceLost");
				}

				var sessions = PlayerSessions.Read(devices, pid, cable);
				var excluded = sessions.Any(s => s.Active && s.Endpoint != cable);
				// CanPlay needs an active session on the cable and none elsewhere.
				route.CanPlay = !excluded && sessions.Any(s => s.Active && s.Endpoint == cable);
				if (policy is not null)
				{
					// The program itself is always included; owners that succeed are skipped on
					// later polls.
					foreach (var owner in sessions.Select(static s => s.Pid).Prepend(pid).Distinct())
					{
						if (redirected.Contains(owner))
						{
							continue;
						}
						PlayerIdentity identity;
						try
						{
							identity = PlayerIdentity.Read(owner);
						}
						catch (Win32Exception) when (owner != pid && !IsRunning(owner))
						{
							continue;
						}

						// An invalid-argument error is ignored only for an owner without sessions,
						// which is retried next poll.
						try
						{
							var ownerExcluded = sessions.Any(s => s.Pid == owner && s.Active && s.Endpoint != cable);
							journal!.Redirect(policy, owner, identity, sessionCableId, ownerExcluded);
							redirected.Add(owner);
						}
						catch (ArgumentException ex) when (ex.HResult == unchecked((int)0x80070057) && !sessions.Any(s => s.Pid == owner)) { }
					}

					// Exclusion must last 4 s: a first excluded poll at 10,000 ms stamps the time,
					// a poll at 14,000 ms or later throws, and any clean poll resets the stamp.
					if (excluded)
					{
						if (fixedOutputSinceTicks == 0)
						{
							fixedOutputSinceTicks = Environment.TickCount64;
						}
						else if (Environment.TickCount64 - fixedOutputSinceTicks >= 4_000)
						{
							throw new PlayerRoutingException("playerFixedOutput");
						}
					}
					else
					{
						fixedOutputSinceTicks = 0;
					}
				}

				if (!redirect || !excluded)
				{
					route.Connected();
				}

				// Polls every 150 ms while excluded, 750 ms while playable and 250 ms otherwise;
				// cancellation ends the wait at once.
				if (token.WaitHandle.WaitOne(excluded ? 150 : route.CanPlay ? 750 : 250))
				{
					break;
				}
			}
		}
		finally
		{
			// Restores the journal however the watch ends, including after sourceLost or
			// playerFixedOutput.
			route.CanPlay = false;
			if (policy is not null)
			{
				journal!.Restore(policy, FindPlayer);
			}
		}
	}

	static bool IsRunning(uint pid)
	{
		try { using var process = Process.GetProcessById((int)pid); return !process.HasExited; }
		catch (ArgumentException) { return false; }
	}
}
