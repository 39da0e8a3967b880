using System.Text.Json.Serialization;

namespace ServerParity.Core.Config;

/// <summary>How a server entry signs in.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignInMode
{
    /// <summary>The account ServerParity is running as.</summary>
    Windows,

    /// <summary>A user name and a stored password.</summary>
    UserPassword
}
