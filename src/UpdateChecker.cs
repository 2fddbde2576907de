/*
 * Decides whether a newer installer is published by comparing a remote version manifest with this
 * assembly's version. A local cache of the last good manifest is applied first, so an update can
 * still be reported offline, and then the network copy replaces it. The result is held in
 * Available, and AvailabilityChanged is raised only when that outcome actually changes. Every
 * failure is swallowed, leaving the last known state in place.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EFT_FPS_PLZ
{
    public static class UpdateChecker
    {
        private const string ManifestUrl = "https://updates.example/lite-version.json";

        private static readonly string CachePath = Path.Combine(
	        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
	        "EFT_FPS_PLZ", "lite-version-cache.json");
	
        public sealed class UpdateInfo
        {
            public Version Latest { get; init; } = new(0, 0, 0);
            public string InstallerUrl { get; init; } = "";
            public string Sha256 { get; init; } = "";
            public string ReleaseNotes { get; init; } = "";
            public string PublishedUtc { get; init; } = "";
        }

        /// <summary>
        /// Lowercase names match the manifest keys; case-insensitive options below also accept
        /// other casings.
        /// </summary>
        private sealed class ManifestDto
        {
            public string latest { get; set; } = "";
            public string installerUrl { get; set; } = "";
            public string sha256 { get; set; } = "";
            public string releaseNotes { get; set; } = "";
            public string publishedUtc { get; set; } = "";
        }

        public static Version Current => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

        public static UpdateInfo? Available { get; private set; }

        public static event Action? AvailabilityChanged;

        /// <summary>
        /// Can raise AvailabilityChanged twice, once for the cache and once for the network copy,
        /// if each changes the outcome.
        /// </summary>
        public static async Task CheckAsync(CancellationToken ct = default)
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    var cachedBody = await File.ReadAllTextAsync(CachePath, ct);
                    TryUpdateFrom(cachedBody);
                }
            }
            catch { }

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var body = await http.GetStringAsync(ManifestUrl, ct);
                // Only a manifest that parses with a valid version is cached, so a malformed reply
                // never overwrites the last good copy.
                if (TryUpdateFrom(body))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                    await File.WriteAllTextAsync(CachePath, body, ct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true whenever the manifest is usable, even when no update results and Available
        /// becomes null.
        /// </summary>
        private static bool TryUpdateFrom(string body)
        {
            ManifestDto? dto;
            try { dto = JsonSerializer.Deserialize<ManifestDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { return false; }
            if (dto is null || string.IsNullOrWhiteSpace(dto.latest)) return false;
            if (!Version.TryParse(dto.latest, out var v)) return false;
            var prev = Available;
            // An update without both installer URL and hash is treated as none; the hash is
            // lowercased for later comparison.
            Available = v > Current && !string.IsNullOrWhiteSpace(dto.installerUrl) && !string.IsNullOrWhiteSpace(dto.sha256)
                ? new UpdateInfo { Latest = v, InstallerUrl = dto.installerUrl, Sha256 = dto.sha256.ToLowerInvariant(), ReleaseNotes = dto.releaseNotes, PublishedUtc = dto.publishedUtc }
                : null;
            // Fires when an update appears or disappears, or when the offered version changes; a
            // manifest that differs only in notes or URL stays silent.
            if (prev is null != Available is null || (prev is not null && Available is not null && prev.Latest != Available.Latest))
            {
                var app = Application.Current;
                // With a WPF application, handlers run later on its UI thread; otherwise they run
                // synchronously on the calling thread.
                if (app?.Dispatcher is not null) app.Dispatcher.BeginInvoke(new Action(() => AvailabilityChanged?.Invoke()));
                else AvailabilityChanged?.Invoke();
            }
            return true;
        }
    }
}
