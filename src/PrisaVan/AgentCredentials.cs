using System;
using System.IO;
using System.Text.Json;

namespace PrisaVan;

/// <summary>The identity MAPS issued when this device was linked with a one-time auth code.</summary>
internal sealed record AgentCredentials(string AgentId, string Secret, int AssetId, string ClientId);

/// <summary>Keeps the MAPS credentials under the logged-in user's profile.</summary>
internal static class AgentCredentialStore
{
    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TEKtools", "PrisaVan", "agent-credentials.json");

    /// <summary>Returns null while the device is not linked to MAPS.</summary>
    internal static AgentCredentials? Load() =>
        File.Exists(CredentialsPath)
            ? JsonSerializer.Deserialize<AgentCredentials>(File.ReadAllText(CredentialsPath))
            : null;

    internal static void Save(AgentCredentials credentials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath)!);
        string temporary = CredentialsPath + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(credentials, new JsonSerializerOptions { WriteIndented = true }));
        RuntimeCompat.ReplaceFile(temporary, CredentialsPath);
    }
}
