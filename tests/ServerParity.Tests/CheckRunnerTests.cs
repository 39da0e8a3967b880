/*
 * Runs CheckRunner end to end over servers that are snapshot files. One test checks a set twice
 * and asserts the rows, cell states, unread servers, headline, the change from the run before, and
 * the stored history. The other runs every set under a licence for one set. Each test works in its
 * own Scratch folder, removed when the test ends, and writes its snapshots through the Snap
 * helpers.
 */
using ServerParity.Core.Checking;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Licensing;
using ServerParity.Core.Models;
using Xunit;
using static ServerParity.Tests.Snap;

namespace ServerParity.Tests;

public class CheckRunnerTests
{
    /// <summary>
    /// Three servers, A, B and C, read from A.json, B.json and C.json in the scratch folder; each
    /// test writes those files itself.
    /// </summary>
    private static ServerParitySettings Settings(Scratch scratch, params ServerSetSettings[] sets)
    {
        var settings = new ServerParitySettings();
        foreach (var name in new[] { "A", "B", "C" })
            settings.Servers.Add(new ServerEntry { Name = name, Kind = ServerKind.SnapshotFile, SnapshotPath = scratch.PathOf(name + ".json") });
        settings.Sets.AddRange(sets);
        return settings;
    }

    // Job 19 (and 8): a set of snapshot files read, compared, stored, and compared with the run before.
    [Fact]
    public async Task A_set_is_read_compared_and_stored_and_the_next_run_says_what_changed()
    {
        using var scratch = new Scratch();
        // Ghost is not in the server list. The ignore rules drop NoiseSvc and every service's PID,
        // so Spooler differs only by StartType. The never-report entry names server "c" in lower
        // case and is expected to match C.
        var set = new ServerSetSettings
        {
            Name = "Web",
            Members = { "A", "B", "C", "Ghost" },
            Reference = "B",
            IgnoreRules = { "Service:Noise*", "Service:*:PID" },
            NeverReport = { new NeverReportEntry { Server = "c", Category = "Service", KeyGlob = "Backup*" } },
        };
        var settings = Settings(scratch, set);
        // The collector gets no runner or PowerShell, because only snapshot files are read.
        var runner = new CheckRunner(new SnapshotCollector(null, null, null, null), new HistoryStore(scratch.PathOf("history")));

        Write(scratch.PathOf("A.json"), "A-01", [
            Item("Service", "Agent", "Version=1"), Item("Service", "BackupSvc", "Version=1"), Item("Service", "NoiseSvc"),
            Item("Service", "Spooler", "StartType=Auto", "PID=10"), Item("Service", "W3SVC"),
            Item("Software", "App", "Version=1"), Item("Software", "Security Update for Windows (KB1)")]);
        Write(scratch.PathOf("B.json"), "B-01", [
            Item("Service", "Agent", "Version=2"), Item("Service", "BackupSvc", "Version=2"),
            Item("Service", "Spooler", "StartType=Manual", "PID=20"), Item("Service", "W3SVC"), Item("Software", "App", "Version=2")]);
        // C could not read its Software category, so every software cell of C must come back
        // NotRead.
        Write(scratch.PathOf("C.json"), "C-01", [Item("Service", "Spooler", "StartType=Auto", "PID=30")], ("Software", "Timed out."));

        var first = await runner.RunSetAsync(settings, set, nowUtc: T0);
        var result = first.Result!;
        Assert.Equal("B", result.Reference);
        // NoiseSvc has no row because of the ignore rule. A's security update, found only on A, is
        // also expected to leave no row.
        Assert.Equal(["Agent", "BackupSvc", "Spooler", "W3SVC", "App"], result.Rows.Select(r => r.Key));
        var rows = result.Rows.ToDictionary(r => r.Key);
        Assert.Equal(RowKind.Mixed, rows["Agent"].Kind);
        Assert.Equal(CellState.ExpectedAbsent, rows["BackupSvc"].Cells["C"]);
        Assert.Equal(RowKind.Different, rows["BackupSvc"].Kind);
        // The cells come in member order. A's Auto differs from the reference B's Manual, B is
        // Present, C's Auto differs, and Ghost was never read.
        Assert.Equal([CellState.Different, CellState.Present, CellState.Different, CellState.NotRead],
            set.Members.Select(m => rows["Spooler"].Cells[m]));
        Assert.Equal(["StartType"], rows["Spooler"].DifferingProps);
        Assert.Equal(RowKind.Missing, rows["W3SVC"].Kind);
        Assert.Equal(CellState.NotRead, rows["App"].Cells["C"]);
        Assert.Contains(result.NotRead, n => n.Server == "Ghost" && n.Category is null && n.Reason.Contains("not in the server list"));
        Assert.Contains(result.NotRead, n => n.Server == "C" && n.Category == "Software" && n.Reason == "Timed out.");
        // Agent is Mixed and counts under both kinds. Missing is Agent and W3SVC; different is
        // Agent, BackupSvc, Spooler and App. Only Ghost counts as not read.
        Assert.Equal("5 differences: 2 missing, 4 different | 1 server not read", result.Headline());
        Assert.True(first.Delta!.IsFirstRun);

        // The second round adds Extra on A only, moves B's Agent to Version 3, and makes Spooler
        // Manual and W3SVC present on every server. BackupSvc and App are gone everywhere.
        Write(scratch.PathOf("A.json"), "A-01", [
            Item("Service", "Agent", "Version=1"), Item("Service", "Extra"), Item("Service", "Spooler", "StartType=Manual"), Item("Service", "W3SVC")]);
        Write(scratch.PathOf("B.json"), "B-01", [Item("Service", "Agent", "Version=3"), Item("Service", "Spooler", "StartType=Manual"), Item("Service", "W3SVC")]);
        Write(scratch.PathOf("C.json"), "C-01", [Item("Service", "Spooler", "StartType=Manual"), Item("Service", "W3SVC")]);

        // An hour later, so this run gets its own, later stamp.
        var second = await runner.RunSetAsync(settings, set, nowUtc: T0.AddHours(1));
        Assert.Equal(["Extra"], second.Delta!.New.Select(d => d.Key));
        Assert.Equal(["BackupSvc", "Spooler", "W3SVC", "App"], second.Delta.Resolved.Select(d => d.Key));
        Assert.Equal(["Agent"], second.Delta.Changed.Select(c => c.Current.Key));
        // The history lists the newest run first.
        Assert.Equal([second.Run!.Stamp, first.Run!.Stamp], new HistoryStore(scratch.PathOf("history")).List("Web").Select(r => r.Stamp));
    }

