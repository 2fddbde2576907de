/*
 * Stores parsed raid entries as JSON under the local application data folder and rebuilds them
 * from log session folders on demand. Load reads the file as a RaidCacheBundle, falls back to a
 * bare entry array, and otherwise returns an empty bundle. Each public change runs its own load,
 * modify and save cycle on the whole file. Refresh reparses only folders whose latest log activity
 * is newer than their stored stamp, and it keeps earlier FPS and GPU figures for raids whose start
 * time still matches. Stored entries are kept newest first by local start time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EFT_FPS_PLZ
{
    public sealed class RaidCacheBundle
    {
        /// <summary>
        /// Compared with CurrentParserVersion in Refresh; a lower value clears every folder stamp,
        /// so every folder is parsed again.
        /// </summary>
        public int ParserVersion       { get; set; }
        /// <summary>
        /// Gates ClearStalePreliminaryFps so that it clears entries once per cleanup version; a
        /// file that lacks this value reads as 0.
        /// </summary>
        public int CleanupVersion      { get; set; }
        public List<RaidEntry> Entries { get; set; } = new();
        /// <summary>
        /// Maps a session folder path to the log activity ticks recorded when it was last parsed.
        /// After deserialization the keys use the default case-sensitive comparer.
        /// </summary>
        public Dictionary<string, long> FolderParseStamps { get; set; } = new();
    }

    public static class RaidHistoryCache
    {
        private const int CurrentCleanupVersion = 1;
        private const int CurrentParserVersion = 4;

        /// <summary>
        /// A fixed per-user path under an EFT_FPS_PLZ folder; Save creates that folder when it is
        /// missing.
        /// </summary>
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EFT_FPS_PLZ", "raidhistory-cache.json");

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>
        /// Identifies a raid as "folder#index", for example "...\session#3". Every lookup compares
        /// these keys case-insensitively.
        /// </summary>
        private static string EntryKey(RaidEntry e) => $"{e.SessionFolder}#{e.RaidIndex}";

        public static RaidCacheBundle Load()
        {
#pragma warning disable CA1031
            try
            {
                if (!File.Exists(CachePath)) return new RaidCacheBundle();
                string json = File.ReadAllText(CachePath);
                try
                {
                    var bundle = JsonSerializer.Deserialize<RaidCacheBundle>(json);
                    // A bundle is used only when it holds entries or stamps. A bare JSON array
                    // cannot bind to this object, so it throws here and falls to the list read
                    // below. An empty bundle also falls through, where the list read throws and
                    // the outer catch returns a fresh bundle with versions reset to 0.
                    if (bundle?.Entries != null && (bundle.Entries.Count > 0 || bundle.FolderParseStamps.Count > 0))
                        return bundle;
                }
                catch { }
                // In the older plain-array form, versions start at 0 and stamps start empty, so
                // the next Refresh reparses every folder.
                var entries = JsonSerializer.Deserialize<List<RaidEntry>>(json) ?? new List<RaidEntry>();
                return new RaidCacheBundle { Entries = entries };
            }
            catch { return new RaidCacheBundle(); }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Overwrites the whole file. Any directory, I/O or serialization failure is swallowed, so
        /// the caller never learns that nothing was written.
        /// </summary>
        public static void Save(RaidCacheBundle bundle)
        {
#pragma warning disable CA1031
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(bundle, JsonOpts));
            }
            catch { }
#pragma warning restore CA1031
        }

        /// <summary>
        /// Replaces only the entry list, sorted newest first; versions and folder stamps are kept
        /// from the file as it is now.
        /// </summary>
        public static void SaveEntries(IEnumerable<RaidEntry> entries)
        {
            var bundle = Load();
            bundle.Entries = entries.OrderByDescending(e => e.StartedLocal).ToList();
            Save(bundle);
        }

        /// <summary>
        /// A matching folder#index key is replaced in place and keeps its position. A new key is
        /// inserted at the front without sorting.
        /// </summary>
        public static void UpsertEntry(RaidEntry updated)
        {
            var bundle = Load();
            string key = EntryKey(updated);
            for (int i = 0; i < bundle.Entries.Count; i++)
            {
                if (string.Equals(EntryKey(bundle.Entries[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    bundle.Entries[i] = updated;
                    Save(bundle);
                    return;
                }
            }
            bundle.Entries.Insert(0, updated);
            Save(bundle);
        }

        public static void Reset()
        {
#pragma warning disable CA1031
            // With the file gone, Load returns an empty bundle, so the next Refresh parses every
            // folder again.
            try { File.Delete(CachePath); }
            catch { }
#pragma warning restore CA1031
        }

        public static int ClearStalePreliminaryFps()
        {
            var bundle = Load();
            // After this saves CleanupVersion 1, later calls return 0 without touching any entry.
            if (bundle.CleanupVersion >= CurrentCleanupVersion) return 0;

            DateTime cutoff = DateTime.UtcNow.AddHours(-24);
            int cleared = 0;

            for (int i = 0; i < bundle.Entries.Count; i++)
            {
                var e = bundle.Entries[i];
                // Drops only preliminary figures from raids that started at least 24 hours ago.
                // For example, at 12:00 UTC a raid that started at 11:00 UTC the day before
                // qualifies. Entries with no start time are left unchanged.
                if (e.FpsPreliminary && e.RaidStartUtc.HasValue && e.RaidStartUtc.Value <= cutoff)
                {
                    bundle.Entries[i] = e with
                    {
                        FpsAvg = null, Fps1PctLow = null, FpsMax = null, FpsHistogram = null,
                        GpuAvgPct = null, GpuP95Pct = null, HifPct = null,
                        FpsPreliminary = false,
                    };
                    cleared++;
                }
            }

            bundle.CleanupVersion = CurrentCleanupVersion;
            Save(bundle);
            return cleared;
        }

        private static long FolderMtimeTicks(string folder)
        {
            return EftLogManager.GetLatestLogActivityTicks(folder);
        }

        public static List<RaidEntry> Refresh(IEnumerable<string> logsRoots, bool forceReparseActiveSession = false)
        {
            var bundle = Load();
            // Null, empty and nonexistent roots are filtered out, so a missing logs folder just
            // means nothing is parsed.
            var roots  = (logsRoots ?? Array.Empty<string>()).Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).ToList();

            bool dirty = false;

            // After a parser upgrade, forgetting every stamp forces each folder through the parse
            // below.
            if (bundle.ParserVersion < CurrentParserVersion)
            {
                bundle.FolderParseStamps.Clear();
                bundle.ParserVersion = CurrentParserVersion;
                dirty = true;
            }

            // forceReparseActiveSession bypasses the per-folder mtime check for the newest session folder
            string? activeFolder = forceReparseActiveSession ? FindNewestSessionFolder(roots) : null;

            var byFolder = bundle.Entries
                .GroupBy(e => e.SessionFolder, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Holds the result. Folders that are not reparsed keep their entries unchanged,
            // including folders no longer found under any root.
            var entryMap = bundle.Entries.ToDictionary(EntryKey, e => e, StringComparer.OrdinalIgnoreCase);

            foreach (string root in roots)
            {
                foreach (string folder in RaidLogParser.EnumerateSessionFolders(root))
                {
                    long mtime = FolderMtimeTicks(folder);
                    // For example, stamp 100 with activity 120 triggers a reparse, while equal
                    // values skip the folder. The active folder is reparsed whenever the flag was
                    // set.
                    bool needsParse = !bundle.FolderParseStamps.TryGetValue(folder, out long stamp) || mtime > stamp
                                      || (activeFolder != null
                                          && string.Equals(folder, activeFolder, StringComparison.OrdinalIgnoreCase));
                    if (!needsParse) continue;

                    Dictionary<DateTime, RaidEntry>? oldByStart = null;
                    if (byFolder.TryGetValue(folder, out var existingForFolder))
                    {
                        oldByStart = new Dictionary<DateTime, RaidEntry>();
                        foreach (var old in existingForFolder)
                        {
                            // Only old entries with a start time and an FPS average pass on their
                            // figures. When two share a start time, the later one in the list
                            // wins.
                            if (old.RaidStartUtc.HasValue && old.FpsAvg != null)
                                oldByStart[ old.RaidStartUtc.Value ] = old;
                            // Every old entry of the folder is removed first, so raids that the
                            // parse no longer reports drop out of the cache.
                            entryMap.Remove(EntryKey(old));
                        }
                    }

                    foreach (var cur in RaidLogParser.ParseSession(folder))
                    {
                        var merged = cur;
                        if (oldByStart != null && cur.RaidStartUtc.HasValue
                            && oldByStart.TryGetValue(cur.RaidStartUtc.Value, out var prev))
                        {
                            // Log fields come from the fresh parse, while the FPS, GPU and
                            // preliminary values of the earlier entry with the same start replace
                            // whatever the parse produced for them.
                            merged = cur with
                            {
                                FpsAvg = prev.FpsAvg, Fps1PctLow = prev.Fps1PctLow, FpsMax = prev.FpsMax,
                                FpsHistogram = prev.FpsHistogram,
                                GpuAvgPct = prev.GpuAvgPct, GpuP95Pct = prev.GpuP95Pct,
                                HifPct = prev.HifPct,
                                FpsPreliminary = prev.FpsPreliminary,
                            };
                        }
                        entryMap[EntryKey(merged)] = merged;
                    }

                    // The stamp is the activity value read before parsing, so activity that
                    // happens during the parse triggers another parse on the next Refresh.
                    bundle.FolderParseStamps[folder] = mtime;
                    dirty = true;
                }
            }

            bundle.Entries = entryMap.Values.OrderByDescending(e => e.StartedLocal).ToList();
            // The file is written only when a folder was parsed or the parser version changed. The
            // returned list is rebuilt and sorted either way.
            if (dirty) Save(bundle);
            return bundle.Entries;
        }

        /// <summary>
        /// Picks the newest folder by directory creation time across all roots and skips folders
        /// whose time cannot be read. On ties the first folder enumerated is kept; null means no
        /// folder was found.
        /// </summary>
        internal static string? FindNewestSessionFolder(IEnumerable<string> roots)
        {
            DateTime newest = DateTime.MinValue;
            string? newestFolder = null;
            foreach (var root in roots)
            {
                foreach (var folder in RaidLogParser.EnumerateSessionFolders(root))
                {
                    DateTime created;
                    try { created = Directory.GetCreationTimeUtc(folder); }
                    catch { continue; }
                    if (created > newest) { newest = created; newestFolder = folder; }
                }
            }
            return newestFolder;
        }
    }

}
