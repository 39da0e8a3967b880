/*
 * Tests the run history and the automatic check schedule. Runs are compared with DriftEngine,
 * saved to a HistoryStore under a scratch folder, and then read back both through the store and
 * through HistoryView, which pairs each run with a RunDelta against the run before it. Set and
 * Settings are shared static fixtures, and Check returns the reads alongside the result because
 * Save needs both.
 */
using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;
using Xunit;
using static ServerParity.Tests.Snap;

namespace ServerParity.Tests;

public class HistoryTests
{
    /// <summary>
    /// The set name holds a slash, so the store is exercised with a name that is not a plain path
    /// segment.
    /// </summary>
    private static readonly ServerSetSettings Set = new() { Name = "Web/Prod", Members = { "A", "B" } };
    private static readonly ServerParitySettings Settings = new() { Sets = { Set } };

    private static (SetResult Result, ServerReadResult[] Reads) Check(DateTime now, params ServerReadResult[] reads) =>
        (DriftEngine.Compare(reads, CompareOptions.FromSettings(Settings, Set), now), reads);

    // Job 20 (and 12, 14): the store keeps the runs of a set; the History tab lists them with what changed.
    [Fact]
    public void Stored_runs_are_listed_fetched_reopened_and_pruned_with_what_changed_between_them()
    {
        using var scratch = new Scratch();
        var store = new HistoryStore(scratch.PathOf("history"));
        // There are three runs a day apart. The first has Y missing on B and Z differing. The
        // second adds W, has Y on both servers and gives Z a new value on B. The third adds server
        // C, which fails to read.
        var checks = new[]
        {
            Check(T0, Read("A", Item("Service", "X"), Item("Service", "Y"), Item("Service", "Z", "V=1")),
                Read("B", Item("Service", "X"), Item("Service", "Z", "V=2"))),
            Check(T0.AddDays(1), Read("A", Item("Service", "W"), Item("Service", "Y"), Item("Service", "Z", "V=1")),
                Read("B", Item("Service", "Y"), Item("Service", "Z", "V=3"))),
            Check(T0.AddDays(2), Read("A", Item("Service", "W")), Read("B"),
                ServerReadResult.Failed("C", ReadFailure.Unreachable, "C cannot be found on the network.", "Check the name.")),
        };
        // Save returns each stored run record; its Stamp is the identity used by every later
        // lookup.
        var runs = checks.Select(c => store.Save(c.Result, c.Reads)).ToList();

        var items = HistoryView.Runs(store, Set.Name);
        // The list comes back newest first, the reverse of save order.
        Assert.Equal(runs.Select(r => r.Stamp).Reverse(), items.Select(i => i.Stamp));
        // The oldest run has no predecessor, so both of its differences count as new.
        Assert.True(items[2].IsFirst);
        Assert.Equal(2, items[2].New);
        // Between the first and second run, W appears, Y is fixed because B now has it, and Z
        // still differs but with a changed value.
        Assert.Equal([("New", "W"), ("Fixed", "Y"), ("Changed", "Z")],
            HistoryView.Lines(items[1].Delta).Select(l => (l.Change, l.Item)));
        Assert.Equal("", items[1].Delta.Caveat);
        // The third run also reads server C, so the server list changed and a caveat appears; C's
        // failure also shows in the delta text.
        Assert.Contains("servers in the set changed", items[0].Delta.Caveat);
        Assert.Contains("C could not be read", HistoryView.DeltaText(items[0].Delta));

        Assert.Equal(runs[2].Stamp, store.Latest(Set.Name)!.Stamp);
        Assert.Equal(runs[1].Stamp, store.Previous(Set.Name, runs[2].Stamp)!.Stamp);
        Assert.Null(store.Previous(Set.Name, runs[0].Stamp));
        Assert.Equal(2, store.Get(Set.Name, runs[0].Stamp)!.Total);
        // A stamp of .. returns null like any unknown stamp.
        Assert.Null(store.Get(Set.Name, ".."));
        // Lower-case b still finds server B's snapshot.
        Assert.Equal(["X", "Z"], store.LoadSnapshot(Set.Name, runs[0].Stamp, "b")!.Items.Select(i => i.Key));
        var reads = store.LoadReads(Set.Name, runs[2].Stamp);
        // LoadReads also restores failed reads in saved order, together with their reason.
        Assert.Equal([true, true, false], reads.Select(r => r.Ok));
        Assert.Equal("C cannot be found on the network.", reads[2].Reason);
        // Reopen recomputes a stored run from its reads and the current settings; equal row hashes
        // show the same result comes back.
        Assert.Equal(checks[1].Result.Rows.Select(r => r.Hash),
            HistoryView.Reopen(store, Settings, Set.Name, runs[1].Stamp).Result.Rows.Select(r => r.Hash));
        Assert.Equal(runs[2].Stamp, HistoryView.Latest(store, Settings, Set.Name)!.Value.Run.Stamp);

        // Keeping 2 removes only the oldest run, and its stored reads go with it, so loading them
        // throws.
        Assert.Equal(1, store.Prune(Set.Name, 2));
        Assert.Equal([runs[2].Stamp, runs[1].Stamp], store.List(Set.Name).Select(r => r.Stamp));
        Assert.Throws<FileNotFoundException>(() => store.LoadReads(Set.Name, runs[0].Stamp));

        // Two servers whose names differ only in case each get their own snapshot back.
        var twinRun = store.Save(Check(T0.AddDays(3), Read("A"), Read("B")).Result, [Read("A", Item("Service", "X")), Read("a", Item("Service", "Y"))]);
        // Each read comes back with its own item, even though the names differ only in case.
        Assert.Equal(["X", "Y"], store.LoadReads(Set.Name, twinRun.Stamp).Select(r => r.Snapshot!.Items[0].Key));
    }

