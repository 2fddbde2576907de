/*
 * Tests the FPS pipeline by feeding it CSV rows through the PRESENTMON_CSV variable. They cover
 * the tracker's per-pid filtering and its capture windows, and the recorder's writing of one raid
 * into RaidHistoryCache from generated game logs. They also cover FpsHistogram's binning and
 * summaries, and FlipBlockerScanner's detection of a process with a given name. StartTracker
 * writes the CSV and starts a tracker whose pid delegate always returns TrackedPid. RecordOneRaid
 * drives a RaidLifecycleWatcher by appending log lines, with sleeps and waits timed to the
 * watcher's polling.
 */
using EFT_FPS_PLZ.Services;
using Mode = EFT_FPS_PLZ.PresentMonRunner.PresentMode;

namespace EFT_FPS_PLZ.Tests;

public class FpsTests
{
    /// <summary>
    /// Frames of this pid are the only ones expected to be kept; the rows of pid 999 must be
    /// ignored.
    /// </summary>
    private const int TrackedPid = 4242;
    /// <summary>
    /// Column order of the CSV; Row writes its values in the same order.
    /// </summary>
    private const string Header = "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,PresentMode,msBetweenPresents";

    /// <summary>Starts the tracker on the PresentMon stand-in replaying these CSV rows.</summary>
    private static FpsTrackerService StartTracker(params string[] rows)
    {
        string csv = Path.Combine(TestEnvironment.NewTempDir(), "presentmon.csv");
        File.WriteAllLines(csv, rows.Prepend(Header));
        // The variable is set for the whole process, so the tracker created next reads this file
        // when it starts.
        Environment.SetEnvironmentVariable("PRESENTMON_CSV", csv);
        var tracker = new FpsTrackerService(new HardwareMetrics(), () => TrackedPid);
        Assert.True(tracker.Start());
        Assert.True(tracker.IsRunning);
        return tracker;
    }

    /// <summary>
    /// A frame interval of 10.0 ms gives 100 fps and 20.0 ms gives 50 fps, the only values the
    /// capture may contain; the 1.5 ms row of the tracked pid must leave no sample.
    /// </summary>
    private static string Row(int pid, string mode, string ms) => $"Game.exe,{pid},0x1,DXGI,0,0,{mode},{ms}";

    [Fact]
    public void Tracker_KeepsOnlyTheTrackedPidsFrames_DuringACapture()
    {
        using var tracker = StartTracker(
            Row(TrackedPid, "Hardware: Independent Flip", "10.0"),
            Row(TrackedPid, "Hardware: Independent Flip", "10.0"),
            Row(999, "Composed: Flip", "5.0"),
            Row(TrackedPid, "Hardware: Independent Flip", "1.5"),
            Row(TrackedPid, "Composed: Flip", "20.0"),
            Row(TrackedPid, "Composed: Flip", "20.0"));

        // Rows streamed while no capture is open are not kept (Stop leaves the buffers as they are).
        Thread.Sleep(500);
        tracker.Stop();
        Thread.Sleep(200);
        var outside = tracker.FinishRaidCapture();
        Assert.Empty(outside.Fps);
        Assert.Empty(outside.Modes);

        Assert.True(tracker.Start());
        tracker.BeginRaidCapture();
        Thread.Sleep(800);
        // Stopping first lets rows already being handled land before the buffers are read.
        tracker.Stop();
        Thread.Sleep(200);
        var capture = tracker.FinishRaidCapture();

        // Each pass over the rows holds four tracked frames that give a sample, so at least eight
        // samples means the rows were replayed at least twice.
        Assert.True(capture.Fps.Count >= 8, $"only {capture.Fps.Count} samples");
        Assert.All(capture.Fps, s => Assert.Contains(s.Fps, new[] { 100.0, 50.0 }));
        Assert.False(capture.PartialCoverage);
        // One mode sample per run of equal frames: each transition once.
        int runs = 1 + capture.Fps.Zip(capture.Fps.Skip(1)).Count(p => p.First.Fps != p.Second.Fps);
        Assert.Equal(runs, capture.Modes.Count);
        // The capture may open at any row of the replayed stream; the first mode is its first frame's.
        Assert.Equal(capture.Fps[0].Fps == 100.0 ? Mode.HardwareIndependentFlip : Mode.ComposedFlip, capture.Modes[0].Mode);
        Assert.All(capture.Modes.Zip(capture.Modes.Skip(1)), p => Assert.NotEqual(p.First.Mode, p.Second.Mode));
    }

