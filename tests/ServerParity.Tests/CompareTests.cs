/*
 * Tests the drift comparison and the features built on its result: ignore actions that edit a
 * set's rules, the choice of reference server, the Compare tab filter and exported reports. Each
 * test builds reads with the Snap helpers, runs DriftEngine.Compare through a local wrapper, edits
 * the set and often compares again, so the second result shows the effect of the edit. Nothing is
 * saved; the ServerSetSettings object itself carries each change from one comparison to the next.
 */
using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Models;
using ServerParity.Core.Reporting;
using ServerParity.Core.ViewModels;
using Xunit;
using static ServerParity.Tests.Snap;

namespace ServerParity.Tests;

public class CompareTests
{
    /// <summary>
    /// Wraps the set in a fresh ServerParitySettings, so CompareOptions are rebuilt from the set's
    /// current rules on every call; that is why a rule added by IgnoreActions shows up in the next
    /// comparison. T0 fixes the comparison time.
    /// </summary>
    private static SetResult Compare(ServerSetSettings set, params ServerReadResult[] reads) =>
        DriftEngine.Compare(reads, CompareOptions.FromSettings(new ServerParitySettings { Sets = { set } }, set), T0);

    // Job 10: "Ignore this item" writes a rule that reads back as exactly that item.
    [Theory]
    [InlineData("Software", @"C:\Apps\Tool?", @"C:\Apps\ToolX")]
    [InlineData("Software", "Pack[1]*", "Pack1 extra")]
    [InlineData("IIS", "AppPool:DefaultAppPool", "AppPool")]
    public void An_ignored_item_is_dropped_and_a_lookalike_is_kept(string category, string key, string lookalike)
    {
        // Default ignores are off so that only the rule written by IgnoreItem can drop a row. Each
        // lookalike would also be caught if the key's ?, [1]* or colon were read as pattern or
        // separator syntax rather than literally.
        var set = new ServerSetSettings { Name = "S", UseDefaultIgnores = false };
        // Only A has the items and B has none, so both rows are differences before any rule is
        // written.
        var reads = new[] { Read("A", Item(category, key), Item(category, lookalike)), Read("B") };

        // IgnoreItem returns true when it added a rule; the row is picked by exact key from a
        // fresh comparison.
        Assert.True(IgnoreActions.IgnoreItem(set, Compare(set, reads).Rows.Single(r => r.Key == key)));

        // Single also proves that exactly one rule was written, and the rule must parse back.
        Assert.NotNull(IgnoreRule.Parse(set.IgnoreRules.Single(), out _));
        // The second comparison must keep only the lookalike, so the rule matched its own item and
        // nothing else.
        Assert.Equal([lookalike], Compare(set, reads).Rows.Select(r => r.Key));
    }

    // Job 10: "Ignore this property" and "Never report on <server>".
    [Fact]
    public void An_ignored_property_and_a_never_report_entry_take_the_difference_away()
    {
        // Default ignores stay on here, unlike in the item test.
        var set = new ServerSetSettings { Name = "S" };
        var reads = new[]
        {
            Read("A", Item("Service", "Svc:1", "StartType=Auto", "Path=a"), Item("Service", "Svc2", "StartType=Auto"), Item("Software", "Tool*")),
            Read("B", Item("Service", "Svc:1", "StartType=Manual", "Path=b"), Item("Service", "Svc2", "StartType=Manual"), Item("Software", "Tool2")),
        };
        // Svc:1 differs in StartType and Path; the row from this first comparison is reused for
        // every later ignore.
        var row = Compare(set, reads).Rows.Single(r => r.Key == "Svc:1");

        // Ignoring StartType leaves Path as the only differing property of Svc:1.
        Assert.True(IgnoreActions.IgnoreProperty(set, row, "StartType"));
        Assert.Equal(["Path"], Compare(set, reads).Rows.Single(r => r.Key == "Svc:1").DifferingProps);
        Assert.True(IgnoreActions.IgnoreProperty(set, row, "Path"));
        // Ignoring Path a second time returns false, so no duplicate rule is written.
        Assert.False(IgnoreActions.IgnoreProperty(set, row, "Path"));

        // Tool* is on A only, so its row is missing on B; Tool2 on B must still be reported
        // afterwards, which would fail if the entry's key acted as a wildcard.
        var missing = Compare(set, reads).Rows.Single(r => r.Key == "Tool*");
        Assert.True(IgnoreActions.CanNeverReport(missing, "B"));
        Assert.True(IgnoreActions.NeverReport(set, missing, "B"));
        // Svc:1 is gone because both of its differing properties are ignored, and Tool* is gone
        // through the never-report entry. Svc2 still differs because the StartType rule applies
        // only to Svc:1.
        Assert.Equal(["Svc2", "Tool2"], Compare(set, reads).Rows.Select(r => r.Key));
    }

