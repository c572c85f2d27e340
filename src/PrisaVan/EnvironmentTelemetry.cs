/*
 * Immutable records that carry environment telemetry: update state, system support details,
 * battery health and network adapters. System.Text.Json attributes give most properties snake_case
 * names. Properties without an attribute, such as Present, Adapters and Name, keep their C# names
 * unless serializer options rename them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrisaVan;

/// <summary>
/// With default serializer options, a null LastSuccessAt or DaysSinceUpdate is written as JSON null
/// rather than omitted.
/// </summary>
internal sealed record UpdateTelemetry(
    [property: JsonPropertyName("last_success_at")] DateTime? LastSuccessAt,
    [property: JsonPropertyName("days_since_update")] int? DaysSinceUpdate,
    [property: JsonPropertyName("reboot_pending")] bool RebootPending);

internal sealed record SystemSupportTelemetry(
    [property: JsonPropertyName("days_since_restart")] int DaysSinceRestart,
    [property: JsonPropertyName("interactive_session_present")] bool InteractiveSessionPresent,
    [property: JsonPropertyName("clock_utc_offset_minutes")] int ClockUtcOffsetMinutes);

/// <summary>
/// HealthPercent is stored as given, not derived from the two capacities here.
/// </summary>
internal sealed record BatteryTelemetry(
    bool Present,
    [property: JsonPropertyName("design_capacity_mwh")] uint? DesignCapacityMwh,
    [property: JsonPropertyName("full_charge_capacity_mwh")] uint? FullChargeCapacityMwh,
    [property: JsonPropertyName("health_percent")] double? HealthPercent,
    [property: JsonPropertyName("estimated_charge_percent")] ushort? EstimatedChargePercent);

internal sealed record NetworkTelemetry(
    [property: JsonPropertyName("maps_dns_resolves")] bool MapsDnsResolves,
    IReadOnlyList<NetworkAdapterTelemetry> Adapters);

/// <summary>
/// Each adapter carries its own lists of address, gateway and DNS server strings.
/// </summary>
internal sealed record NetworkAdapterTelemetry(
    string Name,
    string Type,
    string Status,
    [property: JsonPropertyName("speed_bps")] long SpeedBps,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);