    /// <summary>
    /// Runs one raid through the watcher and the recorder; the raid starts before watching began
    /// when startedBeforeWatching is set.
    /// </summary>
    private static RaidEntry RecordOneRaid(FpsTrackerService tracker, bool startedBeforeWatching)
    {
        // Uses a fresh log tree and settings whose profile points at that tree's executable.
        var logs = new GameLogs();
        var settings = new Settings();
        settings.GetProfile("EscapeFromTarkov").ExePath = logs.ExePath;
        string session = logs.Session("2026.03.01_18-00-00");
        GameLogs.Append(session, "application", ("2026-03-01 18:01:00.000", "Info", GameLogs.NetworkGameCreate("bigmap")));
        if (startedBeforeWatching)
            GameLogs.Append(session, "application", ("2026-03-01 18:02:00.000", "Info", GameLogs.GameStarted));

        bool folderFound = false;
        // folderFound turns true once the watcher logs a message containing "active folder".
        using var watcher = new RaidLifecycleWatcher(settings, m => folderFound |= m.Contains("active folder"));
        var recorder = new RaidFpsRecorder(watcher, tracker);
        bool started = false;
        RaidEntry? recorded = null;
        watcher.RaidStarted += (_, _) => started = true;
        recorder.RaidRecorded += r => recorded = r;
        watcher.Start();
        if (!startedBeforeWatching)
        {
            Assert.True(TestEnvironment.WaitUntil(() => folderFound));
            Thread.Sleep(500); // the first tick's baseline parse
            GameLogs.Append(session, "application", ("2026-03-01 18:02:00.000", "Info", GameLogs.GameStarted));
        }
        Assert.True(TestEnvironment.WaitUntil(() => started));
        // Gives the capture time to gather frames before the match-over line ends the raid.
        Thread.Sleep(600);
        // The match-over line, written to the push-notifications log, is what ends the raid and
        // sets HasExplicitEnd.
        GameLogs.Append(session, "push-notifications", ("2026-03-01 18:30:00.000", "Info", GameLogs.MatchOver));
        Assert.True(TestEnvironment.WaitUntil(() => recorded != null));
        // RaidIndex 1 is the first raid of this session folder.
        return RaidHistoryCache.Load().Entries.Single(e => e.SessionFolder == session && e.RaidIndex == 1);
    }

    [Fact]
    public void Recorder_StoresTheRaidsFpsInTheHistory_PreliminaryWhenPartlyWatched()
    {
        using var tracker = StartTracker(
            Row(TrackedPid, "Hardware: Independent Flip", "10.0"),
            Row(999, "Composed: Flip", "5.0"));

        var raid = RecordOneRaid(tracker, startedBeforeWatching: false);
        // Only 10 ms rows of the tracked pid give samples, so every frame is 100 fps. That falls
        // in bin 20 (100–105), whose midpoint 102.5 is used for both the average and the 1% low.
        // The maximum is the raw 100.
        Assert.Equal(102.5, raid.FpsAvg);
        Assert.Equal(102.5, raid.Fps1PctLow);
        Assert.Equal(100, raid.FpsMax);
        Assert.Equal(100, raid.HifPct);
        Assert.Null(raid.GpuAvgPct);
        Assert.True(raid.FpsHistogram![20] > 0);
        Assert.Equal(raid.FpsHistogram[20], raid.FpsHistogram.Sum());
        Assert.False(raid.FpsPreliminary);
        Assert.True(raid.HasExplicitEnd);

        // The same tracker is reused. This raid began before watching did, so its FPS is marked
        // preliminary.
        var partial = RecordOneRaid(tracker, startedBeforeWatching: true);
        Assert.Equal(102.5, partial.FpsAvg);
        Assert.True(partial.FpsPreliminary);
    }

    [Fact]
    public void FpsHistogram_BinsCombinesAndSummarises()
    {
        // 59.9 falls in bin 11, 400 and 1000 both land in the last bin, and 0 falls in bin 0. NaN,
        // -1 and infinity are dropped, which leaves a sum of 4.
        var bins = FpsHistogram.Build(new[] { 59.9, 400, 1000, double.NaN, -1, double.PositiveInfinity, 0 });
        Assert.Equal(1, bins[11]);
        Assert.Equal(2, bins[FpsHistogram.BinCount - 1]);
        Assert.Equal(1, bins[0]);
        Assert.Equal(4, bins.Sum());

        var known = new int[FpsHistogram.BinCount];
        known[12] = 1;   // 60-65
        known[20] = 99;  // 100-105
        // Of 100 samples, 1% reaches only the single sample in bin 12, giving midpoint 62.5; 2%
        // reaches bin 20, giving 102.5.
        Assert.Equal(62.5, FpsHistogram.ComputePercentile(known, 0.01));
        Assert.Equal(102.5, FpsHistogram.ComputePercentile(known, 0.02));
        Assert.Equal((62.5 + 99 * 102.5) / 100, FpsHistogram.AvgFromBins(known), 9);

        // The short array and the null entry are skipped, and the two full arrays are added bin by
        // bin.
        var combined = FpsHistogram.Combine(new[] { known, new int[3], null!, known });
        Assert.Equal(2, combined[12]);
        Assert.Equal(198, combined[20]);

        // Empty or wrong-length bins give 0 instead of throwing.
        Assert.Equal(0, FpsHistogram.ComputePercentile(new int[FpsHistogram.BinCount], 0.01));
        Assert.Equal(0, FpsHistogram.AvgFromBins(new int[FpsHistogram.BinCount]));
        Assert.Equal(0, FpsHistogram.AvgFromBins(new int[5]));
    }

    [Fact]
    public void FlipBlockerScanner_FindsRunningRtssOnce()
    {
        // Starts a process named RTSS; exactly one blocker entry must match its pid.
        var rtss = TestEnvironment.StartNamedProcess("RTSS");
        try
        {
            var found = FlipBlockerScanner.Scan().Where(b => b.Pid == rtss.Id).ToList();
            var blocker = Assert.Single(found);
            Assert.Equal(("RTSS.exe", "BlockerRTSS"), (blocker.ProcessName, blocker.ReasonKey));
        }
        finally { TestEnvironment.Kill(rtss); }
    }
}
