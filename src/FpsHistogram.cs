/*
 * Sorts FPS samples into an array of 80 counts, sums such arrays bin by bin, and reads percentiles
 * and averages back from those counts. Results are only as exact as a bin, since each bin stands
 * for its center; arrays of any other length are skipped or give 0.
 */
namespace EFT_FPS_PLZ;

/// <summary>
/// 5-FPS-wide bins covering 0–400 fps, used for percentile and average FPS values;
/// per-raid histograms can be combined.
/// </summary>
public static class FpsHistogram
{
    public const int BinCount = 80;          // 5 fps per bin
    public const double BinWidth = 5.0;      // fps
    public const double RangeMax = 400.0;

    public static int[] Build(IEnumerable<double> fpsSamples)
    {
        var bins = new int[BinCount];
        foreach (var fps in fpsSamples)
        {
            // NaN, infinite and negative samples are dropped and never reach the total.
            if (double.IsNaN(fps) || double.IsInfinity(fps) || fps < 0) continue;
            var idx = (int)(fps / BinWidth);
            // Everything at or above 400 fps lands in the last bin: 612 fps gives index 122,
            // clamped to 79.
            if (idx >= BinCount) idx = BinCount - 1;
            bins[idx]++;
        }
        return bins;
    }

    public static int[] Combine(IEnumerable<int[]> histograms)
    {
        var combined = new int[BinCount];
        foreach (var h in histograms)
        {
            if (h == null || h.Length != BinCount) continue;
            for (var b = 0; b < BinCount; b++) combined[b] += h[b];
        }
        return combined;
    }

    public static double ComputePercentile(int[] bins, double percentile)
    {
        if (bins == null || bins.Length != BinCount) return 0.0;
        long total = 0;
        for (var b = 0; b < BinCount; b++) total += bins[b];
        if (total == 0) return 0.0;

        // With 250 samples, percentile 0.01 gives target 3, the bin holding the third-lowest
        // sample; percentile 0 is raised to 1.
        var target = (long)Math.Ceiling(percentile * total);
        if (target < 1) target = 1;

        long accum = 0;
        for (var b = 0; b < BinCount; b++)
        {
            accum += bins[b];
            if (accum >= target) return (b + 0.5) * BinWidth;    // center of hit bin
        }
        // Reached only when percentile is above 1.
        return RangeMax;
    }

    public static double AvgFromBins(int[] bins)
    {
        if (bins == null || bins.Length != BinCount) return 0.0;
        long total = 0;
        double sum = 0.0;
        for (var b = 0; b < BinCount; b++)
        {
            total += bins[b];
            sum += bins[b] * (b + 0.5) * BinWidth;
        }
        return total > 0 ? sum / total : 0.0;
    }
}
