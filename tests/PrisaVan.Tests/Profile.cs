using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaVan.Tests;

/// <summary>The agent's folder in the throw-away profile that tests/run.sh gives the tests.</summary>
internal static class Profile
{
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TEKtools", "PrisaVan");

    internal static void Unlink() => File.Delete(Path.Combine(Folder, "agent-credentials.json"));

    /// <summary>The folder where the MAPS stand-in that tests/run.sh started stores the reports.</summary>
    internal static readonly string Reports = Environment.GetEnvironmentVariable("MAPS_REPORTS")!;

    private static readonly string[] AuthCodes = Environment.GetEnvironmentVariable("MAPS_AUTH_CODES")!.Split(',');
    private static int _usedCodes;

    /// <summary>A one-time auth code that the MAPS stand-in accepts and no test has used yet.</summary>
    internal static string NextAuthCode() => AuthCodes[_usedCodes++];
}
