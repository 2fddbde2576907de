using System.Runtime.InteropServices;

namespace EFT_FPS_PLZ;

/// <summary>
/// Applies a gamma ramp as an MHC2 color profile where the classic gamma-ramp call is refused:
/// builds the profile, installs it and makes it the default of every active display.
/// </summary>
public static class Mhc2ProfileApplier
{
    /// <summary>
    /// Scope value passed to the association calls: the current user.
    /// </summary>
    private const int WCS_PROFILE_MANAGEMENT_SCOPE_CURRENT_USER = 1;
    /// <summary>
    /// Guards Associations and _installed; Apply and a blocking Restore never overlap.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Every association made, so RemoveAll undoes exactly these.
    /// </summary>
    private static readonly List<(WindowsDisplayControl.LUID Adapter, uint SourceId)> Associations = new();
    private static bool _installed;

    private static readonly string ProfilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EFT_FPS_PLZ", "EFT_FPS_PLZ_MHC2.icm");

    /// <summary>
    /// Association calls take the file name; install takes the full path.
    /// </summary>
    private static string ProfileName => Path.GetFileName(ProfilePath);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InstallColorProfileW(string? machineName, string profileName);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UninstallColorProfileW(string? machineName, string profileName, bool delete);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
    private static extern int ColorProfileAddDisplayAssociation(int scope, string profileName, WindowsDisplayControl.LUID targetAdapterId,
        uint sourceId, bool setAsDefault, bool associateAsAdvancedColor);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
    private static extern int ColorProfileRemoveDisplayAssociation(int scope, string profileName, WindowsDisplayControl.LUID targetAdapterId,
        uint sourceId, bool dissociateAdvancedColor);

    public static (bool ok, string? error) Apply(ushort[] ramp)
    {
        lock (Lock)
        {
            try
            {
                // Clears any previous profile so a repeated Apply replaces it.
                RemoveAll();
                Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
                File.WriteAllBytes(ProfilePath, Mhc2ProfileBuilder.Build(ramp, "EFT FPS PLZ MHC2"));
                if (!InstallColorProfileW(null, ProfilePath))
                    return (false, $"InstallColorProfile failed (Win32 {Marshal.GetLastWin32Error()})");
                // Set before associating so every failure path below also uninstalls.
                _installed = true;
                foreach (var path in WindowsDisplayControl.GetActivePaths())
                {
                    int hr = ColorProfileAddDisplayAssociation(WCS_PROFILE_MANAGEMENT_SCOPE_CURRENT_USER, ProfileName,
                        path.SourceAdapter, path.SourceId, setAsDefault: true, associateAsAdvancedColor: false);
                    // One failing display rolls back all displays.
                    if (hr != 0) { RemoveAll(); return (false, $"ColorProfileAddDisplayAssociation failed (0x{hr:X8})"); }
                    Associations.Add((path.SourceAdapter, path.SourceId));
                }
                // No active display counts as failure and uninstalls the profile.
                if (Associations.Count > 0) return (true, null);
                RemoveAll();
                return (false, "No active displays");
            }
            catch (Exception ex) { RemoveAll(); return (false, ex.Message); }
        }
    }

    /// <summary>
    /// Removes the associations and uninstalls the profile; blocking false does so on a background
    /// task and returns at once.
    /// </summary>
    public static (bool ok, string? error) Restore(bool blocking)
    {
        if (!blocking)
        {
            // Returns success at once; the real result of the background restore is discarded.
            Task.Run(() => Restore(blocking: true));
            return (true, null);
        }
        lock (Lock)
        {
            try { return RemoveAll(); }
            catch (Exception ex) { return (false, ex.Message); }
        }
    }

    private static (bool ok, string? error) RemoveAll()
    {
        string? error = null;
        // Keeps removing after a failure; the last error is reported.
        foreach (var (adapter, sourceId) in Associations)
        {
            int hr = ColorProfileRemoveDisplayAssociation(WCS_PROFILE_MANAGEMENT_SCOPE_CURRENT_USER, ProfileName, adapter, sourceId, false);
            if (hr != 0) error = $"ColorProfileRemoveDisplayAssociation failed (0x{hr:X8})";
        }
        Associations.Clear();
        if (_installed && !UninstallColorProfileW(null, ProfileName, true))
            error ??= $"UninstallColorProfile failed (Win32 {Marshal.GetLastWin32Error()})";
        // Cleared even on failure, so a later call won't retry this uninstall.
        _installed = false;
        return (error == null, error);
    }
}
