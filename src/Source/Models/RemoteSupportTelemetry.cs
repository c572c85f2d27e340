namespace PrisaVan;

internal sealed record RemoteSupportTelemetry(SupremoTelemetry Supremo);

internal sealed record SupremoTelemetry(
    bool Detected,
    bool Installed,
    bool Running,
    [property: System.Text.Json.Serialization.JsonPropertyName("service_installed")] bool ServiceInstalled,
    [property: System.Text.Json.Serialization.JsonPropertyName("service_running")] bool ServiceRunning,
    [property: System.Text.Json.Serialization.JsonPropertyName("start_mode")] string? StartMode,
    [property: System.Text.Json.Serialization.JsonPropertyName("unattended_access_likely")] bool UnattendedAccessLikely,
    string? Version,
    string? Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("id_scope")] string? IdScope,
    [property: System.Text.Json.Serialization.JsonPropertyName("publisher_verified")] bool? PublisherVerified);
