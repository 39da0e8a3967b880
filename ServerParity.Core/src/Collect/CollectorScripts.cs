using System.Reflection;
using System.Text;

namespace ServerParity.Core.Collect;

/// <summary>
/// The PowerShell scripts that actually enumerate a server, and how to obtain their text
/// (SRD 3.1).
/// <para>
/// The collector source lives at the repository root under <c>scripts/</c> — not because a build
/// copies a file from there, but because the source is <em>embedded</em> into this assembly.
/// That makes the scripts part of the reviewed program rather than a loose file that could be
/// silently replaced between review and use, and it makes a stale copy impossible: every build
/// embeds what is in <c>scripts/</c>.
/// </para>
/// </summary>
public static class CollectorScripts
{
    /// <summary>File name used when the script is written out for manual use.</summary>
    public const string CollectorFileName = "Collect-ServerSnapshot.ps1";

    /// <summary>File name of the remote-call wrapper written out alongside it.</summary>
    public const string WrapperFileName = "Invoke-RemoteCollect.ps1";

    /// <summary>The per-server collector script text.</summary>
    public static string CollectorText => Read(CollectorFileName);

    /// <summary>The remote-call wrapper script text.</summary>
    public static string WrapperText => Read(WrapperFileName);

    /// <summary>
    /// Writes the collector to <paramref name="path"/> so it can be reviewed and run by hand
    /// (SRD C.4). UTF-8 with a byte-order mark so Windows PowerShell reads the
    /// rest of the file as UTF-8 rather than as the legacy code page.
    /// </summary>
    public static void SaveCollector(string path)
    {
        // GetFullPath gives a bare file name a directory, the current one. Missing folders are
        // created. A root path yields no directory and is skipped.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, CollectorText, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static string Read(string name)
    {
        // This prefix must equal the logical name given to the embedded file. A mismatch is only
        // found at first use, as the exception below.
        var resource = "ServerParity.Collect." + name;
        using var stream = typeof(CollectorScripts).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The embedded script " + name + " is missing from this build.");
        // This StreamReader constructor detects a byte-order mark, so a BOM in the embedded source
        // does not end up in the returned text.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// Turns a failed run into the two sentences the grid shows (SRD 3.5, 7.4):
/// what failed, and what to do. Never a suggestion of weakening transport security.
/// </summary>
public static class FailureClassifier
{
    /// <summary>
    /// Classifies stderr / an execution error from the remote run. Matching is on stable
    /// substrings of PowerShell remoting's own vocabulary, lower-cased.
    /// </summary>
    public static (Models.ReadFailure Kind, string Reason, string Remedy) Classify(string errorText, string address)
    {
        var text = (errorText ?? "").Trim();
        // Tests run top to bottom and the first match wins, so a message containing phrases from
        // two branches gets the earlier branch's kind. All phrases below must be lower-case to
        // match.
        var lower = text.ToLowerInvariant();
        var who = address;

        // Unresolvable name: nothing in the network answers for it.
        if (ContainsAny(lower, "cannot find the computer", "no such host is known",
            "could not be resolved", "name resolution", "network path was not found",
            "name or service not known", "the server name cannot be resolved", "dns name does not exist"))
        {
            return (Models.ReadFailure.Unreachable,
                $"{who} cannot be found on the network (its name does not resolve, or the computer is off).",
                $"Check the spelling of the address, that {who} is turned on, and that this computer can reach it. " +
                "Use the server's full name (server.domain) or its IP address.");
        }

        // Kerberos cannot sign in to a name it cannot locate in the domain - which is what
        // happens when you type an IP address (SRD 7.4: suggest TrustedHosts).
        if (ContainsAny(lower, "trustedhosts", "authentication scheme is different from kerberos",
            "use https as the transport", "kerberos authentication: cannot find the computer"))
        {
            return (Models.ReadFailure.WinRmClosed,
                $"Windows will not sign in to {who} by this address: a name that is not in the domain " +
                $"(or an IP address) needs a trust entry first.",
                $"Use the server's own name (the name Windows knows it by) instead of an IP address, or on this " +
                $"computer, as administrator, run: Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{who}' -Concatenate -Force");
        }

        // Reached, but refused — SRD 3.5: name and host with "access denied".
        if (ContainsAny(lower, "access is denied", "access denied", "logon failure",
            "user name or password is incorrect", "unauthorizedaccess", "the user name or password"))
        {
            return (Models.ReadFailure.AccessDenied,
                $"{who} refused the sign-in (access denied).",
                $"Check the user name and password on the Servers tab, and that the account is an administrator on {who} " +
                "(or a member of Remote Management Users).");
        }

        // Connected but PSRP did not answer — SRD 3.5: name and host with "PSRP disabled".
        if (ContainsAny(lower, "winrm cannot complete", "wsmanfault", "cannot connect to the destination",
            "2150859046", "2150858770", "2150858757", "the client cannot connect", "connecting to remote server",
            "service is not running", "firewall", "winrm service", "connection refused", "actively refused"))
        {
            // 5985 is the default WinRM HTTP port.
            return (Models.ReadFailure.WinRmClosed,
                $"WinRM (PowerShell remoting) is not enabled on {who}, or a firewall blocks it.",
                $"On {who}, as administrator, run: Enable-PSRemoting -Force   (and allow TCP port 5985 through the firewall). " +
                $"Or use \"Save collector script\", run it on {who} by hand, and import the file it produces.");
        }

        // Timed out at the transport level.
        if (ContainsAny(lower, "timed out", "operation timeout", "timeout"))
        {
            return (Models.ReadFailure.Timeout,
                $"{who} did not answer in time.",
                $"Try again; if the server is slow or busy, check fewer categories, or use \"Save collector script\" and import its output.");
        }

        // The collector ran, but failed: surface its own first error line.
        var firstLine = text.Length == 0 ? "no error text" : (text.Length > 300 ? text[..300] + "..." : text);
        // firstLine holds up to the first 300 characters plus "..." when cut; OneLine then joins
        // its lines. A 500-character error shows 300 characters and "...".
        return (Models.ReadFailure.ScriptError,
            $"The collector failed on {who}: {OneLine(firstLine)}",
            "Use \"Save collector script\", run it on the server as administrator to see the full message, and import the file it produces.");
    }

    /// <summary>A per-server run that exceeded its overall deadline.</summary>
    public static (Models.ReadFailure Kind, string Reason, string Remedy) Timeout(string address, TimeSpan limit)
        => (Models.ReadFailure.Timeout,
            $"{address} did not finish within {Format(limit)}.",
            "Try again; if the server is slow or busy, compare fewer categories, or use \"Save collector script\", " +
            "run it there and import its output.");

    /// <summary>The collector's answer was larger than we will read.</summary>
    public static (Models.ReadFailure Kind, string Reason, string Remedy) TooLarge(string address, long limit)
        => (Models.ReadFailure.TooLarge,
            $"The answer from {address} was larger than {limit / (1024 * 1024)} MB, so it was discarded.",
            "Compare fewer categories (for example switch off Installed software or IIS configuration for this set).");

    /// <summary>The run finished but its output is not a snapshot we understand.</summary>
    public static (Models.ReadFailure Kind, string Reason, string Remedy) BadOutput(string address, string detail)
        => (Models.ReadFailure.BadOutput,
            $"{address} answered, but the answer is not a snapshot ServerParity understands ({OneLine(detail)}).",
            "Make sure Windows PowerShell 5.1 runs on the server, or use \"Save collector script\", run it there " +
            "and import the file.");

    /// <summary>powershell.exe itself could not be started.</summary>
    public static (Models.ReadFailure Kind, string Reason, string Remedy) PowerShellMissing(string detail)
        => (Models.ReadFailure.ScriptError,
            $"Windows PowerShell could not be started on this computer ({OneLine(detail)}).",
            "Windows PowerShell 5.1 (powershell.exe) must be available on the computer that runs ServerParity.");

    /// <summary>
    /// Ordinal comparison; the caller has already lower-cased the text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
        => needles.Any(n => text.Contains(n, StringComparison.Ordinal));

    /// <summary>
    /// Splits on CR and LF, drops blank pieces and trims each: "a\r\n  b\n" becomes "a b".
    /// </summary>
    private static string OneLine(string text)
        => string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>
    /// From one minute up, one decimal: 90 s gives "1.5 minutes", 3 min gives "3 minutes", 45 s
    /// gives "45 seconds".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalMinutes >= 1
        ? $"{t.TotalMinutes:0.#} minutes" : $"{t.TotalSeconds:0} seconds";
}
