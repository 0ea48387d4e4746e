// Stand-in for the asset service that the Uploader's FB.cs talks to, kept in memory: sessions for
// the app id and access token given at start, segments stored by content, and each confirmed
// file rebuilt from its segments, checked against its sha256 and written under the output
// folder. Errors come as HTTP 400 with {"error": {...}}. It is not the service.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Stubs;

public class AssetService(long appId, string accessToken, string outputFolder)
{
    readonly ConcurrentDictionary<long, bool> sessions = new();
    readonly ConcurrentDictionary<string, long> idsByHash = new();
    readonly ConcurrentDictionary<long, byte[]> segments = new();
    long lastId;

    /// <summary>How many segment uploads have arrived.</summary>
    public int Uploads;

    public WebApplication Start(string url)
    {
        var app = StandIn.Create(url);
        app.MapPost("/{app}/upload_sessions", (long app, HttpRequest request) =>
        {
            if (app != appId || request.Form["access_token"] != accessToken)
                return Error("Invalid OAuth access token or application id");
            var session = Interlocked.Increment(ref lastId);
            sessions[session] = true;
            return Results.Json(new { session_id = session });
        });
        app.MapGet("/app_asset_segments", (string access_token, string sha256_list) =>
        {
            if (access_token != accessToken)
                return Error("Invalid OAuth access token");
            var known = sha256_list.Split(',').Where(idsByHash.ContainsKey).Distinct();
            return Results.Json(new { segment_ids = known.Select(sha => new { key = sha, value = idsByHash[sha] }) });
        });
        app.MapPost("/{app}/upload_segments", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["access_token"] != accessToken || form.Files.Count != 1)
                return Error("A segment and a valid access token are required");
            var stream = new MemoryStream();
            await form.Files[0].CopyToAsync(stream);
            var data = stream.ToArray();
            var id = idsByHash.GetOrAdd(Convert.ToHexStringLower(SHA256.HashData(data)), _ => Interlocked.Increment(ref lastId));
            segments[id] = data;
            Interlocked.Increment(ref Uploads);
            return Results.Json(new { segment_id = id });
        });
        app.MapPost("/{app}/asset_segments", (HttpRequest request) =>
        {
            var refusal = Refusal(request.Form);
            if (refusal != null)
                return Error(refusal);
            if (!request.Form["segment_ids"].ToString().Split(',').All(id => segments.ContainsKey(long.Parse(id))))
                return Error("Unknown segment id");
            return Results.Json(new { success = true });
        });
        app.MapPost("/{app}/segmented_assets", (HttpRequest request) => Confirm(request.Form));
        app.Start();
        return app;
    }

    string Refusal(IFormCollection form)
    {
        if (form["access_token"] != accessToken)
            return "Invalid OAuth access token";
        if (!long.TryParse(form["session_id"], out var session) || !sessions.ContainsKey(session))
            return "Unknown upload session";
        return null;
    }

    IResult Confirm(IFormCollection form)
    {
        var refusal = Refusal(form) ?? (string.IsNullOrEmpty(form["asset_type"]) ? "asset_type is required" : null);
        if (refusal != null)
            return Error(refusal);
        var files = new Dictionary<string, byte[]>();
        foreach (var file in JsonDocument.Parse(form["files"].ToString()).RootElement.EnumerateObject())
        {
            var content = new MemoryStream();
            foreach (var id in file.Value.GetProperty("segments").EnumerateArray())
            {
                if (!segments.TryGetValue(id.GetInt64(), out var data))
                    return Error("Unknown segment id " + id + " in " + file.Name);
                content.Write(data);
            }
            var bytes = content.ToArray();
            var sha256 = bytes.Length > 0 ? Convert.ToHexStringLower(SHA256.HashData(bytes)) : "";
            if (sha256 != file.Value.GetProperty("sha256").GetString())
                return Error("sha256 of " + file.Name + " does not match its segments");
            files[file.Name] = bytes;
        }
        foreach (var file in files)
        {
            var path = Path.Combine(outputFolder, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, file.Value);
        }
        return Results.Json(new { success = true });
    }

    static IResult Error(string message)
    {
        return Results.Json(new { error = new { message, type = "StandInError", code = 100 } }, statusCode: 400);
    }
}
