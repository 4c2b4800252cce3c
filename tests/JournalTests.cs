/*
 * PlayerRouteJournal with an in-memory audio policy: what Redirect journals and moves, what
 * Restore puts back, keeps or reports.
 */
using System.IO;
using NAudio.CoreAudioApi;

namespace Separatit.Tests;

/// <summary>
/// xUnit builds a fresh instance per test, so each test gets its own temporary folder; the "routes"
/// subfolder is never created here, so the File.Exists checks also show that the journal creates it
/// when it writes.
/// </summary>
public class JournalTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string path => Path.Combine(dir, "routes", "journal.json");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// In-memory policy: Routes holds each (pid, role) endpoint, and a missing key reads as null.
    /// </summary>
    sealed class Policy : IPlayerAudioPolicy
    {
        internal readonly Dictionary<(uint, Role), string?> Routes = [];
        internal readonly List<(uint, Role)> Sets = [];
        /// A process whose sets do not take.
        internal uint Stuck;

        public string? Get(uint pid, Role role) => Routes.GetValueOrDefault((pid, role));

        public void Set(uint pid, Role role, string? endpoint)
        {
            // Every call is logged before the Stuck check, so tests can count attempted sets,
            // including those that do not take.
            Sets.Add((pid, role));
            if (pid != Stuck) Routes[(pid, role)] = endpoint;
        }

        /// <summary>
        /// Overwrites both roles and returns the same policy, so calls chain as in the later tests.
        /// </summary>
        internal Policy With(uint pid, string? console, string? multimedia)
        {
            Routes[(pid, Role.Console)] = console;
            Routes[(pid, Role.Multimedia)] = multimedia;
            return this;
        }

        /// <summary>
        /// Reads the pair in (Console, Multimedia) order, the order every tuple assertion uses.
        /// </summary>
        internal (string?, string?) Of(uint pid) => (Get(pid, Role.Console), Get(pid, Role.Multimedia));
    }

    /// <summary>
    /// Each pid gets a distinct executable path, so journal entries for different players never
    /// match each other.
    /// </summary>
    static PlayerIdentity Player(uint pid) => new($@"C:\Players\player{pid}.exe", "");

    [Fact]
    public void RedirectJournalsTheOriginalsOnceAndRestorePutsThemBack()
    {
        var policy = new Policy().With(7, "speakers", "headphones");
        var journal = new PlayerRouteJournal(path);
        journal.Redirect(policy, 7, Player(7), "CABLE", false);
        Assert.Equal(("CABLE", "CABLE"), policy.Of(7));
        Assert.True(File.Exists(path));

        // Without reapply only the role off the cable is rewritten, and nothing more is journaled.
        policy.With(7, "cable", "other");
        // Clearing the log leaves only the next redirect's sets to count.
        policy.Sets.Clear();
        journal.Redirect(policy, 7, Player(7), "CABLE", false);
        // The lowercase "cable" still counts as on the cable, so the endpoint comparison ignores
        // case; only Multimedia, on "other", is moved.
        Assert.Equal([(7u, Role.Multimedia)], policy.Sets);
        journal.Redirect(policy, 7, Player(7), "CABLE", true);
        // Reapply sets both roles again: one earlier set plus two makes 3.
        Assert.Equal(3, policy.Sets.Count);

        // A second journal reads the file back, so the state must persist on disk; the originals,
        // not the later "cable"/"other", come back, and an empty journal deletes its file.
        new PlayerRouteJournal(path).Restore(policy, entry => entry.Pid);
        Assert.Equal(("speakers", "headphones"), policy.Of(7));
        Assert.False(File.Exists(path));

        // An entry kept while the player was not running, then a redirect to another cable: both
        // are journaled, and the restore goes back past the first cable.
        journal = new PlayerRouteJournal(path);
        journal.Redirect(policy, 7, Player(7), "CABLE", false);
        // A resolver that returns null means the player is not running, so its entry stays
        // journaled.
        journal.Restore(policy, _ => null);
        journal.Redirect(policy, 7, Player(7), "CABLE B", false);
        journal.Restore(policy, entry => entry.Pid);
        Assert.Equal(("speakers", "headphones"), policy.Of(7));
    }

    [Fact]
    public void RestoreResetsOnlyRolesStillOnTheCableAndKeepsPlayersNotRunning()
    {
        // Player 2's Console already sits on CABLE, and player 3's Multimedia starts as null.
        var policy = new Policy().With(1, "speakers", "headphones").With(2, "CABLE", "headphones").With(3, "speakers", null);
        var journal = new PlayerRouteJournal(path);
        foreach (var pid in new uint[] { 1, 2, 3 }) journal.Redirect(policy, pid, Player(pid), "CABLE", false);
        // A route changed after the redirect is no longer on the cable, so restore must leave it
        // alone.
        policy.Routes[(1, Role.Multimedia)] = "chosen later";
        policy.Sets.Clear();
        journal.Restore(policy, entry => entry.Pid == 3 ? null : entry.Pid);
        // Entries are restored newest first and player 3 is skipped; player 2 gets back only
        // Multimedia, and player 1 only Console.
        Assert.Equal([(2u, Role.Multimedia), (1u, Role.Console)], policy.Sets);
        Assert.Equal(("speakers", "chosen later"), policy.Of(1));
        Assert.Equal(("CABLE", "headphones"), policy.Of(2));
        // Player 3's kept entry keeps the file alive.
        Assert.True(File.Exists(path));

        journal.Restore(policy, entry => entry.Pid);
        // A null original is restored as null.
        Assert.Equal(("speakers", null), policy.Of(3));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void FailedSetsAreReported()
    {
        var policy = new Policy().With(4, "speakers", "headphones").With(5, "speakers", "headphones");
        var journal = new PlayerRouteJournal(path);
        journal.Redirect(policy, 5, Player(5), "CABLE", false);
        journal.Redirect(policy, 4, Player(4), "CABLE", false);
        // Player 4 was redirected last, so its entry is the newest, and its sets now fail to take.
        policy.Stuck = 4;
        // The newest entry fails, the older one is still restored, and the failure comes wrapped.
        var error = Assert.Throws<PlayerRoutingException>(() => journal.Restore(policy, entry => entry.Pid));
        Assert.Equal("playerRestoreFailed", error.Key);
        Assert.Equal("playerRouteFailed", Assert.IsType<PlayerRoutingException>(error.InnerException).Key);
        Assert.Equal(("speakers", "headphones"), policy.Of(5));
        policy.Stuck = 0;
        // The failed entry stayed in the journal, so a retry restores it and the file then goes.
        journal.Restore(policy, entry => entry.Pid);
        Assert.Equal(("speakers", "headphones"), policy.Of(4));
        Assert.False(File.Exists(path));

        policy.With(6, "speakers", "headphones").Stuck = 6;
        error = Assert.Throws<PlayerRoutingException>(() => journal.Redirect(policy, 6, Player(6), "CABLE", false));
        Assert.Equal("playerRouteFailed", error.Key);

        // The JSON literal null deserializes to no journal at all, which the constructor rejects.
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => new PlayerRouteJournal(path));
    }
}
