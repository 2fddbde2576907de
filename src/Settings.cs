using System.Text.Json;
using System.Text.Json.Serialization;

namespace EFT_FPS_PLZ;

/// <summary>
/// The user's settings, one JSON file under LocalApplicationData. A missing or broken file loads as
/// defaults.
/// </summary>
public sealed class Settings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EFT_FPS_PLZ", "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly object _saveLock = new();

    public string Language { get; set; } = "en";
    public bool EulaAccepted { get; set; }
    public string EulaAcceptedVersion { get; set; } = "";
    public bool WelcomeShown { get; set; }
    public string SelectedGame { get; set; } = "EscapeFromTarkov";
    public bool LegacySharpeningEnabled { get; set; }
    public bool LeqEnabled { get; set; }
    public string LeqDeviceGuid { get; set; } = "";
    public string StreamerToken { get; set; } = "";
    public string StreamerHandle { get; set; } = "";
    public string StreamerDisplayName { get; set; } = "";
    public SessionStats CurrentSession { get; set; } = new();
    public SessionStats LastSession { get; set; } = new();

    /// <summary>Keyed by process name, ignoring case; loading fills this same dictionary.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, GameProfile> Profiles { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static bool Exists() => File.Exists(FilePath);

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOpts) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        // ProcessMonitor saves from its timer thread while the UI thread may save too.
        lock (_saveLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
            }
            catch { }
        }
    }

    /// <summary>The stored profile of this process, or a new one that is added.</summary>
    public GameProfile GetProfile(string processName)
    {
        lock (Profiles)
        {
            if (!Profiles.TryGetValue(processName, out var profile))
                Profiles[processName] = profile = new GameProfile { ProcessName = processName };
            return profile;
        }
    }

    /// <summary>
    /// The game has exited: the current session, stamped with its end, becomes the last one, a new
    /// one starts empty, and the settings are saved.
    /// </summary>
    public void EndSession()
    {
        CurrentSession.EndUtc = DateTime.UtcNow;
        LastSession = CurrentSession;
        CurrentSession = new SessionStats();
        Save();
    }
}
