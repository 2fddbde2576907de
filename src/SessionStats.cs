namespace EFT_FPS_PLZ;

/// <summary>
/// Peaks of one game session, fed one sample a second while the game runs; EndUtc is set when the
/// game exits.
/// </summary>
public sealed class SessionStats
{
    private const float HighCpuUsagePct = 90f;
    private float _highCpuStreakSeconds;

    public float PeakMemUsedPct { get; set; }
    public float MaxCpuTempC { get; set; }
    public float MaxGpuTempC { get; set; }
    public float MaxHighCpuStreakSeconds { get; set; }
    public DateTime? EndUtc { get; set; }

    /// <summary>
    /// One second's sample: the peaks are kept; CPU usage at or above 90 % lengthens the running
    /// streak, anything lower ends it.
    /// </summary>
    public void AddSample(float memUsedPct, float cpuTempC, float gpuTempC, float cpuUsagePct)
    {
        PeakMemUsedPct = Math.Max(PeakMemUsedPct, memUsedPct);
        MaxCpuTempC = Math.Max(MaxCpuTempC, cpuTempC);
        MaxGpuTempC = Math.Max(MaxGpuTempC, gpuTempC);
        _highCpuStreakSeconds = cpuUsagePct >= HighCpuUsagePct ? _highCpuStreakSeconds + 1f : 0f;
        MaxHighCpuStreakSeconds = Math.Max(MaxHighCpuStreakSeconds, _highCpuStreakSeconds);
    }
}
