using System.Diagnostics;
using System.Runtime.CompilerServices;

// The app's caches and settings are single files, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EFT_FPS_PLZ.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the user's folders at a fresh temp folder before any app type reads them. On Linux
    /// GetFolderPath returns "" for a folder that does not exist, so they are created first.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        string home = NewTempDir();
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "eft-fps-plz-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    /// <summary>Starts a copy of /bin/sleep under the given process name.</summary>
    public static Process StartNamedProcess(string name)
    {
        string exe = Path.Combine(NewTempDir(), name);
        File.Copy("/bin/sleep", exe);
        return Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false })!;
    }

    public static void Kill(Process p)
    {
        try { p.Kill(); p.WaitForExit(5000); } catch { }
        p.Dispose();
    }

    /// <summary>The game's settings folder, emptied and filled with these files.</summary>
    public static string WriteGameSettings(string game, Dictionary<string, string> files)
    {
        string folder = EftSettingsManager.GetSettingsFolder(game);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }
}

/// <summary>
/// A game install with a Logs folder, whose session folders and log files a test writes line by
/// line in the game's format.
/// </summary>
internal sealed class GameLogs
{
    public const string Version = "1.0.0.5.42334";

    public GameLogs()
    {
        GameDir = TestEnvironment.NewTempDir();
        Root = Path.Combine(GameDir, "Logs");
        Directory.CreateDirectory(Root);
    }

    public string GameDir { get; }
    public string Root { get; }
    public string ExePath => Path.Combine(GameDir, "EscapeFromTarkov.exe");

    /// <summary>Creates <c>log_&lt;stamp&gt;_&lt;version&gt;</c>, stamp like 2025.12.18_12-28-14.</summary>
    public string Session(string stamp)
    {
        string folder = Path.Combine(Root, $"log_{stamp}_{Version}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Appends lines "time|version|level|kind|message" to the folder's log of that kind.</summary>
    public static void Append(string folder, string kind, params (string Time, string Level, string Message)[] lines)
    {
        string file = Path.Combine(folder, $"{Path.GetFileName(folder)[4..]} {kind}_000.log");
        File.AppendAllLines(file, lines.Select(l => l.Level == "" ? l.Message : $"{l.Time}|{Version}|{l.Level}|{kind}|{l.Message}"));
        // Some file systems keep coarse times; the parse stamps must see each write as newer.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref _writes)));
    }

    private static int _writes;

    public static string NetworkGameCreate(string map) =>
        $"TRACE-NetworkGameCreate profileStatus: 'Profileid: 6a1b, Status: Busy, RaidMode: Online, Ip: game-server, Port: 17000, Location: {map}, Sid: s1, GameMode: deathmatch, shortId: ABC123'";

    public static string Scene(string map) => $"scene preset path:maps/{map.ToLowerInvariant()}_preset.bundle rcid:{map}.scenespreset.asset";

    public const string GameStarted = "GameStarted:110.54(11.72) real:121.37(12.02) diff:10.83";
    public const string MatchOver = "Got notification | UserMatchOver";
    public const string Menu = "SelectProfile ProfileId:6a1b AccountId:1";
}
