/*
 * Records nest Supremo remote-support status under one property for JSON: program and service
 * install and run flags, start mode, version and ID.
 */
using System.Text.Json.Serialization;

namespace PrisaVan;

internal sealed record RemoteSupportTelemetry(SupremoTelemetry Supremo);

/// <summary>
/// Attributes give multi-word fields snake_case keys; nullable PublisherVerified can express
/// unknown rather than false.
/// </summary>
internal sealed record SupremoTelemetry(
    bool Detected,
    bool Installed,
    bool Running,
    [property: JsonPropertyName("service_installed")] bool ServiceInstalled,
    [property: JsonPropertyName("service_running")] bool ServiceRunning,
    [property: JsonPropertyName("start_mode")] string? StartMode,
    [property: JsonPropertyName("unattended_access_likely")] bool UnattendedAccessLikely,
    string? Version,
    string? Id,
    [property: JsonPropertyName("id_scope")] string? IdScope,
    [property: JsonPropertyName("publisher_verified")] bool? PublisherVerified);
