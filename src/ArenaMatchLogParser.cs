namespace EFT_FPS_PLZ;

/// <summary>
/// Arena writes the same logs as the main game, so its matches are RaidLogParser's raids.
/// </summary>
public static class ArenaMatchLogParser
{
    public static IEnumerable<string> EnumerateSessionFolders(string root) => RaidLogParser.EnumerateSessionFolders(root);

    public static List<ArenaMatchEntry> ParseSession(string folder) =>
        RaidLogParser.ParseSession(folder)
            .Where(r => !r.MenuOnly)
            .Select(r => new ArenaMatchEntry(r.SessionFolder, r.RaidIndex, r.StartedLocal, r.RaidEndUtc?.ToLocalTime(), r.RawMapId))
            .ToList();
}
