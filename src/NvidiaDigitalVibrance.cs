using System;
using System.Linq;
using NvAPIWrapper;
using NvAPIWrapper.Display;

namespace EFT_FPS_PLZ;

/// <summary>
/// Drives NVIDIA Digital Vibrance via NvAPIWrapper.
///
/// Range correction: the native level range differs per display, so callers work
/// in 0..100 user space, which is converted to each display's native range at set time.
/// </summary>
public static class NvidiaDigitalVibrance
{
    /// <summary>
    /// Static for the process lifetime and never cleared. Once set, later captures cannot replace
    /// it.
    /// </summary>
    private static int[]? _capturedDefault; // native DV level of each display, in display order, at first capture

    /// <summary>
    /// Captures the current DV level on first call. Subsequent calls are no-ops,
    /// so the captured value represents the genuine pre-LUT state by design.
    /// </summary>
    public static bool CaptureDefault()
    {
        if (!GpuVendorDetector.HasNvidiaGpu()) return false;
        try
        {
            NVIDIA.Initialize();
            var display = Display.GetDisplays().FirstOrDefault();
            if (display == null) return false;
            // Each display's own level is recorded, so Restore writes every display back to its own
            // native value.
            if (_capturedDefault == null)
            {
                _capturedDefault = Display.GetDisplays().Select(d => d.DigitalVibranceControl.CurrentLevel).ToArray();
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the current native DV level of the first display.
    /// Returns null if NVIDIA is not present or the driver call fails.
    /// </summary>
    public static int? GetCurrent()
    {
        if (!GpuVendorDetector.HasNvidiaGpu()) return null;
        try
        {
            NVIDIA.Initialize();
            var display = Display.GetDisplays().FirstOrDefault();
            return display?.DigitalVibranceControl.CurrentLevel;
        }
        catch { return null; }
    }

    /// <summary>
    /// Sets DV on all connected displays. <paramref name="userLevel0To100"/> is the
    /// user-space value: 0 = lowest the display supports, 100 = highest.
    /// Internally mapped onto each display's native range.
    /// </summary>
    public static (bool ok, string? err) SetLevel(int userLevel0To100)
    {
        if (!GpuVendorDetector.HasNvidiaGpu()) return (false, "No NVIDIA GPU detected");
        try
        {
            NVIDIA.Initialize();
            var displays = Display.GetDisplays();
            if (displays.Length == 0) return (false, "No displays detected");

            // Out-of-range user values are clamped, not rejected.
            int u = Math.Clamp(userLevel0To100, 0, 100);
            foreach (var d in displays)
            {
                var dvc = d.DigitalVibranceControl;
                // A reported maximum of 0 is treated as 100. Example: min 0, max 63, user 50 gives
                // 0 + Round(31.5) = 32 (ties round to even).
                int max = dvc.MaximumLevel == 0 ? 100 : dvc.MaximumLevel;
                int min = dvc.MinimumLevel;
                int actual = min + (int)Math.Round((max - min) * (u / 100.0));
                dvc.CurrentLevel = actual;
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static (bool ok, string? err) Restore()
    {
        // A capture must have happened first. The stored values are native levels, not 0..100
        // user values.
        if (_capturedDefault == null) return (false, "No default captured");
        if (!GpuVendorDetector.HasNvidiaGpu()) return (false, "No NVIDIA GPU detected");
        try
        {
            NVIDIA.Initialize();
            var displays = Display.GetDisplays();
            // With no displays the loop does nothing and the result is still success. A display
            // added after the capture has no recorded level and is left as it is.
            for (int i = 0; i < displays.Length && i < _capturedDefault.Length; i++)
            {
                displays[i].DigitalVibranceControl.CurrentLevel = _capturedDefault[i];
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
