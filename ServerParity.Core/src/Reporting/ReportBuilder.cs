/*
 * Turns one checked set, and optionally its change since the run before, into a single HTML page
 * or into CSV text. The HTML holds a heading, the differences table with one column per server, a
 * table of what could not be read and the warnings; each table is written only when it has rows.
 * Its styles are embedded, so the page needs no other file. Cell texts and style classes both come
 * from CellView, so the HTML, the CSV and the grid describe a cell the same way.
 */
using System.Net;
using System.Text;
using ServerParity.Core.History;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;

namespace ServerParity.Core.Reporting;

/// <summary>A check written out: one self-contained HTML page, or the differences as CSV.</summary>
public static class ReportBuilder
{
    public static string BuildHtml(SetResult result, RunDelta? delta)
    {
        // Every value taken from the result is encoded, server names and notes included, so a key
        // holding "<" shows as text instead of becoming markup.
        static string E(string? text) => WebUtility.HtmlEncode(text ?? "");
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>ServerParity: ").Append(E(result.SetName)).Append("</title>\n")
            .Append("<style>body{font-family:Segoe UI,sans-serif;margin:20px}table{border-collapse:collapse}")
            .Append("td,th{border:1px solid #bbb;padding:3px 6px;text-align:left;vertical-align:top}")
            .Append(".Present{background:#def1e4}.Missing{background:#fad6d2}.Different{background:#ffecbe}")
            .Append(".NotRead{background:#dedede}.NotExpected{background:#f0f0f0}</style></head><body>\n")
            .Append("<h1>").Append(E(result.SetName)).Append("</h1>\n")
            .Append("<p>Checked ").Append(E(result.CheckedUtc.ToLocalTime().ToString("g"))).Append(", reference ")
            .Append(E(result.Reference)).Append("</p>\n<h2>").Append(E(result.Headline())).Append("</h2>\n");
        // Without a delta the change line is left out.
        if (delta is not null)
            html.Append("<p>").Append(E(HistoryView.DeltaText(delta))).Append("</p>\n");

        if (result.Rows.Count > 0)
        {
            html.Append("<table><tr><th>Category</th><th>Item</th>");
            foreach (var server in result.Servers) html.Append("<th>").Append(E(server)).Append("</th>");
            html.Append("<th>Note</th></tr>\n");
            foreach (var row in result.Rows)
            {
                html.Append("<tr><td>").Append(E(Categories.TitleOf(row.Category))).Append("</td><td>").Append(E(row.Key)).Append("</td>");
                foreach (var server in result.Servers)
                    html.Append("<td class=\"").Append(CellView.VisualOf(row.Cells.GetValueOrDefault(server, CellState.NotRead)))
                        .Append("\">").Append(E(CellView.TextOf(row, server))).Append("</td>");
                html.Append("<td>").Append(E(row.Note)).Append("</td></tr>\n");
            }
            html.Append("</table>\n");
        }

        if (result.NotRead.Count > 0)
        {
            html.Append("<h2>Not read</h2>\n<table><tr><th>Server</th><th>What</th><th>Why</th><th>What to do</th></tr>\n");
            foreach (var item in result.NotRead)
                html.Append("<tr><td>").Append(E(item.Server)).Append("</td><td>")
                    .Append(E(item.Category is null ? "The whole server" : Categories.TitleOf(item.Category))).Append("</td><td>")
                    .Append(E(item.Reason)).Append("</td><td>").Append(E(item.FixHint)).Append("</td></tr>\n");
            html.Append("</table>\n");
        }

        foreach (var warning in result.Warnings) html.Append("<p><em>").Append(E(warning)).Append("</em></p>\n");
        return html.Append("</body></html>\n").ToString();
    }

    /// <summary>One line per difference: category, item, kind, a column per server, the note.</summary>
    public static string BuildCsv(SetResult result)
    {
        // Every field is quoted and inner quotes are doubled: He said "hi" becomes "He said
        // ""hi""". Lines end with CR LF.
        static string Q(string? text) => "\"" + (text ?? "").Replace("\"", "\"\"") + "\"";
        var csv = new StringBuilder();
        // The header has the same column order as the rows below: three fixed columns, one per
        // server in result order, then the note.
        csv.Append(string.Join(",", new[] { "Category", "Item", "Kind" }.Concat(result.Servers).Append("Note").Select(Q))).Append("\r\n");
        foreach (var row in result.Rows)
            csv.Append(string.Join(",", new[] { Categories.TitleOf(row.Category), row.Key, row.Kind.ToString() }
                .Concat(result.Servers.Select(s => CellView.TextOf(row, s))).Append(row.Note).Select(Q))).Append("\r\n");
        return csv.ToString();
    }
}
