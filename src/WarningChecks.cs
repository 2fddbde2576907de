/*
 * Builds the list of user-facing warnings from live readings passed in by the caller, session
 * peaks stored in Settings, and probes of the game's drive, the NVIDIA driver, the
 * loudness-equalization state and the game's Graphics.ini. Each check adds at most one warning.
 * The memory, CPU temperature, sustained CPU and GPU temperature checks each take the first
 * matching branch of an if/else chain, so one metric never yields two warnings in a single call.
 * The NVIDIA, loudness-equalization and Graphics.ini probes are each wrapped in a catch-all, so a
 * failure there drops only that warning. The per-game ReBar read is cached for 30 seconds in
 * static state, which InvalidateRebarCache resets.
 */
using System.Management;
using EFT_FPS_PLZ.ViewModels;
using Microsoft.Win32;

namespace EFT_FPS_PLZ;

public static class WarningChecks
{
    /// <summary>
    /// Thresholds are compared with strict greater-than, so a reading of exactly 85% does not warn.
    /// </summary>
    public const float MemPctThreshold = 85f;
    /// <summary>
    /// Disk space warns only when free space is under both limits: 15 GB free of 500 GB (3%) warns,
    /// but 15 GB free of 200 GB (7.5%) does not.
    /// </summary>
    public const float DiskFreeAbsoluteGB = 20f;
    public const float DiskFreePctThreshold = 5f;
    public const float CpuTempThresholdC = 90f;
    public const float GpuTempThresholdC = 85f;
    public const float HighCpuStreakThresholdSeconds = 30f;

    /// <summary>
    /// Expiry time and cached result; the default expiry is DateTime.MinValue, so the first read
    /// always goes to the driver.
    /// </summary>
    private static (DateTime Valid, bool On) _rebarCache;

