/*
 * Builds a one-off host snapshot for telemetry. Memory comes from a WMI query, CPU load from two
 * process-time samples about a second apart, the MAC from the first active non-loopback adapter,
 * and free space from every drive. These are combined with a health verdict and the support
 * telemetry into one payload. CollectAsync finishes the machine collection before reading drives,
 * so the one-second wait sets most of its run time. The records at the end shape the support
 * telemetry, some with explicit JSON property names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVan;

/// <summary>Builds the telemetry payload: machine, health and support telemetry.</summary>
internal static class TelemetryCollector
{
    /// <summary>
    /// If the token is cancelled during the sampling delay, Task.Delay throws and no payload is
    /// built.
    /// </summary>
    internal static async Task<TelemetryPayload> CollectAsync(CancellationToken token)
    {
        var machine = await CollectMachineAsync(token);
        var health = AssessHealth(machine, ReadDrives());
        return new TelemetryPayload("1.1", new AgentInfo(UpdateService.CurrentVersion().ToString(3)), DateTime.UtcNow,
            machine, health, SupportTelemetryCollector.Collect());
    }

    /// <summary>Warns for each ready fixed drive under 10 % free and for available memory under 10 % of total.</summary>
    internal static HealthInfo AssessHealth(MachineInfo machine, IReadOnlyList<DriveHealth> drives)
    {
        // A ready drive with zero total size has a null FreePercent, and a lifted null comparison
        // with 10 is false, so such a drive never warns.
        var warnings = drives
            .Where(d => d.IsReady && d.DriveType == nameof(DriveType.Fixed) && d.FreePercent < 10)
            .Select(d => $"Drive {d.Name} has only {d.FreePercent:0.#}% free space.")
            .ToList();
        // Comparing in whole bytes avoids dividing. For example, 1.5 GiB free of 16 GiB gives 15 <
        // 16, which warns "9.4%". The zero check skips the warning when the WMI query returned no
        // memory figures.
        if (machine.TotalMemoryBytes > 0 && machine.AvailableMemoryBytes * 10 < machine.TotalMemoryBytes)
            warnings.Add($"Only {machine.AvailableMemoryBytes * 100.0 / machine.TotalMemoryBytes:0.#}% of memory is available.");
        return new HealthInfo(warnings.Count == 0 ? "healthy" : "warning", warnings, drives);
    }

    private static IReadOnlyList<DriveHealth> ReadDrives()
    {
        var drives = new List<DriveHealth>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            DriveHealth? ready = null;
            try
            {
                // IsReady and the size reads can all throw, and the try covers every one, so any
                // failure leaves ready null. The percentage is rounded to one decimal; for
                // example, 50 GB free of 200 GB gives 25.0.
                if (drive.IsReady)
                    ready = new DriveHealth(drive.Name, drive.DriveType.ToString(), drive.DriveFormat, true, drive.TotalSize, drive.AvailableFreeSpace,
                        drive.TotalSize > 0 ? Math.Round(drive.AvailableFreeSpace * 100.0 / drive.TotalSize, 1) : null);
            }
            catch (Exception) { /* The drive went away or denies access; it is reported as not ready. */ }
            // Drives that are not ready stay in the list with an empty format and null sizes, so
            // each drive is still reported.
            drives.Add(ready ?? new DriveHealth(drive.Name, drive.DriveType.ToString(), "", false, null, null, null));
        }
        return drives;
    }

    private static async Task<MachineInfo> CollectMachineAsync(CancellationToken token)
    {
        ulong totalMemory = 0, availableMemory = 0;
        // WMI gives these counts in kilobytes, hence the multiplication by 1024. With no row both
        // stay 0, and with several rows the last one wins.
        foreach (var row in SupportTelemetryCollector.Query("root\\cimv2", "SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
        {
            totalMemory = (SupportTelemetryCollector.ULong(row["TotalVisibleMemorySize"]) ?? 0) * 1024;
            availableMemory = (SupportTelemetryCollector.ULong(row["FreePhysicalMemory"]) ?? 0) * 1024;
        }

        var first = SampleProcessorTimes();
        var started = Stopwatch.GetTimestamp();
        await Task.Delay(TimeSpan.FromSeconds(1), token);
        var second = SampleProcessorTimes();
        // Capacity is the measured elapsed time, not the nominal second, times the logical
        // processor count. For example, 1000 ms on 8 processors gives 8000 ms, so 2000 ms of CPU
        // between samples reads as 25%. The clamp keeps results within 0 to 100.
        var capacity = RuntimeCompat.ElapsedSince(started).TotalMilliseconds * Environment.ProcessorCount;
        double Percent(TimeSpan busy) => RuntimeCompat.Clamp(busy.TotalMilliseconds * 100 / capacity, 0, 100);

        // Only ids present in both samples are compared, so processes that started or exited in
        // between are left out.
        var usage = second
            .Where(p => first.ContainsKey(p.Key))
            .Select(p => (Id: p.Key, p.Value.Name, Total: p.Value.Total - first[p.Key].Total, Privileged: p.Value.Privileged - first[p.Key].Privileged))
            .ToList();
        // If the agent's own id is not in the usage list, FirstOrDefault yields TimeSpan.Zero and
        // its share reads 0%.
        var agentId = RuntimeCompat.ProcessId;
        // Adapters are taken in enumeration order. If none is up, the MAC is an empty string.
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            ?.GetPhysicalAddress().ToString() ?? "";

        return new MachineInfo(
            Environment.MachineName,
            mac,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.ProcessorCount,
            RuntimeCompat.UptimeSeconds,
            totalMemory,
            availableMemory,
            Percent(TimeSpan.FromTicks(usage.Sum(p => p.Total.Ticks))),
            Percent(TimeSpan.FromTicks(usage.Sum(p => p.Privileged.Ticks))),
            Percent(usage.Where(p => p.Id == agentId).Select(p => p.Total).FirstOrDefault()),
            usage.OrderByDescending(p => p.Total).Take(5).Select(p => new ProcessCpuUsage(p.Name, p.Id, Percent(p.Total))).ToArray());
    }

    /// <summary>
    /// Each Process object is disposed once its times are read, including when reading throws.
    /// </summary>
    private static Dictionary<int, (string Name, TimeSpan Total, TimeSpan Privileged)> SampleProcessorTimes()
    {
        var sample = new Dictionary<int, (string Name, TimeSpan Total, TimeSpan Privileged)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { sample[process.Id] = (process.ProcessName, process.TotalProcessorTime, process.PrivilegedProcessorTime); }
                catch (Exception) { /* The process ended or denies access; it is left out. */ }
            }
        }
        return sample;
    }
}

