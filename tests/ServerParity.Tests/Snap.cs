using System.Text.Json;
using ServerParity.Core.Models;

namespace ServerParity.Tests;

/// <summary>A folder under the temporary folder for one test, deleted when the test ends.</summary>
public sealed class Scratch : IDisposable
{
    public string Dir { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "ServerParity.Tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string PathOf(string name) => Path.Combine(Dir, name);

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); }
        catch (IOException) { /* a process of the test still holds a file */ }
    }
}

/// <summary>Snapshots as the collector script prints them, and reads made of them.</summary>
public static class Snap
{
    public static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>An item; each property is written "Name=Value".</summary>
    public static SnapshotItem Item(string category, string key, params string[] props) => new()
    {
        Category = category,
        Key = key,
        Props = props.Select(p => p.Split(['='], 2)).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase),
    };

    /// <summary>The collector's JSON: {"Computer":..,"CollectedUtc":..,"Items":[..],"Failures":[..]}.</summary>
    public static string Json(string computer, IEnumerable<SnapshotItem> items, params (string Category, string Reason)[] failures) =>
        JsonSerializer.Serialize(new
        {
            Computer = computer,
            CollectedUtc = T0,
            Items = items.Select(i => new { i.Category, i.Key, i.Props }),
            Failures = failures.Select(f => new { f.Category, f.Reason }),
        });

    /// <summary>Writes a .json snapshot file and returns its path.</summary>
    public static string Write(string path, string computer, IEnumerable<SnapshotItem> items, params (string Category, string Reason)[] failures)
    {
        File.WriteAllText(path, Json(computer, items, failures));
        return path;
    }

    /// <summary>A successful read of these items.</summary>
    public static ServerReadResult Read(string server, params SnapshotItem[] items) =>
        ServerReadResult.Success(server, new ServerSnapshot { Computer = server, CollectedUtc = T0, Items = items.ToList() }, default);
}
