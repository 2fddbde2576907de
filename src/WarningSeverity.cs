/*
 * Three warning levels, ordered from Info up to Critical.
 */
namespace EFT_FPS_PLZ;

public enum WarningSeverity { Info, Warning, Critical }
