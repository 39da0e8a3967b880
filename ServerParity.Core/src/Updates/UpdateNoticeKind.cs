using System.Text.Json.Serialization;

namespace ServerParity.Core.Updates;

/// <summary>
/// Which kind of update notice this is.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UpdateNoticeKind
{
    /// <summary>
    /// Written as names by the string converter, so renaming a member changes the JSON.
    /// </summary>
    NewVersion,
    Ratchet
}
