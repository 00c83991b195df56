using System.Text.Json;

namespace Constella.Core;

/// <summary>
/// The layout history that <see cref="ArrangeService"/> saves before each apply and restores from: one JSON
/// file per snapshot in a folder under <see cref="AppPaths.Root"/>, newest last, plus the original layout
/// from before the first apply.
/// </summary>
internal static class LayoutStore
{
    public sealed record IconPos(int X, int Y);

    public sealed record Snapshot(DateTimeOffset Taken, string Label, uint? FolderFlags, List<IconPos> Positions,
        IReadOnlyList<string>? Names);

    public static string StoreLocation => Path.Combine(AppPaths.Root, "layouts");

    /// <summary>How many history snapshots are kept; the oldest drop off.</summary>
    public const int UndoDepth = 20;

    private static string HistoryDir => Path.Combine(StoreLocation, "history");
    private static string OriginalPath => Path.Combine(StoreLocation, "original.json");

    /// <summary>Saves a history snapshot; the first layout ever saved is kept as the original too.</summary>
    public static void PushSnapshot(IReadOnlyList<(int X, int Y)> positions, uint? flags, string label, IReadOnlyList<string>? names)
    {
        var snap = new Snapshot(DateTimeOffset.Now, label, flags, positions.Select(p => new IconPos(p.X, p.Y)).ToList(), names);
        // Runs before the history write, so the very first snapshot also becomes the original;
        // later pushes leave the original alone.
        EnsureOriginal(snap);
        List<string> history = History();
        // Names are 12-digit zero-padded sequence numbers, so the ordinal sort is numeric:
        // 000000000007.json follows 000000000006.json.
        long next = history.Count == 0 ? 1 : long.Parse(Path.GetFileNameWithoutExtension(history[^1])) + 1;
        Directory.CreateDirectory(HistoryDir);
        history.Add(Path.Combine(HistoryDir, $"{next:D12}.json"));
        File.WriteAllText(history[^1], JsonSerializer.Serialize(snap));
        // SkipLast(UndoDepth) yields every path except the newest 20; with 23 files, the 3 oldest
        // are deleted.
        foreach (string old in history.SkipLast(UndoDepth)) { File.Delete(old); }
    }

    /// <summary>Saves <paramref name="snapshot"/> as the original, only if there is none.</summary>
    public static void EnsureOriginal(Snapshot snapshot)
    {
        if (LoadOriginal() is not null) { return; }
        Directory.CreateDirectory(StoreLocation);
        File.WriteAllText(OriginalPath, JsonSerializer.Serialize(snapshot));
    }

    /// <summary>The newest history snapshot, or null.</summary>
    public static Snapshot? PeekSnapshot()
    {
        List<string> history = History();
        return history.Count == 0 ? null : Read(history[^1]);
    }

    /// <summary>Removes the newest history snapshot.</summary>
    public static void DropTop()
    {
        List<string> history = History();
        if (history.Count > 0) { File.Delete(history[^1]); }
    }

    /// <summary>The original layout, or null when it is missing or empty.</summary>
    public static Snapshot? LoadOriginal()
    {
        Snapshot? snap = File.Exists(OriginalPath) ? Read(OriginalPath) : null;
        // An original with no positions counts as missing, so the next EnsureOriginal overwrites
        // it.
        return snap is { Positions.Count: > 0 } ? snap : null;
    }

    private static List<string> History() => Directory.Exists(HistoryDir)
        ? Directory.GetFiles(HistoryDir, "*.json").Order(StringComparer.Ordinal).ToList()
        : new List<string>();

    /// <summary>
    /// Malformed JSON throws a JsonException; a file holding only the JSON null literal gives null.
    /// </summary>
    private static Snapshot? Read(string path) => JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path));
}
