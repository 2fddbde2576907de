/*
 * Packs the game's settings folder into a zip preset holding manifest.json plus every settings
 * file under Settings/, and writes such presets back into the live folder. Import refuses
 * oversized archives, archives with the wrong layout, and imports while the game process is
 * running. Before writing, it snapshots the live folder into a per-game undo archive. Each
 * Settings/ entry is then skipped, copied whole, or merged key by key, as DecideImportAction picks
 * from the selected categories. RestoreUndo replays that undo archive through Import as a full
 * import without taking a new snapshot. All paths depend on the game process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EFT_FPS_PLZ;

/// <summary>
/// Serialized into manifest.json on export and read back by ReadManifest. Properties absent from
/// the JSON keep these initial values.
/// </summary>
public class PresetManifest
{
    public string Name { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Twitch { get; set; } = "";
    public string Description { get; set; } = "";
    public string Game { get; set; } = "EscapeFromTarkov";
    public string EftVersion { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
}

/// <summary>
/// Canonical settings category from EftSettingsManager.Categories.
/// JsonKeys non-null → selective merge: copy only those keys from preset JSON into live file.
/// JsonKeys null      → whole-file copy.
/// </summary>
public class PresetCategory
{
    /// <summary>
    /// Drives DecideImportAction: a selected category with null keys forces a whole-file copy,
    /// otherwise only these top-level JSON properties are merged.
    /// </summary>
    public string[]? JsonKeys { get; set; }         // null = whole file
    public string Key { get; set; } = "";
    public string DisplayKey { get; set; } = "";   // UI label lookup
    /// <summary>
    /// Compared case-insensitively with the entry's file name alone, ignoring its subfolder. Two
    /// categories share Control.ini, so they can be merged together.
    /// </summary>
    public string TargetFile { get; set; } = "";   // "Control.ini", "Game.ini", "Graphics.ini", "PostFx.ini", "Sound.ini"
}

public static class EftSettingsManager
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, checked against the preset file's size on disk before
    /// it is opened.
    /// </summary>
    private const long MaxPresetBytes = 10 * 1024 * 1024;
    /// <summary>
    /// 52,428,800 bytes, compared with the sum of every entry's declared uncompressed length.
    /// </summary>
    private const long MaxUncompressedBytes = 50 * 1024 * 1024;
    private const string ManifestEntry = "manifest.json";
    /// <summary>
    /// Entry-name prefix for settings files, matched ordinally and so case-sensitively. Export and
    /// WriteUndoBackup write it, and Import and ValidateZipStructure look for it.
    /// </summary>
    private const string SettingsRoot = "Settings/";


    /// <summary>
    /// Canonical category list.
    /// </summary>
    public static readonly PresetCategory[] Categories =
    {
        new PresetCategory { Key = "keybinds",  DisplayKey = "PresetCatKeybinds", TargetFile = "Control.ini",
                              JsonKeys = new[] { "axisBindings", "keyBindings" } },
        new PresetCategory { Key = "mouse",     DisplayKey = "PresetCatMouse",    TargetFile = "Control.ini",
                              JsonKeys = new[] { "InvertedXAxis", "InvertedYAxis", "MouseSensitivity",
                                                  "MouseAimingSensitivity", "DoubleClickTimeout", "OpticSensitivity" } },
        new PresetCategory { Key = "gameplay",  DisplayKey = "PresetCatGameplay",  TargetFile = "Game.ini",      JsonKeys = null },
        new PresetCategory { Key = "graphics",  DisplayKey = "PresetCatGraphics",  TargetFile = "Graphics.ini",  JsonKeys = null },
        new PresetCategory { Key = "postfx",    DisplayKey = "PresetCatPostFx",    TargetFile = "PostFx.ini",    JsonKeys = null },
        new PresetCategory { Key = "audio",     DisplayKey = "PresetCatAudio",     TargetFile = "Sound.ini",     JsonKeys = null },
    };

    /// <summary>
    /// Keys in settings-Graphics.ini that only apply to NVidia systems.
    /// Stripped on import when requested.
    /// </summary>
    private static readonly string[] NvidiaOnlyExactKeys = { "NVidiaReflex" };

    /// <summary>
    /// True for the listed exact keys, ignoring case, or for any key with the prefix. For example,
    /// "DlssQuality" and "dlssMode" both match.
    /// </summary>
    private static bool IsNvidiaOnlyGraphicsKey(string key) =>
        NvidiaOnlyExactKeys.Contains(key, StringComparer.OrdinalIgnoreCase) ||
        key.StartsWith("DLSS", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("Dlss", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Selection key that lets files no category targets be copied whole during a selective import.
    /// </summary>
    public const string EverythingElseKey = "everythingElse";

    /// <summary>
    /// Only the exact Arena process name picks the Arena folder. Any other name, including a case
    /// variant, gets the default folder under roaming AppData.
    /// </summary>
    public static string GetSettingsFolder(string gameProcessName)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string eftFolder = gameProcessName == "EscapeFromTarkovArena"
            ? "Escape from Tarkov Arena" : "Escape from Tarkov";
        return Path.Combine(appData, "Battlestate Games", eftFolder, "Settings");
    }

    public static bool IsGameRunning(string gameProcessName)
    {
        // Any failure while listing processes counts as not running.
        try { return Process.GetProcessesByName(gameProcessName).Length > 0; }
        catch { return false; }
    }

    public static (bool success, string? outputPath, string? error) Export(
        string gameProcessName, string outputPath, PresetManifest manifest)
    {
        try
        {
            string sourceFolder = GetSettingsFolder(gameProcessName);
            if (!Directory.Exists(sourceFolder))
                return (false, null, "Settings folder not found: " + sourceFolder);

            string? outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir))
                Directory.CreateDirectory(outputDir);
            // ZipArchiveMode.Create cannot open an existing file, so an old file at this path is
            // deleted first.
            if (File.Exists(outputPath)) File.Delete(outputPath);

            using (ZipArchive zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
            {
                // The manifest is written before the settings files, indented for readability.
                string json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                var manifestEntry = zip.CreateEntry(ManifestEntry);
                using (var w = new StreamWriter(manifestEntry.Open()))
                    w.Write(json);

                foreach (string file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    // Backslashes become '/' so entry names match the Settings/ prefix checks on
                    // import.
                    string rel = Path.GetRelativePath(sourceFolder, file).Replace('\\', '/');
                    zip.CreateEntryFromFile(file, SettingsRoot + rel, CompressionLevel.Optimal);
                }
            }

            return (true, outputPath, null);
        }
        catch (Exception ex)
        {
            // No exception escapes. Failures come back as the message with a null path.
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// selectedCategoryKeys: null = full import (all files, verbatim); set = selective (only referenced files / JSON keys).
    /// createUndoBackup: false when restoring from the undo backup itself.
    /// stripNvidiaOnlyGraphicsKeys: when true, NVidia-only Graphics.ini keys are removed from the
    /// extracted Graphics.ini.
    /// </summary>
    public static (bool success, int filesCopied, string? error, IReadOnlyList<string> strippedKeys)
        Import(string presetFilePath, string gameProcessName,
               HashSet<string>? selectedCategoryKeys = null, bool createUndoBackup = true,
               bool stripNvidiaOnlyGraphicsKeys = false)
    {
        // Created before the try so every return, including failures, hands back the keys stripped
        // so far.
        var stripped = new List<string>();
        try
        {
            if (!File.Exists(presetFilePath))
                return (false, 0, "Preset file not found", stripped);

            // The compressed size is checked before the archive is opened at all.
            long zipSize = new FileInfo(presetFilePath).Length;
            if (zipSize > MaxPresetBytes)
                return (false, 0, $"Preset too large ({zipSize} bytes); refusing", stripped);

            // Settings are read at game launch, so imports are refused while the process is
            // running.
            if (IsGameRunning(gameProcessName))
                return (false, 0, "Close EFT before importing — settings are read at game launch", stripped);

            string liveFolder = GetSettingsFolder(gameProcessName);

            using (ZipArchive zip = ZipFile.OpenRead(presetFilePath))
            {
                if (!ValidateZipStructure(zip, out string? structError))
                    return (false, 0, structError, stripped);

                long totalUncompressed = 0;
                foreach (var entry in zip.Entries)
                    totalUncompressed += entry.Length;
                if (totalUncompressed > MaxUncompressedBytes)
                    return (false, 0, $"Preset contents too large when extracted ({totalUncompressed} bytes); refusing", stripped);

                // The snapshot is taken only when a live folder already exists. If it fails,
                // nothing has been written yet.
                if (createUndoBackup && Directory.Exists(liveFolder))
                {
                    var (undoOk, undoErr) = WriteUndoBackup(gameProcessName, liveFolder);
                    if (!undoOk) return (false, 0, "Could not create undo backup: " + undoErr, stripped);
                }

                Directory.CreateDirectory(liveFolder);

                string fullLiveFolder = Path.GetFullPath(liveFolder);
                // A trailing separator is added so a sibling such as "Settings2" cannot pass the
                // prefix test meant for "Settings".
                string fullLiveFolderPrefix = fullLiveFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                int copied = 0;

                foreach (var entry in zip.Entries)
                {
                    // Skips manifest.json and anything else outside Settings/, and then directory
                    // entries, which end in '/'.
                    if (!entry.FullName.StartsWith(SettingsRoot, StringComparison.Ordinal))
                        continue;
                    if (entry.FullName.EndsWith("/"))
                        continue;

                    string rel = entry.FullName.Substring(SettingsRoot.Length);
                    string fileName = Path.GetFileName(rel);
                    // GetFullPath resolves ".." segments, so the prefix check below sees the real
                    // destination.
                    string destPath = Path.GetFullPath(Path.Combine(liveFolder, rel));

                    bool pathInsideFolder = destPath.StartsWith(fullLiveFolderPrefix, StringComparison.OrdinalIgnoreCase);
                    if (!pathInsideFolder)
                        return (false, copied, "Path traversal blocked: " + entry.FullName, stripped);

                    // Decided by bare file name, so a file with the same name in a subfolder gets
                    // the same treatment.
                    var (action, jsonKeys) = DecideImportAction(fileName, selectedCategoryKeys);
                    if (action == ImportAction.Skip) continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    if (action == ImportAction.CopyWhole)
                    {
                        if (stripNvidiaOnlyGraphicsKeys &&
                            string.Equals(fileName, "Graphics.ini", StringComparison.OrdinalIgnoreCase))
                        {
                            // Stripping happens only on whole-file copies. Graphics.ini has no
                            // key-scoped category, so it never reaches the merge branch.
                            stripped.AddRange(WriteGraphicsStrippingNvidiaKeys(entry, destPath));
                        }
                        else
                        {
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                        copied++;
                    }
                    else // MergeJsonKeys
                    {
                        string presetText;
                        using (var s = entry.Open()) using (var r = new StreamReader(s))
                            presetText = r.ReadToEnd();

                        // A merged file counts as copied only if at least one selected key was
                        // present in the preset.
                        int merged = MergeJsonKeys(presetText, destPath, jsonKeys!);
                        if (merged > 0) copied++;
                    }
                }

                return (true, copied, null, stripped);
            }
        }
        catch (Exception ex) { return (false, 0, ex.Message, stripped); }
    }

    /// <summary>
    /// Reads a preset's Graphics.ini entry and writes it back with NVidia-only keys removed.
    /// Returns the removed keys.
    /// </summary>
    private static IReadOnlyList<string> WriteGraphicsStrippingNvidiaKeys(ZipArchiveEntry entry, string destPath)
    {
        string text;
        using (var s = entry.Open())
        using (var r = new StreamReader(s))
            text = r.ReadToEnd();

        JsonObject? root;
        try
        {
            // AsObject throws when the root is not an object, such as an array. That lands in the
            // catch and the entry is copied verbatim.
            root = JsonNode.Parse(text)?.AsObject();
        }
        catch
        {
            // Not parseable as JSON: copy verbatim.
            entry.ExtractToFile(destPath, overwrite: true);
            return Array.Empty<string>();
        }
        // A literal JSON null parses to a null node. That is also copied verbatim.
        if (root == null)
        {
            entry.ExtractToFile(destPath, overwrite: true);
            return Array.Empty<string>();
        }

        // Matching keys are collected into a list first, because the object cannot be changed
        // while it is being enumerated.
        var remove = root.Where(kvp => IsNvidiaOnlyGraphicsKey(kvp.Key)).Select(kvp => kvp.Key).ToList();
        foreach (string k in remove) root.Remove(k);

        // The file is rewritten from the parsed tree as indented JSON, so its original formatting
        // is not kept.
        File.WriteAllText(destPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return remove;
    }

    private enum ImportAction { Skip, CopyWhole, MergeJsonKeys }

    /// <summary>
    /// With no selection every file is copied whole. With selection {"mouse"}, Control.ini has
    /// owners keybinds and mouse, only mouse is selected, and its six keys are merged. With
    /// {"keybinds","mouse"} the eight keys are merged as a union. With {"graphics"}, Graphics.ini
    /// is copied whole. A file no category targets, such as "Other.ini", is copied only if
    /// everythingElse is selected.
    /// </summary>
    private static (ImportAction action, IReadOnlyCollection<string>? jsonKeys) DecideImportAction(
        string fileName, HashSet<string>? selected)
    {
        if (selected == null) return (ImportAction.CopyWhole, null);

        // All categories that target this file name.
        var ownersOfFile = Categories.Where(c => string.Equals(c.TargetFile, fileName, StringComparison.OrdinalIgnoreCase)).ToList();

        if (ownersOfFile.Count == 0)
        {
            // Unclassified file. Import only if "everythingElse" bucket is selected.
            return selected.Contains(EverythingElseKey)
                ? (ImportAction.CopyWhole, null)
                : (ImportAction.Skip, null);
        }

        var selectedOwners = ownersOfFile.Where(o => selected.Contains(o.Key)).ToList();
        if (selectedOwners.Count == 0) return (ImportAction.Skip, null);

        // Any whole-file owner among the selected wins.
        if (selectedOwners.Any(o => o.JsonKeys == null))
            return (ImportAction.CopyWhole, null);

        // All selected owners are JSON-key scoped — union their key lists.
        var keys = selectedOwners.SelectMany(o => o.JsonKeys!).Distinct().ToList();
        return (ImportAction.MergeJsonKeys, keys);
    }

    /// <summary>
    /// Parse preset JSON and copy only keysToCopy into the live file (parse-and-merge).
    /// Unselected categories stay exactly as-is on the user's machine.
    /// </summary>
    private static int MergeJsonKeys(string presetText, string liveFile, IReadOnlyCollection<string> keysToCopy)
    {
        // A preset that does not parse as a JSON object makes the merge copy nothing and leaves
        // the live file untouched.
        JsonObject? presetRoot;
        try { presetRoot = JsonNode.Parse(presetText)?.AsObject(); }
        catch { return 0; }
        if (presetRoot == null) return 0;

        JsonObject liveRoot;
        try
        {
            // A missing, unreadable or non-object live file starts from an empty object. The
            // rewritten file then holds only the copied keys.
            liveRoot = File.Exists(liveFile)
                ? JsonNode.Parse(File.ReadAllText(liveFile))?.AsObject() ?? new JsonObject()
                : new JsonObject();
        }
        catch { liveRoot = new JsonObject(); }

        int copied = 0;
        foreach (var key in keysToCopy)
        {
            // Keys missing from the preset leave any live value in place.
            if (presetRoot.TryGetPropertyValue(key, out var src))
            {
                // DeepClone is needed because a JsonNode can belong to only one parent. A JSON
                // null in the preset is stored as null.
                liveRoot[key] = src?.DeepClone();
                copied++;
            }
        }
        // Nothing copied means no write, so the live file's bytes stay unchanged.
        if (copied == 0) return 0;

        File.WriteAllText(liveFile, liveRoot.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return copied;
    }

    public static (bool success, string? error) RestoreUndo(string gameProcessName)
    {
        try
        {
            if (IsGameRunning(gameProcessName))
                return (false, "Close EFT before restoring");

            string undoPath = GetUndoPath(gameProcessName);
            if (!File.Exists(undoPath))
                return (false, "No undo backup available");

            // A null selection means a verbatim full import. createUndoBackup is false because
            // WriteUndoBackup would delete and recreate this same undo file before it is read.
            var (ok, _, error, _) = Import(undoPath, gameProcessName, null, createUndoBackup: false);
            return (ok, error);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Checks only that the undo archive exists, not whether it is readable.
    /// </summary>
    public static bool HasUndoBackup(string gameProcessName) => File.Exists(GetUndoPath(gameProcessName));

    /// <summary>Default file path for export — Documents\EFT_FPS_PLZ_Presets\</summary>
    public static string DefaultExportPath(string gameProcessName, string presetName)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EFT_FPS_PLZ_Presets");
        Directory.CreateDirectory(root);
        // Splitting on invalid file-name characters and concatenating the pieces removes them:
        // "my:preset" becomes "mypreset". A null name becomes "preset".
        string safeName = string.Concat((presetName ?? "preset").Split(Path.GetInvalidFileNameChars()));
        // Uses local time to the minute, so two exports of the same name within one minute get the
        // same path.
        string ts = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        string suffix = gameProcessName == "EscapeFromTarkovArena" ? "_arena" : "_eft";
        return Path.Combine(root, $"{safeName}{suffix}_{ts}.eftpreset");
    }

    /// <summary>
    /// Persistent per-game auto-snapshot path, kept apart from the user's
    /// shareable-preset Documents folder.
    /// </summary>
    public static string GetAutoBackupPath(string gameProcessName)
    {
        // Per-game snapshot path under LocalApplicationData. Only the path is built here and
        // nothing here writes the file.
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EFT_FPS_PLZ", "backups");
        string gameKey = gameProcessName == "EscapeFromTarkovArena" ? "arena" : "eft";
        return Path.Combine(local, "settings_" + gameKey + ".eftpreset");
    }

    public static bool HasAutoBackup(string gameProcessName)
        => File.Exists(GetAutoBackupPath(gameProcessName));

    /// <summary>
    /// Returns the local last-write time, or null when the file is absent or the lookup fails.
    /// </summary>
    public static DateTime? GetAutoBackupTimestamp(string gameProcessName)
    {
        try
        {
            string p = GetAutoBackupPath(gameProcessName);
            return File.Exists(p) ? File.GetLastWriteTime(p) : null;
        }
        catch { return null; }
    }

    /// <summary>Read a single key from a JSON file → string, or null on any error.</summary>
    public static string? ReadJsonKey(string filePath, string keyName)
    {
        try
        {
            if (!File.Exists(filePath)) return null;
            string text = File.ReadAllText(filePath);
            var root = JsonNode.Parse(text)?.AsObject();
            if (root == null) return null;
            if (!root.TryGetPropertyValue(keyName, out JsonNode? node)) return null;
            // For a string value, ToString gives the raw text without quotes. For objects and
            // arrays, it gives their JSON text.
            return node?.ToString();
        }
        catch { return null; }
    }

    /// <summary>Read preset manifest.json without extracting the whole archive.</summary>
    public static PresetManifest? ReadManifest(string presetFilePath)
    {
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(presetFilePath))
            {
                // Looks up the exact root name manifest.json. An archive without it yields null,
                // and so does any failure to open or deserialize.
                var entry = zip.GetEntry(ManifestEntry);
                if (entry == null) return null;
                using (var s = entry.Open())
                using (var r = new StreamReader(s))
                    return JsonSerializer.Deserialize<PresetManifest>(r.ReadToEnd());
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Requires manifest.json and at least one entry under Settings/. A lone directory entry
    /// satisfies the second check.
    /// </summary>
    private static bool ValidateZipStructure(ZipArchive zip, out string? error)
    {
        if (zip.GetEntry(ManifestEntry) == null)
        {
            error = "Not a valid .eftpreset (missing manifest.json)";
            return false;
        }

        bool hasSettings = zip.Entries.Any(e => e.FullName.StartsWith(SettingsRoot, StringComparison.Ordinal));
        if (!hasSettings)
        {
            error = "Preset has no Settings/ folder";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Builds the same layout as Export, with a generated manifest whose Game field holds the
    /// process name. A stale undo file is deleted first, because Create mode cannot open an
    /// existing file.
    /// </summary>
    private static (bool ok, string? error) WriteUndoBackup(string gameProcessName, string srcFolder)
    {
        try
        {
            string undoPath = GetUndoPath(gameProcessName);
            Directory.CreateDirectory(Path.GetDirectoryName(undoPath)!);
            if (File.Exists(undoPath)) File.Delete(undoPath);

            using (ZipArchive zip = ZipFile.Open(undoPath, ZipArchiveMode.Create))
            {
                var manifestEntry = zip.CreateEntry(ManifestEntry);
                using (var w = new StreamWriter(manifestEntry.Open()))
                    w.Write(JsonSerializer.Serialize(new PresetManifest
                    {
                        Name = "Auto-saved before import",
                        Creator = "EFT FPS PLZ",
                        Game = gameProcessName,
                        CreatedUtc = DateTime.UtcNow.ToString("o"),
                    }));

                foreach (string file in Directory.EnumerateFiles(srcFolder, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(srcFolder, file).Replace('\\', '/');
                    zip.CreateEntryFromFile(file, SettingsRoot + rel, CompressionLevel.Optimal);
                }
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Same per-game naming as the auto-backup, but in an "undo" folder with an ".undo" suffix, so
    /// the two never collide.
    /// </summary>
    private static string GetUndoPath(string gameProcessName)
    {
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string folder = Path.Combine(localApp, "EFT_FPS_PLZ", "undo");
        string gameKey = gameProcessName == "EscapeFromTarkovArena" ? "arena" : "eft";
        return Path.Combine(folder, "settings_" + gameKey + ".undo.eftpreset");
    }
}
