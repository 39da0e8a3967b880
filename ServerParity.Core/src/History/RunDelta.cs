namespace ServerParity.Core.History;

// How one stored run differs from the run before it: what is new,
// what was fixed, and what is still there but has changed.
public sealed class RunDelta
{
    public List<RunDiffKey> New { get; } = new();
    public List<RunDiffKey> Resolved { get; } = new();
    public List<ChangedDifference> Changed { get; } = new();

    // True when there is no earlier run: every difference counts as new.
    public bool IsFirstRun { get; private set; }

    // Why the comparison with the run before may mislead; "" when it does not.
    public string Caveat { get; private set; } = "";

    public static RunDelta Compute(RunRecord? previous, RunRecord current)
    {
        var delta = new RunDelta { IsFirstRun = previous is null };
        if (previous is null)
        {
            delta.New.AddRange(current.Differences);
            return delta;
        }

        // Differences are lined up by category and key, ignoring case.
        static string Id(RunDiffKey k) => (k.Category + "\u0001" + k.Key).ToUpperInvariant();
        var before = previous.Differences.GroupBy(Id).ToDictionary(g => g.Key, g => g.First());
        var now = current.Differences.GroupBy(Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var diff in current.Differences)
        {
            if (!before.TryGetValue(Id(diff), out var old)) delta.New.Add(diff);
            else if (old.Hash != diff.Hash) delta.Changed.Add(new ChangedDifference(old, diff));
        }
        delta.Resolved.AddRange(previous.Differences.Where(d => !now.ContainsKey(Id(d))));

        var caveats = new List<string>();
        if (!new HashSet<string>(previous.Members, StringComparer.OrdinalIgnoreCase).SetEquals(current.Members))
            caveats.Add("The servers in the set changed between the two checks, so some differences may come from that.");
        var notRead = previous.Servers.Concat(current.Servers).Where(s => !s.Ok).Select(s => s.Server)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (notRead.Count > 0)
            caveats.Add($"{string.Join(", ", notRead)} could not be read in one of the two checks, so what is new or fixed there may not be.");
        delta.Caveat = string.Join(" ", caveats);
        return delta;
    }

    // "First check: 3 differences" / "2 new, 1 fixed, 0 changed since the check before".
    public string Headline() => IsFirstRun
        ? $"First check: {New.Count} difference{(New.Count == 1 ? "" : "s")}"
        : $"{New.Count} new, {Resolved.Count} fixed, {Changed.Count} changed since the check before";
}
