/*
 * Loads the deployment endpoint from agent-config.json beside the executable.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PrisaVan;

/// <summary>Deployment settings shipped beside the executable in agent-config.json.</summary>
internal sealed record AgentConfig(string EndpointUrl)
{
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent-config.json");

    /// <summary>
    /// A JSON null deserializes to null and is turned into InvalidDataException.
    /// </summary>
    internal static AgentConfig Load() =>
        JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigPath))
        ?? throw new InvalidDataException("agent-config.json is empty.");
}
