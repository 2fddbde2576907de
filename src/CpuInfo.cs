using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EFT_FPS_PLZ;

/// <summary>
/// The CPU's topology: each core's logical-processor mask and efficiency class, and each L3
/// cache's mask (one L3 per CCD on AMD). Only processor group 0 is covered, as a long mask holds.
/// </summary>
public sealed class CpuInfo
{
    private readonly List<(long Mask, int EfficiencyClass)> _cores;
    private readonly List<long> _l3Masks;

    public CpuInfo(CpuVendor vendor, IEnumerable<(long Mask, int EfficiencyClass)> cores, IEnumerable<long> l3Masks)
    {
        Vendor = vendor;
        // Core 0 is the core holding the lowest logical processor.
        _cores = cores.Where(c => c.Mask != 0).OrderBy(c => (ulong)(c.Mask & -c.Mask)).ToList();
        _l3Masks = l3Masks.ToList();
    }

    public CpuVendor Vendor { get; }

    public bool HasHybridArchitecture => _cores.Select(c => c.EfficiencyClass).Distinct().Count() > 1;

    public int CCDCount => Vendor == CpuVendor.AMD ? Math.Max(1, _l3Masks.Count) : 1;

    public long GetAffinityMask(AffinityMode mode, bool excludeCore0, bool includeSmt)
    {
        int topClass = _cores.Count > 0 ? _cores.Max(c => c.EfficiencyClass) : 0;
        // A CCD that the CPU does not have leaves the cores unfiltered.
        long ccd = mode switch
        {
            AffinityMode.CCD0Only when _l3Masks.Count > 0 => _l3Masks[0],
            AffinityMode.CCD1Only when _l3Masks.Count > 1 => _l3Masks[1],
            _ => -1L,
        };
        long mask = 0;
        for (int i = excludeCore0 ? 1 : 0; i < _cores.Count; i++)
        {
            var (coreMask, efficiencyClass) = _cores[i];
            if (mode == AffinityMode.PerfCoresOnly && efficiencyClass != topClass) continue;
            long threads = coreMask & ccd;
            if (threads == 0) continue;
            mask |= includeSmt ? threads : threads & -threads;
        }
        return mask;
    }

    /// <summary>
    /// The real CPU on Windows. Where the topology cannot be read, every logical processor counts
    /// as one core of one class sharing one L3.
    /// </summary>
    public static CpuInfo Detect()
    {
        var vendor = CpuVendor.Unknown;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            vendor = (key?.GetValue("VendorIdentifier") as string) switch
            {
                "GenuineIntel" => CpuVendor.Intel,
                "AuthenticAMD" => CpuVendor.AMD,
                _ => CpuVendor.Unknown,
            };
        }
        catch { }

        var cores = new List<(long, int)>();
        var l3 = new List<long>();
        try { ReadTopology(cores, l3); }
        catch { cores.Clear(); l3.Clear(); }

        if (cores.Count == 0)
        {
            int count = Math.Min(Environment.ProcessorCount, 64);
            for (int i = 0; i < count; i++) cores.Add((1L << i, 0));
            l3.Add(count == 64 ? -1L : (1L << count) - 1);
        }
        return new CpuInfo(vendor, cores, l3);
    }

    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;
    private const int RelationAll = 0xffff;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

    /// <summary>
    /// Walks SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX records: Relationship at 0 and Size at 4;
    /// a PROCESSOR_RELATIONSHIP has EfficiencyClass at 9 and its first mask at 32 (group at 40), a
    /// CACHE_RELATIONSHIP has Level at 8 and its first mask at 40 (group at 48).
    /// </summary>
    private static void ReadTopology(List<(long, int)> cores, List<long> l3)
    {
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref length);
        if (length == 0) return;
        IntPtr buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationAll, buffer, ref length)) return;
            for (int offset = 0; offset < length;)
            {
                IntPtr rec = buffer + offset;
                int relationship = Marshal.ReadInt32(rec, 0);
                int size = Marshal.ReadInt32(rec, 4);
                if (size <= 0) break;
                if (relationship == RelationProcessorCore && Marshal.ReadInt16(rec, 40) == 0)
                    cores.Add((Marshal.ReadInt64(rec, 32), Marshal.ReadByte(rec, 9)));
                else if (relationship == RelationCache && Marshal.ReadByte(rec, 8) == 3 && Marshal.ReadInt16(rec, 48) == 0)
                    l3.Add(Marshal.ReadInt64(rec, 40));
                offset += size;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
