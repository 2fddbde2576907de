using System.Diagnostics;

namespace EFT_FPS_PLZ;

/// <summary>
/// Polls every 2 s for the process named Settings.SelectedGame: captures its exe path into the
/// game's profile and applies the profile's saved tune once per game process.
/// </summary>
public sealed class ProcessMonitor
{
    private readonly Settings _settings;
    private readonly object _pollLock = new();
    private System.Threading.Timer? _timer;
    private int _tunedPid;

    /// <summary>Raised, from the polling thread, when the game's exe path is first seen or changes.</summary>
    public event EventHandler<GameProfile>? ExePathCaptured;

    public ProcessMonitor(Settings settings) => _settings = settings;

    /// <summary>0 while the game is not running.</summary>
    public int GamePid { get; private set; }

    public bool IsGameRunning => GamePid != 0;

    public void Start()
    {
        Stop();
        _timer = new System.Threading.Timer(_ => Poll(), null, 0, 2000);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Poll()
    {
        if (!Monitor.TryEnter(_pollLock)) return;
        try
        {
            string name = _settings.SelectedGame;
            var procs = Process.GetProcessesByName(name);
            var game = procs.FirstOrDefault(p => !p.HasExited);
            foreach (var p in procs) if (p != game) p.Dispose();
            if (game == null)
            {
                GamePid = 0;
                return;
            }
            using (game)
            {
                GamePid = game.Id;
                var profile = _settings.GetProfile(name);
                string? exePath = null;
                try { exePath = game.MainModule?.FileName; } catch { }
                if (!string.IsNullOrEmpty(exePath) && !string.Equals(exePath, profile.ExePath, StringComparison.OrdinalIgnoreCase))
                {
                    profile.ExePath = exePath;
                    _settings.Save();
                    ExePathCaptured?.Invoke(this, profile);
                }
                if (_tunedPid != game.Id)
                {
                    _tunedPid = game.Id;
                    if (profile.TunedAffinity is AffinityMode mode)
                    {
                        ApplyCustomAffinity(CpuInfo.Detect().GetAffinityMask(mode, profile.ExcludeCore0, true));
                        ApplyCustomPriority(profile.HighPriority);
                    }
                }
            }
        }
        catch { }
        finally { Monitor.Exit(_pollLock); }
    }

    /// <summary>Sets the running game's processor affinity; nothing when the game is not running.</summary>
    public void ApplyCustomAffinity(long mask)
    {
        if (GamePid == 0 || mask == 0) return;
        try
        {
            using var p = Process.GetProcessById(GamePid);
            p.ProcessorAffinity = (IntPtr)mask;
        }
        catch { }
    }

    public void ApplyCustomPriority(bool high)
    {
        if (GamePid == 0) return;
        try
        {
            using var p = Process.GetProcessById(GamePid);
            p.PriorityClass = high ? ProcessPriorityClass.High : ProcessPriorityClass.Normal;
        }
        catch { }
    }

    /// <summary>
    /// Running processes that look like games, best first, each with its known display name or its
    /// process name: the choices of the main window's game picker.
    /// </summary>
    public static List<(string ProcessName, string DisplayName)> ListRunningGames()
    {
        var games = new List<(string ProcessName, string DisplayName, int Score)>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    string exePath = "";
                    try { exePath = p.MainModule?.FileName ?? ""; } catch { }
                    int score = GameDetector.ScoreProcess(p.ProcessName, exePath, p.MainWindowHandle != IntPtr.Zero, p.WorkingSet64);
                    if (score > 0)
                        games.Add((p.ProcessName, GameDetector.GetKnownDisplayName(p.ProcessName) ?? p.ProcessName, score));
                }
                catch { }
            }
        }
        return games
            .GroupBy(g => g.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(g => g.Score)
            .Select(g => (g.ProcessName, g.DisplayName))
            .ToList();
    }
}
