using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.ViewModels;

/// <summary>Ignore rules written from what the screen is saying.</summary>
public static class IgnoreActions
{
    /// <summary>Protects the glob characters in a literal value, so a rule written from the screen
    /// always reads back as the value the engine saw there.</summary>
    public static string EscapeGlob(string text)
    {
        var escaped = new System.Text.StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            switch (ch)
            {
                // Each glob character goes inside brackets so it matches only itself. For example
                // "a*b[1]" becomes "a[*]b[[]1]".
                case '*': escaped.Append("[*]"); break;
                case '?': escaped.Append("[?]"); break;
                case '[': escaped.Append("[[]"); break;
                default: escaped.Append(ch); break;
            }
        }
        return escaped.ToString();
    }

    /// <summary>The rule ignoring one item. A ':' in the key can be read as a separator, so when the plain
    /// rule does not read back as this item, the last ':' is escaped instead.</summary>
    public static string ItemRule(string category, string key)
    {
        var glob = EscapeGlob(key.Trim());
        var plain = category + ":" + glob;
        if (IsItemRuleFor(plain, category, glob)) return plain;
        // A colon at position 0 is not moved, since escaping it would leave an empty key part
        // before the bracket.
        int colon = glob.LastIndexOf(':');
        if (colon > 0)
        {
            // For key "a:b", the plain rule can split at the colon. This form escapes the last
            // colon to give "Cat:a[:]b".
            var moved = category + ":" + glob[..colon] + "[:]" + glob[(colon + 1)..];
            // The expected key glob here carries the escaped colon, so the parse must keep it
            // inside the key.
            if (IsItemRuleFor(moved, category, glob[..colon] + "[:]" + glob[(colon + 1)..])) return moved;
        }
        // When neither form reads back, the plain rule is still returned.
        return plain;
    }

    /// <summary>The rule ignoring one property in this one item, or null when the rule would not read back
    /// as that property of that item.</summary>
    public static string? PropertyRule(string category, string key, string property)
    {
        var rule = category + ":" + EscapeGlob(key.Trim()) + ":" + property;
        var parsed = IgnoreRule.Parse(rule, out _);
        // The parsed property must equal the one asked for. Colons in the key can shift where the
        // parser splits.
        if (parsed is null || parsed.Property != property) return null;
        // The final check runs against the unescaped key, the value as the engine sees it.
        return parsed.IgnoresProperty(category, key, property) ? rule : null;
    }

    private static bool IsItemRuleFor(string rule, string category, string glob)
    {
        var parsed = IgnoreRule.Parse(rule, out _);
        // The category compares case-insensitively, but the key glob must come back exactly as
        // written.
        return parsed is not null && parsed.Property is null && parsed.KeyGlob == glob &&
               string.Equals(parsed.CategoryGlob, category, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Appends the item rule to the card, in memory; false when that exact rule is already there.
    /// The caller saves and re-checks.</summary>
    public static bool IgnoreItem(ServerSetSettings set, DriftRow row)
        => AddRule(set, ItemRule(row.Category, row.Key));

    /// <summary>Appends the property rule to the card, in memory; false when there is no such rule or
    /// the rule is already there.</summary>
    public static bool IgnoreProperty(ServerSetSettings set, DriftRow row, string property)
    {
        var rule = PropertyRule(row.Category, row.Key, property);
        return rule != null && AddRule(set, rule);
    }

    private static bool AddRule(ServerSetSettings set, string rule)
    {
        // Existing rules compare trimmed and case-insensitively, so "svc:A" blocks adding "SVC:a".
        if (set.IgnoreRules.Any(r => string.Equals(r.Trim(), rule, StringComparison.OrdinalIgnoreCase)))
            return false;
        set.IgnoreRules.Add(rule);
        return true;
    }

    /// <summary>Appends a per-server never-report rule for one row, in memory; false when one for this server
    /// and item is already there.</summary>
    public static bool NeverReport(ServerSetSettings set, DriftRow row, string server)
    {
        // The key is escaped the same way as for ignore rules, so the stored KeyGlob compares like
        // for like.
        var glob = EscapeGlob(row.Key.Trim());
        if (set.NeverReport.Any(n =>
                string.Equals(n.Server, server, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Category, row.Category, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.KeyGlob, glob, StringComparison.OrdinalIgnoreCase)))
            return false;
        set.NeverReport.Add(new NeverReportEntry { Server = server, Category = row.Category, KeyGlob = glob });
        return true;
    }

    /// <summary>Only an item a server does not have can be never-reported.</summary>
    public static bool CanNeverReport(DriftRow row, string server)
        => row.Cells.GetValueOrDefault(server, CellState.NotRead) == CellState.Absent;

    /// <summary>The never-report rule as one line on the card: which server, which kind of item.</summary>
    public static string NeverReportText(NeverReportEntry e) =>
        $"{e.Server}: {(e.Category == "*" ? "any category" : Categories.TitleOf(e.Category))}, items like " +
        $"{(string.IsNullOrWhiteSpace(e.KeyGlob) ? "*" : e.KeyGlob)}";
}

/// <summary>What a save to the config file came back with.</summary>
public sealed record SaveResult(bool Ok, IReadOnlyList<string> Problems);
