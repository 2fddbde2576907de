using System.Management;

namespace EFT_FPS_PLZ;

public static class GpuVendorDetector
{
    private static bool? _hasNvidia;

    /// <summary>Asked of WMI once per process; a failed query counts as no NVIDIA GPU.</summary>
    public static bool HasNvidiaGpu()
    {
        if (_hasNvidia is bool known) return known;
        bool found = false;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID FROM Win32_VideoController WHERE PNPDeviceID LIKE 'PCI\\\\VEN_10DE%'");
            using var results = searcher.Get();
            found = results.Count > 0;
        }
        catch { }
        _hasNvidia = found;
        return found;
    }
}
