// Stand-in for the preset worker that EFT FPS PLZ's Streamer tab talks to, which cannot be reached
// from here. A small HttpListener server doing the real work in memory:
//   POST /activate {code}     the code given at start gets a fresh token, the handle and a display name
//   POST /upload  (Bearer)    keeps the body as the handle's preset, answers its URL, SHA-256 and size
//   POST /bio     (Bearer)    refuses any field over 64 characters, else keeps the bio
//   GET  /presets             the uploaded presets
//   GET  /presets/<handle>.eftpreset   a preset file
// Start: dotnet run --project stubs/PresetWorker -- http://127.0.0.1:5080/ <code> <handle>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PresetWorker;

public sealed class Worker : IDisposable
{
    private const int MaxBioFieldLength = 64;

    private readonly HttpListener _listener = new();
    private readonly string _prefix;
    private readonly string _code;
    private readonly string _handle;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, (byte[] Bytes, string Sha256)> _presets = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, JsonObject> _bios = new(StringComparer.OrdinalIgnoreCase);

    private Worker(string prefix, string code, string handle)
    {
        _prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
        _code = code;
        _handle = handle;
        _listener.Prefixes.Add(_prefix);
    }

    /// <summary>Starts listening on the prefix (e.g. http://127.0.0.1:5080/) and serves until disposed.</summary>
    public static Worker Start(string prefix, string code, string handle)
    {
        var worker = new Worker(prefix, code, handle);
        worker._listener.Start();
        _ = Task.Run(worker.ServeAsync);
        return worker;
    }

    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: PresetWorker <prefix> <activation-code> <handle>");
            Environment.Exit(2);
        }
        using var worker = Start(args[0], args[1], args[2]);
        Console.WriteLine($"Preset worker listening on {worker._prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url?.AbsolutePath ?? "/";
        try
        {
            switch (req.HttpMethod, path)
            {
                case ("POST", "/activate"): Activate(ctx); break;
                case ("POST", "/upload"): Upload(ctx); break;
                case ("POST", "/bio"): Bio(ctx); break;
                case ("GET", "/presets"): ListPresets(ctx); break;
                case ("GET", _) when path.StartsWith("/presets/") && path.EndsWith(".eftpreset"):
                    string handle = path["/presets/".Length..^".eftpreset".Length];
                    if (_presets.TryGetValue(handle, out var preset)) Send(ctx, 200, preset.Bytes, "application/zip");
                    else Json(ctx, 404, new JsonObject { ["error"] = "No such preset" });
                    break;
                default: Json(ctx, 404, new JsonObject { ["error"] = "Not found" }); break;
            }
        }
        catch (Exception ex)
        {
            try { Json(ctx, 400, new JsonObject { ["error"] = ex.Message }); } catch { }
        }
    }

    private void Activate(HttpListenerContext ctx)
    {
        var body = JsonNode.Parse(ReadBody(ctx.Request))?.AsObject();
        if (body?["code"]?.GetValue<string>() != _code)
        {
            Json(ctx, 403, new JsonObject { ["error"] = "Invalid activation code" });
            return;
        }
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _tokens[token] = true;
        Json(ctx, 200, new JsonObject { ["ok"] = true, ["token"] = token, ["handle"] = _handle, ["displayName"] = _handle });
    }

    private bool Authorized(HttpListenerContext ctx)
    {
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        if (auth.StartsWith("Bearer ") && _tokens.ContainsKey(auth["Bearer ".Length..])) return true;
        Json(ctx, 401, new JsonObject { ["error"] = "Invalid or missing token" });
        return false;
    }

    private void Upload(HttpListenerContext ctx)
    {
        if (!Authorized(ctx)) return;
        using var ms = new MemoryStream();
        ctx.Request.InputStream.CopyTo(ms);
        byte[] bytes = ms.ToArray();
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        _presets[_handle] = (bytes, sha);
        Json(ctx, 200, new JsonObject
        {
            ["ok"] = true,
            ["publicUrl"] = PublicUrl(_handle),
            ["sha256"] = sha,
            ["bytes"] = bytes.LongLength,
        });
    }

    private void Bio(HttpListenerContext ctx)
    {
        if (!Authorized(ctx)) return;
        var bio = JsonNode.Parse(ReadBody(ctx.Request))?.AsObject() ?? new JsonObject();
        foreach (var (field, value) in bio)
        {
            if (value?.ToString().Length > MaxBioFieldLength)
            {
                Json(ctx, 400, new JsonObject
                {
                    ["field"] = field,
                    ["reason"] = $"longer than {MaxBioFieldLength} characters",
                    ["error"] = "Bio rejected",
                });
                return;
            }
        }
        _bios[_handle] = bio;
        Json(ctx, 200, new JsonObject { ["ok"] = true });
    }

    private void ListPresets(HttpListenerContext ctx)
    {
        var list = new JsonArray();
        foreach (var (handle, preset) in _presets)
            list.Add(new JsonObject
            {
                ["Handle"] = handle,
                ["DisplayName"] = handle,
                ["PublicUrl"] = PublicUrl(handle),
                ["Sha256"] = preset.Sha256,
            });
        Send(ctx, 200, Encoding.UTF8.GetBytes(list.ToJsonString()), "application/json");
    }

    private string PublicUrl(string handle) => $"{_prefix}presets/{handle}.eftpreset";

    private static string ReadBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Json(HttpListenerContext ctx, int status, JsonObject body) =>
        Send(ctx, status, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");

    private static void Send(HttpListenerContext ctx, int status, byte[] body, string contentType)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }
}