    public static List<AppWarning> Compute(
        Settings settings,
        GameProfile profile,
        float liveMemPct,
        float liveDiskFreeGB,
        float liveDiskTotalGB,
        float currentMaxCpuTempC,
        float currentMaxGpuTempC,
        bool isGameRunning,
        bool leqEnabledByUser,
        string leqDeviceGuid,
        bool hasNvidiaGpu)
    {
        var result = new List<AppWarning>();
        // Timing tags are prefixed to the localized message, while MessageFormat keeps its own
        // placeholders for MessageArgs.
        string liveTag    = LocalizationManager.GetString("WarnTimingLive");
        string currentTag = LocalizationManager.GetString("WarnTimingCurrent");

        // ── Static checks ────────────────────────────────────────────────────

        // Install drive is rotational (HDD or hybrid SSHD).
        if (!string.IsNullOrEmpty(profile?.ExePath))
        {
            // Only a definite true warns; null, meaning the drive type could not be determined, is
            // treated like a non-rotational drive.
            bool? rotational = DriveTypeDetector.IsRotational(profile.ExePath);
            if (rotational == true)
            {
                result.Add(new AppWarning(
                    Key:          "hdd-install",
                    Severity:     WarningSeverity.Critical,
                    Timing:       WarningTiming.Static,
                    TitleKey:     "WarnHddTitle",
                    MessageFormat: LocalizationManager.GetString("WarnHddMsg")));
            }
        }

        // Memory
        if (liveMemPct > MemPctThreshold)
        {
            // Order of precedence is the live reading, then the last session's peak (only if its
            // end time is known), then the current session's peak while the game runs. For
            // example, live 70% with a last-session peak of 92% gives a LastSession warning
            // showing "92", even if the current session also exceeded the threshold.
            result.Add(new AppWarning(
                Key:           "mem-pressure",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.Live,
                TitleKey:      "WarnMemTitle",
                MessageFormat: liveTag + " — " + LocalizationManager.GetString("WarnMemMsg"),
                MessageArgs:   [liveMemPct.ToString("F0")]));
        }
        else if (settings.LastSession.PeakMemUsedPct > MemPctThreshold && settings.LastSession.EndUtc.HasValue)
        {
            string ago = FormatAgo(settings.LastSession.EndUtc.Value);
            result.Add(new AppWarning(
                Key:           "mem-pressure",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.LastSession,
                TitleKey:      "WarnMemTitle",
                MessageFormat: string.Format(LocalizationManager.GetString("WarnTimingLast"), ago) + " — " + LocalizationManager.GetString("WarnMemMsg"),
                MessageArgs:   [settings.LastSession.PeakMemUsedPct.ToString("F0")]));
        }
        else if (isGameRunning && settings.CurrentSession.PeakMemUsedPct > MemPctThreshold)
        {
            result.Add(new AppWarning(
                Key:           "mem-pressure",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.CurrentSession,
                TitleKey:      "WarnMemTitle",
                MessageFormat: currentTag + " — " + LocalizationManager.GetString("WarnMemMsg"),
                MessageArgs:   [settings.CurrentSession.PeakMemUsedPct.ToString("F0")]));
        }

        // Disk free
        if (liveDiskTotalGB > 0)
        {
            // The guard above skips this when the total is zero, so a missing drive reading never
            // produces a NaN or infinite percentage.
            float pct = liveDiskFreeGB / liveDiskTotalGB * 100f;
            if (liveDiskFreeGB < DiskFreeAbsoluteGB && pct < DiskFreePctThreshold)
            {
                result.Add(new AppWarning(
                    Key:           "disk-low",
                    Severity:      WarningSeverity.Warning,
                    Timing:        WarningTiming.Live,
                    TitleKey:      "WarnDiskTitle",
                    MessageFormat: LocalizationManager.GetString("WarnDiskMsg"),
                    MessageArgs:   [liveDiskFreeGB.ToString("F0")]));
            }
        }

        // Resizable BAR — supported but off system-wide (Warning) OR on system-wide but off for the game (Info).
        if (hasNvidiaGpu)
        {
            try
            {
                // Supported means capable but switched off system-wide (Warning); Enabled means on
                // system-wide, so only the per-game flag is checked (Info).
                var rebarStatus = NvidiaSettings.GetReBarStatus();
                if (rebarStatus == ReBarStatus.Supported)
                {
                    result.Add(new AppWarning(
                        Key:           "rebar-system-off",
                        Severity:      WarningSeverity.Warning,
                        Timing:        WarningTiming.Static,
                        TitleKey:      "WarnRebarSysTitle",
                        MessageFormat: LocalizationManager.GetString("WarnRebarSysMsg")));
                }
                else if (rebarStatus == ReBarStatus.Enabled && profile != null && !string.IsNullOrEmpty(profile.ProcessName))
                {
                    // ProcessName carries no extension, so ".exe" is appended to match the
                    // driver's per-game profile lookup.
                    string exeName = profile.ProcessName + ".exe";
                    bool isOn = ReadCachedRebarForEft(exeName);
                    if (!isOn)
                    {
                        result.Add(new AppWarning(
                            Key:           "rebar-app-off",
                            Severity:      WarningSeverity.Info,
                            Timing:        WarningTiming.Static,
                            TitleKey:      "WarnRebarAppTitle",
                            MessageFormat: LocalizationManager.GetString("WarnRebarAppMsg")));
                    }
                }
            }
            catch { /* never throws out of live-check loop */ }
        }

        // Peak CPU temperature — live max or current-session peak, otherwise the last session's peak.
        float cpuTempPeak = Math.Max(currentMaxCpuTempC, settings.CurrentSession.MaxCpuTempC);
        // The current peak is the larger of the live reading and the stored session maximum: live
        // 88 °C with a session maximum of 93 °C warns with "93". Either source labels the warning
        // CurrentSession.
        if (cpuTempPeak > CpuTempThresholdC)
        {
            result.Add(new AppWarning(
                Key:           "cpu-thermal",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.CurrentSession,
                TitleKey:      "WarnCpuThermalTitle",
                MessageFormat: currentTag + " — " + LocalizationManager.GetString("WarnCpuThermalMsg"),
                MessageArgs:   [cpuTempPeak.ToString("F0")]));
        }
        else if (settings.LastSession.MaxCpuTempC > CpuTempThresholdC && settings.LastSession.EndUtc.HasValue)
        {
            string ago = FormatAgo(settings.LastSession.EndUtc.Value);
            result.Add(new AppWarning(
                Key:           "cpu-thermal",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.LastSession,
                TitleKey:      "WarnCpuThermalTitle",
                MessageFormat: string.Format(LocalizationManager.GetString("WarnTimingLast"), ago) + " — " + LocalizationManager.GetString("WarnCpuThermalMsg"),
                MessageArgs:   [settings.LastSession.MaxCpuTempC.ToString("F0")]));
        }

        // Sustained high CPU usage streak longer than 30 s.
        if (settings.CurrentSession.MaxHighCpuStreakSeconds > HighCpuStreakThresholdSeconds)
        {
            // Unlike memory, this branch does not require the game to be running. Math.Round uses
            // round-half-to-even, so a 42.5 s streak shows as "42".
            result.Add(new AppWarning(
                Key:           "cpu-usage-sustained",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.CurrentSession,
                TitleKey:      "WarnCpuUsageTitle",
                MessageFormat: currentTag + " — " + LocalizationManager.GetString("WarnCpuUsageMsg"),
                MessageArgs:   [Math.Round(settings.CurrentSession.MaxHighCpuStreakSeconds).ToString()]));
        }
        else if (settings.LastSession.MaxHighCpuStreakSeconds > HighCpuStreakThresholdSeconds && settings.LastSession.EndUtc.HasValue)
        {
            string ago = FormatAgo(settings.LastSession.EndUtc.Value);
            result.Add(new AppWarning(
                Key:           "cpu-usage-sustained",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.LastSession,
                TitleKey:      "WarnCpuUsageTitle",
                MessageFormat: string.Format(LocalizationManager.GetString("WarnTimingLast"), ago) + " — " + LocalizationManager.GetString("WarnCpuUsageMsg"),
                MessageArgs:   [Math.Round(settings.LastSession.MaxHighCpuStreakSeconds).ToString()]));
        }

        // Peak GPU temperature.
        float gpuTempPeak = Math.Max(currentMaxGpuTempC, settings.CurrentSession.MaxGpuTempC);
        // Same precedence as the CPU temperature check: live or current-session peak first, last
        // session only as the fallback.
        if (gpuTempPeak > GpuTempThresholdC)
        {
            result.Add(new AppWarning(
                Key:           "gpu-thermal",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.CurrentSession,
                TitleKey:      "WarnGpuThermalTitle",
                MessageFormat: currentTag + " — " + LocalizationManager.GetString("WarnGpuThermalMsg"),
                MessageArgs:   [gpuTempPeak.ToString("F0")]));
        }
        else if (settings.LastSession.MaxGpuTempC > GpuTempThresholdC && settings.LastSession.EndUtc.HasValue)
        {
            string ago = FormatAgo(settings.LastSession.EndUtc.Value);
            result.Add(new AppWarning(
                Key:           "gpu-thermal",
                Severity:      WarningSeverity.Warning,
                Timing:        WarningTiming.LastSession,
                TitleKey:      "WarnGpuThermalTitle",
                MessageFormat: string.Format(LocalizationManager.GetString("WarnTimingLast"), ago) + " — " + LocalizationManager.GetString("WarnGpuThermalMsg"),
                MessageArgs:   [settings.LastSession.MaxGpuTempC.ToString("F0")]));
        }

        // Loudness Equalization enabled by user but its install on the device failed.
        if (leqEnabledByUser && !string.IsNullOrEmpty(leqDeviceGuid))
        {
            try
            {
                // Only InstallFailed adds a warning; every other status is silent.
                var leqStatus = LoudnessEqualizer.GetLeqStatus(leqDeviceGuid);
                if (leqStatus == LoudnessEqualizer.LeqStatus.InstallFailed)
                {
                    result.Add(new AppWarning(
                        Key:           "leq-install-failed",
                        Severity:      WarningSeverity.Warning,
                        Timing:        WarningTiming.Static,
                        TitleKey:      "WarnLeqTitle",
                        MessageFormat: LocalizationManager.GetString("WarnLeqMsg")));
                }
            }
            catch { /* registry access best-effort */ }
        }

        // NVIDIA Reflex disabled for the active game profile (Info).
        // Checks Graphics.ini NVidiaReflex=Off.
        if (hasNvidiaGpu)
        {
            try
            {
                if (profile != null)
                {
                    var graphicsIni = Path.Combine(EftSettingsManager.GetSettingsFolder(profile.ProcessName), "Graphics.ini");
                    // Only a value equal to "Off", ignoring case, warns; any other value,
                    // including null, adds nothing.
                    string? reflexVal = EftSettingsManager.ReadJsonKey(graphicsIni, "NVidiaReflex");
                    if (string.Equals(reflexVal, "Off", System.StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(new AppWarning(
                            Key:           "reflex-off",
                            Severity:      WarningSeverity.Info,
                            Timing:        WarningTiming.Static,
                            TitleKey:      "WarnReflexTitle",
                            MessageFormat: LocalizationManager.GetString("WarnReflexMsg")));
                    }
                }
            }
            catch { /* Graphics.ini read best-effort */ }
        }

        return result;
    }

    /// <summary>
    /// 30-second cache around the per-game ReBar read so repeated checks stay cheap.
    /// </summary>
    private static bool ReadCachedRebarForEft(string exeName)
    {
        // While the window is open the cached answer is returned whatever exeName is passed, so a
        // different exe within 30 seconds gets the previous result.
        if (DateTime.UtcNow < _rebarCache.Valid)
            return _rebarCache.On;

        try
        {
            // A successful read is cached for 30 seconds from now.
            bool on = NvidiaSettings.ReadGameProfileState(exeName).DeviceTypeRebar;
            _rebarCache = (DateTime.UtcNow.AddSeconds(30), on);
            return on;
        }
        catch
        {
            // Fail-safe — never nag the user due to a read error.
            _rebarCache = (DateTime.UtcNow.AddSeconds(30), true);
            // Because the fallback is cached too, a failing driver read is retried at most once
            // every 30 seconds.
            return true;
        }
    }

    /// <summary>Clears the ReBar cache so the next check reads the state again.</summary>
    public static void InvalidateRebarCache() => _rebarCache = default;

    /// <summary>
    /// Picks the unit from the elapsed time and truncates to whole units. For example, 90 s gives
    /// "just now", 45 min gives minutes 45, 90 min gives hours 1 and 3 days 20 h gives days 3. A
    /// future time gives a negative span and also reads "just now".
    /// </summary>
    private static string FormatAgo(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalMinutes < 2)   return LocalizationManager.GetString("AgoJustNow");
        if (span.TotalHours   < 1)   return string.Format(LocalizationManager.GetString("AgoMinutes"), (int)span.TotalMinutes);
        if (span.TotalDays    < 1)   return string.Format(LocalizationManager.GetString("AgoHours"),   (int)span.TotalHours);
                                      return string.Format(LocalizationManager.GetString("AgoDays"),    (int)span.TotalDays);
    }
}
