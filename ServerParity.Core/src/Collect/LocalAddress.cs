using System.Net.NetworkInformation;

namespace ServerParity.Core.Collect;

/// <summary>
/// Recognises an address that names this computer, so the collector can be told not to
/// call WSMan on the loopback listener (SRD 3.1).
/// <para>
/// WSMan does resolve "localhost" and the machine's own name to a loopback listener. That path
/// is fragile and, on the installs we have observed, broken: it fails with
/// <c>CODE 0x800706BA ... WSMan operation Identify failed</c> even though PowerShell remoting
/// to that same machine, by any address, is open and works. A computer is always equal to
/// itself, so when the target is this computer the collector should simply run here.
/// </para>
/// </summary>
public static class LocalAddress
{
    /// <summary>
    /// True when <paramref name="address"/> names this computer rather than reaching another
    /// one. Matches every loopback spelling and this computer's NetBIOS and DNS names.
    /// It is only ever used to choose HOW the collector is invoked, never to bypass a check:
    /// a session opened with -ComputerName localhost is carried by the same PSRP transport.
    /// </summary>
    public static bool IsLocal(string address, string machineName, string? dnsDomain)
    {
        // "." is tested before trimming, because TrimEnd('.') would empty it and the length check
        // would reject it.
        if ((address ?? "").Trim() == ".") return true;

        // Drops a trailing root dot and IPv6 brackets: "host.corp." becomes "host.corp" and
        // "[::1]" becomes "::1".
        var a = (address ?? "").Trim().TrimEnd('.').Trim('[', ']');
        if (a.Length == 0) return false;

        if (a.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || a == "127.0.0.1" || a == "::1")
            return true;

        if (string.Equals(a, machineName, StringComparison.OrdinalIgnoreCase))
            return true;

        // The fully qualified name of this host.
        return !string.IsNullOrWhiteSpace(dnsDomain)
               && string.Equals(a, machineName + "." + dnsDomain.Trim('.'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This computer's own NetBIOS and DNS name, resolved the way the OS resolves it. The domain
    /// may legitimately be unavailable (a workgroup machine), in which case only the NetBIOS
    /// name identifies it and <see cref="IsLocal"/> still recognises the common case.
    /// </summary>
    public static (string MachineName, string? DnsDomain) CurrentNames()
    {
        string? domain = null;
        // A workgroup machine reports an empty domain, which is returned as null.
        try { domain = IPGlobalProperties.GetIPGlobalProperties().DomainName; }
        catch (NetworkInformationException) { /* no DNS configured; NetBIOS name still applies */ }
        return (Environment.MachineName, string.IsNullOrWhiteSpace(domain) ? null : domain);
    }
}
