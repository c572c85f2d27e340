/*
 * Reports this device's health to a MAPS endpoint and links the device to MAPS, posting JSON over
 * HTTP for both. Enrolment trades a one-time auth code and a machine fingerprint for an agent id
 * and secret, which AgentCredentialStore saves. SendAsync loads those credentials and throws
 * AgentNotEnrolledException when none are stored, so enrolment must succeed first. Both calls go
 * through PostAsync on one shared HttpClient. A non-success status becomes a
 * TelemetryHttpException built from the response body. Before sending, the telemetry payload is
 * copied into private snake_case records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVan;

/// <summary>
/// Owns the HttpClient, so disposing this sender disposes the client and ends further sends.
/// </summary>
internal sealed class TelemetrySender : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. The anonymous request
    /// properties are already lowercase, so their names go out as written, and the records fix
    /// their own names with JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client is reused for every request. A request that runs past 30 seconds is cancelled and
    /// throws instead of returning a response.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Sends one payload and returns only when MAPS answers "accepted" or "duplicate". Any other
    /// status throws InvalidDataException, and an HTTP failure throws TelemetryHttpException.
    /// </summary>
    internal async Task SendAsync(AgentConfig config, TelemetryPayload payload, CancellationToken cancellationToken)
    {
        // Credentials come from storage on every call, so an enrolment saved after startup takes
        // effect on the next send.
        var credentials = AgentCredentialStore.Load()
            ?? throw new AgentNotEnrolledException("This device is not linked to MAPS. Open Settings and enter its one-time auth code.");

        // Memory is converted from bytes to KB by integer division. For example, 8,589,934,592
        // total bytes become 8,388,608 KB. Available percent is rounded to one place, so
        // 2,147,483,648 available out of that total gives 25.0. A zero total reports 100 rather
        // than dividing by zero. Drives marked ready report health "unknown", and drives not ready
        // report "unavailable".
        var maps = new MapsTelemetry(
            "uk.co.dralarex.maps.asset-health",
            "1.1",
            credentials.AgentId,
            payload.Agent.Version,
            payload.CollectedAtUtc,
            payload.Machine.ComputerName,
            payload.Machine.MacAddress,
            new MapsOs(
                payload.Machine.OsDescription,
                Environment.OSVersion.Version.ToString(),
                payload.Machine.UptimeSeconds),
            new MapsCpu(
                payload.Machine.CpuLoadPercent,
                payload.Machine.SystemCpuLoadPercent,
                payload.Machine.AgentCpuLoadPercent,
                payload.Machine.TopProcesses.Select(p => new MapsProcess(p.Name, p.ProcessId, p.CpuLoadPercent)).ToArray()),
            new MapsMemory(
                payload.Machine.TotalMemoryBytes / 1024,
                payload.Machine.AvailableMemoryBytes / 1024,
                payload.Machine.TotalMemoryBytes == 0
                    ? 100
                    : Math.Round(payload.Machine.AvailableMemoryBytes * 100.0 / payload.Machine.TotalMemoryBytes, 1)),
            payload.Health.Drives
                .Select(d => new MapsDrive(d.Name, d.TotalBytes, d.FreeBytes, d.FreePercent, d.IsReady ? "unknown" : "unavailable"))
                .ToArray(),
            payload.Support.Hardware,
            payload.Support.PhysicalDisks,
            payload.Support.Security,
            payload.Support.Updates,
            payload.Support.System,
            payload.Support.Battery,
            payload.Support.Network,
            payload.Support.Reliability,
            payload.Support.RemoteSupport);

        // The idempotency key hashes the agent id and the round-trip collection time. Resending
        // the same payload therefore repeats the key, which lets MAPS answer "duplicate" instead
        // of storing it twice.
        var nonce = $"{credentials.AgentId}|{payload.CollectedAtUtc:O}";
        var request = new
        {
            action = "telemetry",
            agent_id = credentials.AgentId,
            device_id = credentials.AgentId,
            secret = credentials.Secret,
            idempotency_key = "prisavan-" + RuntimeCompat.Sha256Hex(Encoding.UTF8.GetBytes(nonce)).ToLowerInvariant(),
            schema_version = payload.SchemaVersion,
            telemetry = maps,
        };

        // The body is read before the status check so that error responses can carry the server's
        // message into the exception.
        using var response = await PostAsync(config.EndpointUrl, request, payload.Agent.Version, cancellationToken);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw CreateHttpException(response, body);

        // A body that is not JSON throws JsonException here. A literal null body leaves result
        // null and falls through to the default message.
        var result = JsonSerializer.Deserialize<ApiResponse>(body, JsonOptions);
        // "Duplicate" counts as success because the server already holds this sample under the
        // same idempotency key.
        if (!string.Equals(result?.Status, "accepted", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(result?.Status, "duplicate", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(result?.Message ?? "MAPS did not accept the telemetry update.");
        }
    }

    /// <summary>
    /// Exchanges a one-time code for credentials, saves them and returns them. It throws
    /// InvalidDataException for an empty code or a refused enrolment.
    /// </summary>
    internal async Task<AgentCredentials> EnrolWithCodeAsync(AgentConfig config, string code, CancellationToken token)
    {
        // Trimming and uppercasing turn " ab12 " into "AB12". A whitespace-only code ends up empty
        // and is rejected before any request is sent.
        var normalised = code.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalised)) throw new InvalidDataException("Enter the MAPS one-time auth code.");

        var request = new
        {
            action = "enrol",
            auth_code = normalised,
            fingerprint = MachineFingerprint(),
            hostname = Environment.MachineName,
            agent_version = UpdateService.CurrentVersion().ToString(3),
        };

        using var response = await PostAsync(config.EndpointUrl, request, UpdateService.CurrentVersion().ToString(3), token);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw CreateHttpException(response, body);

        // Success requires status "enrolled" together with a non-blank agent id and secret. A
        // missing asset_id deserialises as 0 and is not checked.
        var result = JsonSerializer.Deserialize<EnrolResponse>(body, JsonOptions);
        if (result is null
            || !string.Equals(result.Status, "enrolled", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(result.AgentId)
            || string.IsNullOrWhiteSpace(result.Secret))
        {
            throw new InvalidDataException(result?.Message ?? "MAPS did not accept the auth code.");
        }

        // A missing client id is stored as an empty string. Saving happens before the return, so a
        // following SendAsync finds the new credentials.
        var credentials = new AgentCredentials(result.AgentId, result.Secret, result.AssetId, result.ClientId ?? "");
        AgentCredentialStore.Save(credentials);
        FileLogger.Info($"PrisaVan linked to MAPS asset {credentials.AssetId} using a one-time auth code.");
        return credentials;
    }

    /// <summary>
    /// Sends body as UTF-8 JSON with a "PrisaVan/version" User-Agent. The request message is
    /// disposed here, but the returned response belongs to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string url, object body, string version, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("PrisaVan", version));
        request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        return await _client.SendAsync(request, token);
    }

    /// <summary>
    /// Builds the error text by flattening line breaks and cutting the body to 300 characters. If
    /// that cut text parses as JSON with a message, the message replaces it. JSON longer than 300
    /// characters no longer parses after the cut, so the raw truncated text is kept.
    /// </summary>
    private static TelemetryHttpException CreateHttpException(HttpResponseMessage response, string body)
    {
        body = body.Replace("\r", " ").Replace("\n", " ");
        if (body.Length > 300) body = body.Substring(0, 300);
        try
        {
            var result = JsonSerializer.Deserialize<ApiResponse>(body, JsonOptions);
            if (result is not null && !string.IsNullOrWhiteSpace(result.Message)) body = result.Message;
        }
        catch (JsonException)
        {
            // Keep the body trimmed above; the MAPS endpoint did not return JSON.
        }

        // Produces text such as "MAPS returned 404 Not Found: device unknown".
        return new TelemetryHttpException(response.StatusCode,
            $"MAPS returned {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
    }

    /// <summary>
    /// Hashes the registry MachineGuid with the machine name into lowercase hex. The machine name
    /// is used in place of the GUID when the value is missing. The result stays the same across
    /// runs while both inputs stay unchanged.
    /// </summary>
    private static string MachineFingerprint()
    {
        var machineGuid = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? Environment.MachineName;
        return RuntimeCompat.Sha256Hex(Encoding.UTF8.GetBytes(machineGuid.Trim() + "|" + Environment.MachineName)).ToLowerInvariant();
    }

    /// <summary>
    /// Disposes the shared client, after which SendAsync and EnrolWithCodeAsync can no longer send
    /// requests.
    /// </summary>
    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Read both from successful telemetry replies and from error bodies in CreateHttpException.
    /// </summary>
    private sealed record ApiResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("message")] string? Message);

    /// <summary>
    /// AgentId and Secret are nullable so that a refusal without them still deserialises and
    /// reaches the validation check.
    /// </summary>
    private sealed record EnrolResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("agent_id")] string? AgentId,
        [property: JsonPropertyName("secret")] string? Secret,
        [property: JsonPropertyName("asset_id")] int AssetId,
        [property: JsonPropertyName("client_id")] string? ClientId);

    /// <summary>
    /// The JsonPropertyName attributes fix the wire field names, so renaming these C# properties
    /// does not change what MAPS receives.
    /// </summary>
    private sealed record MapsTelemetry(
        [property: JsonPropertyName("schema")] string Schema,
        [property: JsonPropertyName("schema_version")] string SchemaVersion,
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("agent_version")] string AgentVersion,
        [property: JsonPropertyName("observed_at")] DateTime ObservedAt,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("mac_address")] string MacAddress,
        [property: JsonPropertyName("os")] MapsOs Os,
        [property: JsonPropertyName("cpu")] MapsCpu Cpu,
        [property: JsonPropertyName("memory")] MapsMemory Memory,
        [property: JsonPropertyName("drives")] IReadOnlyList<MapsDrive> Drives,
        [property: JsonPropertyName("hardware")] HardwareTelemetry Hardware,
        [property: JsonPropertyName("physical_disks")] IReadOnlyList<PhysicalDiskTelemetry> PhysicalDisks,
        [property: JsonPropertyName("security")] SecurityTelemetry Security,
        [property: JsonPropertyName("updates")] UpdateTelemetry Updates,
        [property: JsonPropertyName("system")] SystemSupportTelemetry System,
        [property: JsonPropertyName("battery")] BatteryTelemetry Battery,
        [property: JsonPropertyName("network")] NetworkTelemetry Network,
        [property: JsonPropertyName("reliability")] ReliabilityTelemetry Reliability,
        [property: JsonPropertyName("remote_support")] RemoteSupportTelemetry RemoteSupport);

    private sealed record MapsOs(
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("uptime_seconds")] long UptimeSeconds);

    private sealed record MapsCpu(
        [property: JsonPropertyName("load_percent")] double LoadPercent,
        [property: JsonPropertyName("system_load_percent")] double SystemLoadPercent,
        [property: JsonPropertyName("agent_load_percent")] double AgentLoadPercent,
        [property: JsonPropertyName("top_processes")] IReadOnlyList<MapsProcess> TopProcesses);

    private sealed record MapsProcess(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("process_id")] int ProcessId,
        [property: JsonPropertyName("load_percent")] double LoadPercent);

    /// <summary>
    /// Sizes are in KB as ulong, matching the integer division of the machine's byte counts.
    /// </summary>
    private sealed record MapsMemory(
        [property: JsonPropertyName("total_kb")] ulong TotalKb,
        [property: JsonPropertyName("available_kb")] ulong AvailableKb,
        [property: JsonPropertyName("available_percent")] double AvailablePercent);

    /// <summary>
    /// Sizes and percent are nullable, so a drive without readings still serialises with null
    /// fields.
    /// </summary>
    private sealed record MapsDrive(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("total_bytes")] long? TotalBytes,
        [property: JsonPropertyName("free_bytes")] long? FreeBytes,
        [property: JsonPropertyName("free_percent")] double? FreePercent,
        [property: JsonPropertyName("health")] string Health);

}
