namespace ServerParity.Core.Config;

/// <summary>Servers that should be identical, and how they are compared.</summary>
public sealed class ServerSetSettings
{
    public string Name { get; set; } = "";

    /// <summary>Server names, in the order they are shown.</summary>
    public List<string> Members { get; set; } = new();

    /// <summary>The server differences are described from; "" means automatic.</summary>
    public string Reference { get; set; } = "";

    /// <summary>The categories compared; empty means all.</summary>
    public List<string> Categories { get; set; } = new();

    public bool IncludeRootCertificates { get; set; }

    public List<string> IgnoreRules { get; set; } = new();

    public bool UseDefaultIgnores { get; set; } = true;

    public List<NeverReportEntry> NeverReport { get; set; } = new();

    /// <summary>Hours between automatic checks while the program is open; 0 is off.</summary>
    public int AutoCheckHours { get; set; }
}

/// <summary>"This server is expected not to have it": a missing item there is not a difference.</summary>
public sealed class NeverReportEntry
{
    public string Server { get; set; } = "";

    /// <summary>A category name, or "*" for any.</summary>
    public string Category { get; set; } = "*";

    public string KeyGlob { get; set; } = "*";
}
