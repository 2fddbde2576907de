/*
 * Immutable record describing one raid: identity, timing and load data come through the
 * constructor, while nullable performance figures are added afterwards through init-only
 * properties.
 */
namespace EFT_FPS_PLZ;

public sealed record RaidEntry(
    string SessionFolder,
    int RaidIndex,
    DateTime StartedLocal,
    DateTime SessionStartLocal,
    DateTime SessionEndLocal,
    string EftVersion,
    string Map,
    string RawMapId,
    DateTime? RaidStartUtc,
    DateTime? RaidEndUtc,
    double? LoadSeconds,
    double? LoadHitchSeconds,
    int ErrorLineCount,
    bool MenuOnly)
{
    /// <summary>
    /// Unassigned metrics stay null, and later changes require copying the record with a with
    /// expression.
    /// </summary>
    public double? FpsAvg { get; init; }
    public double? Fps1PctLow { get; init; }
    public double? FpsMax { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, not by its contents.
    /// </summary>
    public int[]? FpsHistogram { get; init; }
    public double? GpuAvgPct { get; init; }
    public double? GpuP95Pct { get; init; }
    public double? HifPct { get; init; }
    public bool? IsOnline { get; init; }
    public bool HasExplicitEnd { get; init; }
    public bool FpsPreliminary { get; init; }
}
