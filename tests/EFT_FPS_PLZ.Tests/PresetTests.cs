/*
 * Writes Original as the game's settings and exports it with a manifest to an .eftpreset zip, then
 * overwrites the live files with Changed before each import, so each assertion can tell which side
 * a value came from. Covers full import with undo, a mouse-only merge, stripping NVIDIA-only
 * graphics keys and refused archives.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace EFT_FPS_PLZ.Tests;

public class PresetTests
{
    private const string Game = "EscapeFromTarkov";

    private static readonly Dictionary<string, string> Original = new()
    {
        ["Control.ini"] = "{\"MouseSensitivity\":0.5,\"InvertedYAxis\":true,\"keyBindings\":[\"W\"]}",
        ["Graphics.ini"] = "{\"NVidiaReflex\":\"On\",\"DLSSMode\":\"Quality\",\"Shadows\":\"High\"}",
        ["Sound.ini"] = "{\"Volume\":80}",
    };

    /// <summary>
    /// Every value differs from Original, and Graphics.ini lacks the two NVIDIA keys.
    /// </summary>
    private static readonly Dictionary<string, string> Changed = new()
    {
        ["Control.ini"] = "{\"MouseSensitivity\":0.9,\"InvertedYAxis\":false,\"keyBindings\":[\"Z\"]}",
        ["Graphics.ini"] = "{\"Shadows\":\"Low\"}",
        ["Sound.ini"] = "{\"Volume\":20}",
    };

    private static string ExportOriginal()
    {
        TestEnvironment.WriteGameSettings(Game, Original);
        string file = Path.Combine(TestEnvironment.NewTempDir(), "original.eftpreset");
        var (ok, path, error) = EftSettingsManager.Export(Game, file, new PresetManifest { Name = "Original", Creator = "me" });
        Assert.True(ok, error);
        Assert.Equal("Original", EftSettingsManager.ReadManifest(path!)!.Name);
        return file;
    }

    private static string Read(string folder, string file) => File.ReadAllText(Path.Combine(folder, file));

    [Fact]
    public void FullImport_RestoresTheExport_AndUndoBringsBackTheStateBefore()
    {
        string preset = ExportOriginal();
        string live = TestEnvironment.WriteGameSettings(Game, Changed);

        // copied counts the settings files written; stripped lists removed keys and stays empty
        // when stripping is not requested.
        var (ok, copied, error, stripped) = EftSettingsManager.Import(preset, Game);
        Assert.True(ok, error);
        Assert.Equal(3, copied);
        Assert.Empty(stripped);
        Assert.All(Original, f => Assert.Equal(f.Value, Read(live, f.Key)));

        // Import must have saved the Changed files first, since undo brings back exactly those.
        Assert.True(EftSettingsManager.HasUndoBackup(Game));
        var (undone, undoError) = EftSettingsManager.RestoreUndo(Game);
        Assert.True(undone, undoError);
        Assert.All(Changed, f => Assert.Equal(f.Value, Read(live, f.Key)));
    }

    [Fact]
    public void SelectiveMouseImport_MergesOnlyTheMouseKeys()
    {
        string preset = ExportOriginal();
        string live = TestEnvironment.WriteGameSettings(Game, Changed);

        // Only Control.ini is written, and within it only the mouse keys take the preset's values:
        // sensitivity 0.5 and inverted Y return while keyBindings keeps the live "Z".
        var (ok, copied, error, _) = EftSettingsManager.Import(preset, Game, new HashSet<string> { "mouse" });
        Assert.True(ok, error);
        Assert.Equal(1, copied);
        var control = JsonNode.Parse(Read(live, "Control.ini"))!;
        Assert.Equal(0.5, control["MouseSensitivity"]!.GetValue<double>());
        Assert.True(control["InvertedYAxis"]!.GetValue<bool>());
        Assert.Equal("Z", control["keyBindings"]![0]!.GetValue<string>());
        Assert.Equal(Changed["Graphics.ini"], Read(live, "Graphics.ini"));
        Assert.Equal(Changed["Sound.ini"], Read(live, "Sound.ini"));
    }

    [Fact]
    public void Import_StripsNvidiaOnlyGraphicsKeys_WhenAsked()
    {
        string preset = ExportOriginal();
        string live = TestEnvironment.WriteGameSettings(Game, Changed);

        var (ok, _, error, stripped) = EftSettingsManager.Import(preset, Game, stripNvidiaOnlyGraphicsKeys: true);
        Assert.True(ok, error);
        // Removed keys are reported in the order they appear in the preset's Graphics.ini.
        Assert.Equal(new[] { "NVidiaReflex", "DLSSMode" }, stripped);
        var graphics = JsonNode.Parse(Read(live, "Graphics.ini"))!.AsObject();
        // The written Graphics.ini is the preset's file without those keys, so only Shadows
        // remains, with the preset's "High".
        Assert.Equal(new[] { "Shadows" }, graphics.Select(p => p.Key));
        Assert.Equal("High", graphics["Shadows"]!.GetValue<string>());
    }

    private static string Zip(params (string Name, string Text)[] entries)
    {
        string file = Path.Combine(TestEnvironment.NewTempDir(), "bad.eftpreset");
        // Disposing the archive at the end of the method writes its central directory before the
        // path is used; each entry's writer is closed before the next entry is created, since
        // Create mode allows only one open entry at a time.
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        return file;
    }

    [Fact]
    public void Import_RefusesMalformedPresets()
    {
        string live = TestEnvironment.WriteGameSettings(Game, Changed);
        string parent = Path.GetDirectoryName(live)!;

        // Each case fails a different check: no manifest; then a manifest of "{}" but no Settings/
        // entries; then an entry whose name climbs out with "..".
        Assert.Equal("Not a valid .eftpreset (missing manifest.json)",
            EftSettingsManager.Import(Zip(("Settings/Sound.ini", "{}")), Game).error);
        Assert.Equal("Preset has no Settings/ folder",
            EftSettingsManager.Import(Zip(("manifest.json", "{}"), ("Other/Sound.ini", "{}")), Game).error);
        var escape = EftSettingsManager.Import(Zip(("manifest.json", "{}"), ("Settings/../escaped.ini", "{}")), Game);
        Assert.False(escape.success);
        Assert.StartsWith("Path traversal blocked", escape.error);
        // Nothing is written beside the live settings folder, and the live files keep their
        // Changed contents.
        Assert.False(File.Exists(Path.Combine(parent, "escaped.ini")));
        Assert.All(Changed, f => Assert.Equal(f.Value, Read(live, f.Key)));
    }
}
