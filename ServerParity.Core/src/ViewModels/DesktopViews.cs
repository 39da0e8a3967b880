using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Licensing;
using ServerParity.Core.Models;
namespace ServerParity.Core.ViewModels;
/// <summary>How the History view shows the runs, and how an old run is put back on the screen.</summary>
public static class HistoryView
{
    /// <summary>Every run of the set that still has its files, newest first. Each carries the change
    /// since the run before it.</summary>
    public static IReadOnlyList<RunListItem> Runs(HistoryStore store, string setName)
    {
        var runs = store.List(setName);
        var list = new List<RunListItem>(runs.Count);
        for (int i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            // Runs come newest first, so the run before this one is the next entry. The oldest
            // listed run has none and gets null.
            var older = i + 1 < runs.Count ? runs[i + 1] : null;
            var delta = RunDelta.Compute(older, run);
            list.Add(new RunListItem
            {
                Stamp = run.Stamp,
                TimeUtc = run.TimeUtc,
                Differences = run.Total,
                New = delta.New.Count,
                Fixed = delta.Resolved.Count,
                Changed = delta.Changed.Count,
                ServersNotRead = run.ServersNotRead,
                IsFirst = delta.IsFirstRun,
                Run = run,
                Delta = delta,
            });
        }
        return list;
    }

    /// <summary>One line per difference of a run, the new, the fixed and the changed, in that order.</summary>
    public static IReadOnlyList<DeltaLine> Lines(RunDelta delta)
    {
        var lines = new List<DeltaLine>();
        lines.AddRange(delta.New.Select(k => new DeltaLine("New", Categories.TitleOf(k.Category), k.Key, k.Note)));
        lines.AddRange(delta.Resolved.Select(k => new DeltaLine("Fixed", Categories.TitleOf(k.Category), k.Key, k.Note)));
        lines.AddRange(delta.Changed.Select(c => new DeltaLine("Changed", Categories.TitleOf(c.Current.Category),
            c.Current.Key, c.Current.Note)));
        return lines;
    }

    /// <summary>The delta as plain words for the caption strip.</summary>
    public static string DeltaText(RunDelta delta) =>
        delta.Caveat.Length == 0 ? delta.Headline() : delta.Headline() + ". " + delta.Caveat;

    /// <summary>Puts an old run back on the screen: the drift engine run again over the stored reads, with
    /// the run's own time. Throws <see cref="FileNotFoundException"/> when the run is no longer there.</summary>
    public static (SetResult Result, RunRecord Run) Reopen(HistoryStore store, ServerParitySettings settings,
        string setName, string stamp)
    {
        var run = store.Get(setName, stamp) ?? throw new FileNotFoundException(ViewResources.RunNotFound);
        var reads = store.LoadReads(setName, stamp);
        var set = settings.FindSet(setName);
        // When the set has since been removed or renamed, the run is recomputed with default
        // options carrying only the name.
        var options = set is null
            ? new CompareOptions { SetName = setName }
            : CompareOptions.FromSettings(settings, set);
        // Passing the run's own time means anything the engine judges by age is judged as of that
        // run, not today, so a reopened run matches what was seen then.
        return (DriftEngine.Compare(reads, options, now: run.TimeUtc), run);
    }

    /// <summary>The newest run's view to put back on the Compare tab at startup, with its run and the delta
    /// against the run before it.</summary>
    public static (SetResult Result, RunRecord Run, RunDelta Delta, IReadOnlyList<ServerReadResult> Reads)? Latest(
        HistoryStore store, ServerParitySettings settings, string setName)
    {
        try
        {
            var run = store.Latest(setName);
            if (run is null) return null;
            var (result, reopened) = Reopen(store, settings, setName, run.Stamp);
            var delta = RunDelta.Compute(store.Previous(setName, run.Stamp), reopened);
            return (result, reopened, delta, store.LoadReads(setName, run.Stamp));
        }
        // A history that cannot be read shows nothing rather than failing.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                  or System.Text.Json.JsonException)
        {
            // FileNotFoundException is an IOException, so a run that vanishes between Latest and
            // Reopen also ends here.
            return null;
        }
    }
}

