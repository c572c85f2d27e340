using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace PrisaVan;

internal sealed record SupportTelemetry(
    HardwareTelemetry Hardware,
    IReadOnlyList<PhysicalDiskTelemetry> PhysicalDisks,
    SecurityTelemetry Security,
    UpdateTelemetry Updates,
    SystemSupportTelemetry System,
    BatteryTelemetry Battery,
    NetworkTelemetry Network,
    ReliabilityTelemetry Reliability,
    RemoteSupportTelemetry RemoteSupport);

internal sealed record HardwareTelemetry(
    string? Manufacturer,
    string? Model,
    string? SerialNumber,
    [property: System.Text.Json.Serialization.JsonPropertyName("bios_version")] string? BiosVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("bios_release_date")] DateTime? BiosReleaseDate);

internal sealed record PhysicalDiskTelemetry(
    string? Model,
    string? SerialNumber,
    string? MediaType,
    string? Status,
    ulong? SizeBytes);

internal sealed record SecurityTelemetry(
    [property: System.Text.Json.Serialization.JsonPropertyName("antivirus_enabled")] bool? AntivirusEnabled,
    [property: System.Text.Json.Serialization.JsonPropertyName("antivirus_product")] string? AntivirusProduct,
    [property: System.Text.Json.Serialization.JsonPropertyName("antivirus_product_state")] int? AntivirusProductState,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature_updated_at")] DateTime? SignatureUpdatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("firewall_enabled")] bool? FirewallEnabled,
    [property: System.Text.Json.Serialization.JsonPropertyName("bitlocker_protected")] bool? BitLockerProtected,
    [property: System.Text.Json.Serialization.JsonPropertyName("secure_boot_enabled")] bool? SecureBootEnabled,
    [property: System.Text.Json.Serialization.JsonPropertyName("tpm_present")] bool? TpmPresent,
    [property: System.Text.Json.Serialization.JsonPropertyName("tpm_enabled")] bool? TpmEnabled);
