/*
 * Counts how many active displays show a given advanced-color bit pattern. GetActivePaths sizes
 * the path and mode arrays, then fills them with QueryDisplayConfig. ReadAdvancedColorBits asks
 * DisplayConfigGetDeviceInfo for each path target's advanced color info and tests its value bits.
 * The HDR and ACM readers differ only in their mask and expected pattern.
 */
using System.Runtime.InteropServices;

namespace EFT_FPS_PLZ;

/// <summary>
/// Reads Windows' HDR and automatic color management state of the active displays through the
/// display configuration API.
/// </summary>
public static class WindowsDisplayControl
{
    /// <summary>
    /// Limits both the sizing and the query to paths in use.
    /// </summary>
    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO = 9;

    /// <summary>
    /// Windows' locally unique id: low 32 bits, then signed high 32 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// Arrays of this are filled by field layout, so field order and sizes must match the native
    /// DISPLAYCONFIG_PATH_INFO; only the adapter and id fields are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public LUID sourceAdapterId;
        public uint sourceId;
        public uint sourceModeInfoIdx;
        public uint sourceStatusFlags;
        public LUID targetAdapterId;
        public uint targetId;
        public uint targetModeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshRateNumerator;
        public uint refreshRateDenominator;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint targetStatusFlags;
        public uint flags;
    }

    /// <summary>64 bytes, 8-aligned, as DISPLAYCONFIG_MODE_INFO; its contents are not read.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        /// <summary>
        /// Eight ulongs give the 64-byte size and the 8-byte alignment.
        /// </summary>
        public ulong a, b, c, d, e, f, g, h;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
    {
        /// <summary>
        /// Type and size form the request header; size must be this struct's marshalled size.
        /// </summary>
        public int type;
        public int size;
        public LUID adapterId;
        public uint id;
        /// <summary>
        /// Bit flags; bit 1 and bit 2 are the ones tested below.
        /// </summary>
        public uint value;
        public uint colorEncoding;
        public uint bitsPerColorChannel;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO requestPacket);

    /// <summary>The active display paths: each source's adapter and id, and its target's.</summary>
    internal static List<(LUID SourceAdapter, uint SourceId, LUID TargetAdapter, uint TargetId)> GetActivePaths()
    {
        // A nonzero return is a Win32 error and throws rather than yielding an empty list.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount) != 0)
            throw new InvalidOperationException("GetDisplayConfigBufferSizes failed");
        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
        // The counts go by ref and may come back lower than the sizes asked for.
        int err = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
        if (err != 0) throw new InvalidOperationException($"QueryDisplayConfig failed (Win32 {err})");
        // Take trims the arrays to the number of paths actually written.
        return paths.Take((int)pathCount)
            .Select(p => (p.sourceAdapterId, p.sourceId, p.targetAdapterId, p.targetId))
            .ToList();
    }

    /// <summary>
    /// HDR is the advancedColorEnabled bit (1) of each display's advanced color info with
    /// wideColorEnforced (2) clear; both set is SDR with automatic color management.
    /// </summary>
    public static (string Summary, bool On) ReadHdrSummary() => ReadAdvancedColorBits(1u << 1 | 1u << 2, 1u << 1, "HDR");

    /// <summary>Automatic color management is the wideColorEnforced bit (2).</summary>
    public static (string Summary, bool On) ReadAcmSummary() => ReadAdvancedColorBits(1u << 2, 1u << 2, "ACM");

    private static (string Summary, bool On) ReadAdvancedColorBits(uint mask, uint expected, string label)
    {
        int on = 0, total = 0;
        foreach (var path in GetActivePaths())
        {
            var info = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
            {
                type = DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO,
                size = Marshal.SizeOf<DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO>(),
                adapterId = path.TargetAdapter,
                id = path.TargetId,
            };
            // A display whose info can't be read is left out of the total.
            if (DisplayConfigGetDeviceInfo(ref info) != 0) continue;
            total++;
            // For HDR the mask is 6 and the expected value 2: a value of 3 gives 3 & 6 = 2 and
            // counts, while 7 gives 6 and doesn't.
            if ((info.value & mask) == expected) on++;
        }
        // On is true when at least one display matches; with no readable displays the text reads
        // "0 of 0" and On is false.
        return ($"{label} on for {on} of {total} display(s)", on > 0);
    }
}
