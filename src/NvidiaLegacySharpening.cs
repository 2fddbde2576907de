using Microsoft.Win32;

namespace EFT_FPS_PLZ;

/// <summary>
/// Toggles legacy sharpening on the NVIDIA driver by setting the FTS
/// "EnableGR535" DWORD to 0.
///
/// Writes go to all three known FTS paths.
/// </summary>
public static class NvidiaLegacySharpening
{
    private static readonly string[] Paths = new[]
    {
        @"SYSTEM\CurrentControlSet\Services\nvlddmkm\FTS",
        @"SYSTEM\ControlSet001\Services\nvlddmkm\Parameters\FTS",
        @"SYSTEM\CurrentControlSet\Services\nvlddmkm\Parameters\FTS",
    };

    private const string ValueName = "EnableGR535";

    /// <summary>
    /// Any missing key or value, a value that is not an int, a non-zero value, or an exception on
    /// any path makes the result false.
    /// </summary>
    public static bool IsApplied()
    {
        // Considered "applied" only when EVERY known path carries EnableGR535 = 0.
        foreach (var path in Paths)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return false;
                var v = key.GetValue(ValueName);
                if (v is not int i || i != 0) return false;
            }
            catch { return false; }
        }
        return true;
    }

    public static (bool ok, string? err) Apply()
    {
        int written = 0;
        foreach (var path in Paths)
        {
            try
            {
                // CreateSubKey creates any missing path, so after a full success every path
                // exists. Writing under HKLM can throw without sufficient rights, and that path
                // then counts as not written.
                using var key = Registry.LocalMachine.CreateSubKey(path, writable: true);
                if (key == null) continue;
                key.SetValue(ValueName, 0, RegistryValueKind.DWord);
                written++;
            }
            catch { /* tolerate; we check the result below */ }
        }
        // Paths already written are left as they are when the total falls short.
        if (written != Paths.Length) return (false, $"Legacy sharpening: only {written}/{Paths.Length} keys written");
        return (true, "Legacy sharpening enabled");
    }

    public static (bool ok, string? err) Remove()
    {
        int removed = 0, failed = 0;
        foreach (var path in Paths)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path, writable: true);
                if (key == null) continue;
                // Only paths that held the value are counted; the count only picks the message.
                if (key.GetValue(ValueName) != null)
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                    removed++;
                }
            }
            catch { failed++; } // e.g. no rights to open the key for writing
        }
        if (failed > 0) return (false, $"Legacy sharpening: {failed}/{Paths.Length} keys could not be cleared");
        return (true, removed > 0 ? "Legacy sharpening disabled" : "Legacy sharpening already disabled");
    }

    /// <summary>
    /// Convenience: enforce the gate based on user intent. Returns true if
    /// the registry was modified (so caller can log).
    /// </summary>
    public static bool EnforceIfEnabled(bool userEnabled)
    {
        if (!userEnabled) return false; // user-controlled OFF; never touch
        if (IsApplied()) return false;
        // True only when Apply wrote every path.
        return Apply().ok;
    }
}
