using System;
using System.Collections.Generic;

namespace PrisaVan;

internal sealed record ReliabilityTelemetry(
    [property: System.Text.Json.Serialization.JsonPropertyName("critical_count_24h")] int CriticalCount24H,
    [property: System.Text.Json.Serialization.JsonPropertyName("error_count_24h")] int ErrorCount24H,
    [property: System.Text.Json.Serialization.JsonPropertyName("recent_events")] IReadOnlyList<EventSummaryTelemetry> RecentEvents);

internal sealed record EventSummaryTelemetry(
    string Log,
    string Provider,
    int EventId,
    byte? Level,
    DateTime? OccurredAt);
