/*
 * Keeps a JSON cache of parsed arena match entries in local application data. Alongside the
 * entries it stores, for each session folder, the latest log-activity ticks seen when that folder
 * was last parsed. Refresh loads the cache, reparses only folders whose activity is newer than
 * their stamp, replaces all of such a folder's old entries, and saves only when something changed.
 * Load and Save swallow errors, so an unreadable cache behaves like an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EFT_FPS_PLZ;

public sealed class ArenaCacheBundle
{
    public List<ArenaMatchEntry> Entries { get; set; } = new();
    /// <summary>
    /// Latest log-activity ticks per session folder at its last parse. A folder is reparsed only
    /// when its current ticks exceed the stored value.
    /// </summary>
    public Dictionary<string, long> FolderParseStamps { get; set; } = new();
}

public static class ArenaMatchHistoryCache
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EFT_FPS_PLZ",
        "arenamatchhistory-cache.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static ArenaCacheBundle Load()
    {
        try
        {
            if (!File.Exists(CachePath))
                return new ArenaCacheBundle();
            var json = File.ReadAllText(CachePath);
            try
            {
                var wrapped = JsonSerializer.Deserialize<ArenaCacheBundle>(json);
                // A bundle with neither entries nor stamps is treated as unrecognised, and the
                // text is retried as a bare entry list. If that also fails, the outer catch
                // returns an empty bundle.
                if (wrapped?.Entries != null && (wrapped.Entries.Count > 0 || wrapped.FolderParseStamps.Count > 0))
                    return wrapped;
            }
            catch { }
            // A bare list yields entries without stamps, so every folder is reparsed on the next
            // Refresh.
            var legacy = JsonSerializer.Deserialize<List<ArenaMatchEntry>>(json) ?? new List<ArenaMatchEntry>();
            return new ArenaCacheBundle { Entries = legacy };
        }
        catch { return new ArenaCacheBundle(); }
    }

    public static void Save(ArenaCacheBundle bundle)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(bundle, JsonOpts));
        }
        catch { }
    }

    public static void Reset()
    {
        try { File.Delete(CachePath); } catch { }
    }

    /// <summary>
    /// A match is identified by its session folder plus its index, compared without case in the
    /// dictionaries below.
    /// </summary>
    private static string EntryKey(ArenaMatchEntry e) => $"{e.SessionFolder}#{e.MatchIndex}";

    private static long FolderMtimeTicks(string folder) => EftLogManager.GetLatestLogActivityTicks(folder);

    public static List<ArenaMatchEntry> Refresh(IEnumerable<string> logsRoots)
    {
        var bundle = Load();
        var roots = (logsRoots ?? Array.Empty<string>())
            .Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r))
            .ToList();

        // Groups the old entries by folder so that all of a changed folder's rows can be dropped
        // before its new parse is merged. Rows that no longer appear in the logs therefore do not
        // linger.
        var currentByFolder = bundle.Entries
            .GroupBy(e => e.SessionFolder, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var mergeInto = bundle.Entries.ToDictionary(EntryKey, x => x, StringComparer.OrdinalIgnoreCase);
        var dirty = false;

        foreach (var root in roots)
        {
            foreach (var folder in ArenaMatchLogParser.EnumerateSessionFolders(root))
            {
                var mtimeTicks = FolderMtimeTicks(folder);
                var known = bundle.FolderParseStamps.TryGetValue(folder, out var storedTicks);

                // Unchanged folders keep their cached rows. A folder seen for the first time is
                // always parsed.
                if (known && mtimeTicks <= storedTicks)
                    continue;

                if (currentByFolder.TryGetValue(folder, out var oldFolderRows))
                {
                    foreach (var r in oldFolderRows)
                        mergeInto.Remove(EntryKey(r));
                }

                var reparsed = ArenaMatchLogParser.ParseSession(folder);
                foreach (var row in reparsed)
                    mergeInto[EntryKey(row)] = row;

                // The stored stamp is the ticks read before parsing, so log activity during the
                // parse triggers a reparse next time.
                bundle.FolderParseStamps[folder] = mtimeTicks;
                dirty = true;
            }
        }

        // Returns the entries newest first. Folders no longer found under any root keep their
        // cached rows.
        bundle.Entries = mergeInto.Values.OrderByDescending(e => e.StartedLocal).ToList();

        if (dirty)
            Save(bundle);

        return bundle.Entries;
    }
}
