using System.Text.Json.Serialization;

namespace EFT_FPS_PLZ;

/// <summary>
/// Peaks of one game session, fed one sample a second while the game runs; EndUtc is set when the
/// game exits.
/// </summary>
public sealed class SessionStats
{
    public const float HighCpuUsagePct = 90f;

    public float PeakMemUsedPct { get; set; }
    public float MaxCpuTempC { get; set; }
    public float MaxGpuTempC { get; set; }
    public float MaxHighCpuStreakSeconds { get; set; }
    public DateTime? EndUtc { get; set; }

    [JsonIgnore]
    public float HighCpuStreakSeconds { get; private set; }

    /// <summary>
    /// Keeps the peaks; CPU usage at or above 90 % lengthens the running streak by the sample's
    /// seconds, anything lower ends it.
    /// </summary>
    public void AddSample(float memUsedPct, float cpuTempC, float gpuTempC, float cpuUsagePct, float seconds = 1f)
    {
        PeakMemUsedPct = Math.Max(PeakMemUsedPct, memUsedPct);
        MaxCpuTempC = Math.Max(MaxCpuTempC, cpuTempC);
        MaxGpuTempC = Math.Max(MaxGpuTempC, gpuTempC);
        HighCpuStreakSeconds = cpuUsagePct >= HighCpuUsagePct ? HighCpuStreakSeconds + seconds : 0f;
        MaxHighCpuStreakSeconds = Math.Max(MaxHighCpuStreakSeconds, HighCpuStreakSeconds);
    }
}
