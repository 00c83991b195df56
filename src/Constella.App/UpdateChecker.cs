using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Constella.App;

/// <summary>Update check against a JSON feed holding the latest version and its download URL.
/// <para>Disabled when <see cref="FeedUrl"/> is empty.</para></summary>
internal static class UpdateChecker
{
    /// <summary>
    /// When the variable is set, its value is used as is, even if empty.
    /// </summary>
    public static readonly string FeedUrl = Environment.GetEnvironmentVariable("ICONSTELLATION_UPDATE_FEED") ?? "https://updates.example/latest.json";
    public static bool Enabled => FeedUrl.Length > 0;

    /// <summary>This build's own version — no network.</summary>
    public static string CurrentVersion =>
        typeof(UpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private sealed record Feed(string Version, string Url);

    /// <summary>(updateAvailable, latestVersion, url) — null if disabled or the check fails.</summary>
    public static async Task<(bool UpdateAvailable, string Version, string Url)?> CheckAsync()
    {
        if (!Enabled) return null;
        try
        {
            // A response slower than 10 seconds throws and ends up in the catch below as null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = await http.GetStringAsync(FeedUrl);
            var feed = JsonSerializer.Deserialize<Feed>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (feed is null) return null;
            var current = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);
            // The feed version is compared with the full four-part assembly version. Feed "1.3"
            // beats 1.2.0.0. A version string that does not parse throws and also returns null.
            var latest = Version.Parse(feed.Version);
            return (latest > current, feed.Version, feed.Url);
        }
        catch { return null; }  // offline or malformed: silent, never blocks
    }
}
