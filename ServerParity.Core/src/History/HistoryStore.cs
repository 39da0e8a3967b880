using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.History;

// What the history says about one server in one run.
public sealed class RunServerInfo
{
    public string Server { get; set; } = "";
    public bool Ok { get; set; }
    public string Reason { get; set; } = "";
    public string FixHint { get; set; } = "";

    // The name the server reported for itself.
    public string Computer { get; set; } = "";

    // How many features were collected from it.
    public int ItemCount { get; set; }

    // The file in the run's folder. Null when the server could not be read.
    public string? File { get; set; }
}

// One difference in a saved run. Category and Key identify what
// differed, so two runs can be lined up row by row.
public sealed class RunDiffKey
{
    public string Category { get; set; } = "";
    public string Key { get; set; } = "";
    public RowKind Kind { get; set; }
    public string Hash { get; set; } = "";
    public string Note { get; set; } = "";
}

// What a run of a set decided, in enough detail to be looked at later
// and compared against what the run before found.
public sealed class RunRecord
{
    // The folder name and the identity of the run.
    public string Stamp { get; set; } = "";
    /// <summary>
    /// List sorts by this first and uses Stamp only to break ties.
    /// </summary>
    public DateTime TimeUtc { get; set; }

    // The set and the reference it was checked against.
    public string SetName { get; set; } = "";
    public string Reference { get; set; } = "";

    // The member servers, in the set file's order.
    public List<string> Members { get; set; } = new();

    /// <summary>
    /// These counts are copied from SetResult as they are. Mixed is kept separate here, while
    /// Headline folds it into both missing and different.
    /// </summary>
    public int Total { get; set; }
    public int Missing { get; set; }
    public int Different { get; set; }
    public int Mixed { get; set; }
    public int ServersNotRead { get; set; }

