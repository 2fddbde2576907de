using System.Diagnostics;

namespace EFT_FPS_PLZ;

/// <summary>
/// Detects overlay/FPS-capture software that can prevent PresentMon from getting clean
/// per-frame present-mode data from DXGI, which can leave HIF% at 0.00 even when
/// exclusive fullscreen is engaged.
///
/// Processes treated as DXGI hazards:
/// <list type="bullet">
/// <item>MSI Afterburner / RivaTuner (RTSS): inject a graphics hook into DXGI.</item>
/// <item>HWiNFO: hook mechanism via its shared-memory OSD.</item>
/// <item>NVIDIA GeForce Experience overlay (Share / NVIDIA Overlay): its in-game
///       overlay wraps the game's present calls.</item>
/// <item>Benchmarking tools (GPU-Z).</item>
/// </list>
/// </summary>
public static class FlipBlockerScanner
{
    /// <summary>
    /// Each entry: (process names without .exe, reason key for localized hover tooltip).
    /// Multiple exe names can share a reason key when a tool ships helper processes.
    /// </summary>
    private static readonly (string[] Names, string ReasonKey)[] BlockerList =
    {
        (new[] { "MSIAfterburner" }, "BlockerAfterburner"),
        (new[] { "RTSS", "RivaTunerStatisticsServer", "EncoderServer" }, "BlockerRTSS"),
        (new[] { "HWiNFO64", "HWiNFO32" }, "BlockerHwinfo"),
        (new[] { "NVIDIA Share", "NVIDIA Overlay" }, "BlockerGfeOverlay"),
        (new[] { "GPU-Z" }, "BlockerBenchmark"),
    };

    /// <summary>A known blocker process that is currently running, along with the localized reason key.</summary>
    public class Blocker
    {
        public string ProcessName { get; set; } = "";
        public int Pid { get; set; }
        public string ReasonKey { get; set; } = "";
    }

    /// <summary>
    /// Scan for known-blocker processes by calling Process.GetProcessesByName for each
    /// candidate name.
    /// </summary>
    public static List<Blocker> Scan()
    {
        var found = new List<Blocker>();
        foreach (var (names, reason) in BlockerList)
        {
            foreach (var name in names)
            {
                // GetProcessesByName returns an empty array when nothing matches, so a tool that
                // isn't running simply adds no entries.
                Process[] procs = Process.GetProcessesByName(name);
                foreach (var p in procs)
                {
                    try
                    {
                        // Report the .exe name for the UI, as users see it in Task Manager.
                        found.Add(new Blocker { ProcessName = p.ProcessName + ".exe", Pid = p.Id, ReasonKey = reason });
                    }
                    catch
                    {
                        // Access-denied on Process.ProcessName is theoretically possible
                        // for elevated processes in some edge cases; skip rather than crash.
                    }
                    finally
                    {
                        // Every returned Process holds a handle, so each one is disposed whether
                        // or not reading its name succeeded.
                        p.Dispose();
                    }
                }
            }
        }
        // Deduplicate by pid.
        return found.GroupBy(b => b.Pid).Select(g => g.First()).ToList();
    }
}
