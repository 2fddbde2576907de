namespace EFT_FPS_PLZ;

/// <summary>One Arena match of a session folder; Map is the game's raw map id.</summary>
public sealed record ArenaMatchEntry(
    string SessionFolder,
    int MatchIndex,
    DateTime StartedLocal,
    DateTime? EndedLocal,
    string Map);
