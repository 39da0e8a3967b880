using System.Text.RegularExpressions;

namespace ServerParity.Core.Compare;

/// <summary>
/// Glob matching for ServerParity (SRD Appendix B.2). Patterns in config and in ignore rules use
/// <c>*</c>, <c>?</c> and <c>[...]</c> in the familiar file-globbing sense, case-insensitive.
/// <para>
/// This implements exactly that documented grammar and nothing more. It is not <see cref="Regex"/>
/// pass-through: a pattern such as <c>Database:Dump)(</c> would otherwise be a user mis-typing
/// brackets.
/// </para>
/// </summary>
public static class Glob
{
    /// <summary>
    /// Keyed ordinally, so "IIS*" and "iis*" get separate entries even though both compile to the
    /// same case-insensitive regex.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// True when <paramref name="text"/> matches <paramref name="pattern"/>. A pattern with no
    /// wildcard is an exact match; a null or empty pattern matches only an empty value;
    /// and a pattern of <c>*</c> alone matches anything, including an empty value.
    /// </summary>
    public static bool IsMatch(string pattern, string text)
    {
        pattern ??= "";
        text ??= "";
        if (pattern == "*") return true;
        // Without '*', '?' or '[' no regex is built. Characters such as ']', '!' or '.' on their
        // own are compared literally.
        if (pattern.IndexOfAny(['*', '?', '[']) < 0)
            return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
        try
        {
            // A pattern whose regex fails to build is not cached, so it fails again on every call.
            // Under contention ToRegex may run twice for one pattern; both results are identical.
            return Cache.GetOrAdd(pattern, ToRegex).IsMatch(text);
        }
        catch (Exception ex) when (ex is RegexMatchTimeoutException or ArgumentException)
        {
            // A pathological pattern must not be able to hang a comparison.
            return false;
        }
    }

    /// <summary>True if the text contains wildcard syntax at all.</summary>
    public static bool HasWildcard(string pattern) => pattern != null && pattern.IndexOfAny(['*', '?', '[']) >= 0;

    private static Regex ToRegex(string pattern)
    {
        var sb = new System.Text.StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            switch (c)
            {
                case '*':
                    sb.Append(".*");
                    break;
                case '?':
                    // Exactly one character.
                    sb.Append('.');
                    break;
                case '[':
                {
                    // A character class up to the matching ']'. If there is no closing ']',
                    // the '[' is literal — matching a Windows file name that really contains one.
                    var close = pattern.IndexOf(']', i + 1);
                    // "[]" with an empty body is literal: the '[' is escaped here and the ']' that
                    // follows is escaped by the default case, so "[]" matches the text "[]".
                    if (close < 0 || close == i + 1)
                    {
                        sb.Append(@"\[");
                        break;
                    }
                    var body = pattern.Substring(i + 1, close - i - 1);
                    // A leading '!' or '^' negates the class, so "[!0-9]" becomes "[^0-9]".
                    var negate = body.StartsWith('!') || body.StartsWith('^');
                    if (negate) body = body[1..];
                    sb.Append('[');
                    if (negate) sb.Append('^');
                    foreach (var ch in body)
                        sb.Append(ch is '[' or '\\' or ']' or '^' ? @"\" + ch : ch.ToString());
                    sb.Append(']');
                    i = close;
                    break;
                }
                default:
                    // Every other character is literal, so '.', '(' or ')' in a pattern never act
                    // as regex syntax.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        // Anchored at both ends, so the whole value must match: "IIS*" matches "IISAdmin" but not
        // "MyIIS". Singleline lets '*' and '?' match line breaks too.
        sb.Append('$');
        // ReDoS guard: a malformed or adversarial pattern must fail fast, not pin a CPU.
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }
}
