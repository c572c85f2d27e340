/*
 * Immutable records that group one telemetry snapshot with its schema version, agent details and
 * collection time.
 */
using System;

namespace PrisaVan
{
    internal sealed record TelemetryPayload(
        string SchemaVersion,
        AgentInfo Agent,
        DateTime CollectedAtUtc,
        MachineInfo Machine,
        HealthInfo Health,
        SupportTelemetry Support);

    /// <summary>
    /// Holds only the agent's version string.
    /// </summary>
    internal sealed record AgentInfo(string Version);
}
