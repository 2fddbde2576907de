namespace EFT_FPS_PLZ;

/// <summary>
/// Finds the game's log roots: the Logs folder beside the game's exe holds one folder per launch.
/// </summary>
public static class EftLogManager
{
    /// <summary>The log roots that exist for this profile; empty while ExePath is unknown.</summary>
    public static List<string> GetAllLogsFolders(GameProfile profile)
    {
        var roots = new List<string>();
        if (string.IsNullOrEmpty(profile?.ExePath)) return roots;
        string? gameDir = Path.GetDirectoryName(profile.ExePath);
        if (gameDir == null) return roots;
        string logs = Path.Combine(gameDir, "Logs");
        if (Directory.Exists(logs)) roots.Add(logs);
        return roots;
    }

    /// <summary>The newest write time of the folder's files, in ticks; 0 when none can be read.</summary>
    public static long GetLatestLogActivityTicks(string folder)
    {
        try
        {
            long newest = 0;
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles())
                newest = Math.Max(newest, file.LastWriteTimeUtc.Ticks);
            return newest;
        }
        catch { return 0; }
    }
}
