namespace ServerParity.Core.Models;

/// <summary>A category of things compared: its name in rules and snapshots, and its title on screen.</summary>
public sealed record CategoryInfo(string Name, string Title);

/// <summary>The categories ServerParity compares, in display order.</summary>
public static class Categories
{
    public static IReadOnlyList<CategoryInfo> All { get; } =
    [
        new("OS", "Operating system"),
        new("Service", "Services"),
        new("Software", "Installed software"),
        new("IIS", "IIS configuration"),
        // The Root and CA stores are read only when a set asks for them.
        new("Certificate", "Certificates"),
    ];

    public static IEnumerable<string> Names => All.Select(c => c.Name);

    /// <summary>The category's name for a name or a title in any letter case; null when it is none.</summary>
    public static string? Canonical(string? nameOrTitle)
    {
        var text = nameOrTitle?.Trim() ?? "";
        return All.FirstOrDefault(c => string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(c.Title, text, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>The title of a category; an unknown name is shown as it is.</summary>
    public static string TitleOf(string name) =>
        All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))?.Title ?? name;
}
