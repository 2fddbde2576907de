/*
 * Finds the first AMD GPU reported by WMI that is not on the integrated-graphics name list and has
 * a matching driver subkey under the class root, and caches that subkey path for the life of the
 * process. The Set methods write driver values there: DWORD toggles go directly under the subkey
 * and binary values under its UMD child. Each returns an ok flag with a message instead of
 * throwing. ReadGlobalState reads the same values back and falls back to defaults where a key or
 * value is missing.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace EFT_FPS_PLZ
{
    /// <summary>
    /// AMD discrete GPU Adrenalin settings via the registry.
    /// Writes target the active display-class subkey for AMD (VEN_1002) cards.
    /// </summary>
    public static class AmdSettings
    {
        private const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Filled by EnsureCache on first use and never refreshed. _cacheChecked is set before the
        /// lookup runs, so a failed or partial lookup is not retried.
        /// </summary>
        private static string? _cachedRegistryPath;
        private static string? _cachedGpuName;
        private static bool _cacheChecked;
        private static bool _amdDetected;

        public static bool IsAmdGpuDetected()
        {
            EnsureCache();
            return _amdDetected;
        }

        public static bool HasAmdRegistryControls()
        {
            EnsureCache();
            return _cachedRegistryPath != null;
        }

        /// <summary>
        /// Gives the same answer as HasAmdRegistryControls: a card counts as present only when its
        /// driver subkey was found.
        /// </summary>
        public static bool IsDiscreteAmdGpuPresent() => HasAmdRegistryControls();

        /// <summary>
        /// Reads the cache without filling it, so it returns the fallback name until another public
        /// method has run EnsureCache.
        /// </summary>
        public static string GetAmdGpuName() => _cachedGpuName ?? "AMD GPU";

        public static string? GetAmdGpuRegistryPath()
        {
            EnsureCache();
            return _cachedRegistryPath;
        }

        /// <summary>
        /// Walks the WMI matches in order. The first non-integrated card sets _amdDetected and the
        /// name. The loop stops at the first card whose registry subkey is found, and that card's
        /// name replaces the earlier one. Any WMI failure is swallowed, leaving whatever was cached
        /// up to that point.
        /// </summary>
        private static void EnsureCache()
        {
            if (_cacheChecked) return;
            _cacheChecked = true;

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID FROM Win32_VideoController WHERE PNPDeviceID LIKE 'PCI\\\\VEN_1002%'");
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        var name = mo["Name"]?.ToString() ?? "";
                        var pnp  = mo["PNPDeviceID"]?.ToString() ?? "";

                        // Integrated Radeon parts are skipped entirely, so a system whose only AMD
                        // GPU is one of them reports no AMD GPU.
                        if (IsKnownIntegrated(name))
                            continue;

                        if (!_amdDetected)
                        {
                            _amdDetected = true;
                            _cachedGpuName = name;
                        }

                        var regPath = FindRegistryPathForPnp(pnp);
                        if (regPath != null)
                        {
                            _cachedRegistryPath = regPath;
                            _cachedGpuName = name;
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches on the upper-cased name: any name containing VEGA or one of the listed Radeon
        /// model numbers, or a name exactly equal to one of the two generic Radeon Graphics names.
        /// </summary>
        private static bool IsKnownIntegrated(string name)
        {
            var upper = name.ToUpperInvariant();
            return upper.Contains("VEGA")
                || upper is "AMD RADEON GRAPHICS" or "AMD RADEON(TM) GRAPHICS"
                || upper.Contains("RADEON 610M")
                || upper.Contains("RADEON 660M")
                || upper.Contains("RADEON 680M")
                || upper.Contains("RADEON 740M")
                || upper.Contains("RADEON 760M")
                || upper.Contains("RADEON 780M")
                || upper.Contains("RADEON 880M")
                || upper.Contains("RADEON 890M");
        }

        /// <summary>
        /// Scans the subkeys of the class root and returns the full path of the first one whose
        /// MatchingDeviceId, once normalized, is contained in the normalized PNP device ID. Returns
        /// null when nothing matches or the registry cannot be read.
        /// </summary>
        private static string? FindRegistryPathForPnp(string pnpDeviceId)
        {
            try
            {
                using var classKey = Registry.LocalMachine.OpenSubKey(ClassRoot);
                if (classKey == null) return null;

                foreach (var subName in classKey.GetSubKeyNames())
                {
                    // Subkeys whose names do not parse as integers are skipped.
                    if (!int.TryParse(subName, out _)) continue;
                    using var sub = classKey.OpenSubKey(subName);
                    if (sub == null) continue;

                    var matchId = sub.GetValue("MatchingDeviceId") as string;
                    if (string.IsNullOrEmpty(matchId)) continue;

                    // Both IDs get ampersands in place of backslashes and are lower-cased, so the
                    // containment test ignores case and does not depend on which of the two
                    // separators appears where.
                    var normalizedPnp = pnpDeviceId.Replace("\\", "&").ToLowerInvariant();
                    var normalizedMatch = matchId.Replace("\\", "&").ToLowerInvariant();

                    if (normalizedPnp.Contains(normalizedMatch))
                        return $"{ClassRoot}\\{subName}";
                }
            }
            catch { }
            return null;
        }

        public static (bool ok, string message) SetAntiLag(bool enable)
            => SetKmdDword("KMD_DeLagEnabled", enable ? 1 : 0, "Anti-Lag");

        public static (bool ok, string message) SetRadeonBoost(bool enable)
            => SetKmdDword("KMD_RadeonBoostEnabled", enable ? 1 : 0, "Radeon Boost");

        public static (bool ok, string message) SetRadeonChill(bool enable)
            => SetKmdDword("KMD_ChillEnabled", enable ? 1 : 0, "Radeon Chill");

        public static (bool ok, string message) SetForce3DPerformance(bool enable)
            => SetKmdDword("PP_Force3DPerformanceMode", enable ? 1 : 0, "Max Performance Mode");

        /// <summary>
        /// Writes a DWORD directly under the cached subkey, which needs write access to HKLM. Any
        /// exception, such as a denied write, becomes a failed result carrying its message. Any
        /// non-zero value is reported as enabled.
        /// </summary>
        private static (bool ok, string message) SetKmdDword(string valueName, int value, string label)
        {
            var regPath = GetAmdGpuRegistryPath();
            if (regPath == null)
                return (false, "AMD GPU registry path not found");

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath, writable: true);
                if (key == null)
                    return (false, $"Cannot open {regPath}");

                key.SetValue(valueName, value, RegistryValueKind.DWord);
                return (true, $"{label} {(value != 0 ? "enabled" : "disabled")}");
            }
            catch (Exception ex)
            {
                return (false, $"{label} failed: {ex.Message}");
            }
        }

        public static (bool ok, string message) SetTextureFilteringQuality(int level)
        {
            if (level < 0 || level > 2) return (false, "Invalid TFQ level");
            var label = level switch { 0 => "High Quality", 1 => "Standard", 2 => "Performance", _ => "?" };
            // Stores the level as its ASCII digit followed by a zero byte, so level 2 is written
            // as the bytes 0x32 0x00.
            return SetUmdBinary("TFQ", new[] { (byte)('0' + level), (byte)0 }, $"Texture Filtering: {label}");
        }

        public static (bool ok, string message) SetShaderCacheMode(int mode)
        {
            // Accepts only modes 1 and 2, encoded as the same digit-plus-zero-byte pair as the
            // texture setting.
            if (mode < 1 || mode > 2) return (false, "Invalid shader cache mode");
            return SetUmdBinary("ShaderCache", new[] { (byte)('0' + mode), (byte)0 }, $"Shader Cache mode {mode}");
        }

        private static (bool ok, string message) SetUmdBinary(string valueName, byte[] data, string label)
        {
            var regPath = GetAmdGpuRegistryPath();
            if (regPath == null)
                return (false, "AMD GPU registry path not found");

            try
            {
                // CreateSubKey makes the UMD child if it is missing and opens it for writing, so
                // the first binary write also creates the key.
                using var key = Registry.LocalMachine.CreateSubKey($"{regPath}\\UMD", writable: true);
                if (key == null)
                    return (false, $"Cannot open {regPath}\\UMD");

                key.SetValue(valueName, data, RegistryValueKind.Binary);
                return (true, $"{label} set");
            }
            catch (Exception ex)
            {
                return (false, $"{label} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the defaults (all toggles off, texture level 1) when no subkey is cached. On an
        /// exception it keeps whatever it had already read.
        /// </summary>
        public static AmdState ReadGlobalState()
        {
            var state = new AmdState();
            var regPath = GetAmdGpuRegistryPath();
            if (regPath == null) return state;

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key != null)
                {
                    // A missing value, or one that is not an integer, reads as 0 and so counts as
                    // disabled.
                    state.AntiLag = (key.GetValue("KMD_DeLagEnabled") as int?).GetValueOrDefault() != 0;
                    state.Boost = (key.GetValue("KMD_RadeonBoostEnabled") as int?).GetValueOrDefault() != 0;
                    state.Chill = (key.GetValue("KMD_ChillEnabled") as int?).GetValueOrDefault() != 0;
                    state.Force3D = (key.GetValue("PP_Force3DPerformanceMode") as int?).GetValueOrDefault() != 0;
                }

                using var umd = Registry.LocalMachine.OpenSubKey($"{regPath}\\UMD");
                if (umd != null)
                {
                    // Decodes the first byte back from its ASCII digit, the reverse of
                    // SetTextureFilteringQuality. No range check is applied here.
                    if (umd.GetValue("TFQ") is byte[] tfq && tfq.Length >= 1)
                        state.TextureFilteringQuality = tfq[0] - '0';
                }
            }
            catch { }

            return state;
        }

        public class AmdState
        {
            public bool AntiLag;
            public bool Boost;
            public bool Chill;
            public bool Force3D;
            /// <summary>
            /// Stays 1 when the TFQ value is absent.
            /// </summary>
            public int TextureFilteringQuality = 1;
        }
    }
}
