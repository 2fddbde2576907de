using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EFT_FPS_PLZ;

public class LinksConfig
{
    // Built-in defaults, used until the cached copy or the remote fetch provides values.
    public string FullApp { get; set; } = "https://evlarex.example";
    public string Intake { get; set; } = "https://intake.evlarex.example/";
    public string Booking { get; set; } = "https://calendly.com/evlarex";
    public string TwitchChannel { get; set; } = "dalsavo";
    public string Paypal { get; set; } = "https://www.paypal.me/DalsaVo";
    public string Streamlabs { get; set; } = "https://streamlabs.com/dalsavo/tip";
    public string Discord { get; set; } = "https://discord.gg/example";
}

public static class LinksLoader
{
    /// <summary>
    /// Fetched once per LoadAsync; failures are swallowed, leaving cached or built-in values.
    /// </summary>
    private const string RemoteUrl = "https://raw.githubusercontent.com/evlarex/eft-fps-plz-public/master/links.json";

    private static readonly string CachePath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "EFT_FPS_PLZ", "links-cache.json");

    /// <summary>
    /// A cached file replaces this object wholesale, but the remote fetch merges field by field
    /// into it.
    /// </summary>
    public static LinksConfig Current { get; private set; } = new LinksConfig();

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static async Task LoadAsync()
    {
        // 1) Cached copy first (fast, no network).
        try
        {
            if (File.Exists(CachePath))
            {
                var cached = JsonSerializer.Deserialize<LinksConfig>(File.ReadAllText(CachePath), JsonOpts);
                if (cached != null)
                    Current = cached;
            }
        }
        catch { /* ignore corrupt cache, fall through to built-in defaults */ }

        // 2) Best-effort remote fetch with a short timeout; a successful fetch merges into the
        // current values and rewrites the cache for next launch.
        try
        {
            // Three seconds caps how long a slow network can delay loading; a timeout throws into
            // the catch below.
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(3) };
            var json = await http.GetStringAsync(RemoteUrl);
            var live = JsonSerializer.Deserialize<LinksConfig>(json, JsonOpts);
            if (live != null)
            {
                MergeNonEmpty(Current, live);
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // The raw remote JSON is cached as received, so on the next launch fields it left
                // blank replace the defaults rather than merge with them.
                File.WriteAllText(CachePath, json);
            }
        }
        catch { /* offline / repo moved / blocked — built-in defaults + any prior cache are fine */ }
    }

    // Only overwrites a field that the remote JSON actually provided a non-empty value for, so a
    // partially-filled links.json can't wipe existing links.
    private static void MergeNonEmpty(LinksConfig target, LinksConfig source)
    {
        foreach (var prop in typeof(LinksConfig).GetProperties())
        {
            // Only writable string properties take part, so adding a non-string setting here never
            // gets copied by this merge.
            if (prop.PropertyType != typeof(string) || !prop.CanWrite) continue;
            var value = (string?)prop.GetValue(source);
            if (!string.IsNullOrWhiteSpace(value))
                prop.SetValue(target, value);
        }
    }
}
