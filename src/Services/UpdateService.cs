/*
 * Checks a fixed HTTPS endpoint for a newer release, downloads the installer package it names
 * while verifying its SHA-256 hash, and starts Windows Installer on the verified file. CheckAsync
 * reads a size-limited JSON manifest and turns it into an UpdateInfo, or null when the release is
 * not newer. DownloadAsync takes that UpdateInfo and returns a local path, which LaunchInstaller
 * then opens. ValidateUri is applied to every address before and after redirects, so neither the
 * manifest nor the package can come from outside the approved location. The shared HttpClient is
 * owned by the instance and released in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVan;

/// <summary>
/// Checks the fixed update endpoint, validates its MSI hash and launches Windows Installer.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    private static readonly Uri BaseUri = new("https://downloads.softwarehouse.example/prisavan-updates/");
    private static readonly Uri ManifestUri = new(BaseUri, "update-x86.json");
    /// <summary>
    /// Web defaults match property names case-insensitively in camel case, so Version, Sha256 and
    /// Mandatory need no explicit names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string ArchitectureName = "x86";
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal async Task<UpdateInfo?> CheckAsync(Version currentVersion, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUri);
        request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("PrisaVan", currentVersion.ToString(3)));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Reading headers first lets the body be streamed under a size limit instead of being
        // buffered whole.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The request URI reflects any redirect the client followed, so this rejects redirects
        // that leave the approved location.
        ValidateUri(response.RequestMessage?.RequestUri ?? ManifestUri);

        // A missing Content-Length makes this comparison false; the streaming copy below still
        // enforces the same limit.
        if (response.Content.Headers.ContentLength > 256 * 1024)
            throw new InvalidDataException("The update manifest is too large.");
        using var source = await response.Content.ReadAsStreamAsync();
        using var limited = new MemoryStream();
        await CopyWithLimitAsync(source, limited, 256 * 1024, token);
        limited.Position = 0;

        UpdateManifest manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(limited, JsonOptions, token)
            ?? throw new InvalidDataException("The update service returned an empty manifest.");

        // A two-part version such as "2.1" has Build -1 and is rejected, so the manifest must give
        // at least three parts.
        if (!Version.TryParse(manifest.Version, out var version) || version.Build < 0)
            throw new InvalidDataException("The update manifest contains an invalid version.");
        if (version <= currentVersion)
            return null;

        if (string.IsNullOrWhiteSpace(manifest.MsiUrl))
            throw new InvalidDataException("The update manifest does not specify an MSI.");
        // An absolute URL in the manifest replaces the base entirely, which is why the result is
        // validated next.
        Uri installerUri = new(BaseUri, manifest.MsiUrl!);
        ValidateUri(installerUri);
        if (!installerUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update is not an MSI package.");

        // The msi_sha256 field takes precedence over sha256; upper-casing normalises the hash for
        // the length and hex check.
        string hash = (manifest.MsiSha256 ?? manifest.Sha256 ?? "").Trim().ToUpperInvariant();
        if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The update manifest contains an invalid SHA-256 hash.");

        return new UpdateInfo(version, installerUri, hash, manifest.ReleaseNotes?.Trim() ?? "", manifest.Mandatory);
    }

    internal async Task<string> DownloadAsync(UpdateInfo update, CancellationToken token)
    {
        ValidateUri(update.InstallerUri);
        string folder = Path.Combine(Path.GetTempPath(), "PrisaVanUpdates");
        Directory.CreateDirectory(folder);
        // The file name uses three version parts, so a later download of the same release
        // overwrites the earlier one.
        string destination = Path.Combine(folder, $"PrisaVan-{update.Version.ToString(3)}-{ArchitectureName}.msi");
        // Data is written to a side file and moved into place only after the hash matches, so the
        // destination never holds unverified content.
        string temporary = destination + ".download";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.InstallerUri);
            request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("PrisaVan", CurrentVersion().ToString(3)));
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            ValidateUri(response.RequestMessage?.RequestUri ?? update.InstallerUri);

            string actual;
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            using (var hash = SHA256.Create())
            {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, token);
                    // Hashing the same buffer as it is written avoids a second read of the file.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                await output.FlushAsync(token);
                actual = string.Concat(hash.Hash!.Select(b => b.ToString("X2")));
            }
            if (!actual.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded MSI failed its SHA-256 integrity check.");
            RuntimeCompat.ReplaceFile(temporary, destination);
            return destination;
        }
        catch
        {
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }

    internal static void LaunchInstaller(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The verified update MSI is missing.", path);
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = $"/i \"{Path.GetFullPath(path)}\"",
            UseShellExecute = true
        });
        if (process == null)
            throw new InvalidOperationException("Windows Installer did not start.");
    }

    internal static Version CurrentVersion() =>
        typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private static void ValidateUri(Uri uri)
    {
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("downloads.softwarehouse.example", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.StartsWith("/prisavan-updates/", StringComparison.Ordinal))
            throw new InvalidDataException("The update URL is outside the approved PrisaVan HTTPS location.");
    }

    private static async Task CopyWithLimitAsync(Stream input, Stream output, int maximumBytes, CancellationToken token)
    {
        byte[] buffer = new byte[16 * 1024];
        int total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
        {
            // The total is checked before writing, so the output never exceeds maximumBytes; with
            // a limit of 262144, a chunk that brings the total to 262145 throws.
            total += read;
            if (total > maximumBytes)
                throw new InvalidDataException("The update manifest is too large.");
            await output.WriteAsync(buffer, 0, read, token);
        }
    }

    public void Dispose() => _client.Dispose();

    private sealed record UpdateManifest(
        string? Version,
        [property: JsonPropertyName("msi_url")] string? MsiUrl,
        [property: JsonPropertyName("msi_sha256")] string? MsiSha256,
        string? Sha256,
        [property: JsonPropertyName("release_notes")] string? ReleaseNotes,
        bool Mandatory);
}
