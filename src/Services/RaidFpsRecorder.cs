namespace EFT_FPS_PLZ.Services;

/// <summary>
/// Joins the raid watcher to the FPS tracker: a raid's start opens a capture, its end stores the
/// raid's FPS figures in the raid history and raises RaidRecorded.
/// </summary>
public sealed class RaidFpsRecorder
{
    private readonly FpsTrackerService _tracker;

    public event Action<RaidEntry>? RaidRecorded;

    public RaidFpsRecorder(RaidLifecycleWatcher watcher, FpsTrackerService tracker)
    {
        _tracker = tracker;
        watcher.RaidStarted += OnRaidStarted;
        watcher.RaidEnded += OnRaidEnded;
    }

    /// <summary>A raid already running when watching began is only partly covered.</summary>
    private void OnRaidStarted(RaidEntry entry, bool replay) => _tracker.BeginRaidCapture(partialCoverage: replay);

    private void OnRaidEnded(RaidEntry entry)
    {
        // A raid can end twice (an inferred end turning explicit); only the first closes a capture.
        if (!_tracker.IsCapturing) return;
        var capture = _tracker.FinishRaidCapture();
        if (capture.Fps.Count == 0) return;

        var bins = FpsHistogram.Build(capture.Fps.Select(s => s.Fps));
        var gpu = capture.Gpu.Select(g => g.Pct).OrderBy(p => p).ToList();
        var recorded = entry with
        {
            FpsHistogram = bins,
            FpsAvg = FpsHistogram.AvgFromBins(bins),
            Fps1PctLow = FpsHistogram.ComputePercentile(bins, 0.01),
            FpsMax = capture.Fps.Max(s => s.Fps),
            GpuAvgPct = gpu.Count > 0 ? gpu.Average() : null,
            // Nearest rank: the value at or below which 95 % of the samples lie.
            GpuP95Pct = gpu.Count > 0 ? gpu[(int)Math.Ceiling(0.95 * gpu.Count) - 1] : null,
            HifPct = ComputeHifPct(capture),
            FpsPreliminary = capture.PartialCoverage || !entry.HasExplicitEnd,
        };
        RaidHistoryCache.UpsertEntry(recorded);
        RaidRecorded?.Invoke(recorded);
    }

    /// <summary>
    /// The share of the time from the first to the last FPS sample spent in a hardware flip mode,
    /// each mode lasting from its transition to the next; null without modes.
    /// </summary>
    private static double? ComputeHifPct(FpsTrackerService.RaidCapture capture)
    {
        if (capture.Modes.Count == 0) return null;
        long first = capture.Fps[0].TimestampUtcTicks;
        long last = capture.Fps[^1].TimestampUtcTicks;
        if (last <= first) return IsHardwareFlip(capture.Modes[^1].Mode) ? 100 : 0;
        long flipTicks = 0;
        for (int i = 0; i < capture.Modes.Count; i++)
        {
            if (!IsHardwareFlip(capture.Modes[i].Mode)) continue;
            // A row handled while the capture closed can leave a transition past the last sample.
            long from = Math.Max(first, capture.Modes[i].TimestampUtcTicks);
            long to = i + 1 < capture.Modes.Count ? capture.Modes[i + 1].TimestampUtcTicks : last;
            flipTicks += Math.Max(0, Math.Min(to, last) - from);
        }
        return 100.0 * flipTicks / (last - first);
    }

    private static bool IsHardwareFlip(PresentMonRunner.PresentMode mode) =>
        mode is PresentMonRunner.PresentMode.HardwareLegacyFlip
            or PresentMonRunner.PresentMode.HardwareIndependentFlip
            or PresentMonRunner.PresentMode.HardwareComposedIndependentFlip;
}