/// <summary>Which checks are due for a run while the app stays open.</summary>
public static class AutoCheckSchedule
{
    /// <summary>The sets a timer pass should run now: the ones covered by the licence, with automatic checks
    /// turned on, with at least two members, not already running, and with no run at all yet or the last
    /// one at least the set's hours old.</summary>
    public static IReadOnlyList<ServerSetSettings> DueSets(ServerParitySettings settings,
        Func<string, DateTime?> lastCheckedUtc, DateTime nowUtc, int setLimit,
        ISet<string>? busy = null)
    {
        // Only sets inside the licence limit are considered. Sets past it are never scheduled,
        // whatever their settings.
        var (covered, _) = ServerParityLicense.Split(settings.Sets, setLimit);
        var due = new List<ServerSetSettings>();
        foreach (var set in covered)
        {
            if (set.AutoCheckHours <= 0) continue;
            // Blank member entries do not count towards the two needed for a comparison.
            if (set.Members.Count(m => !string.IsNullOrWhiteSpace(m)) < 2) continue;
            if (busy != null && busy.Contains(set.Name)) continue;
            var last = lastCheckedUtc(set.Name);
            // The due check includes the boundary. With AutoCheckHours 6 and a last run at 08:00,
            // the set is skipped at 13:59 and due at 14:00. A last time later than now gives a
            // negative gap, so the set waits.
            if (last.HasValue && nowUtc - last.Value < TimeSpan.FromHours(set.AutoCheckHours)) continue;
            due.Add(set);
        }
        return due;
    }
}

/// <summary>The tab the app opens on.</summary>
public static class FirstRun
{
    /// <summary>Licence first on a new PC; the servers with none yet; the comparison otherwise.</summary>
    public static StartTab Pick(bool licensedOrTrial, int serverCount) =>
        !licensedOrTrial ? StartTab.License : serverCount == 0 ? StartTab.Servers : StartTab.Compare;
}

/// <summary>Which check cards a licence leaves running, and the one line that says so.</summary>
public static class SetCoverage
{
    /// <summary>Whether a card is inside the set limit, by its place in the list.</summary>
    public static bool IsCovered(ServerParitySettings settings, string setName, int limit)
    {
        // Names match trimmed and case-insensitively. With duplicate names, the first one's place
        // decides.
        int i = settings.Sets.FindIndex(s =>
            string.Equals(s.Name?.Trim(), setName?.Trim(), StringComparison.OrdinalIgnoreCase));
        // Coverage is by position in the list, not by name. With limit 3, only indexes 0 to 2 are
        // covered. A negative limit covers nothing.
        return i >= 0 && i < Math.Max(0, limit);
    }

    /// <summary>The line under the cards: what the licence covers, and how many cards are past it.
    /// Empty when there is no limit.</summary>
    public static string Describe(ServerParitySettings settings, int limit)
    {
        // Unlimited stands for no limit, so no line is shown.
        if (limit >= ServerParityLicense.Unlimited) return "";
        var covers = "This license covers " + ServerParityLicense.LimitText(limit);
        // With 5 cards and limit 3, extra is 2 and the text ends "The last 2 are listed but not
        // checked."
        int extra = settings.Sets.Count - limit;
        return extra <= 0
            ? covers + "."
            : $"{covers}; you have {settings.Sets.Count}. " +
              $"The {(extra == 1 ? "last one is" : $"last {extra} are")} listed but not checked.";
    }
}

/// <summary>What a one-off read came back with: the connection test on the server editor.</summary>
public static class ConnectionTest
{
    /// <summary>The verdict the connection test puts on screen.</summary>
    public static (bool Ok, string Message) Describe(ServerReadResult read, ServerEntry server)
    {
        if (!read.Ok)
        {
            var failed = read.Reason.Length == 0 ? "'" + server.Name + "' could not be read." : read.Reason;
            return (false, read.FixHint.Length == 0 ? failed : failed + " " + read.FixHint);
        }

        // Without an OS item or caption, the message falls back to "the server". A build is shown
        // only alongside a caption.
        var os = read.Snapshot.Items.FirstOrDefault(i => i.Category == "OS");
        var caption = os?.Props.GetValueOrDefault("Caption") ?? "";
        var build = os?.Props.GetValueOrDefault("Build") ?? "";
        var computer = read.Snapshot.Computer;
        var what = caption.Length > 0
            ? caption + (build.Length > 0 ? " (build " + build + ")" : "")
            : "the server";
        // Wording differs for a snapshot file and a live connection. The read's computer name is
        // preferred over the entry's name.
        var message = server.Kind == ServerKind.SnapshotFile
            ? $"The file holds a snapshot of {(computer.Length > 0 ? computer : server.Name)}: {what}."
            : $"Connected. Read {(computer.Length > 0 ? computer : server.Name)}: {what}.";
        return (true, message);
    }
}
