using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ServerParity.Core.Models;

namespace ServerParity.Core.Collect;

/// <summary>
/// A snapshot on disk: the JSON the collector script prints, as it is (.json) or gzip-compressed
/// (.json.gz, which is how the history keeps them).
/// </summary>
public static class SnapshotFile
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads a snapshot file. Anything that is not a snapshot throws <see cref="InvalidDataException"/>.</summary>
    public static ServerSnapshot Load(string path)
    {
        using var file = File.OpenRead(path);
        // A gzip stream starts with 1F 8B, whatever the file is called.
        var gzip = file.ReadByte() == 0x1F & file.ReadByte() == 0x8B;
        file.Position = 0;
        using Stream stream = gzip ? new GZipStream(file, CompressionMode.Decompress) : file;
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        try
        {
            return Parse(reader.ReadToEnd());
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": " + ex.Message, ex);
        }
    }

    /// <summary>Writes a snapshot as gzip-compressed JSON.</summary>
    public static void Save(ServerSnapshot snapshot, string path)
    {
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Optimal);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, Json));
        gzip.Write(bytes, 0, bytes.Length);
    }

    /// <summary>A snapshot from the collector's JSON. Anything else throws <see cref="InvalidDataException"/>.</summary>
    public static ServerSnapshot Parse(string json)
    {
        ServerSnapshot? snapshot;
        try
        {
            using var document = JsonDocument.Parse(json.Trim());
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.EnumerateObject().Any(p => p.NameEquals("Computer"))
                || !document.RootElement.EnumerateObject().Any(p => p.NameEquals("Items") && p.Value.ValueKind == JsonValueKind.Array))
                throw new InvalidDataException("This is not a ServerParity snapshot (it has no Computer and Items).");
            snapshot = document.RootElement.Deserialize<ServerSnapshot>(Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("This is not a ServerParity snapshot: " + ex.Message, ex);
        }
        if (snapshot is null || snapshot.Items.Any(i => i is null || string.IsNullOrWhiteSpace(i.Category) || i.Key is null))
            throw new InvalidDataException("This is not a ServerParity snapshot (an item has no category or key).");
        if (snapshot.Items.Any(i => i.Props is not null && i.Props.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != i.Props.Count))
            throw new InvalidDataException("This is not a ServerParity snapshot (an item has two properties that differ only in case).");
        snapshot.Computer ??= "";
        snapshot.Failures ??= new();
        foreach (var item in snapshot.Items)
            item.Props = new Dictionary<string, string>(item.Props ?? new(), StringComparer.OrdinalIgnoreCase);
        return snapshot;
    }
}
