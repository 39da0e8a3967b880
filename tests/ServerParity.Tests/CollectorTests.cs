/*
 * Tests the collecting layer. ProcessRunner is run against real programs (sleep, yes and /bin/sh),
 * and SnapshotCollector runs through a fake runner to show how failures and command lines are
 * built. It also tests the remoting error classifier, the check for this computer's own names, and
 * a full set run through stubs/bin/powershell.exe. The last test saves the embedded collector
 * script.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ServerParity.Core.Checking;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Models;
using Xunit;
using static ServerParity.Tests.Snap;

namespace ServerParity.Tests;

public class CollectorTests
{
    /// <summary>Hands back one outcome and keeps the process it was asked to run.</summary>
    private sealed class FakeRunner(ProcessOutcome outcome) : IProcessRunner
    {
        public ProcessSpec? Spec { get; private set; }

        public Task<ProcessOutcome> RunAsync(ProcessSpec spec, CancellationToken cancellationToken)
        {
            Spec = spec;
            return Task.FromResult(outcome);
        }
    }

    /// <summary>
    /// A snapshot from HOST with one OS item and one service, used as a successful collector
    /// answer.
    /// </summary>
    private static readonly string OsAndServices = Json("HOST", [Item("OS", "OS", "Caption=Windows Server 2022"), Item("Service", "Spooler")]);

    /// <summary>
    /// The arguments are split on '|'. The last case passes -c, a script, "-" as $0, "a b", 'say
    /// "hi"' and an empty argument. printf brackets SP_TEST and then each of these, giving [x y][a
    /// b][say "hi"][]. This shows that spaces, quotes, empty arguments and the environment all
    /// reach the process unchanged.
    /// </summary>
    [Theory]
    [InlineData("/no/such/program", "", 5000, 0, "start error")]
    [InlineData("sleep", "5", 300, 0, "timed out")]
    [InlineData("sleep", "5", 5000, 200, "cancelled")]
    [InlineData("yes", "", 5000, 0, "too large")]
    [InlineData("/bin/sh", "-c|echo 'No such host is known.' >&2; exit 3", 5000, 0, "exit 3: No such host is known.")]
    [InlineData("/bin/sh", "-c|printf '[%s]' \"$SP_TEST\" \"$@\"|-|a b|say \"hi\"|", 5000, 0, "exit 0: [x y][a b][say \"hi\"][]")]
    public async Task The_process_runner_says_how_a_run_ended(string program, string arguments, int timeoutMs, int cancelMs, string expected)
    {
        using var cancel = new CancellationTokenSource();
        if (cancelMs > 0) cancel.CancelAfter(cancelMs);
        var clock = Stopwatch.StartNew();

        // The final 1000 is the amount of output that yes, which prints without end, is expected
        // to exceed, ending as too large.
        var outcome = await new ProcessRunner().RunAsync(new ProcessSpec(program, arguments.Length == 0 ? [] : arguments.Split('|'),
            new Dictionary<string, string> { ["SP_TEST"] = "x y" }, TimeSpan.FromMilliseconds(timeoutMs), 1000), cancel.Token);

        // Reduces the outcome to one phrase, checked in this order: start error, timeout, cancel,
        // too large, then the exit code with the error and output text.
        var said = outcome.StartError is not null ? "start error" : outcome.TimedOut ? "timed out" : outcome.Cancelled ? "cancelled"
            : outcome.OutputTooLarge ? "too large" : $"exit {outcome.ExitCode}: {outcome.StdErr.Trim()}{outcome.StdOut}";
        Assert.Equal(expected, said);
        // Each case must end within four seconds, well inside sleep's five, so a timed-out or
        // cancelled process really is stopped.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(4), "The run was not stopped.");
    }

    /// <summary>
    /// Columns are exit code, standard output, error text, timed out, too large and start error.
    /// The 90-second timeout shows up as "1.5 minutes". Reasons name the trimmed address srv9, not
    /// the server name "Web 9". An exit of 0 with no output is a script error, and output that is
    /// not JSON is BadOutput.
    /// </summary>
    [Theory]
    [InlineData(-1, "", "", false, false, "The system cannot find the file specified", ReadFailure.ScriptError, "Windows PowerShell could not be started on this computer (The system")]
    [InlineData(-1, "", "", true, false, null, ReadFailure.Timeout, "srv9 did not finish within 1.5 minutes.")]
    [InlineData(-1, "", "", false, true, null, ReadFailure.TooLarge, "The answer from srv9 was larger than 64 MB")]
    [InlineData(1, "", "Connecting to remote server srv9 failed: No such host is known.\r\n", false, false, null, ReadFailure.Unreachable, "srv9 cannot be found on the network")]
    [InlineData(1, "Oops from the collector", "", false, false, null, ReadFailure.ScriptError, "The collector failed on srv9: Oops from the collector")]
    [InlineData(0, "", "", false, false, null, ReadFailure.ScriptError, "The collector failed on srv9: no error text")]
    [InlineData(0, "WARNING: garbage", "", false, false, null, ReadFailure.BadOutput, "srv9 answered, but the answer is not a snapshot")]
    public async Task Every_way_a_read_fails_comes_back_as_a_sentence(int exitCode, string stdOut, string stdErr, bool timedOut, bool tooLarge,
        string? startError, ReadFailure failure, string reason)
    {
        using var scratch = new Scratch();
        // No PowerShell path is given. This computer is HOST with no domain, and scripts go to the
        // scratch folder.
        var collector = new SnapshotCollector(new FakeRunner(new ProcessOutcome(exitCode, stdOut, stdErr, timedOut, tooLarge, false, startError)),
            null, () => ("HOST", null), scratch.Dir);

        var read = await collector.CollectAsync(new ServerEntry { Name = "Web 9", Address = " srv9 " },
            new CollectOptions { Timeout = TimeSpan.FromSeconds(90) }, null, CancellationToken.None);

        Assert.False(read.Ok);
        Assert.Equal(failure, read.Failure);
        Assert.StartsWith(reason, read.Reason);
        // Every failure must also come with a hint for fixing it.
        Assert.NotEmpty(read.FixHint);
    }

    [Theory]
    [InlineData("srv9", true)]
    [InlineData("localhost", false)]
    public async Task Another_computer_is_read_through_the_remote_wrapper_with_the_credential_only_in_the_environment(string address, bool remote)
    {
        using var scratch = new Scratch();
        var runner = new FakeRunner(new ProcessOutcome(0, OsAndServices, ""));
        var collector = new SnapshotCollector(runner, @"C:\Windows\powershell.exe", () => ("HOST", "corp.example"), scratch.Dir);
        var server = new ServerEntry { Name = "Web", Address = address, SignIn = SignInMode.UserPassword, UserName = @"corp\svc" };

        // The category is given in lower case but must reach the command line as "OS".
        var read = await collector.CollectAsync(server, new CollectOptions { Categories = ["os"] }, new ServerCredential(@"corp\svc", "p@ss word"), CancellationToken.None);

        var spec = runner.Spec!;
        var arguments = spec.Arguments.ToList();
        Assert.Equal(@"C:\Windows\powershell.exe", spec.FileName);
        Assert.Equal(remote ? "Invoke-RemoteCollect.ps1" : "Collect-ServerSnapshot.ps1", Path.GetFileName(arguments[arguments.IndexOf("-File") + 1]));
        Assert.Equal(remote, arguments.Contains("-ComputerName") && arguments[arguments.IndexOf("-ComputerName") + 1] == address);
        Assert.Equal("OS", arguments[arguments.IndexOf("-Categories") + 1]);
        // The password never appears in the arguments. For a remote read, the user and password
        // travel only in the two environment variables; a local read sets neither.
        Assert.DoesNotContain(arguments, a => a.Contains("p@ss"));
        Assert.Equal(remote ? [@"corp\svc", "p@ss word"] : new string[0],
            new[] { SnapshotCollector.UserVariable, SnapshotCollector.PasswordVariable }.Where(spec.Environment.ContainsKey).Select(v => spec.Environment[v]));
        Assert.True(read.Ok);
        Assert.Equal(["OS"], read.Snapshot.Items.Select(i => i.Key));
        // Nothing is left behind in the scripts folder after the read.
        Assert.Empty(Directory.GetFileSystemEntries(scratch.Dir));
    }

    [Theory]
    [InlineData("WinRM cannot process the request. The following error occurred while using Kerberos authentication: Cannot find the computer srv9. Verify that the computer exists on the network and that the name provided is spelled correctly.", ReadFailure.Unreachable)]
    [InlineData("Default authentication may be used with an IP address if ... the TrustedHosts list", ReadFailure.WinRmClosed)]
    [InlineData("Connecting to remote server srv9 failed: Access is denied.", ReadFailure.AccessDenied)]
    [InlineData("WinRM cannot complete the operation. Verify that the specified computer name is valid", ReadFailure.WinRmClosed)]
    [InlineData("The WS-Management service cannot complete the operation within the time specified: operation timeout", ReadFailure.Timeout)]
    [InlineData("At line:1 char:1\r\n+ Get-Thing : It broke", ReadFailure.ScriptError)]
    public void Remoting_errors_are_classified_by_their_words(string errorText, ReadFailure kind)
    {
        // The classifier returns the kind, a reason and a remedy. The server name must appear in
        // one of the last two, and the reason must stay on one line.
        var (found, reason, remedy) = FailureClassifier.Classify(errorText, "srv9");

        Assert.Equal(kind, found);
        Assert.Contains("srv9", reason + remedy);
        Assert.DoesNotContain("\n", reason);
    }

    /// <summary>
    /// ".", localhost in any case with spaces, [::1] and the bare machine name are all local. A
    /// full name with a trailing dot is local when the domain is known, even with a leading dot. A
    /// full name is not local without a known domain or with another domain, and neither is an
    /// empty address.
    /// </summary>
    [Theory]
    [InlineData(".", "HOST", null, true)]
    [InlineData(" LocalHost ", "HOST", null, true)]
    [InlineData("[::1]", "HOST", null, true)]
    [InlineData("host", "HOST", null, true)]
    [InlineData("host.corp.example.", "HOST", ".corp.example", true)]
    [InlineData("host.corp.example", "HOST", null, false)]
    [InlineData("host.other.example", "HOST", "corp.example", false)]
    [InlineData("", "HOST", null, false)]
    public void This_computer_is_recognised_by_every_name_it_goes_by(string address, string machine, string? domain, bool local) =>
        Assert.Equal(local, LocalAddress.IsLocal(address, machine, domain));

    // Jobs 4 and 8 on this machine: this computer read through the real ProcessRunner and the PowerShell stand-in.
    [Fact]
    public async Task A_set_of_this_computer_and_a_snapshot_file_is_checked_through_the_powershell_stand_in()
    {
        using var scratch = new Scratch();
        var powerShell = Path.Combine(RepoRoot(), "stubs", "bin", "powershell.exe");
        var settings = new ServerParitySettings
        {
            Servers =
            {
                new ServerEntry { Name = "Here", Address = "localhost" },
                new ServerEntry { Name = "Baseline", Kind = ServerKind.SnapshotFile, SnapshotPath = Write(scratch.PathOf("b.json"), "WEB01", [Item("OS", "OS", "Caption=Windows Server 2022")]) },
            },
        };
        var set = new ServerSetSettings { Name = "Local", Members = { "Here", "Baseline" } };
        // The collector extracts its scripts into the scratch folder and runs the PowerShell found
        // under stubs/bin.
        var runner = new CheckRunner(new SnapshotCollector(null, powerShell, null, scratch.PathOf("scripts")), new HistoryStore(scratch.PathOf("history")));

        var outcome = await runner.RunSetAsync(settings, set);

        var here = outcome.Reads[0];
        // If the read fails, its reason becomes the assertion message.
        Assert.True(here.Ok, here.Reason);
        Assert.Contains(here.Snapshot.Items, i => i.Category == "OS");
        Assert.NotNull(outcome.Run);
    }

    // Job 5: "Save collector script..." writes the embedded collector, with a byte-order mark for Windows PowerShell.
    [Fact]
    public void The_collector_script_is_saved_as_it_is_embedded()
    {
        using var scratch = new Scratch();
        CollectorScripts.SaveCollector(scratch.PathOf("new/Collect-ServerSnapshot.ps1"));

        var bytes = File.ReadAllBytes(scratch.PathOf("new/Collect-ServerSnapshot.ps1"));
        // The first three bytes must be the UTF-8 byte-order mark, and the rest must match scripts
        // in the repository byte for byte once decoded.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        Assert.Equal(File.ReadAllText(Path.Combine(RepoRoot(), "scripts", CollectorScripts.CollectorFileName)),
            System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
    }

    /// <summary>The folder holding ServerParity.sln, above the test assembly (or above this file, for a copy built elsewhere).</summary>
    private static string RepoRoot([CallerFilePath] string source = "")
    {
        // Searches upward from the test output folder first, then from this source file's folder.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ServerParity.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("ServerParity.sln was not found above the tests.");
    }
}
