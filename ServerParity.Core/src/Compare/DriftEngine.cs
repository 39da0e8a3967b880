using System.Security.Cryptography;
using System.Text;
using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Compare;

/// <summary>Lines up what each server has and keeps what is not the same everywhere.</summary>
public static class DriftEngine
{
    public static SetResult Compare(IReadOnlyList<ServerReadResult> reads, CompareOptions options, DateTime now)
    {
        var servers = reads.Select(r => r.Server).ToList();
        var read = reads.Where(r => r.Ok).ToList();
        var warnings = new List<string>();

        var reference = read.FirstOrDefault(r => Same(r.Server, options.Reference))?.Server
                        ?? read.FirstOrDefault()?.Server ?? options.Reference;
        if (options.Reference.Length > 0 && !Same(reference, options.Reference) && read.Count > 0)
            warnings.Add($"The reference server {options.Reference} was not read, so {reference} was used as the reference.");
        if (read.Count < 2)
            warnings.Add("Fewer than two servers were read, so nothing could be compared.");

        bool Wanted(string category) => options.Categories.Count == 0
                                        || options.Categories.Contains(category, StringComparer.OrdinalIgnoreCase);

        var notRead = new List<NotReadInfo>();
        foreach (var r in reads.Where(r => !r.Ok))
            notRead.Add(new NotReadInfo { Server = r.Server, Reason = r.Reason, FixHint = r.FixHint });
        foreach (var r in read)
            foreach (var f in r.Snapshot.Failures.Where(f => Wanted(f.Category)))
                notRead.Add(new NotReadInfo { Server = r.Server, Category = f.Category, Reason = f.Reason });

        // Each read server's items by category and key, ignored items and properties left out.
        var itemsOf = new Dictionary<string, Dictionary<(string, string), SnapshotItem>>(StringComparer.OrdinalIgnoreCase);
        var keys = new Dictionary<(string, string), (string Category, string Key)>(KeyComparer.Instance);
        foreach (var r in read)
        {
            var items = new Dictionary<(string, string), SnapshotItem>(KeyComparer.Instance);
            foreach (var item in r.Snapshot.Items)
            {
                var category = Models.Categories.Canonical(item.Category) ?? item.Category;
                if (!Wanted(category) || options.IgnoreRules.Any(rule => rule.IgnoresItem(category, item.Key)))
                    continue;
                var key = (category, item.Key);
                items[key] = new SnapshotItem
                {
                    Category = category,
                    Key = item.Key,
                    Props = item.Props.Where(p => !options.IgnoreRules.Any(rule => rule.IgnoresProperty(category, item.Key, p.Key)))
                        .ToDictionary(p => p.Key, p => p.Value ?? "", StringComparer.OrdinalIgnoreCase),
                };
                if (!keys.ContainsKey(key)) keys[key] = key;
            }
            itemsOf[r.Server] = items;
        }

        var order = Models.Categories.Names.ToList();
        var rows = new List<DriftRow>();
        foreach (var (category, key) in keys.Values
                     .OrderBy(k => order.IndexOf(k.Category) is var i and >= 0 ? i : int.MaxValue)
                     .ThenBy(k => k.Category, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var row = Row(reads, itemsOf, category, key, reference, options.NeverReport);
            if (row is not null) rows.Add(row);
        }

        return new SetResult
        {
            Rows = rows,
            NotRead = notRead,
            ItemsCompared = keys.Count,
            CheckedUtc = now,
            SetName = options.SetName,
            Servers = servers,
            Reference = reference,
            Warnings = warnings,
        };
    }

    private static DriftRow? Row(IReadOnlyList<ServerReadResult> reads,
        Dictionary<string, Dictionary<(string, string), SnapshotItem>> itemsOf,
        string category, string key, string reference, IReadOnlyList<NeverReportEntry> neverReport)
    {
        SnapshotItem? ItemOn(string server) =>
            itemsOf.TryGetValue(server, out var items) && items.TryGetValue((category, key), out var item) ? item : null;

        // Values are compared with the reference's, or with the first server that has the item.
        var basis = ItemOn(reference) ?? reads.Select(r => ItemOn(r.Server)).First(i => i is not null)!;
        var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in reads)
            foreach (var prop in ItemOn(r.Server)?.Props ?? new())
                (values.TryGetValue(prop.Key, out var byServer) ? byServer : values[prop.Key] = new(StringComparer.OrdinalIgnoreCase))[r.Server] = prop.Value;

        var cells = new Dictionary<string, CellState>(StringComparer.OrdinalIgnoreCase);
        var differing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var missingOn = new List<string>();
        var differentOn = new List<string>();
        foreach (var r in reads)
        {
            var item = ItemOn(r.Server);
            if (!r.Ok || r.Snapshot.Failures.Any(f => Same(Models.Categories.Canonical(f.Category) ?? f.Category, category)))
                cells[r.Server] = CellState.NotRead;
            else if (item is null)
            {
                var expected = neverReport.Any(n => Same(n.Server, r.Server)
                    && (n.Category == "*" || Same(n.Category, category)) && Glob.IsMatch(n.KeyGlob, key));
                cells[r.Server] = expected ? CellState.ExpectedAbsent : CellState.Absent;
                if (!expected) missingOn.Add(r.Server);
            }
            else
            {
                var props = values.Keys.Where(p => basis.Props.GetValueOrDefault(p) != item.Props.GetValueOrDefault(p)).ToList();
                differing.UnionWith(props);
                cells[r.Server] = props.Count > 0 ? CellState.Different : CellState.Present;
                if (props.Count > 0) differentOn.Add(r.Server);
            }
        }

        if (missingOn.Count == 0 && differentOn.Count == 0) return null;
        var kind = missingOn.Count == 0 ? RowKind.Different : differentOn.Count == 0 ? RowKind.Missing : RowKind.Mixed;
        var note = kind switch
        {
            RowKind.Missing => $"Missing on {string.Join(", ", missingOn)}.",
            RowKind.Different => $"Different on {string.Join(", ", differentOn)}: {string.Join(", ", differing)}.",
            _ => $"Missing on {string.Join(", ", missingOn)}; different on {string.Join(", ", differentOn)}: {string.Join(", ", differing)}.",
        };
        return new DriftRow
        {
            Category = category,
            Key = basis.Key,
            Kind = kind,
            Importance = kind == RowKind.Different ? Importance.Info : Importance.Attention,
            Cells = cells,
            Values = values,
            DifferingProps = differing.ToList(),
            Note = note,
            Hash = Hash(cells, differing, values),
        };
    }

    /// <summary>A short hash over the cells and the differing values, the same for the same difference.</summary>
    private static string Hash(Dictionary<string, CellState> cells, IEnumerable<string> differing,
        Dictionary<string, Dictionary<string, string>> values)
    {
        var text = new StringBuilder();
        foreach (var cell in cells.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
            text.Append(cell.Key.ToUpperInvariant()).Append('=').Append(cell.Value).Append('\n');
        foreach (var prop in differing)
            foreach (var value in values[prop].OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase))
                text.Append(prop.ToUpperInvariant()).Append('|').Append(value.Key.ToUpperInvariant()).Append('=').Append(value.Value).Append('\n');
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
        return string.Concat(bytes.Take(8).Select(b => b.ToString("x2")));
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Category and key, ignoring case.</summary>
    private sealed class KeyComparer : IEqualityComparer<(string, string)>
    {
        public static readonly KeyComparer Instance = new();

        public bool Equals((string, string) x, (string, string) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1) && StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);

        public int GetHashCode((string, string) obj) =>
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1) * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2);
    }
}
