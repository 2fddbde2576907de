/*
 * Turns a game session folder into raid entries. ReadLines gathers every timestamped line of the
 * folder's .log files, converts each time to UTC and sorts them. ParseSession then walks the lines
 * once, carrying a pending map id and online flag until a GameStarted line opens a raid. Later end
 * markers attach to the most recently opened raid, and each raid's end, error count and display
 * name are worked out after the walk. EnumerateSessionFolders orders folders by the start time
 * parsed from their names, so sessions can be fed in oldest first.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EFT_FPS_PLZ;

/// <summary>
/// Reads the game's session folders (one per launch, <c>log_YYYY.MM.DD_H-MM-SS_&lt;version&gt;</c>)
/// into one RaidEntry per started raid. Lines are <c>time[ offset]|version|Level|category|message</c>;
/// a line without a leading timestamp continues the one before it and carries no event.
/// </summary>
public static class RaidLogParser
{
    /// <summary>
    /// Group 1 is the date-time part, later parsed with yyyy.MM.dd_H-mm-ss; group 2 is all the rest
    /// and is kept as the version.
    /// </summary>
    private static readonly Regex FolderName = new(@"^log_(\d{4}\.\d{2}\.\d{2}_\d{1,2}-\d{2}-\d{2})_(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// The lazy .*? takes the first "Location: " after profileStatus, and the capture runs up to
    /// the first comma or quote.
    /// </summary>
    private static readonly Regex NetworkGameCreate = new(@"TRACE-NetworkGameCreate profileStatus:.*?Location: ([^,']+)", RegexOptions.Compiled);
    /// <summary>
    /// Lazy, so the scene id ends at the first ".scenespreset.asset" after "rcid:".
    /// </summary>
    private static readonly Regex SceneRcid = new(@"rcid:(.+?)\.scenespreset\.asset", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the real load time and group 2 the diff, which may be negative; they become
    /// LoadSeconds and HitchSeconds.
    /// </summary>
    private static readonly Regex GameStarted = new(@"GameStarted:[\d.]+\([\d.]+\) real:([\d.]+)\([\d.]+\) diff:(-?[\d.]+)", RegexOptions.Compiled);

    /// <summary>
    /// Lookup ignores case, so "BIGMAP" also gives "Customs"; an id not listed is shown as it
    /// stands.
    /// </summary>
    private static readonly Dictionary<string, string> MapNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bigmap"] = "Customs",
        ["factory4_day"] = "Factory",
        ["factory4_night"] = "Night Factory",
        ["Woods"] = "Woods",
        ["Shoreline"] = "Shoreline",
        ["Interchange"] = "Interchange",
        ["laboratory"] = "The Lab",
        ["RezervBase"] = "Reserve",
        ["Lighthouse"] = "Lighthouse",
        ["TarkovStreets"] = "Streets of Tarkov",
        ["Sandbox"] = "Ground Zero",
        ["Sandbox_high"] = "Ground Zero",
        ["Labyrinth"] = "The Labyrinth",
    };

    private readonly record struct LogLine(DateTime Utc, string Level, string Message);

    /// <summary>
    /// Mutable state of one raid while the lines are walked, copied into a RaidEntry afterwards.
    /// </summary>
    private sealed class RaidBuilder
    {
        public DateTime StartUtc;
        public double LoadSeconds, HitchSeconds;
        public string MapId = "";
        public bool Online;
        /// <summary>
        /// MatchOverUtc and MenuUtc keep their first occurrence only; NextStartUtc is set when the
        /// following GameStarted arrives.
        /// </summary>
        public DateTime? MatchOverUtc, MenuUtc, NextStartUtc;
    }

    /// <summary>The root's session folders, full paths, oldest first; other folders are skipped.</summary>
    public static IEnumerable<string> EnumerateSessionFolders(string root)
    {
        var found = new List<(DateTime Start, string Folder)>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
                if (TryParseFolderName(Path.GetFileName(dir), out var start, out _))
                    found.Add((start, dir));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Sorting by parsed time rather than name keeps single-digit hours in order, since as text
        // "10-00-00" sorts before "9-00-00".
        return found.OrderBy(f => f.Start).Select(f => f.Folder).ToList();
    }

    public static List<RaidEntry> ParseSession(string folder)
    {
        // The result is ignored: a folder name that doesn't match gives a default start and an
        // empty version.
        TryParseFolderName(Path.GetFileName(folder), out var sessionStart, out var version);
        var lines = ReadLines(folder);
        DateTime sessionEnd = lines.Count > 0 ? lines[^1].Utc.ToLocalTime() : sessionStart;

        var raids = new List<RaidBuilder>();
        // Map and mode seen since the last GameStarted; they are reset once a raid opens, so a
        // raid with no map lines of its own gets an empty id.
        string pendingMap = "";
        bool pendingFromNetwork = false, pendingOnline = false;
        foreach (var line in lines)
        {
            string msg = line.Message;
            Match m;
            // The cheap Contains check skips the regex on most lines, and the else-if chain lets a
            // line count as only the first kind it matches.
            if (msg.Contains("NetworkGameCreate") && (m = NetworkGameCreate.Match(msg)).Success)
            {
                // The server's Location wins over any scene id seen before or after it.
                pendingMap = m.Groups[1].Value.Trim();
                pendingFromNetwork = true;
                pendingOnline = msg.Contains("RaidMode: Online");
            }
            else if (msg.Contains("rcid:") && (m = SceneRcid.Match(msg)).Success)
            {
                if (!pendingFromNetwork) pendingMap = m.Groups[1].Value;
            }
            else if (msg.Contains("GameStarted:") && (m = GameStarted.Match(msg)).Success)
            {
                // The previous raid's fallback end is this raid's start.
                if (raids.Count > 0) raids[^1].NextStartUtc = line.Utc;
                raids.Add(new RaidBuilder
                {
                    StartUtc = line.Utc,
                    LoadSeconds = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    HitchSeconds = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    MapId = pendingMap,
                    Online = pendingOnline,
                });
                pendingMap = "";
                pendingFromNetwork = pendingOnline = false;
            }
            else if (raids.Count > 0)
            {
                var current = raids[^1];
                // End markers count only once a raid has started; any before the first GameStarted
                // are ignored.
                if (msg.Contains("Got notification | UserMatchOver"))
                    current.MatchOverUtc ??= line.Utc;
                else if (msg.Contains("SelectProfile ProfileId:") || msg.Contains("CompleteSelectedProfile ProfileId:"))
                    current.MenuUtc ??= line.Utc;
            }
        }

        // A session without raids yields one entry numbered 0 with empty map fields and the last
        // flag true, counting every Error line of the session.
        if (raids.Count == 0)
        {
            int sessionErrors = lines.Count(l => l.Level == "Error");
            return new List<RaidEntry>
            {
                new(folder, 0, sessionStart, sessionStart, sessionEnd, version, "", "", null, null, null, null, sessionErrors, true),
            };
        }

        var entries = new List<RaidEntry>();
        for (int i = 0; i < raids.Count; i++)
        {
            var r = raids[i];
            // An explicit end wins, then back in the menu, then the next raid's start; with none
            // the raid may still be running.
            DateTime? end = r.MatchOverUtc ?? r.MenuUtc ?? r.NextStartUtc;
            // Both bounds are inclusive: an Error line stamped exactly at a NextStartUtc end is
            // counted for both raids.
            DateTime errorsUntil = end ?? lines[^1].Utc;
            int errors = lines.Count(l => l.Level == "Error" && l.Utc >= r.StartUtc && l.Utc <= errorsUntil);
            // For example "bigmap" becomes "Customs", an unlisted "xyz" stays "xyz", and ""
            // becomes "Unknown".
            string map = r.MapId.Length == 0 ? "Unknown" : MapNames.GetValueOrDefault(r.MapId, r.MapId);
            // Raid numbers start at 1; the first date is local time, while StartUtc and the end
            // stay in UTC.
            entries.Add(new RaidEntry(folder, i + 1, r.StartUtc.ToLocalTime(), sessionStart, sessionEnd, version,
                map, r.MapId, r.StartUtc, end, r.LoadSeconds, r.HitchSeconds, errors, false)
            {
                IsOnline = r.Online,
                HasExplicitEnd = r.MatchOverUtc != null,
            });
        }
        return entries;
    }

    private static bool TryParseFolderName(string name, out DateTime startLocal, out string version)
    {
        startLocal = default;
        version = "";
        var m = FolderName.Match(name);
        // AssumeLocal reads the folder time as the machine's local time, and H accepts a one- or
        // two-digit hour.
        if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyy.MM.dd_H-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out startLocal))
            return false;
        version = m.Groups[2].Value;
        return true;
    }

    /// <summary>Every timestamped line of the folder's logs, in time order.</summary>
    private static List<LogLine> ReadLines(string folder)
    {
        var lines = new List<LogLine>();
        string[] files;
        // A folder that can't be listed yields no lines.
        try { files = Directory.GetFiles(folder, "*.log"); }
        catch (IOException) { return lines; }
        catch (UnauthorizedAccessException) { return lines; }
        // The final order comes from the time sort below; this order only decides which file's
        // lines come first when times are equal.
        Array.Sort(files, StringComparer.Ordinal);
        foreach (var file in files)
        {
            try
            {
                // The game keeps writing its logs while they are read.
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                string? text;
                // Lines that fail to parse, continuation lines among them, are dropped.
                while ((text = reader.ReadLine()) != null)
                    if (TryParseLine(text, out var line)) lines.Add(line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // OrderBy is stable, so lines with equal times keep their file-and-read order.
        return lines.OrderBy(l => l.Utc).ToList();
    }

    /// <summary>
    /// Newer builds write local time, older ones add the UTC offset after it.
    /// </summary>
    private static bool TryParseLine(string text, out LogLine line)
    {
        line = default;
        // At most five parts, so a '|' inside the message stays in parts[4]; parts[2] is the
        // level, and the version and category are not used.
        var parts = text.Split('|', 5);
        if (parts.Length < 5) return false;
        DateTime utc;
        // The offset form is tried first: a time of 12:00:00.000 followed by +03:00 becomes 09:00
        // UTC.
        if (DateTimeOffset.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var withOffset))
            utc = withOffset.UtcDateTime;
        else if (DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
            utc = local.ToUniversalTime();
        else
            return false;
        line = new LogLine(utc, parts[2], parts[4]);
        return true;
    }
}
