using System.Management;

namespace EFT_FPS_PLZ;

public static class DriveTypeDetector
{
    /// <summary>
    /// Whether the drive holding this path spins: the partition of its drive letter gives the disk
    /// number, whose MediaType is 3 for an HDD, 4 for an SSD and 5 for SCM; 0 (unspecified) falls
    /// back to the spindle speed. Null when unknown.
    /// </summary>
    public static bool? IsRotational(string path)
    {
        try
        {
            string root = Path.GetPathRoot(path) ?? "";
            if (root.Length < 2 || root[1] != ':' || !char.IsAsciiLetter(root[0])) return null;
            char letter = char.ToUpperInvariant(root[0]);

            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            uint? diskNumber = null;
            using (var partitions = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition")))
            {
                foreach (ManagementObject part in partitions.Get())
                {
                    using (part)
                    {
                        if (char.ToUpperInvariant(Convert.ToChar(part["DriveLetter"] ?? '\0')) == letter)
                            diskNumber = Convert.ToUInt32(part["DiskNumber"]);
                    }
                }
            }
            if (diskNumber == null) return null;

            using var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, MediaType, SpindleSpeed FROM MSFT_PhysicalDisk"));
            foreach (ManagementObject disk in disks.Get())
            {
                using (disk)
                {
                    if (disk["DeviceId"]?.ToString() != diskNumber.ToString()) continue;
                    return Convert.ToUInt16(disk["MediaType"]) switch
                    {
                        3 => true,
                        4 or 5 => false,
                        0 => Convert.ToUInt32(disk["SpindleSpeed"] ?? 0u) > 0,
                        _ => null,
                    };
                }
            }
            return null;
        }
        catch { return null; }
    }
}
