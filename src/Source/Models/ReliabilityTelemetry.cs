/*
 * Immutable records hold reliability telemetry for JSON: 24-hour critical and error counts plus
 * summaries of recent events.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrisaVan;

internal sealed record ReliabilityTelemetry(
    [property: JsonPropertyName("critical_count_24h")] int CriticalCount24H,
    [property: JsonPropertyName("error_count_24h")] int ErrorCount24H,
    [property: JsonPropertyName("recent_events")] IReadOnlyList<EventSummaryTelemetry> RecentEvents);

/// <summary>
/// Level and occurrence time are nullable, and no attribute renames these fields.
/// </summary>
internal sealed record EventSummaryTelemetry(
    string Log,
    string Provider,
    int EventId,
    byte? Level,
    DateTime? OccurredAt);
