/*
 * Writes made-up log sessions with the GameLogs helper and checks what RaidHistoryCache,
 * RaidLifecycleWatcher and ArenaMatchHistoryCache make of them. Log times are local, so expected
 * UTC values go through LocalToUtc. RaidHistoryCache keeps entries between calls, and the second
 * test relies on that.
 */
namespace EFT_FPS_PLZ.Tests;

public class RaidLogTests
{
    /// <summary>
    /// DateTime.Parse yields an unspecified kind here, which ToUniversalTime treats as local time.
    /// </summary>
    private static DateTime LocalToUtc(string time) => DateTime.Parse(time).ToUniversalTime();

    /// <summary>
    /// One session with an online raid (explicit end) and a local raid (menu end), errors around
    /// them; one session in the older offset format with no raid.
    /// </summary>
    private static GameLogs WriteTwoSessions(out string raids, out string menuOnly)
    {
        var logs = new GameLogs();
        // The folder name carries the session's start time, read back as SessionStartLocal
        // 12:28:14.
        raids = logs.Session("2025.12.18_12-28-14");
        // Raid 1 is expected to take its map from the network-game line (bigmap, shown as Customs)
        // despite the Woods scene, to start at GameStarted 12:31, and not to count the 12:29
        // error; raid 2 has a scene but no network-game line, so it is local.
        GameLogs.Append(raids, "application",
            ("2025-12-18 12:29:00.000", "Error", "before any raid"),
            ("2025-12-18 12:30:00.000", "Info", GameLogs.NetworkGameCreate("bigmap")),
            ("2025-12-18 12:30:05.000", "Info", GameLogs.Scene("Woods")),
            ("2025-12-18 12:31:00.000", "Info", GameLogs.GameStarted),
            ("2025-12-18 12:40:00.000", "Error", "in raid 1"),
            ("2025-12-18 12:56:00.000", "Info", GameLogs.Menu),
            ("2025-12-18 13:00:00.000", "Info", GameLogs.Scene("factory4_day")),
            ("2025-12-18 13:01:00.000", "Info", "GameStarted:50.10(5.00) real:60.25(6.00) diff:3.50"),
            ("2025-12-18 13:05:00.000", "Error", "in raid 2"),
            ("2025-12-18 13:20:00.000", "Info", GameLogs.Menu),
            ("2025-12-18 13:30:00.000", "Error", "after raid 2"));
        // An error in a second log file inside raid 1's window; with the application error it
        // gives raid 1 a count of 2.
        GameLogs.Append(raids, "errors", ("2025-12-18 12:45:00.000", "Error", "in raid 1, other file"));
        // The match-over notice at 12:55 gives raid 1 an explicit end a minute before its menu
        // line; the unstamped second line continues it.
        GameLogs.Append(raids, "push-notifications",
            ("2025-12-18 12:55:00.000", "Info", GameLogs.MatchOver),
            ("", "", "{ \"type\": \"UserMatchOver\" }"));

        // Older format with a +03:00 offset; the continuation line contains GameStarted text but
        // must not start a raid.
        menuOnly = logs.Session("2025.12.19_9-05-00");
        GameLogs.Append(menuOnly, "application",
            ("2025-12-19 09:06:00.000 +03:00", "Error", "menu error"),
            ("", "", "    at GameStarted:1.0(1.0) real:2.0(2.0) diff:1.0 (a continuation line)"),
            ("2025-12-19 09:10:00.000 +03:00", "Info", GameLogs.Menu));
        // A folder whose name is not a session timestamp, which must yield no entry.
        Directory.CreateDirectory(Path.Combine(logs.Root, "not-a-session"));
        return logs;
    }

