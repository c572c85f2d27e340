// Stand-in for the MAPS server and the PrisaVan update server, for running and testing PrisaVan
// on this machine; not part of the product.
// MAPS, on http://127.0.0.1:--maps-port, takes the agent's POST JSON on the endpoint's --path:
//   action "enrol": a one-time auth code from --codes (each usable once) gives new credentials,
//     kept in the JSON file --agents (read at start, written at each enrolment);
//   action "telemetry": with an enrolled agent's credentials, the telemetry object is stored in --reports,
//     numbered after the reports already there.
// The update server, on https://127.0.0.1:443 with the certificate --update-cert and key --update-key,
// serves /prisavan-updates/update-x86.json, built at start from --update-msi and --update-version,
// and that MSI.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var settings = builder.Configuration;
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, int.Parse(settings["maps-port"]!));
    if (settings["update-msi"] is not null)
        kestrel.Listen(IPAddress.Loopback, 443, listen =>
            listen.UseHttps(X509Certificate2.CreateFromPemFile(settings["update-cert"]!, settings["update-key"]!)));
});
var app = builder.Build();
var reports = Directory.CreateDirectory(settings["reports"]!).FullName;
var codes = new ConcurrentDictionary<string, bool>(
    settings["codes"]!.Split(',').Select(code => KeyValuePair.Create(code.Trim().ToUpperInvariant(), true)));
var agentsFile = settings["agents"]!;
var agents = File.Exists(agentsFile)
    ? JsonSerializer.Deserialize<ConcurrentDictionary<string, Agent>>(File.ReadAllText(agentsFile))!
    : new ConcurrentDictionary<string, Agent>();
var seenKeys = new ConcurrentDictionary<string, bool>();
var lastAsset = agents.Values.Select(agent => agent.AssetId).DefaultIfEmpty(1000).Max();
var reportCount = Directory.GetFiles(reports, "report-*.json")
    .Select(file => int.Parse(Path.GetFileNameWithoutExtension(file)["report-".Length..])).DefaultIfEmpty().Max();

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
            var assetId = Interlocked.Increment(ref lastAsset);
            agents[agentId] = new Agent(secret, assetId);
            lock (agents) File.WriteAllText(agentsFile, JsonSerializer.Serialize(agents));
            return Results.Json(new
            {
                status = "enrolled",
                agent_id = agentId,
                secret,
                asset_id = assetId,
                client_id = "stand-in-client",
            });
        case "telemetry":
            if (Text(body, "agent_id") is not { } id || !agents.TryGetValue(id, out var agent) || Text(body, "secret") != agent.Secret)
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

if (settings["update-msi"] is { } msi)
{
    var msiName = Path.GetFileName(msi);
    var version = settings["update-version"]!;
    var manifest = new
    {
        version,
        msi_url = msiName,
        msi_sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(msi))),
        release_notes = $"PrisaVan {version}, served by the update stand-in.",
        mandatory = false,
    };
    app.MapGet("/prisavan-updates/update-x86.json", () => Results.Json(manifest));
    app.MapGet("/prisavan-updates/" + msiName, () => Results.File(msi, "application/x-msi"));
}

app.Run();

static string? Text(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

static IResult Refuse(int statusCode, string message) => Results.Json(new { status = "error", message }, statusCode: statusCode);

record Agent(string Secret, int AssetId);
