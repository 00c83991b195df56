using System.Text.Json;
using ShapeEngine.Models;

namespace Constella.Core;

/// <summary>
/// Loads shape templates: the built-in catalog shipped beside the program, and the user's own shapes.
/// </summary>
public static class ShapeCatalog
{
    /// <summary>A loaded template and the file it came from.</summary>
    public sealed record Entry(ShapeTemplate Template, string Path);

    /// <summary>The built-in catalog folder, beside the program.</summary>
    public static string BuiltInDir => System.IO.Path.Combine(AppContext.BaseDirectory, "catalog");

    /// <summary>Every template in the given folders, folder by folder, each in file-name order. A folder that
    /// doesn't exist yet is skipped.</summary>
    public static List<Entry> Load(params string[] folders) => folders
        .Where(Directory.Exists)
        .SelectMany(folder => Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
        .Select(path => new Entry(JsonSerializer.Deserialize<ShapeTemplate>(File.ReadAllText(path))!, path))
        .ToList();
}
