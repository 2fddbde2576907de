namespace EFT_FPS_PLZ;

/// <summary>
/// Where a warning's figure comes from: a fixed fact, the live reading, the last finished game
/// session or the one running now.
/// </summary>
public enum WarningTiming { Static, Live, LastSession, CurrentSession }
