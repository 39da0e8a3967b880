namespace ServerParity.Core.Config;

/// <summary>A server ServerParity reads: a computer, or a snapshot file that stands for one.</summary>
public sealed class ServerEntry
{
    public string Name { get; set; } = "";

    public ServerKind Kind { get; set; } = ServerKind.Computer;

    /// <summary>The address to reach a computer by; "" means the name.</summary>
    public string Address { get; set; } = "";

    /// <summary>The file read for a snapshot-file server.</summary>
    public string SnapshotPath { get; set; } = "";

    public SignInMode SignIn { get; set; } = SignInMode.Windows;

    /// <summary>The user name for user-and-password sign-in. The password is kept in the credential store.</summary>
    public string UserName { get; set; } = "";
}
