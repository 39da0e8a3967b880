using System.Text.Json.Serialization;

namespace ServerParity.Core.Models;

/// <summary>
/// How much attention a difference deserves.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Importance
{
    /// <summary>Worth knowing, not worth interrupting.</summary>
    Info,

    /// <summary>Worth reading.</summary>
    Attention
}
