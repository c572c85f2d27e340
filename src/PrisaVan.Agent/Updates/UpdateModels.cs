using System;

namespace PrisaVan;

/// <summary>A separately verifiable MSI update advertised by the update server.</summary>
internal sealed record UpdateInfo(
    Version Version,
    Uri InstallerUri,
    string Sha256,
    string ReleaseNotes,
    bool Mandatory);
