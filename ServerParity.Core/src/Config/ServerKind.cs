using System.Text.Json.Serialization;

namespace ServerParity.Core.Config;

/// <summary>How a server entry is read.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ServerKind
{
    /// <summary>Read the machine itself.</summary>
    Computer,

    /// <summary>Read a snapshot file that server produced.</summary>
    SnapshotFile
}
