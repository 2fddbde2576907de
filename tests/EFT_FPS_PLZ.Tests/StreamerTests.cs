/*
 * Tests the streamer features against a local preset worker and checks that links fall back to a
 * cache file. The fixture starts one worker for the class on a free loopback port, with a known
 * activation code and handle. It sets EFT_FPS_PLZ_WORKER_URL so the app's uploader and loader
 * reach that worker, and clears the variable when the class is done. Each test activates with the
 * code to get the token that upload and bio calls need. ExportPreset writes game settings and
 * exports them into the preset file that the tests upload.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace EFT_FPS_PLZ.Tests;

/// <summary>The preset worker stand-in on a free loopback port, with the app pointed at it.</summary>
public sealed class PresetWorkerFixture : IDisposable
{
    public const string Code = "CODE-1234";
    public const string Handle = "streamer_one";
    private readonly PresetWorker.Worker _worker;

    public PresetWorkerFixture()
    {
        // Binding port 0 makes the OS pick a free port, and stopping the probe frees the port for
        // the worker, though another process could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _worker = PresetWorker.Worker.Start($"http://127.0.0.1:{port}/", Code, Handle);
        // The app gets the base URL without the trailing slash that the worker's prefix carries.
        Environment.SetEnvironmentVariable("EFT_FPS_PLZ_WORKER_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        // Clearing the variable keeps later test classes from calling a worker that is about to
        // stop.
        Environment.SetEnvironmentVariable("EFT_FPS_PLZ_WORKER_URL", null);
        _worker.Dispose();
    }
}

public class StreamerTests : IClassFixture<PresetWorkerFixture>
{
    private static string ExportPreset(string controlIni)
    {
        // Game.ini is fixed at Fov 75 so that the import test can check it comes back with the
        // preset.
        TestEnvironment.WriteGameSettings("EscapeFromTarkov", new() { ["Control.ini"] = controlIni, ["Game.ini"] = "{\"Fov\":75}" });
        string file = Path.Combine(TestEnvironment.NewTempDir(), "mine.eftpreset");
        Assert.True(EftSettingsManager.Export("EscapeFromTarkov", file, new PresetManifest { Name = "mine" }).success);
        return file;
    }

    [Fact]
    public async Task Streamer_ActivatesUploadsAndChecksTheBio()
    {
        var activation = await StreamerUploader.ActivateAsync(PresetWorkerFixture.Code);
        Assert.True(activation.Ok, activation.Error);
        Assert.False(string.IsNullOrEmpty(activation.Token));
        Assert.Equal(PresetWorkerFixture.Handle, activation.Handle);
        Assert.False(string.IsNullOrEmpty(activation.DisplayName));

        string file = ExportPreset("{\"MouseSensitivity\":0.3}");
        var upload = await StreamerUploader.UploadSettingsAsync(activation.Token!, file);
        Assert.True(upload.Ok, upload.Error);
        // The public URL is built from the handle, not from the local file name.
        Assert.EndsWith($"/presets/{PresetWorkerFixture.Handle}.eftpreset", upload.PublicUrl);
        byte[] bytes = File.ReadAllBytes(file);
        // The worker's reported hash and size must match the exported bytes exactly, and the hex
        // comparison ignores letter case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), upload.Sha256, ignoreCase: true);
        Assert.Equal(bytes.Length, upload.Bytes);

        // A 65-character DPI value is expected to be refused with MouseDpi named as the rejected
        // field, while the Cpu value alone would pass.
        var tooLong = await StreamerUploader.UpdateBioAsync(activation.Token!, new StreamerUploader.BioPayload { Cpu = "Ryzen 7", MouseDpi = new string('8', 65) });
        Assert.False(tooLong.Ok);
        Assert.Equal("MouseDpi", tooLong.RejectedField);
        Assert.False(string.IsNullOrEmpty(tooLong.Reason));

        var good = await StreamerUploader.UpdateBioAsync(activation.Token!, new StreamerUploader.BioPayload { Cpu = "Ryzen 7", MouseDpi = "800" });
        Assert.True(good.Ok, good.Error);
    }

    [Fact]
    public async Task Streamer_ReportsWorkerAndLocalErrors()
    {
        var wrong = await StreamerUploader.ActivateAsync("WRONG");
        Assert.False(wrong.Ok);
        Assert.Equal("Invalid activation code", wrong.Error);

        string file = ExportPreset("{}");
        var badToken = await StreamerUploader.UploadSettingsAsync("not-a-token", file);
        Assert.False(badToken.Ok);
        Assert.Null(badToken.PublicUrl);

        var token = (await StreamerUploader.ActivateAsync(PresetWorkerFixture.Code)).Token!;
        // The file lies in a new, empty temp folder, so it cannot exist and the uploader's local
        // check reports it.
        var missing = await StreamerUploader.UploadSettingsAsync(token, Path.Combine(TestEnvironment.NewTempDir(), "none.eftpreset"));
        Assert.False(missing.Ok);
        Assert.Equal("Local preset file not found", missing.Error);
    }

    [Fact]
    public async Task StreamerPresets_ListDownloadAndImportAnUpload()
    {
        var token = (await StreamerUploader.ActivateAsync(PresetWorkerFixture.Code)).Token!;
        string file = ExportPreset("{\"MouseSensitivity\":0.7}");
        Assert.True((await StreamerUploader.UploadSettingsAsync(token, file)).Ok);
        // After the export, the live Control.ini is rewritten to 0.1 and Game.ini is removed, so
        // the import must restore both from the downloaded preset.
        string live = TestEnvironment.WriteGameSettings("EscapeFromTarkov", new() { ["Control.ini"] = "{\"MouseSensitivity\":0.1}" });

        await StreamerPresetsLoader.LoadAsync();
        var preset = Assert.Single(StreamerPresetsLoader.Current, p => p.Handle == PresetWorkerFixture.Handle);
        var (path, error) = await StreamerPresetsLoader.DownloadAsync(preset);
        Assert.Null(error);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(path!));

        var import = EftSettingsManager.Import(path!, "EscapeFromTarkov");
        Assert.True(import.success, import.error);
        Assert.Equal("{\"MouseSensitivity\":0.7}", File.ReadAllText(Path.Combine(live, "Control.ini")));
        Assert.Equal("{\"Fov\":75}", File.ReadAllText(Path.Combine(live, "Game.ini")));

        // A hash that does not belong to the published file makes DownloadAsync return no path.
        var tampered = new StreamerPreset { Handle = preset.Handle, PublicUrl = preset.PublicUrl, Sha256 = new string('0', 64) };
        Assert.Null((await StreamerPresetsLoader.DownloadAsync(tampered)).path);
    }

    [Fact]
    public async Task Links_ComeFromTheCache_WhenTheRemoteCannotBeReached()
    {
        // LocalApplicationData resolves inside the temp home that the test module sets up, so this
        // cache is the test's own.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EFT_FPS_PLZ", "links-cache.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, JsonSerializer.Serialize(new LinksConfig { Discord = "https://discord.example/cached", TwitchChannel = "cachedchannel" }));

        await LinksLoader.LoadAsync();

        Assert.Equal("https://discord.example/cached", LinksLoader.Current.Discord);
        Assert.Equal("cachedchannel", LinksLoader.Current.TwitchChannel);
    }
}
