/*
 * Builds three CPU layouts from per-core bit pairs and cache masks, then checks the affinity masks
 * CpuInfo derives and the auto-tune plan sizes. It also runs a live ProcessMonitor against a real
 * named process, which writes settings and needs two or more logical CPUs, and checks
 * GameDetector's scoring and folder checks.
 */
using System.Diagnostics;

namespace EFT_FPS_PLZ.Tests;

public class CpuTests
{
    /// <summary>8 P-cores with two threads (bits 0-15) and 8 E-cores with one (bits 16-23).</summary>
    private static readonly CpuInfo HybridIntel = new(CpuVendor.Intel,
        Enumerable.Range(0, 8).Select(i => (3L << (2 * i), 1))
            .Concat(Enumerable.Range(0, 8).Select(i => (1L << (16 + i), 0))),
        new[] { 0xFFFFFFL });

    /// <summary>16 cores with SMT over two CCDs of 8 cores, each with its own L3.</summary>
    private static readonly CpuInfo TwoCcdAmd = new(CpuVendor.AMD,
        Enumerable.Range(0, 16).Select(i => (3L << (2 * i), 0)),
        new[] { 0xFFFFL, 0xFFFF0000L });

    /// <summary>
    /// Four one-bit cores, each with 0 as its second value, and one cache mask: with no two-bit
    /// pairs to thin out, passing false as the third argument leaves all four bits, as the 0xF case
    /// below shows.
    /// </summary>
    private static readonly CpuInfo PlainQuad = new(CpuVendor.Intel,
        Enumerable.Range(0, 4).Select(i => (1L << i, 0)),
        new[] { 0xFL });

    [Fact]
    public void AffinityMasks_FollowModeCore0AndSmt()
    {
        Assert.True(HybridIntel.HasHybridArchitecture);
        Assert.Equal(1, HybridIntel.CCDCount);
        // All 24 bits; true as the second argument clears bits 0 and 1, both threads of core 0
        // (0xFFFFFC); false as the third keeps only the low bit of each P-core pair, 0x5555, while
        // the one-bit E-cores stay, giving 0xFF5555.
        Assert.Equal(0xFFFFFFL, HybridIntel.GetAffinityMask(AffinityMode.AllCores, false, true));
        Assert.Equal(0xFFFFFCL, HybridIntel.GetAffinityMask(AffinityMode.AllCores, true, true));
        Assert.Equal(0xFF5555L, HybridIntel.GetAffinityMask(AffinityMode.AllCores, false, false));
        // PerfCoresOnly keeps the 16 bits of the eight P-cores, the ones given 1 as their second
        // value; with core 0 excluded and one bit per pair, 0x5555 loses bit 0 to give 0x5554.
        Assert.Equal(0xFFFFL, HybridIntel.GetAffinityMask(AffinityMode.PerfCoresOnly, false, true));
        Assert.Equal(0x5554L, HybridIntel.GetAffinityMask(AffinityMode.PerfCoresOnly, true, false));

        // Every core here has 0 as its second value and no hybrid layout is expected, so
        // PerfCoresOnly below keeps every bit, 0xFFFFFFFF.
        Assert.False(TwoCcdAmd.HasHybridArchitecture);
        Assert.Equal(2, TwoCcdAmd.CCDCount);
        Assert.Equal(0xFFFFFFFFL, TwoCcdAmd.GetAffinityMask(AffinityMode.AllCores, false, true));
        Assert.Equal(0xFFFFFFFFL, TwoCcdAmd.GetAffinityMask(AffinityMode.PerfCoresOnly, false, true));
        // The CCD modes take their bits from the cache masks: CCD0Only is 0xFFFF, and excluding
        // core 0 clears its two bits to give 0xFFFC.
        Assert.Equal(0xFFFFL, TwoCcdAmd.GetAffinityMask(AffinityMode.CCD0Only, false, true));
        Assert.Equal(0xFFFCL, TwoCcdAmd.GetAffinityMask(AffinityMode.CCD0Only, true, true));
        Assert.Equal(0x5555L, TwoCcdAmd.GetAffinityMask(AffinityMode.CCD0Only, false, false));
        // Core 0 lies outside the second cache mask, so true as the second argument leaves
        // CCD1Only at 0xFFFF0000; false as the third keeps one bit per pair, 0x55550000.
        Assert.Equal(0xFFFF0000L, TwoCcdAmd.GetAffinityMask(AffinityMode.CCD1Only, true, true));
        Assert.Equal(0x55550000L, TwoCcdAmd.GetAffinityMask(AffinityMode.CCD1Only, false, false));

        Assert.False(PlainQuad.HasHybridArchitecture);
        Assert.Equal(0xFL, PlainQuad.GetAffinityMask(AffinityMode.AllCores, false, false));
        // Only the single bit of core 0 is removed, turning 0xF into 0xE.
        Assert.Equal(0xEL, PlainQuad.GetAffinityMask(AffinityMode.AllCores, true, true));
    }