    public List<RunServerInfo> Servers { get; set; } = new();
    public List<RunDiffKey> Differences { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

// Where each set's runs are kept, and how many of them are kept.
// Everything that comes off disk is checked before it is believed.
public sealed class HistoryStore
{
    /// <summary>
    /// A run is listed only once this file exists. Save writes it last.
    /// </summary>
    public const string RunFileName = "run.json";

    // A run's folder name, as Save() makes it: UTC yyyyMMdd-HHmmss,
    // plus a counter when two runs land in the same second. Listing,
    // Get and Prune all ignore any other name that appears under a
    // set's folder.
    private static readonly Regex StampPattern = new(@"^\d{8}-\d{6}(-\d{1,3})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Enums are stored as names, so renaming a RowKind member makes older records fail to parse.
    /// Those runs then drop out of List.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _root;

    // Null means the real history folder. Tests pass a scratch one.
    public HistoryStore(string? root = null) => _root = root ?? Paths.HistoryDir;

    // Where one set's runs live, under a file-safe form of the set name.
    public string SetFolder(string setName) => Path.Combine(_root, FileNames.Safe(setName));

    // Writes a finished run: a snapshot file for each server that was
    // read, then the run record last, so a half-written run has no
    // record and is never listed.
    public RunRecord Save(SetResult result, IReadOnlyList<ServerReadResult> reads)
    {
        var setFolder = SetFolder(result.SetName);
        Directory.CreateDirectory(setFolder);

        // This format must match StampPattern, or the run is never listed, fetched or pruned.
        var baseStamp = result.CheckedUtc.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var stamp = baseStamp;
        // A second run in the same second gets "-2", a third "-3", and so on.
        for (var counter = 2; Directory.Exists(Path.Combine(setFolder, stamp)); counter++)
            stamp = $"{baseStamp}-{counter}";

        var runDir = Path.Combine(setFolder, stamp);
        Directory.CreateDirectory(runDir);

        var record = new RunRecord
        {
            Stamp = stamp,
            SetName = result.SetName,
            TimeUtc = result.CheckedUtc,
            Reference = result.Reference,
            Members = result.Servers.ToList(),
            Total = result.Total,
            Missing = result.MissingCount,
            Different = result.DifferentCount,
            Mixed = result.MixedCount,
            ServersNotRead = result.ServersNotRead,
            Differences = result.Rows.Select(r => new RunDiffKey
            {
                Category = r.Category,
                Key = r.Key,
                Kind = r.Kind,
                Hash = r.Hash,
                Note = r.Note,
            }).ToList(),
            Warnings = result.Warnings.ToList(),
        };

        // Two members can sanitise to the same file name.
        var usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every read gets an entry, including failed ones. A failed read has no File, Computer or
        // ItemCount.
        foreach (var read in reads)
        {
            var info = new RunServerInfo
            {
                Server = read.Server,
                Ok = read.Ok,
                Reason = read.Reason,
                FixHint = read.FixHint,
            };
            if (read.Ok)
            {
                var baseName = FileNames.Safe(read.Server);
                var fileName = baseName + ".json.gz";
                // Add fails when a name is already taken. The set is case-insensitive, so "Web"
                // and "web" do not share a file, and they get "web.json.gz" and "web-2.json.gz".
                for (var counter = 2; !usedFiles.Add(fileName); counter++)
                    fileName = $"{baseName}-{counter}.json.gz";

                SnapshotFile.Save(read.Snapshot, Path.Combine(runDir, fileName));
                info.File = fileName;
                info.Computer = read.Snapshot.Computer;
                info.ItemCount = read.Snapshot.Items.Count;
            }
            record.Servers.Add(info);
        }

        // The record goes to a temp file and is then moved over run.json. A reader therefore sees
        // either the whole record or none at all.
        var tempPath = Path.Combine(runDir, RunFileName + ".tmp");
        File.WriteAllText(tempPath, JsonSerializer.Serialize(record, Json));
        File.Move(tempPath, Path.Combine(runDir, RunFileName), true);
        return record;
    }

    // Every readable run of a set, newest first.
    public IReadOnlyList<RunRecord> List(string setName)
    {
        var setFolder = SetFolder(setName);
        var records = new List<RunRecord>();
        if (!Directory.Exists(setFolder))
            return records;

        foreach (var dir in Directory.EnumerateDirectories(setFolder))
        {
            // Stray names and reparse points are skipped, so nothing outside a run folder is read.
            if (!StampPattern.IsMatch(Path.GetFileName(dir)) || IsLink(dir))
                continue;
            var record = ReadRecord(dir);
            if (record is not null)
                records.Add(record);
        }

        // Same-second runs sort by stamp, which puts "-2" ahead of the base stamp.
        return records
            .OrderByDescending(r => r.TimeUtc)
            .ThenByDescending(r => r.Stamp, StringComparer.Ordinal)
            .ToList();
    }

    // One run by its stamp. Null when the stamp is not a run name or
    // the run is not there.
    public RunRecord? Get(string setName, string stamp)
    {
        // The pattern check comes before the path is built, so a stamp such as ".." or one
        // containing a separator never leaves the set folder.
        if (!StampPattern.IsMatch(stamp) || !Directory.Exists(Path.Combine(SetFolder(setName), stamp)))
            return null;
        return ReadRecord(Path.Combine(SetFolder(setName), stamp));
    }

    public RunRecord? Latest(string setName) => List(setName).FirstOrDefault();

    // The run before the given one, or null when there is none.
    public RunRecord? Previous(string setName, string stamp)
    {
        var runs = List(setName);
        // The list is newest first, so "previous" means the next older entry.
        var index = runs.ToList().FindIndex(r => r.Stamp == stamp);
        // The oldest run, or a stamp that is not listed, has no previous run.
        if (index < 0 || index + 1 >= runs.Count)
            return null;
        return runs[index + 1];
    }

    // A server's stored snapshot from one run. Null when the run or the
    // file is not there.
    public ServerSnapshot? LoadSnapshot(string setName, string stamp, string server)
    {
        // The exact name wins; else the server is matched case-insensitively, and the first match wins.
        var servers = Get(setName, stamp)?.Servers;
        var fileName = (servers?.FirstOrDefault(s => s.Server == server)
            ?? servers?.FirstOrDefault(s => string.Equals(s.Server, server, StringComparison.OrdinalIgnoreCase)))?.File;

        // The name came off disk: only a bare file name is accepted.
        if (fileName is null || fileName != Path.GetFileName(fileName))
            return null;

        // The path is rebuilt from the set folder and the checked stamp, not taken whole from the
        // record.
        var path = Path.Combine(SetFolder(setName), stamp, fileName);
        if (!File.Exists(path))
            return null;
        return SnapshotFile.Load(path);
    }

    // The reads of a stored run, as the comparison takes them. A server
    // whose snapshot cannot be loaded comes back as not read.
    public IReadOnlyList<ServerReadResult> LoadReads(string setName, string stamp)
    {
        // Unlike Get, an unknown or malformed stamp throws here instead of returning null.
        var record = Get(setName, stamp)
            ?? throw new FileNotFoundException("That run is not in the history.");

        var reads = new List<ServerReadResult>();
        foreach (var info in record.Servers)
        {
            // A server recorded as failed is never loaded. Its stored reason is carried over.
            var snapshot = info.Ok ? LoadSnapshot(setName, stamp, info.Server) : null;
            // A snapshot that is gone or unreadable becomes a FileProblem failure. When no reason
            // was stored, the fallback message is used.
            reads.Add(snapshot is not null
                ? ServerReadResult.Success(info.Server, snapshot, default)
                : ServerReadResult.Failed(info.Server, ReadFailure.FileProblem,
                    info.Reason.Length > 0 ? info.Reason : "The stored snapshot is missing.",
                    info.FixHint, default));
        }
        return reads;
    }

    // Deletes all but the newest keep runs of a set (at least one is
    // always kept). Returns how many were deleted.
    public int Prune(string setName, int keep)
    {
        // A keep of zero or less is treated as 1, so pruning never empties a set.
        if (keep < 1) keep = 1;

        var setFolder = SetFolder(setName);
        if (!Directory.Exists(setFolder))
            return 0;

        // Folders are ordered by name, not by the record's TimeUtc. Folders without a readable
        // run.json still count toward keep.
        var runDirs = Directory.EnumerateDirectories(setFolder)
            .Where(d => StampPattern.IsMatch(Path.GetFileName(d)) && !IsLink(d))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();

        var deleted = 0;
        foreach (var dir in runDirs.Skip(keep))
        {
            try
            {
                // The delete is recursive: the snapshots go together with the record.
                Directory.Delete(dir, true);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A run that is in use stays until the next prune.
            }
        }
        return deleted;
    }

    // Null when the record is missing or unreadable. The stamp always
    // comes from the folder name, and missing lists are filled in.
    private static RunRecord? ReadRecord(string runDir)
    {
        var path = Path.Combine(runDir, RunFileName);
        if (!File.Exists(path))
            return null;

        try
        {
            var record = JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(path), Json);
            if (record is null)
                return null;

            // Any Stamp stored in the file is ignored, so the folder name is always the run's
            // identity.
            record.Stamp = Path.GetFileName(runDir);
            // A list written as JSON null is replaced with an empty list, so callers never see a
            // null list.
            record.Members ??= new();
            record.Servers ??= new();
            record.Differences ??= new();
            record.Warnings ??= new();
            return record;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt or unreadable record hides that one run instead of failing the whole
            // listing.
            return null;
        }
    }

    // Links are never followed out of the history folder.
    private static bool IsLink(string dir) =>
        new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint);
}
