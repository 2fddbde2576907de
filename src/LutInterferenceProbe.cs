/*
 * Builds a one-line text report on what might be altering the desktop's colour output. The report
 * covers HDR and ACM state, the screen's ICC profile file, the status of the Windows Calibration
 * Loader task, which listed colour-tool processes are running, and how many display paths are
 * active. Each probe catches its own failures and reports a fallback instead of throwing, so
 * Diagnose always returns a string.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EFT_FPS_PLZ;

public static class LutInterferenceProbe
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetICMProfileW(IntPtr hdc, ref uint pBufSize, StringBuilder pszFilename);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;

    private static readonly string[] KnownColorTools = { "RadeonSoftware", "cncmd", "amdow", "DisplayCAL", "dispcalGUI", "LightBulb", "ColorSustainer", "flux" };

    public static string Diagnose()
    {
        bool hdr = false;
        // A failed read leaves the flag false, so "false" in the report can also mean the state
        // could not be read.
        try { hdr = WindowsDisplayControl.ReadHdrSummary().On; } catch { }
        bool acm = false;
        try { acm = WindowsDisplayControl.ReadAcmSummary().On; } catch { }
        string icc = ProbeIccProfile() ?? "(none)";
        string calLoader = ProbeCalibrationLoader();
        var tools = ProbeKnownColorTools();
        int paths = ProbeActivePathCount();
        return $"hdr={hdr} acm={acm} iccProfile='{icc}' " +
               $"calLoader={calLoader} processes=[{string.Join(",", tools)}] paths={paths}";
    }

    private static string? ProbeIccProfile()
    {
        var hdc = GetDC(IntPtr.Zero);
        // A null result is shown as "(none)" in the report.
        if (hdc == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(260);
            // GetICMProfileW overwrites the size through the ref parameter.
            uint size = 260;
            if (!GetICMProfileW(hdc, ref size, sb)) return null;
            var path = sb.ToString();
            // Only the file name is kept; for example "C:\...\sRGB.icm" becomes "sRGB.icm".
            return string.IsNullOrEmpty(path) ? null : Path.GetFileName(path);
        }
        catch { return null; }
        finally { ReleaseDC(IntPtr.Zero, hdc); }
    }

    private static string ProbeCalibrationLoader()
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe",
                "/Query /TN \"\\Microsoft\\Windows\\WindowsColorSystem\\Calibration Loader\" /FO LIST")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return "unknown";
            // Waits at most 500 ms so a slow schtasks call cannot stall the diagnosis, and kills
            // the process before reporting "timeout".
            if (!p.WaitForExit(500)) { try { p.Kill(); } catch { } return "timeout"; }
            var lines = p.StandardOutput.ReadToEnd().Split('\n');
            foreach (var line in lines)
            {
                // Takes the first "Key: Value" line whose key is Status, ignoring case, so a line
                // "Status:   Ready" yields "Ready".
                var idx = line.IndexOf(':');
                if (idx >= 0 && string.Equals(line.Substring(0, idx).Trim(), "Status", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(idx + 1).Trim();
            }
            return "unknown";
        }
        catch { return "unknown"; }
    }

    private static List<string> ProbeKnownColorTools()
    {
        var found = new List<string>();
        foreach (var name in KnownColorTools)
        {
            // A tool is added once however many instances of it are running.
            try { if (Process.GetProcessesByName(name).Length > 0) found.Add(name); } catch { }
        }
        return found;
    }

    private static int ProbeActivePathCount()
    {
        try
        {
            // A return of zero means success, and only then is the path count used.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var numPaths, out _) == 0)
                return (int)numPaths;
        }
        catch { }
        // -1 marks that the count could not be read.
        return -1;
    }
}
