using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace EFT_FPS_PLZ;

public class StreamerPreset
{
    public string Handle { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PublicUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// The streamers' shared presets from the preset worker, cached for the next launch like
/// LinksLoader's links.
/// </summary>
public static class StreamerPresetsLoader
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EFT_FPS_PLZ", "streamer-presets-cache.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static List<StreamerPreset> Current { get; private set; } = new();

    /// <summary>Raised, on the loading thread, whenever Current is replaced.</summary>
    public static event Action? Changed;

    public static async Task LoadAsync()
    {
        // 1) Cached copy first (fast, no network).
        try
        {
            if (File.Exists(CachePath))
            {
                var cached = JsonSerializer.Deserialize<List<StreamerPreset>>(File.ReadAllText(CachePath), JsonOpts);
                if (cached != null)
                {
                    Current = cached;
                    Changed?.Invoke();
                }
            }
        }
        catch { /* ignore corrupt cache */ }

        // 2) Best-effort fetch of the worker's list, which replaces the cache.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await http.GetStringAsync(StreamerUploader.WorkerBaseUrl + "/presets");
            var live = JsonSerializer.Deserialize<List<StreamerPreset>>(json, JsonOpts);
            if (live != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, json);
                Current = live;
                Changed?.Invoke();
            }
        }
        catch { /* offline: the cached list stays */ }
    }

    /// <summary>
    /// Downloads the preset to a temp .eftpreset file, refusing one whose SHA-256 differs from the
    /// list's.
    /// </summary>
    public static async Task<(string? path, string? error)> DownloadAsync(StreamerPreset preset)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            byte[] bytes = await http.GetByteArrayAsync(preset.PublicUrl);
            string sha = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.Equals(sha, preset.Sha256, StringComparison.OrdinalIgnoreCase))
                return (null, "SHA-256 mismatch: the downloaded preset is not the one published");
            string path = Path.Combine(Path.GetTempPath(), $"EFT_FPS_PLZ_{Guid.NewGuid():N}.eftpreset");
            await File.WriteAllBytesAsync(path, bytes);
            return (path, null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }
}
