/*
 * Tests reading and writing snapshot files, the connection test for a server backed by a snapshot
 * file, and the condition for adding the error-report log sink. Content comes from the Snap
 * helpers. SnapshotFile.Load must accept plain JSON in UTF-8 or UTF-16 and the compressed form
 * that SnapshotFile.Save writes, and it must refuse anything else with InvalidDataException.
 */
using System.Text;
using Serilog;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.Logging;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;
using Xunit;
using static ServerParity.Tests.Snap;

namespace ServerParity.Tests;

public class SnapshotFileTests
{
    /// <summary>
    /// These are shared items: an OS row with a caption and build, and one service.
    /// </summary>
    private static readonly SnapshotItem[] Items =
        [Item("OS", "OS", "Caption=Windows Server 2022", "Build=20348"), Item("Service", "Spooler", "StartType=Auto")];

    // Jobs 3 and 22: the collector's output imported, however it was saved; the history's .json.gz.
    [Theory]
    [InlineData("snapshot.json", "utf-8")]
    [InlineData("snapshot.json", "utf-16")]
    [InlineData("snapshot.json.gz", "saved")]
    public void A_snapshot_file_loads_as_it_was_written(string fileName, string written)
    {
        using var scratch = new Scratch();
        var path = scratch.PathOf(fileName);
        // The JSON also records a failed IIS category together with its reason.
        var json = Json("WEB01", Items, ("IIS", "IIS is not installed."));
        switch (written)
        {
            case "utf-8": File.WriteAllText(path, json); break;
            case "utf-16": File.WriteAllText(path, json, Encoding.Unicode); break;
            // The saved case goes through Parse and Save, producing the compressed .json.gz form.
            default: SnapshotFile.Save(SnapshotFile.Parse(json), path); break;
        }

        var snapshot = SnapshotFile.Load(path);

        Assert.Equal("WEB01", snapshot.Computer);
        Assert.Equal(T0, snapshot.CollectedUtc.ToUniversalTime());
        Assert.Equal(["OS", "Spooler"], snapshot.Items.Select(i => i.Key));
        // Property names are looked up without regard to case.
        Assert.Equal("Auto", snapshot.Items[1].Props["starttype"]);
        Assert.Equal("IIS is not installed.", snapshot.Failures.Single().Reason);
        // The first two bytes match the fixed header pair only for the file written by Save, so
        // the plain cases stay uncompressed.
        Assert.Equal(written == "saved", File.ReadAllBytes(path).Take(2).SequenceEqual(new byte[] { 0x1F, 0x8B }));
    }

    /// <summary>
    /// The cases are text that is not JSON, a snapshot with no items, an item with no category, and
    /// properties whose names clash once case is ignored.
    /// </summary>
    [Theory]
    [InlineData("not json at all")]
    [InlineData("{\"Computer\": \"A\"}")]
    [InlineData("{\"Computer\": \"A\", \"Items\": [{\"Key\": \"Spooler\"}]}")]
    [InlineData("{\"Computer\": \"A\", \"Items\": [{\"Category\": \"OS\", \"Key\": \"os\", \"Props\": {\"Caption\": \"x\", \"caption\": \"y\"}}]}")]
    public void A_file_that_is_not_a_snapshot_is_refused_as_invalid_data(string content)
    {
        using var scratch = new Scratch();
        File.WriteAllText(scratch.PathOf("bad.json"), content);
        // The same text is also written compressed, so the compressed path must refuse it too.
        using (var gzip = new System.IO.Compression.GZipStream(File.Create(scratch.PathOf("bad.json.gz")), System.IO.Compression.CompressionMode.Compress))
            gzip.Write(Encoding.UTF8.GetBytes(content), 0, Encoding.UTF8.GetByteCount(content));

        // The exception message names the file.
        Assert.Contains("bad.json", Assert.Throws<InvalidDataException>(() => SnapshotFile.Load(scratch.PathOf("bad.json"))).Message);
        Assert.Throws<InvalidDataException>(() => SnapshotFile.Load(scratch.PathOf("bad.json.gz")));
    }

    // Job 4: "Test connection" on a snapshot-file server says what the file holds.
    [Fact]
    public async Task Test_connection_of_a_snapshot_file_names_its_computer_and_system()
    {
        using var scratch = new Scratch();
        var server = new ServerEntry { Name = "Baseline", Kind = ServerKind.SnapshotFile, SnapshotPath = Write(scratch.PathOf("b.json"), "WEB01", Items) };

        // The collector works with all four constructor arguments null. Only the OS category comes
        // back, and Describe builds its message from that item's computer name, caption and build.
        var read = await new SnapshotCollector(null, null, null, null).TestConnectionAsync(server, null!);

        Assert.Equal(["OS"], read.Snapshot.Items.Select(i => i.Category));
        Assert.Equal((true, "The file holds a snapshot of WEB01: Windows Server 2022 (build 20348)."), ConnectionTest.Describe(read, server));
        File.Delete(server.SnapshotPath);
        // Once the file is gone, the read fails as FileProblem and Describe reports not OK.
        read = await new SnapshotCollector(null, null, null, null).TestConnectionAsync(server, null!);
        Assert.Equal(ReadFailure.FileProblem, read.Failure);
        Assert.False(ConnectionTest.Describe(read, server).Ok);
    }

    // Job 21: error reports go out only with a usable key.
    [Theory]
    [InlineData(null, null, false)]
    [InlineData("AT_x", "at_ ", false)]
    [InlineData("at_x", null, true)]
    [InlineData(null, " at_x ", true)]
    public void An_auto_ticket_sink_is_added_only_with_a_usable_key(string? embedded, string? environment, bool added)
    {
        // The cases are no key at all; an upper-case embedded key with an environment value of
        // only the prefix and a space; a lower-case embedded key; and an environment key padded
        // with spaces. Only the last two add the sink.
        var configuration = new LoggerConfiguration();

        // AddAutoTicket returns the same configuration either way and reports through wasAdded
        // whether the sink was added.
        Assert.Same(configuration, AutoTicketLogging.AddAutoTicket(configuration, "ServerParity", "1.0.0", embedded!, environment!, null!, out var wasAdded));
        Assert.Equal(added, wasAdded);
    }
}
