/*
 * Wraps three authenticated HTTP calls to a preset worker service: exchanging an activation code
 * for a token, uploading a local preset file, and submitting a hardware bio. Callers are expected
 * to call ActivateAsync first and pass its Token as the bearer credential to the other two calls.
 * All three share one HttpClient and give each request its own timeout. No exception escapes them:
 * every failure, including a timeout, comes back as a result record with Ok false and a message in
 * Error.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EFT_FPS_PLZ
{
    public static class StreamerUploader
    {
        /// <summary>
        /// Read on every access, so changing the environment variable takes effect on the next
        /// request; when the variable is unset, the built-in default is used.
        /// </summary>
        internal static string WorkerBaseUrl => Environment.GetEnvironmentVariable("EFT_FPS_PLZ_WORKER_URL") ?? "https://preset-worker.example";

        /// <summary>
        /// One client for the process so repeated calls reuse connections; per-call timeouts come
        /// from CancellationTokenSource, not HttpClient.Timeout.
        /// </summary>
        private static readonly HttpClient SharedHttp = new();

        public record ActivationResult(bool Ok, string? Token, string? Handle, string? DisplayName, string? Error);
        public record UploadResult(bool Ok, string? PublicUrl, string? Sha256, long Bytes, string? Error);
        public record BioResult(bool Ok, string? RejectedField, string? Reason, string? Error);

        /// <summary>
        /// Ok comes from the server's "ok" field, so a 2xx reply can still yield Ok false with
        /// Error null.
        /// </summary>
        public static async Task<ActivationResult> ActivateAsync(string code)
        {
            try
            {
                // SendAsync buffers the whole response by default, so this 10-second limit covers
                // the body download too.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var req = new HttpRequestMessage(HttpMethod.Post, WorkerBaseUrl + "/activate");
                req.Content = new StringContent(JsonSerializer.Serialize(new { code }), Encoding.UTF8, "application/json");
                using var resp = await SharedHttp.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return new ActivationResult(false, null, null, null, ParseError(body) ?? $"HTTP {(int)resp.StatusCode}");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // The four fields are required; a missing one makes GetProperty throw, and the
                // catch below reports that message. A JSON null gives a null string instead.
                return new ActivationResult(
                    root.GetProperty("ok").GetBoolean(),
                    root.GetProperty("token").GetString(),
                    root.GetProperty("handle").GetString(),
                    root.GetProperty("displayName").GetString(),
                    Error: null);
            }
            catch (Exception ex)
            {
                return new ActivationResult(false, null, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Expects a token from ActivateAsync and a path to an existing preset file.
        /// </summary>
        public static async Task<UploadResult> UploadSettingsAsync(string token, string presetFilePath)
        {
            try
            {
                if (!File.Exists(presetFilePath))
                    return new UploadResult(false, null, null, 0, "Local preset file not found");
                // The whole file is held in memory, so upload size is bounded by available memory
                // rather than streamed.
                var bytes = await File.ReadAllBytesAsync(presetFilePath);
                // Longer than the other calls' 10 seconds because the body can be large.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
                using var req = new HttpRequestMessage(HttpMethod.Post, WorkerBaseUrl + "/upload");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new ByteArrayContent(bytes);
                // Labelled as a zip whatever the file actually contains.
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                using var resp = await SharedHttp.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return new UploadResult(false, null, null, 0, ParseError(body) ?? $"HTTP {(int)resp.StatusCode}");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Only publicUrl is required here; without a server "bytes" field the count falls
                // back to the local file length, e.g. 48213 for a 48213-byte file.
                return new UploadResult(
                    root.GetProperty("ok").GetBoolean(),
                    root.GetProperty("publicUrl").GetString(),
                    root.TryGetProperty("sha256", out var sh) ? sh.GetString() : null,
                    root.TryGetProperty("bytes", out var by) ? by.GetInt64() : bytes.Length,
                    Error: null);
            }
            catch (Exception ex)
            {
                return new UploadResult(false, null, null, 0, ex.Message);
            }
        }

        /// <summary>
        /// Serialized with default options, so JSON keys keep these PascalCase names, and untouched
        /// fields are sent as empty strings rather than omitted.
        /// </summary>
        public sealed class BioPayload
        {
            public string KeyboardLayout { get; set; } = "";
            public string KeyboardModel { get; set; } = "";
            public string MonitorModel { get; set; } = "";
            public string MonitorResolution { get; set; } = "";
            public string MonitorRefreshRate { get; set; } = "";
            public string MouseModel { get; set; } = "";
            public string MouseDpi { get; set; } = "";
            public string Cpu { get; set; } = "";
            public string Gpu { get; set; } = "";
            public string GpuVendor { get; set; } = "";
            public string GpuVram { get; set; } = "";
            public string Ram { get; set; } = "";
            public string Headphones { get; set; } = "";
        }

        public static async Task<BioResult> UpdateBioAsync(string token, BioPayload payload)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var req = new HttpRequestMessage(HttpMethod.Post, WorkerBaseUrl + "/bio");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var resp = await SharedHttp.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync();
                // Only "ok" is read on success; the rejection fields stay null.
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(body);
                    return new BioResult(doc.RootElement.GetProperty("ok").GetBoolean(), null, null, null);
                }
                // The server may name the rejected field and a reason; a missing "error" still
                // yields an HTTP-code message.
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    var field = root.TryGetProperty("field", out var f) ? f.GetString() : null;
                    var reason = root.TryGetProperty("reason", out var r) ? r.GetString() : null;
                    var err = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                    return new BioResult(false, field, reason, err ?? $"HTTP {(int)resp.StatusCode}");
                }
                catch
                {
                    return new BioResult(false, null, null, $"HTTP {(int)resp.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                return new BioResult(false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Returns null for invalid JSON, a non-object root, or no "error" key, letting callers
        /// substitute the status code.
        /// </summary>
        private static string? ParseError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            }
            catch { return null; }
        }
    }
}
