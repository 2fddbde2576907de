using System.Management;
using System.Text.RegularExpressions;
using NvAPIWrapper;
using NvAPIWrapper.DRS;

namespace EFT_FPS_PLZ;

public static class NvidiaSettings
{
    private const uint RebarFeatureSettingId = 0x000F00BA;
    private const ulong SmallBarBytes = 256UL * 1024 * 1024;

    public sealed record GameProfileState(bool DeviceTypeRebar);

    /// <summary>
    /// Enabled when a memory range assigned to the NVIDIA GPU is larger than the classic 256 MiB
    /// BAR; otherwise Supported for an RTX 30 series or newer card, else Unsupported.
    /// </summary>
    public static ReBarStatus GetReBarStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\VEN_10DE%'");
            var status = ReBarStatus.Unsupported;
            foreach (ManagementObject gpu in searcher.Get())
            {
                using (gpu)
                {
                    // The card's audio and USB functions share its vendor id but have neither a
                    // large range nor an RTX model name.
                    foreach (ManagementObject range in gpu.GetRelated("Win32_DeviceMemoryAddress"))
                    {
                        using (range)
                        {
                            ulong start = Convert.ToUInt64(range["StartingAddress"]);
                            ulong end = Convert.ToUInt64(range["EndingAddress"]);
                            if (end >= start && end - start + 1 > SmallBarBytes) return ReBarStatus.Enabled;
                        }
                    }
                    if (IsRtx30OrNewer(gpu["Name"]?.ToString() ?? "")) status = ReBarStatus.Supported;
                }
            }
            return status;
        }
        catch { return ReBarStatus.Unknown; }
    }

    private static bool IsRtx30OrNewer(string name)
    {
        var m = Regex.Match(name, @"RTX\s*(\d{2})\d{2}", RegexOptions.IgnoreCase);
        return m.Success && int.Parse(m.Groups[1].Value) >= 30;
    }

    /// <summary>
    /// Reads the driver profile of this exe; DeviceTypeRebar is true when its rBAR feature setting
    /// is 1. A missing profile or setting means off. Throws when the driver cannot be read.
    /// </summary>
    public static GameProfileState ReadGameProfileState(string exeName)
    {
        NVIDIA.Initialize();
        using var session = DriverSettingsSession.CreateAndLoad();
        var profile = session.FindApplicationProfile(exeName);
        if (profile == null) return new GameProfileState(false);
        var setting = profile.GetSetting(RebarFeatureSettingId);
        if (setting == null) return new GameProfileState(false);
        return new GameProfileState(Convert.ToUInt32(setting.CurrentValue) == 1);
    }
}