    [Fact]
    public void Refresh_ParsesRaidsAndMenuOnlySessions()
    {
        var logs = WriteTwoSessions(out string raids, out string menuOnly);

        // Only entries under this root are kept, since the cache may also hold entries from other
        // roots.
        var entries = RaidHistoryCache.Refresh(new[] { logs.Root })
            .Where(e => e.SessionFolder.StartsWith(logs.Root)).ToList();

        // Expected newest first: the menu-only session of the 19th, then raid 2, then raid 1.
        Assert.Equal(3, entries.Count);
        var (menu, local, online) = (entries[0], entries[1], entries[2]);

        Assert.Equal((raids, 1, "Customs", "bigmap", true, GameLogs.Version), (online.SessionFolder, online.RaidIndex, online.Map, online.RawMapId, online.IsOnline, online.EftVersion));
        Assert.Equal((121.37, 10.83), (online.LoadSeconds, online.LoadHitchSeconds));
        Assert.Equal(DateTime.Parse("2025-12-18 12:31:00"), online.StartedLocal);
        Assert.Equal(LocalToUtc("2025-12-18 12:31:00"), online.RaidStartUtc);
        Assert.Equal(LocalToUtc("2025-12-18 12:55:00"), online.RaidEndUtc);
        Assert.True(online.HasExplicitEnd);
        Assert.Equal(2, online.ErrorLineCount);
        Assert.Equal(DateTime.Parse("2025-12-18 12:28:14"), online.SessionStartLocal);
        // The session end is the last stamped line, "after raid 2" at 13:30, though it lies
        // outside both raids.
        Assert.Equal(DateTime.Parse("2025-12-18 13:30:00"), online.SessionEndLocal);
        Assert.Null(online.FpsAvg);

        Assert.Equal((2, "Factory", "factory4_day", false), (local.RaidIndex, local.Map, local.RawMapId, local.IsOnline));
        Assert.Equal(LocalToUtc("2025-12-18 13:20:00"), local.RaidEndUtc);
        Assert.False(local.HasExplicitEnd);
        Assert.Equal(1, local.ErrorLineCount);

        Assert.True(menu.MenuOnly);
        // A session without raids gives one entry with index 0 and empty map fields, starting at
        // the folder's time and ending at the offset-stamped menu line in local time.
        Assert.Equal((menuOnly, 0, "", ""), (menu.SessionFolder, menu.RaidIndex, menu.Map, menu.RawMapId));
        Assert.Equal(DateTime.Parse("2025-12-19 09:05:00"), menu.StartedLocal);
        Assert.Equal(new DateTimeOffset(2025, 12, 19, 9, 10, 0, TimeSpan.FromHours(3)).LocalDateTime, menu.SessionEndLocal);
        Assert.Equal(1, menu.ErrorLineCount);
    }

    [Fact]
    public void Refresh_SkipsUnchangedFolders_AndKeepsStoredFpsAcrossAReparse()
    {
        var logs = WriteTwoSessions(out string raids, out _);
        var online = RaidHistoryCache.Refresh(new[] { logs.Root }).Single(e => e.SessionFolder == raids && e.RaidIndex == 1);

        // A stored entry with a different map shows whether the next Refresh reparsed the folder
        // or reused the cache.
        RaidHistoryCache.UpsertEntry(online with { Map = "stored", FpsAvg = 144, FpsHistogram = new int[FpsHistogram.BinCount] });
        var unchanged = RaidHistoryCache.Refresh(new[] { logs.Root }).Single(e => e.SessionFolder == raids && e.RaidIndex == 1);
        Assert.Equal("stored", unchanged.Map);

        // Appending a line changes the folder, so Refresh reparses: the map returns to Customs,
        // the stored FPS figures survive and the session end moves to 13:40.
        GameLogs.Append(raids, "application", ("2025-12-18 13:40:00.000", "Info", "back in the menu"));
        var reparsed = RaidHistoryCache.Refresh(new[] { logs.Root }).Single(e => e.SessionFolder == raids && e.RaidIndex == 1);
        Assert.Equal("Customs", reparsed.Map);
        Assert.Equal(144, reparsed.FpsAvg);
        Assert.NotNull(reparsed.FpsHistogram);
        Assert.Equal(DateTime.Parse("2025-12-18 13:40:00"), reparsed.SessionEndLocal);
    }