    [Theory]
    [InlineData("A,B", "A,B", "", "")]
    [InlineData("A,B", "A,B,C", "", "servers in the set changed")]
    [InlineData("A,B", "A,B", "B", "B could not be read")]
    public void The_delta_warns_when_the_members_changed_or_a_server_was_not_read(string before, string now, string notRead, string caveat)
    {
        // Builds a record whose members are the given list and whose server entries fail only for
        // the named server.
        static RunRecord Run(string members, string notRead) => new()
        {
            Members = members.Split(',').ToList(),
            Servers = members.Split(',').Select(m => new RunServerInfo { Server = m, Ok = m != notRead }).ToList(),
        };

        // The cases cover no change, a new member C that brings the membership caveat, and an
        // unread B that brings a not-read caveat.
        var delta = RunDelta.Compute(Run(before, ""), Run(now, notRead));

        if (caveat.Length == 0) Assert.Equal("", delta.Caveat);
        else Assert.Contains(caveat, delta.Caveat);
    }

    // Job 13: a timer pass runs the covered sets that ask for it, once their hours have gone by.
    [Theory]
    [InlineData(null, 4, "A,D")]
    [InlineData(6.0, 4, "A,D")]
    [InlineData(5.9, 4, "")]
    [InlineData(null, 1, "A")]
    public void Automatic_checks_are_due_for_covered_sets_after_their_hours(double? hoursAgo, int limit, string due)
    {
        // A, C and D ask for a check every 6 hours, and B never does. C differs from A and D only
        // in its blank member, and it is never due.
        var settings = new ServerParitySettings
        {
            Sets =
            {
                new ServerSetSettings { Name = "A", Members = { "x", "y" }, AutoCheckHours = 6 },
                new ServerSetSettings { Name = "B", Members = { "x", "y" } },
                new ServerSetSettings { Name = "C", Members = { "x", " " }, AutoCheckHours = 6 },
                new ServerSetSettings { Name = "D", Members = { "x", "y" }, AutoCheckHours = 6 },
            },
        };
        // Every set reports the same last check, and null means never checked. The cases show that
        // exactly 6 hours counts as due and 5.9 does not.
        DateTime? last = hoursAgo is { } h ? T0.AddHours(-h) : null;

        // The limit caps how many sets one pass returns, taken in settings order, as the limit-1
        // case returning only A shows.
        var sets = AutoCheckSchedule.DueSets(settings, _ => last, T0, limit);

        Assert.Equal(due, string.Join(",", sets.Select(s => s.Name)));
    }
}