internal sealed record SupportTelemetry(
    HardwareTelemetry Hardware,
    IReadOnlyList<PhysicalDiskTelemetry> PhysicalDisks,
    SecurityTelemetry Security,
    UpdateTelemetry Updates,
    SystemSupportTelemetry System,
    BatteryTelemetry Battery,
    NetworkTelemetry Network,
    ReliabilityTelemetry Reliability,
    RemoteSupportTelemetry RemoteSupport);

internal sealed record HardwareTelemetry(
    string? Manufacturer,
    string? Model,
    string? SerialNumber,
    [property: JsonPropertyName("bios_version")] string? BiosVersion,
    [property: JsonPropertyName("bios_release_date")] DateTime? BiosReleaseDate);

internal sealed record PhysicalDiskTelemetry(
    string? Model,
    string? SerialNumber,
    string? MediaType,
    string? Status,
    ulong? SizeBytes);

/// <summary>
/// Every field is nullable, so a value that could not be read can be sent as null instead of false
/// or zero.
/// </summary>
internal sealed record SecurityTelemetry(
    [property: JsonPropertyName("antivirus_enabled")] bool? AntivirusEnabled,
    [property: JsonPropertyName("antivirus_product")] string? AntivirusProduct,
    [property: JsonPropertyName("antivirus_product_state")] int? AntivirusProductState,
    [property: JsonPropertyName("signature_updated_at")] DateTime? SignatureUpdatedAt,
    [property: JsonPropertyName("firewall_enabled")] bool? FirewallEnabled,
    [property: JsonPropertyName("bitlocker_protected")] bool? BitLockerProtected,
    [property: JsonPropertyName("secure_boot_enabled")] bool? SecureBootEnabled,
    [property: JsonPropertyName("tpm_present")] bool? TpmPresent,
    [property: JsonPropertyName("tpm_enabled")] bool? TpmEnabled);
