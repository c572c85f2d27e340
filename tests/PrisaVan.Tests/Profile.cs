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
}
