// Stand-in for the MAPS server, for running and testing PrisaVan on this machine; not part of
// the product. It takes the agent's POST JSON on the endpoint's path, as TelemetrySender sends it:
//   action "enrol": a one-time auth code from --codes (each usable once) gives new credentials;
//   action "telemetry": with an enrolled agent's credentials, the telemetry object is stored in --reports.
// dotnet Servers.dll --urls http://127.0.0.1:PORT --path /api/agent --codes CODE[,CODE...] --reports FOLDER
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var settings = app.Configuration;
var reports = Directory.CreateDirectory(settings["reports"]!).FullName;
var codes = new ConcurrentDictionary<string, bool>(
    settings["codes"]!.Split(',').Select(code => KeyValuePair.Create(code.Trim().ToUpperInvariant(), true)));
var agents = new ConcurrentDictionary<string, string>();
var seenKeys = new ConcurrentDictionary<string, bool>();
var lastAsset = 1000;
var reportCount = 0;

app.MapPost(settings["path"]!, async (HttpRequest request) =>
{
    JsonElement body;
    try { body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
    catch (JsonException) { return Refuse(400, "The request is not valid JSON."); }
    if (body.ValueKind != JsonValueKind.Object) return Refuse(400, "The request is not a JSON object.");

    switch (Text(body, "action"))
    {
        case "enrol":
            if (!codes.TryRemove(Text(body, "auth_code") ?? "", out _))
                return Refuse(403, "This auth code is not valid or has already been used.");
            var agentId = Guid.NewGuid().ToString();
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            agents[agentId] = secret;
            return Results.Json(new
            {
                status = "enrolled",
                agent_id = agentId,
                secret,
                asset_id = Interlocked.Increment(ref lastAsset),
                client_id = "stand-in-client",
            });
        case "telemetry":
            if (Text(body, "agent_id") is not { } id || !agents.TryGetValue(id, out var expected) || Text(body, "secret") != expected)
                return Refuse(401, "Unknown agent or wrong secret.");
            if (!body.TryGetProperty("telemetry", out var telemetry) || telemetry.ValueKind != JsonValueKind.Object)
                return Refuse(400, "The request has no telemetry object.");
            if (!seenKeys.TryAdd(Text(body, "idempotency_key") ?? Guid.NewGuid().ToString(), true))
                return Results.Json(new { status = "duplicate" });
            var report = Path.Combine(reports, $"report-{Interlocked.Increment(ref reportCount):D4}.json");
            await File.WriteAllTextAsync(report, telemetry.GetRawText());
            return Results.Json(new { status = "accepted" });
        default:
            return Refuse(400, "Unknown action.");
    }
});

app.Run();

static string? Text(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

static IResult Refuse(int statusCode, string message) => Results.Json(new { status = "error", message }, statusCode: statusCode);