    // Job 19: RunAllAsync checks the sets the licence covers and names the rest.
    [Fact]
    public async Task All_sets_are_checked_up_to_the_licence_and_the_rest_are_named_as_not_covered()
    {
        using var scratch = new Scratch();
        foreach (var name in new[] { "A", "B", "C" }) Write(scratch.PathOf(name + ".json"), name, [Item("OS", "OS", "Caption=" + name)]);
        var settings = Settings(scratch,
            new ServerSetSettings { Name = "One", Members = { "A", "B" } },
            new ServerSetSettings { Name = "Two", Members = { "B", "C" } },
            new ServerSetSettings { Name = "Three", Members = { "A", "C" } });
        var history = new HistoryStore(scratch.PathOf("history"));

        // A licence limit of one set.
        var outcomes = await new CheckRunner(new SnapshotCollector(null, null, null, null), history).RunAllAsync(settings, 1);

        Assert.Equal(["One", "Two", "Three"], outcomes.Select(o => o.SetName));
        // Each snapshot's caption is its own server name, so set One has a single differing row.
        Assert.Equal(RowKind.Different, outcomes[0].Result!.Rows.Single().Kind);
        Assert.All(outcomes.Skip(1), o => Assert.Equal(ServerParityLicense.NotCoveredMessage(1), o.Problem));
        Assert.All(outcomes.Skip(1), o => Assert.False(o.Checked));
        // A set the licence does not cover leaves no history.
        Assert.Empty(history.List("Two"));
    }
}