    [Fact]
    public void Watcher_RaisesRaidStartedAndRaidEnded_AsTheLogGrows()
    {
        var logs = new GameLogs();
        var settings = new Settings();
        // The profile's executable path points at the fake install, and the test waits for the
        // watcher's message about the active folder before writing more.
        settings.GetProfile("EscapeFromTarkov").ExePath = logs.ExePath;
        string session = logs.Session("2026.08.05_3-01-16");
        GameLogs.Append(session, "application", ("2026-08-05 03:02:00.000", "Info", GameLogs.NetworkGameCreate("Lighthouse")));

        var started = new List<(RaidEntry Raid, bool Replay)>();
        var ended = new List<RaidEntry>();
        bool folderFound = false;
        using var watcher = new RaidLifecycleWatcher(settings, m => folderFound |= m.Contains("active folder"));
        watcher.RaidStarted += (r, replay) => { lock (started) started.Add((r, replay)); };
        watcher.RaidEnded += r => { lock (ended) ended.Add(r); };
        watcher.Start();
        Assert.True(TestEnvironment.WaitUntil(() => folderFound));
        Thread.Sleep(500); // the first tick's baseline parse

        // GameStarted after the baseline should raise RaidStarted once, as a live start (replay
        // false) with no end yet.
        GameLogs.Append(session, "application", ("2026-08-05 03:04:00.000", "Info", GameLogs.GameStarted));
        Assert.True(TestEnvironment.WaitUntil(() => { lock (started) return started.Count == 1; }));
        var (raid, replay) = started[0];
        Assert.False(replay);
        Assert.Equal("Lighthouse", raid.Map);
        Assert.Null(raid.RaidEndUtc);
        Assert.Empty(ended);

        // The match-over notice in the other log file ends the raid, with an explicit end at its
        // timestamp.
        GameLogs.Append(session, "push-notifications", ("2026-08-05 03:30:00.000", "Info", GameLogs.MatchOver));
        Assert.True(TestEnvironment.WaitUntil(() => { lock (ended) return ended.Count == 1; }));
        Assert.True(ended[0].HasExplicitEnd);
        Assert.Equal(LocalToUtc("2026-08-05 03:30:00"), ended[0].RaidEndUtc);
    }

    [Fact]
    public void ArenaRefresh_GivesTheSessionsMatches_NewestFirst()
    {
        var logs = new GameLogs();
        string session = logs.Session("2026.01.10_20-00-00");
        GameLogs.Append(session, "application",
            ("2026-01-10 20:01:00.000", "Info", GameLogs.Scene("Arena_AirPit")),
            ("2026-01-10 20:02:00.000", "Info", GameLogs.GameStarted),
            ("2026-01-10 20:10:00.000", "Info", GameLogs.Menu),
            ("2026-01-10 20:11:00.000", "Info", GameLogs.Scene("Arena_Bowl")),
            ("2026-01-10 20:12:00.000", "Info", GameLogs.GameStarted));

        var matches = ArenaMatchHistoryCache.Refresh(new[] { logs.Root }).Where(m => m.SessionFolder == session).ToList();

        // Matches are numbered in log order and returned newest first; the last has no menu line
        // after it, so EndedLocal is null, while the first ends at the 20:10 menu line.
        Assert.Equal(new[] { (2, "Arena_Bowl"), (1, "Arena_AirPit") }, matches.Select(m => (m.MatchIndex, m.Map)));
        Assert.Equal(DateTime.Parse("2026-01-10 20:12:00"), matches[0].StartedLocal);
        Assert.Null(matches[0].EndedLocal);
        Assert.Equal(DateTime.Parse("2026-01-10 20:10:00"), matches[1].EndedLocal);
    }
}
