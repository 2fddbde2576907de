/*
 * Checks localization fallbacks, the Save and Load round trip of Settings, and how samples in the
 * current session become LastSession figures and warnings from WarningChecks, with
 * WarningViewModel's text. Compute passes live readings that raise no warning on their own, as the
 * last test shows, so every warning comes from the recorded session.
 */
using EFT_FPS_PLZ.ViewModels;

namespace EFT_FPS_PLZ.Tests;

public class SettingsTests
{
    [Fact]
    public void LocalizationManager_GivesEnglishText_TheKeyWhenUnknown_AndEnglishForAnotherLanguage()
    {
        Assert.Equal("Got it", LocalizationManager.GetString("WelcomeBtn"));
        Assert.Equal("NoSuchKey", LocalizationManager.GetString("NoSuchKey"));
        LocalizationManager.SetLanguage("fr");
        // The language is shared static state, so it is set back to English even if the assertion
        // fails.
        try { Assert.Equal("Got it", LocalizationManager.GetString("WelcomeBtn")); }
        finally { LocalizationManager.SetLanguage("en"); }
    }

    [Fact]
    public void Settings_SaveThenLoad_KeepsEulaLanguageAndProfileExePath()
    {
        var settings = new Settings { EulaAccepted = true, Language = "de" };
        settings.GetProfile("EscapeFromTarkov").ExePath = "/games/eft/EscapeFromTarkov.exe";
        settings.Save();

        Assert.True(Settings.Exists());
        var loaded = Settings.Load();
        Assert.True(loaded.EulaAccepted);
        Assert.Equal("de", loaded.Language);
        // The profile is fetched with different casing than it was stored under.
        Assert.Equal("/games/eft/EscapeFromTarkov.exe", loaded.GetProfile("escapefromtarkov").ExePath);
    }

    private static List<AppWarning> Compute(Settings s) =>
        WarningChecks.Compute(s, new GameProfile { ProcessName = "EscapeFromTarkov" }, liveMemPct: 40, liveDiskFreeGB: 0,
            liveDiskTotalGB: 0, currentMaxCpuTempC: -1, currentMaxGpuTempC: -1, isGameRunning: false,
            leqEnabledByUser: false, leqDeviceGuid: "", hasNvidiaGpu: false);

    [Fact]
    public void EndedSession_BecomesLastSession_AndWarnsWithItsAge()
    {
        var settings = new Settings();
        // Forty samples at 95 % CPU and then one at 40 % give a streak of 40, so each sample
        // counts as one second; memory peaks at 92.
        for (int i = 0; i < 40; i++) settings.CurrentSession.AddSample(memUsedPct: 92, cpuTempC: 70, gpuTempC: 60, cpuUsagePct: 95);
        settings.CurrentSession.AddSample(50, 70, 60, cpuUsagePct: 40);
        // EndSession saves and resets: the loaded copy has the figures in LastSession and a zeroed
        // CurrentSession.
        settings.EndSession();

        var loaded = Settings.Load();
        Assert.Equal(92, loaded.LastSession.PeakMemUsedPct);
        Assert.Equal(40, loaded.LastSession.MaxHighCpuStreakSeconds);
        Assert.NotNull(loaded.LastSession.EndUtc);
        Assert.Equal(0, loaded.CurrentSession.PeakMemUsedPct);

        var justNow = Compute(loaded).Single(w => w.Key == "mem-pressure");
        Assert.Contains("just now", new WarningViewModel(justNow).Message);

        // Backdating the end by three hours changes "just now" to "3 hours ago"; temperatures of
        // 70 and 60 raise nothing, leaving only these two keys.
        loaded.LastSession.EndUtc = DateTime.UtcNow.AddHours(-3);
        var warnings = Compute(loaded).ToDictionary(w => w.Key);
        Assert.Equal(new[] { "mem-pressure", "cpu-usage-sustained" }, warnings.Keys);
        Assert.All(warnings.Values, w => Assert.Equal(WarningTiming.LastSession, w.Timing));
        var mem = new WarningViewModel(warnings["mem-pressure"]);
        Assert.Equal("Memory nearly full", mem.Title);
        Assert.Equal("Last session (3 hours ago) — Memory use reached 92 %. Close background apps or add RAM.", mem.Message);
        Assert.Contains("3 hours ago", new WarningViewModel(warnings["cpu-usage-sustained"]).Message);
        Assert.Contains("40 s", new WarningViewModel(warnings["cpu-usage-sustained"]).Message);
    }

    [Fact]
    public void SessionUnderThresholds_GivesNoWarning_AndALowSampleEndsTheCpuStreak()
    {
        var settings = new Settings();
        for (int i = 0; i < 20; i++) settings.CurrentSession.AddSample(80, 85, 80, 95);
        // 89.9 ends the first streak of 20, while the 25 samples at exactly 90 count as high,
        // giving 25.
        settings.CurrentSession.AddSample(80, 85, 80, 89.9f);
        for (int i = 0; i < 25; i++) settings.CurrentSession.AddSample(80, 85, 80, 90);
        settings.EndSession();

        Assert.Equal(25, settings.LastSession.MaxHighCpuStreakSeconds);
        // Memory at 80, temperatures of 85 and 80 and a 25-second streak all stay under their
        // thresholds.
        Assert.Empty(Compute(settings));
    }
}
