using ServerParity.Core.Models;

namespace ServerParity.Core.ViewModels;

/// <summary>What one cell of the grid says and how it looks.</summary>
public static class CellView
{
    public static string TextOf(DriftRow row, string server) =>
        row.Cells.GetValueOrDefault(server, CellState.NotRead) switch
        {
            CellState.Present => "Has it",
            CellState.Absent => "MISSING",
            CellState.Different => "DIFFERENT",
            CellState.ExpectedAbsent => "Not expected",
            _ => "Not read",
        };

    public static CellVisual VisualOf(CellState state) => state switch
    {
        CellState.Present => CellVisual.Present,
        CellState.Absent => CellVisual.Missing,
        CellState.Different => CellVisual.Different,
        CellState.ExpectedAbsent => CellVisual.NotExpected,
        _ => CellVisual.NotRead,
    };
}

/// <summary>One property of a difference, with its value on each server.</summary>
public sealed record DetailLine(string Property, IReadOnlyList<string> Values, bool Differs);

/// <summary>The details of the selected difference: what it is, and the values side by side.</summary>
public sealed class DetailModel
{
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public IReadOnlyList<DetailLine> Lines { get; init; } = [];

    public static DetailModel For(DriftRow row, IReadOnlyList<string> servers)
    {
        // The first line says which servers have the item at all.
        var lines = new List<DetailLine>
        {
            new("(on the server)", servers.Select(s => CellView.TextOf(row, s)).ToList(), row.Kind != RowKind.Different),
        };
        foreach (var property in row.Values.Keys.OrderBy(p => !row.DifferingProps.Contains(p, StringComparer.OrdinalIgnoreCase))
                     .ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var values = servers.Select(s => row.Values[property].GetValueOrDefault(s) ?? "").ToList();
            lines.Add(new DetailLine(property, values, row.DifferingProps.Contains(property, StringComparer.OrdinalIgnoreCase)));
        }
        return new DetailModel { Title = Categories.TitleOf(row.Category) + ": " + row.Key, Summary = row.Note, Lines = lines };
    }
}

/// <summary>Which rows of a result the grid shows.</summary>
public sealed class CompareFilter
{
    public ShowMode Show { get; set; }

    /// <summary>The category names shown; empty means all.</summary>
    public ISet<string> Categories { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Text to find in the item, the note, the category or a value; "" finds everything.</summary>
    public string Search { get; set; } = "";

    public List<DriftRow> Apply(IEnumerable<DriftRow> rows)
    {
        var search = Search?.Trim() ?? "";
        return rows.Where(r => Show switch
            {
                // A mixed row is missing somewhere and different somewhere else, so it counts as both.
                ShowMode.AttentionOnly => r.Importance == Importance.Attention,
                ShowMode.MissingOnly => r.Kind is RowKind.Missing or RowKind.Mixed,
                ShowMode.DifferentOnly => r.Kind is RowKind.Different or RowKind.Mixed,
                _ => true,
            })
            .Where(r => Categories.Count == 0 || Categories.Contains(r.Category))
            .Where(r => search.Length == 0 || Matches(r, search))
            .ToList();
    }

    private static bool Matches(DriftRow row, string search) =>
        new[] { row.Key, row.Note, row.Category, Models.Categories.TitleOf(row.Category) }
            .Concat(row.Values.Values.SelectMany(v => v.Values))
            .Any(text => text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

    public static string ShowText(ShowMode mode) => mode switch
    {
        ShowMode.AttentionOnly => "Only what needs attention",
        ShowMode.MissingOnly => "Only what is missing",
        ShowMode.DifferentOnly => "Only what is different",
        _ => "All differences",
    };

    public static string ShownText(int shown, int total) =>
        shown == total ? $"{total} shown" : $"{shown} of {total} shown";
}
