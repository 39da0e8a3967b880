namespace ServerParity.Core.Models;

// What you get back from checking one server set. The desktop app
// shows this and so does the command line, so nothing in it knows
// anything about the screen.
public sealed class SetResult
{
    // The difference list, which is every difference after the
    // allowlist has been taken out.
    public List<DriftRow> Rows { get; init; } = new();

    // Each member server that could not be read, with the reason and
    // what to do about it.
    public List<NotReadInfo> NotRead { get; init; } = new();

    // How many features were checked on the servers that were read.
    public int ItemsCompared { get; init; }

    public DateTime CheckedUtc { get; init; }

    public string SetName { get; init; } = "";

    // The member names, in the set file's order. The history keeps
    // this, so a run can be checked against the set as it was then.
    public List<string> Servers { get; init; } = new();

    public string Reference { get; init; } = "";

    public int Total => Rows.Count;
    public int MissingCount => Rows.Count(r => r.Kind == RowKind.Missing);
    public int DifferentCount => Rows.Count(r => r.Kind == RowKind.Different);
    public int MixedCount => Rows.Count(r => r.Kind == RowKind.Mixed);
    public int AttentionCount => Rows.Count(r => r.Importance == Importance.Attention);
    /// <summary>
    /// Only entries whose Category is null are counted. An entry with a Category stays in NotRead
    /// but is left out of this count and the headline.
    /// </summary>
    public int ServersNotRead => NotRead.Count(n => n.Category is null);

    // Anything that is not certain.
    public List<string> Warnings { get; init; } = new();

    // One line summary: "3 differences: 1 missing, 2 different | 1
    // server not read".
    public string Headline()
    {
        // Mixed rows count as both missing and different: 1 missing, 1 different and 1 mixed make
        // "3 differences: 2 missing, 2 different".
        var text = Total == 0
            ? "No differences"
            : $"{Total} difference{(Total == 1 ? "" : "s")}: {MissingCount + MixedCount} missing, {DifferentCount + MixedCount} different";

        var notRead = ServersNotRead;
        // The not-read part is added only when there is at least one, and it is added even when
        // there are no differences.
        if (notRead > 0) text += $" | {notRead} server{(notRead == 1 ? "" : "s")} not read";
        return text;
    }
}
