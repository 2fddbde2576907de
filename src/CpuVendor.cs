namespace EFT_FPS_PLZ;

/// <summary>
/// Unknown is the first member, so a default or unset vendor reads as Unknown.
/// </summary>
public enum CpuVendor { Unknown, Intel, AMD }
