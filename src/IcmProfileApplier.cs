using System.IO;
using System.Runtime.InteropServices;

namespace EFT_FPS_PLZ;

/// <summary>
/// Holds the captured default ramp and the ramp a profile last applied, so adjustments stack on the
/// profile and Restore can undo either path.
/// </summary>
public static class IcmProfileApplier
{
    private static ushort[]? _originalRamp;
    private static bool _captured;
    private static ushort[]? _activeBaseRamp;
    /// <summary>
    /// True while the last successful push went through MHC2; Restore uses it to pick which path to
    /// undo.
    /// </summary>
    private static bool _mhc2Active;
    /// <summary>
    /// Profiles above 4 MiB (4,194,304 bytes) are rejected before being read into memory.
    /// </summary>
    private const long MaxIccBytes = 4 * 1024 * 1024;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool GetDeviceGammaRamp(IntPtr hDC, [Out] ushort[] lpRamp);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool SetDeviceGammaRamp(IntPtr hDC, [In] ushort[] lpRamp);

    /// <summary>
    /// Runs at most once per process: after a successful read later calls return early, so the
    /// saved ramp stays the pre-change state. A failed GetDC or read leaves _captured false so the
    /// next call retries.
    /// </summary>
    public static void CaptureDefaultRamp()
    {
        if (_captured)
            return;

        // Three channels of 256 16-bit entries each, red then green then blue, as the gamma-ramp
        // API expects.
        var ramp = new ushort[3 * 256];
        var hdc = GetDC(IntPtr.Zero);
        if (hdc == IntPtr.Zero)
            return;
        try
        {
            if (GetDeviceGammaRamp(hdc, ramp))
            {
                _originalRamp = ramp;
                _captured = true;
            }
        }
        finally
        {
            // The DC was obtained for the whole screen, so it is released with the same null
            // window handle.
            ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    // Captures the default ramp once, then reads the profile's vcgt calibration curve. Order
    // matters: (1) try the classic gamma ramp; (2) if that push is rejected, retry the same ramp
    // through the MHC2 path (Mhc2ProfileApplier); (3) only if both fail, report why (including
    // the MHC2 failure detail) so the UI can show the user something useful.
    // Returns ok + a message to surface to the user (null on plain success).
    public static (bool ok, string? error) Apply(string icmPath)
    {
        try
        {
            if (!File.Exists(icmPath))
                return (false, "Profile not found: " + icmPath);
            var fileInfo = new FileInfo(icmPath);
            if (fileInfo.Length > MaxIccBytes)
                return (false, $"Profile too large ({fileInfo.Length} bytes); refusing to load");
            // Captured before the first push so the saved default is never a ramp this class
            // wrote.
            CaptureDefaultRamp();
            var vcgtRamp = ParseVcgtRamp(File.ReadAllBytes(icmPath));
            if (vcgtRamp == null)
                return (false, "Profile has no vcgt tag (no calibration LUT)");
            var result = PushRamp(vcgtRamp);
            if (result.ok)
            {
                _activeBaseRamp = vcgtRamp;
                _mhc2Active = false;
                return result;
            }
            var mhc2 = Mhc2ProfileApplier.Apply(vcgtRamp);
            if (mhc2.ok)
            {
                _activeBaseRamp = vcgtRamp;
                _mhc2Active = true;
                return (true, "applied via MHC2 (legacy gamma path was rejected: " + result.error + ")");
            }
            return (false, result.error + " | MHC2 fallback also failed: " + mhc2.error);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Clears the profile base first, so later adjustments start from a linear ramp even if the
    /// restore fails.
    /// </summary>
    public static (bool ok, string? error) Restore(bool blocking = false)
    {
        _activeBaseRamp = null;
        if (_mhc2Active)
        {
            var r = Mhc2ProfileApplier.Restore(blocking: blocking);
            _mhc2Active = false;
            return r;
        }
        if (_originalRamp == null)
            return (false, "No default ramp captured");
        return PushRamp(_originalRamp);
    }

    // Builds a gamma ramp on the fly from the active profile ramp (or a linear ramp when no
    // profile is applied) with gamma / contrast / brightness applied, then pushes it the same
    // way Apply does, falling back to MHC2 if the classic gamma path is rejected.
    public static (bool ok, string? error) ApplyAdjustment(double brightness, double contrast, double gamma)
    {
        CaptureDefaultRamp();
        if (gamma <= 0) gamma = 1.0;
        var baseRamp = _activeBaseRamp;
        var ramp = new ushort[3 * 256];
        for (int c = 0; c < 3; c++)
        {
            for (int i = 0; i < 256; i++)
            {
                // Each entry is normalised to 0..1: a profile value 32768 gives about 0.5, a
                // linear index 128 gives 128/255, about 0.502.
                double x = baseRamp != null ? (baseRamp[c * 256 + i] / 65535.0) : (i / 255.0);
                // Exponent 1/gamma, so gamma 2 lifts 0.25 to 0.5; gamma at or below zero was reset
                // to 1 to avoid dividing by zero.
                x = Math.Pow(x, 1.0 / gamma);
                // Contrast scales around mid-grey: with contrast 2, 0.75 becomes 1.0 and 0.25
                // becomes 0.
                x = (x - 0.5) * contrast + 0.5;
                x += brightness;
                // Clamped so the scale to 65535 below cannot overflow the ushort cast.
                if (x < 0) x = 0; else if (x > 1) x = 1;
                ramp[c * 256 + i] = (ushort)Math.Round(x * 65535.0);
            }
        }
        var result = PushRamp(ramp);
        if (result.ok)
        {
            // Only the MHC2 flag is cleared here; the profile base ramp is kept so the next
            // adjustment still builds on it.
            _mhc2Active = false;
            return result;
        }
        var mhc2 = Mhc2ProfileApplier.Apply(ramp);
        if (mhc2.ok)
        {
            _mhc2Active = true;
            return (true, "adjustment applied via MHC2 (legacy gamma path was rejected: " + result.error + ")");
        }
        return (false, result.error + " | MHC2 fallback also failed: " + mhc2.error);
    }

    // Shared push + readback used by both Apply and ApplyAdjustment. SetDeviceGammaRamp
    // succeeding only proves the call was accepted; the driver/OS may still discard the ramp,
    // so it is read back and compared against what was pushed.
    private static (bool ok, string? error) PushRamp(ushort[] ramp)
    {
        var hdc = GetDC(IntPtr.Zero);
        if (hdc == IntPtr.Zero)
            return (false, "GetDC returned null");
        try
        {
            if (!SetDeviceGammaRamp(hdc, ramp))
            {
                int err = Marshal.GetLastWin32Error();
                return (false, $"SetDeviceGammaRamp failed (Win32 {err}). Some Windows builds clamp ramps that deviate too much from linear; try a milder profile.");
            }

            // Small per-entry deviations are tolerated; only a larger number of clearly
            // different entries counts as the ramp having been discarded.
            var readback = new ushort[3 * 256];
            if (GetDeviceGammaRamp(hdc, readback))
            {
                int diffs = 0;
                for (int i = 0; i < 3 * 256; i++)
                {
                    // 256 is 1/256 of full scale; e.g. pushed 30000 read back as 30200 still
                    // counts as a match.
                    if (Math.Abs(readback[i] - ramp[i]) > 256) diffs++;
                }
                // More than 32 of the 768 entries off counts as discarded. A failed readback is
                // not treated as a failure.
                if (diffs > 32)
                {
                    return (false, "Gamma ramp set but the driver/OS discarded it. Likely causes: Win11 'Automatic color management' (Settings → Display → Color profile), NVIDIA Control Panel set to 'Use NVIDIA settings' under Adjust Desktop Color, or a calibration tool (DisplayCAL etc.) is locking the LUT. Digital Vibrance is unaffected.");
                }
            }
            return (true, null);
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    // ICC vcgt tag: "vcgt" + reserved(4) + type(4), then for type 0 (table): u16 channels,
    // u16 entryCount, u16 entrySize, then channels*entries samples; for type 1 (formula): per
    // channel three s15Fixed16 values (gamma, min, max). Both are turned into a 256-entry ramp.
    private static ushort[]? ParseVcgtRamp(byte[] icc)
    {
        // The ICC header is 128 bytes followed by a 4-byte tag count, so the tag table starts at
        // 132 with 12-byte entries of signature, offset, size.
        if (icc.Length < 132) return null;
        uint tagCount = ReadU32BE(icc, 128);
        int tagTable = 132;
        for (uint i = 0; i < tagCount; i++)
        {
            int entry = tagTable + (int)(i * 12);
            // Stops at a truncated tag table instead of reading past the buffer.
            if (entry + 12 > icc.Length) return null;
            if (icc[entry] != (byte)'v' || icc[entry + 1] != (byte)'c' || icc[entry + 2] != (byte)'g' || icc[entry + 3] != (byte)'t')
                continue;
            uint off = ReadU32BE(icc, entry + 4);
            uint size = ReadU32BE(icc, entry + 8);
            // Offset and size are unsigned, so a sum past the file length rejects the tag; only
            // the first vcgt entry is used.
            if (off + size > (uint)icc.Length) return null;
            return ParseVcgtData(icc, (int)off, (int)size);
        }
        return null;
    }

    private static ushort[]? ParseVcgtData(byte[] icc, int offset, int size)
    {
        // 12 bytes of signature, reserved and type plus at least the 6-byte table header.
        if (size < 18) return null;
        uint vcgtType = ReadU32BE(icc, offset + 8);
        return vcgtType switch
        {
            0 => ParseVcgtTable(icc, offset + 12, size - 12),
            1 => ParseVcgtFormula(icc, offset + 12),
            _ => null,
        };
    }

    private static ushort[]? ParseVcgtTable(byte[] icc, int dataOffset, int dataSize)
    {
        if (dataSize < 6) return null;
        int channels = ReadU16BE(icc, dataOffset);
        int entryCount = ReadU16BE(icc, dataOffset + 2);
        int entrySize = ReadU16BE(icc, dataOffset + 4);
        if (channels != 3 || (entrySize != 1 && entrySize != 2)) return null;
        var ramp = new ushort[3 * 256];
        int dataStart = dataOffset + 6;
        for (int c = 0; c < 3; c++)
        {
            for (int i = 0; i < 256; i++)
            {
                // Other table sizes are resampled by nearest-lower index: with 1024 entries, i=255
                // reads entry 1023 and i=1 reads entry 4.
                int srcIndex = entryCount == 256
                    ? i
                    : (int)((long)i * (entryCount - 1) / 255);
                int src = dataStart + (c * entryCount + srcIndex) * entrySize;
                // Each sample is bounds-checked against the whole file, so a short table fails
                // rather than throwing.
                if (src + entrySize > icc.Length) return null;
                ushort v = entrySize == 2
                    ? (ushort)((icc[src] << 8) | icc[src + 1])
                    : (ushort)(icc[src] * 257); // 255 -> 65535
                ramp[c * 256 + i] = v;
            }
        }
        return ramp;
    }

    private static ushort[]? ParseVcgtFormula(byte[] icc, int dataOffset)
    {
        // Three channels times three 4-byte fixed-point values is 36 bytes.
        if (dataOffset + 36 > icc.Length) return null;
        var ramp = new ushort[3 * 256];
        for (int c = 0; c < 3; c++)
        {
            double gamma = ReadS1516BE(icc, dataOffset + c * 12);
            double vmin = ReadS1516BE(icc, dataOffset + c * 12 + 4);
            double vmax = ReadS1516BE(icc, dataOffset + c * 12 + 8);
            // A non-positive gamma falls back to a straight line between vmin and vmax.
            if (gamma <= 0) gamma = 1;
            for (int i = 0; i < 256; i++)
            {
                double x = i / 255.0;
                double y = vmin + (vmax - vmin) * Math.Pow(x, gamma);
                if (y < 0) y = 0; else if (y > 1) y = 1;
                ramp[c * 256 + i] = (ushort)Math.Round(y * 65535.0);
            }
        }
        return ramp;
    }

    private static uint ReadU32BE(byte[] b, int o) => (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
    private static int ReadU16BE(byte[] b, int o) => (b[o] << 8) | b[o + 1];
    /// <summary>
    /// Signed 15.16 fixed point: 0x00028000 reads as 2.5, and the int cast makes the top bit a
    /// negative sign.
    /// </summary>
    private static double ReadS1516BE(byte[] b, int o) => (int)ReadU32BE(b, o) / 65536.0;
}