    [Fact]
    public void AutoTunePlan_HasFourFiveOrTwoSetups()
    {
        // The monitor is built from default settings and never started in this test.
        var monitor = new ProcessMonitor(new Settings());
        int[] Plan(CpuInfo cpu)
        {
            var engine = new AffinityTunerEngine(cpu, monitor, new RTSSSharedMemory(), new HardwareMetrics());
            return new[] { engine.BuildTestConfigs().Count, engine.GetTotalSteps(), engine.GetEstimatedSeconds() };
        }
        // Each triple is (configs, steps, seconds); in all three, steps are configs plus 2 and
        // seconds are 35 per step, e.g. 6 × 35 = 210.
        Assert.Equal(new[] { 4, 6, 210 }, Plan(HybridIntel));
        Assert.Equal(new[] { 5, 7, 245 }, Plan(TwoCcdAmd));
        Assert.Equal(new[] { 2, 4, 140 }, Plan(PlainQuad));
        // For the two-CCD layout, AllCores and CCD0Only each appear twice and CCD1Only once, in
        // that order.
        Assert.Equal(new[] { AffinityMode.AllCores, AffinityMode.AllCores, AffinityMode.CCD0Only, AffinityMode.CCD0Only, AffinityMode.CCD1Only },
            new AffinityTunerEngine(TwoCcdAmd, monitor, new RTSSSharedMemory(), new HardwareMetrics()).BuildTestConfigs().Select(c => c.AffinityMode));
    }

    [Fact]
    public void ProcessMonitor_CapturesTheGamesPath_AppliesItsTune_AndFollowsTheProcess()
    {
        const string name = "eftfakegame";
        // The tune is stored in the profile before the monitor starts, so it is already there when
        // the process is first seen.
        var settings = new Settings { SelectedGame = name };
        var profile = settings.GetProfile(name);
        profile.TunedAffinity = AffinityMode.AllCores;
        profile.ExcludeCore0 = true;
        // The expected mask is worked out on this machine's own CPU with the profile's mode and
        // flags: AllCores, core 0 excluded, true as the third argument.
        long tunedMask = CpuInfo.Detect().GetAffinityMask(AffinityMode.AllCores, true, true);
        Assert.NotEqual(0, tunedMask); // needs two or more CPUs

        var game = TestEnvironment.StartNamedProcess(name);
        var monitor = new ProcessMonitor(settings);
        var captured = new List<GameProfile>();
        // The handler runs on whatever thread raises the event, so the list is only touched under
        // its lock.
        monitor.ExePathCaptured += (_, p) => { lock (captured) captured.Add(p); };
        try
        {
            monitor.Start();
            Assert.True(TestEnvironment.WaitUntil(() => { lock (captured) return captured.Count == 1; }));
            Assert.Equal(game.MainModule!.FileName, captured[0].ExePath);
            // A fresh Settings.Load shows that the captured path was saved, not only kept in
            // memory.
            Assert.Equal(game.MainModule!.FileName, Settings.Load().GetProfile(name).ExePath);
            Assert.Equal(game.Id, monitor.GamePid);
            Assert.True(monitor.IsGameRunning);
            // The tune is applied some time after capture, so the affinity is polled until it
            // matches instead of being read once.
            Assert.True(TestEnvironment.WaitUntil(() => { game.Refresh(); return (long)game.ProcessorAffinity == tunedMask; }));

            // A mask of 1 leaves only logical processor 0, which differs from the tuned mask
            // because that one excludes core 0.
            monitor.ApplyCustomAffinity(1);
            game.Refresh();
            Assert.Equal(1L, (long)game.ProcessorAffinity);

            Thread.Sleep(2500); // another poll: same path, no second event, tune not applied again
            game.Refresh();
            Assert.Single(captured);
            Assert.Equal(1L, (long)game.ProcessorAffinity);
        }
        finally { TestEnvironment.Kill(game); }
        // After the kill the monitor has to notice on its own poll that the process is gone and
        // reset GamePid to 0.
        Assert.True(TestEnvironment.WaitUntil(() => !monitor.IsGameRunning));
        Assert.Equal(0, monitor.GamePid);
        monitor.Stop();
    }

    [Fact]
    public void GameDetector_ScoresAndOrdersGames()
    {
        const long big = 2L * 1024 * 1024 * 1024;
        const string steamPath = @"D:\SteamLibrary\steamapps\common\Some Game\game.exe";
        // A listed name, a Steam library path, a window and a working set of 2 GiB together score
        // 210.
        Assert.Equal(210, GameDetector.ScoreProcess("EscapeFromTarkov", steamPath, true, big));
        // An unlisted process in a game folder with a window and a large working set ranks above a
        // listed name alone.
        Assert.True(GameDetector.ScoreProcess("unlisted", steamPath, true, big) > GameDetector.ScoreProcess("cs2", "", false, 0));
        // The window alone never lifts a process above one with any other signal.
        Assert.True(GameDetector.ScoreProcess("notepad", "", true, 0) < GameDetector.ScoreProcess("x", "", false, big));
        // Exactly 500 MiB earns nothing; no signal scores 0.
        Assert.Equal(0, GameDetector.ScoreProcess("x", "", false, 500L * 1024 * 1024));
        // The lookup succeeds with the lowercased process name.
        Assert.Equal("Escape from Tarkov", GameDetector.GetKnownDisplayName("escapefromtarkov"));
        Assert.Null(GameDetector.GetKnownDisplayName("notepad"));

        // The folder name is matched whatever its case, but a folder named Epic Games Launcher is
        // not accepted, nor is a forward-slash path or an empty one.
        Assert.True(GameDetector.IsInGameDirectory(@"C:\Program Files\EPIC GAMES\Fortnite\game.exe"));
        Assert.False(GameDetector.IsInGameDirectory(@"C:\Program Files\Epic Games Launcher\launcher.exe"));
        Assert.False(GameDetector.IsInGameDirectory("/home/user/steamapps/common/game"));
        Assert.False(GameDetector.IsInGameDirectory(""));
    }
}
