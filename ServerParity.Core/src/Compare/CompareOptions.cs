using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Compare;

/// <summary>What one comparison of a set takes into account.</summary>
public sealed class CompareOptions
{
    public string SetName { get; init; } = "";

    /// <summary>The server differences are described from; "" means the first server read.</summary>
    public string Reference { get; init; } = "";

    /// <summary>The categories compared; empty means all.</summary>
    public IReadOnlyList<string> Categories { get; init; } = [];

    public IReadOnlyList<IgnoreRule> IgnoreRules { get; init; } = [];

    public IReadOnlyList<NeverReportEntry> NeverReport { get; init; } = [];

    /// <summary>The options of a set: its own rules, and the default rules when the set uses them.</summary>
    public static CompareOptions FromSettings(ServerParitySettings settings, ServerSetSettings set) => new()
    {
        SetName = set.Name,
        Reference = set.Reference?.Trim() ?? "",
        Categories = set.Categories.Select(Models.Categories.Canonical).Where(c => c is not null).Select(c => c!).ToList(),
        IgnoreRules = IgnoreRule.ParseAll(set.UseDefaultIgnores ? set.IgnoreRules.Concat(settings.DefaultIgnoreRules) : set.IgnoreRules),
        NeverReport = set.NeverReport.ToList(),
    };
}