    /// <summary>
    /// A has Build=1, while B and C have Build=2. When B is the reference and was read, only A
    /// differs. When B failed, A is the first server read, so C is marked different and a warning
    /// names the fallback. With no reference, A is used and both B and C differ.
    /// </summary>
    [Theory]
    [InlineData("B", true, "B", "A", "")]
    [InlineData("B", false, "A", "C", "The reference server B was not read, so A was used")]
    [InlineData("", true, "A", "B,C", "")]
    public void The_reference_is_the_sets_when_it_was_read_else_the_first_server_read(string reference, bool referenceRead, string used,
        string different, string warning)
    {
        var set = new ServerSetSettings { Name = "S", Reference = reference };
        var result = Compare(set, Read("A", Item("OS", "OS", "Build=1")),
            referenceRead ? Read("B", Item("OS", "OS", "Build=2")) : ServerReadResult.Failed("B", ReadFailure.Timeout, "", ""),
            Read("C", Item("OS", "OS", "Build=2")));

        Assert.Equal(used, result.Reference);
        // Cells are keyed by server name; only cells in the Different state are joined, in cell
        // order.
        Assert.Equal(different, string.Join(",", result.Rows.Single().Cells.Where(c => c.Value == CellState.Different).Select(c => c.Key)));
        if (warning.Length == 0) Assert.Empty(result.Warnings);
        else Assert.Contains(result.Warnings, w => w.StartsWith(warning));
    }

    // Job 9: the Compare tab's filters.
    [Theory]
    [InlineData(ShowMode.AllDifferences, "", "", "M,X,D")]
    [InlineData(ShowMode.AttentionOnly, "", "", "M,X")]
    [InlineData(ShowMode.MissingOnly, "", "", "M,X")]
    [InlineData(ShowMode.DifferentOnly, "", "", "X,D")]
    [InlineData(ShowMode.MissingOnly, "Service", "", "X")]
    [InlineData(ShowMode.AllDifferences, "", "installed SOFTWARE", "D")]
    [InlineData(ShowMode.AllDifferences, "", " 1.2.3 ", "D")]
    [InlineData(ShowMode.AllDifferences, "", "missing on b", "M")]
    public void The_filter_shows_the_rows_of_the_mode_the_categories_and_the_search(ShowMode show, string category, string search, string shown)
    {
        // M is on A and C but missing on B; X differs in V and is missing on C; D differs only in
        // Version. The expected lists show that AttentionOnly and MissingOnly both take rows with
        // a missing server, DifferentOnly takes rows with a differing value, and X qualifies for
        // both.
        var set = new ServerSetSettings { Name = "S" };
        var rows = Compare(set,
            Read("A", Item("OS", "M"), Item("Software", "D", "Version=1.2.3"), Item("Service", "X", "V=1")),
            Read("B", Item("Software", "D", "Version=1.2.4"), Item("Service", "X", "V=2")),
            Read("C", Item("OS", "M"), Item("Software", "D", "Version=1.2.3"))).Rows;
        var filter = new CompareFilter { Show = show, Search = search };
        // An empty category list means all categories; adding one narrows the result to it.
        if (category.Length > 0) filter.Categories.Add(category);

        // None of the keys contains the search terms, so matches come from text shown for a row.
        // The cases show the search ignores case and surrounding spaces and reaches property
        // values and the row's kind text.
        Assert.Equal(shown, string.Join(",", filter.Apply(rows).Select(r => r.Key)));
    }

    // Job 11: the exported reports carry any text safely.
    [Fact]
    public void Reports_escape_html_and_quote_csv()
    {
        // The key carries markup, an ampersand and a double quote that both report formats must
        // escape.
        const string key = "<script>alert(1)</script>&\"";
        const string value = "Say \"hi\", then go";
        var set = new ServerSetSettings { Name = "S&P" };
        var result = Compare(set, Read("A", Item("Service", key, "Note=" + value)), Read("B", Item("Service", key, "Note=other")));
        // A delta from no previous run against an empty record is enough for BuildHtml here.
        var html = ReportBuilder.BuildHtml(result, RunDelta.Compute(null, new RunRecord()));
        // Lines are split on CRLF with empty entries removed, so csv[0] is the header and csv[1]
        // the only data row.
        var csv = ReportBuilder.BuildCsv(result).Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);

        Assert.DoesNotContain("<script>", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;&amp;&quot;", html);
        Assert.Contains("<h1>S&amp;P</h1>", html);
        Assert.Equal("\"Category\",\"Item\",\"Kind\",\"A\",\"B\",\"Note\"", csv[0]);
        // Every field is quoted and the key's embedded quote is doubled. The category shows its
        // display name, A reads Has it as the reference, B reads DIFFERENT, and the last field
        // names the differing property.
        Assert.Equal("\"Services\",\"<script>alert(1)</script>&\"\"\",\"Different\",\"Has it\",\"DIFFERENT\",\"Different on B: Note.\"", csv[1]);
    }
}
