namespace EFT_FPS_PLZ;

/// <summary>
/// What the app knows of one game: its exe path (empty until ProcessMonitor sees the game run) and
/// the auto-tune result applied whenever the game starts.
/// </summary>
public sealed class GameProfile
{
    public string ProcessName { get; set; } = "";
    public string ExePath { get; set; } = "";
    /// <summary>Null until the auto-tune has saved a result.</summary>
    public AffinityMode? TunedAffinity { get; set; }
    public bool ExcludeCore0 { get; set; }
    public bool HighPriority { get; set; }
}
