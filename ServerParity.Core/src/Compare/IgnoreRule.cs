using System.Text.RegularExpressions;
using ServerParity.Core.Models;

namespace ServerParity.Core.Compare;

/// <summary>
/// An ignore rule, parsed (SRD B.3). Forms, in order of match:
/// <list type="bullet">
///   <item><c>Category:Item</c> — ignore that item in that category.</item>
///   <item><c>Category:Item:Property</c> — ignore one property (for example <c>Service:*:StartupType</c>).</item>
/// </list>
/// Both halves are globs, case-insensitive. A rule written with a wildcard category applies across
/// categories. A rule whose text is not one of the recognised forms is rejected with a reason
/// rather than silently ignored against everything (see <see cref="Parse"/>).
/// </summary>
public sealed class IgnoreRule
{
    private IgnoreRule(string text, string category, string key, string? property)
    {
        Text = text;
        CategoryGlob = category;
        KeyGlob = key;
        Property = property;
    }

    public string Text { get; }

    /// <summary>Category glob ("Service", "IIS*", "*").</summary>
    public string CategoryGlob { get; }

    /// <summary>Item-key glob.</summary>
    public string KeyGlob { get; }

    /// <summary>Property glob, or null for a whole-item rule.</summary>
    public string? Property { get; }

    /// <summary>
    /// Parses one rule. On a malformed rule returns null and sets <paramref name="error"/> to a
    /// sentence the user can act on — never a silent no-op.
    /// </summary>
    public static IgnoreRule? Parse(string text, out string? error)
    {
        error = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0) { error = "The rule is empty."; return null; }

        var firstColon = t.IndexOf(':');
        // This catches both a missing colon and a leading colon, which would leave an empty
        // category.
        if (firstColon <= 0)
        {
            error = $"'{t}' needs the form Category:Item, for example Service:Google* " +
                    "(or Category:Item:Property to ignore one property).";
            return null;
        }

        // The category ends at the first colon, so a category never contains a colon, but an item
        // pattern may.
        var category = t[..firstColon].Trim();
        var rest = t[(firstColon + 1)..];

        // A trailing ":PropertyName" — only when what follows the item pattern is a plausible
        // property name, so an item pattern that itself contains a colon still parses.
        string? property = null;
        var lastColon = rest.LastIndexOf(':');
        // The tail is split off only when it is an identifier or "*". Rest "C:\Temp" stays whole
        // as the key, because "\Temp" is not a name. Any item pattern ending in ":Word" is always
        // read as item plus property.
        if (lastColon > 0)
        {
            var maybeProp = rest[(lastColon + 1)..].Trim();
            if (PropName.IsMatch(maybeProp) || maybeProp == "*")
            {
                property = maybeProp;
                rest = rest[..lastColon];
            }
        }

        var key = rest.Trim();
        if (key.Length == 0)
        {
            error = $"'{t}' has no item pattern after the category. Use * for every item.";
            return null;
        }

        // An unknown category name is almost always a typo; refuse it rather than ignoring nothing.
        if (!Glob.HasWildcard(category))
        {
            var canon = Categories.Canonical(category);
            if (canon == null)
            {
                error = $"'{category}' is not a category ServerParity knows. " +
                        $"Known: {string.Join(", ", Categories.Names)}.";
                return null;
            }
            category = canon;
        }
        else if (!Categories.Names.Any(n => Glob.IsMatch(category, n)))
        {
            error = $"'{category}' matches no category ServerParity knows.";
            return null;
        }

        // Text keeps the trimmed input, so ToString shows the rule as the user wrote it.
        return new IgnoreRule(t, category, key, property);
    }

    /// <summary>Parses a set of rule texts, dropping malformed ones.</summary>
    public static List<IgnoreRule> ParseAll(IEnumerable<string>? texts)
    {
        var rules = new List<IgnoreRule>();
        // A null list yields no rules. Input order and duplicates are kept.
        foreach (var t in texts ?? [])
        {
            var rule = Parse(t, out _);
            if (rule != null) rules.Add(rule);
        }
        return rules;
    }

    /// <summary>True if this rule ignores the item itself (a whole-item rule).</summary>
    public bool IgnoresItem(string category, string key)
        => Property == null && Glob.IsMatch(CategoryGlob, category) && Glob.IsMatch(KeyGlob, key);

    /// <summary>True if this rule ignores the named property of the item.</summary>
    public bool IgnoresProperty(string category, string key, string property)
        => Property != null
           && Glob.IsMatch(CategoryGlob, category)
           && Glob.IsMatch(KeyGlob, key)
           && Glob.IsMatch(Property, property);

    public override string ToString() => Text;

    /// <summary>
    /// An ASCII identifier. Anything else after the last colon stays part of the item pattern.
    /// </summary>
    private static readonly Regex PropName = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
}

/// <summary>
/// The built-in ignore set, shipped as ordinary rules (SRD B.3): generated, installer-hashed
/// instance names.
/// </summary>
public static class DefaultIgnores
{
    /// <summary>
    /// Two rules are needed because a glob cannot say "five or six". Each [...] is one character,
    /// matched case-insensitively, and the match is anchored at the end: "Svc_1a2b3" and
    /// "Svc_1A2B3C" match, "Svc_1a2b3c4" does not.
    /// </summary>
    public static IReadOnlyList<string> Rules { get; } =
    [
        // Service names ending in an underscore and a generated five- or six-digit hex suffix.
        "Service:*_[0-9a-f][0-9a-f][0-9a-f][0-9a-f][0-9a-f]",
        "Service:*_[0-9a-f][0-9a-f][0-9a-f][0-9a-f][0-9a-f][0-9a-f]",
        // Windows updates listed as installed software.
        "Software:*Update for*",
    ];
}
