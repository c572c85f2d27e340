using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrisaVan.Tests;

/// <summary>Runs against the update stand-in that tests/run.sh started with UPDATE_MSI as UPDATE_VERSION.</summary>
public class UpdateServiceTests
{
    /// <summary>
    /// Both variables must be set. A missing one makes Parse throw, and every test in the class
    /// then fails.
    /// </summary>
    private static readonly string Msi = Environment.GetEnvironmentVariable("UPDATE_MSI")!;
    private static readonly Version Served = Version.Parse(Environment.GetEnvironmentVariable("UPDATE_VERSION")!);

    [Fact]
    public async Task A_newer_version_is_downloaded_verified_and_handed_to_Windows_Installer()
    {
        using var updates = new UpdateService();

        // Checking from the running version only yields an update if the served version is newer.
        var update = await updates.CheckAsync(UpdateService.CurrentVersion(), CancellationToken.None);

        Assert.NotNull(update);
        Assert.Equal(Served, update!.Version);
        Assert.Equal(Sha256(Msi), update.Sha256);
        Assert.Contains(Served.ToString(3), update.ReleaseNotes);
        var installer = await updates.DownloadAsync(update, CancellationToken.None);
        Assert.Equal(Sha256(Msi), Sha256(installer));

        // The record is looked for beside the first msiexec.exe on PATH. It is deleted first so a
        // leftover from an earlier run can't pass the check.
        var record = Path.Combine(Path.GetDirectoryName(FindOnPath("msiexec.exe"))!, "msiexec.record");
        File.Delete(record);
        UpdateService.LaunchInstaller(installer);
        // LaunchInstaller doesn't wait for the installer, so this polls for up to 50 × 100 ms = 5
        // s.
        for (var i = 0; i < 50 && !File.Exists(record); i++) await Task.Delay(100);
        Assert.Equal(Sha256(installer).ToLowerInvariant() + "  " + Path.GetFullPath(installer), File.ReadAllText(record).Trim());
    }

    [Fact]
    public async Task The_served_version_is_up_to_date()
    {
        using var updates = new UpdateService();

        Assert.Null(await updates.CheckAsync(Served, CancellationToken.None));
    }

    [Fact]
    public async Task An_MSI_that_does_not_match_the_manifest_hash_is_refused_and_removed()
    {
        using var updates = new UpdateService();
        // The manifest hash is taken here, before the MSI is altered, so the download will no
        // longer match it.
        var update = (await updates.CheckAsync(UpdateService.CurrentVersion(), CancellationToken.None))!;
        var original = File.ReadAllBytes(Msi);
        var folder = Path.Combine(Path.GetTempPath(), "PrisaVanUpdates");
        Directory.CreateDirectory(folder);
        // The folder is emptied first so the Empty assert shows the refused file was removed.
        Array.ForEach(Directory.GetFiles(folder), File.Delete);
        File.AppendAllText(Msi, "tampered");
        try
        {
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(update, CancellationToken.None));
            Assert.Contains("SHA-256 integrity check", refused.Message);
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally
        {
            // The MSI file is restored even on failure because the other tests read the same file.
            File.WriteAllBytes(Msi, original);
        }
    }

    private static string Sha256(string path) => RuntimeCompat.Sha256Hex(File.ReadAllBytes(path));

    private static string FindOnPath(string program) =>
        Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, program))
            .First(File.Exists);
}
