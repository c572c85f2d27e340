/*
 * Gathers a one-shot snapshot of the machine for support: hardware, disks, security settings,
 * update state, battery, network, recent critical events and the Supremo remote-support client.
 * Collect calls one reader per area and packs their records into a SupportTelemetry. The readers
 * share no state, so their order does not matter. Most of them read WMI through Query or read the
 * registry. Most probes catch their own exceptions, so a missing namespace, key or permission
 * leaves that field null, empty or false and the rest of the snapshot still completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace PrisaVan;

internal static class SupportTelemetryCollector
{
    internal static SupportTelemetry Collect()
    {
        var hardware = ReadHardware();
        var disks = ReadPhysicalDisks();
        var security = ReadSecurity();
        var updates = ReadUpdates();
        // Whole days since boot, truncated: 200000 seconds / 86400 gives 2.
        var uptimeDays = (int)(RuntimeCompat.UptimeSeconds / 86400);
        // The middle flag only records whether a user name is present, not the name itself. The
        // offset is the local zone's current UTC offset in minutes, for example 120 for UTC+2.
        var system = new SystemSupportTelemetry(
            uptimeDays,
            !string.IsNullOrWhiteSpace(Environment.UserName),
            (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes);
        return new SupportTelemetry(
            hardware,
            disks,
            security,
            updates,
            system,
            ReadBattery(),
            ReadNetwork(),
            ReadReliability(),
            new RemoteSupportTelemetry(ReadSupremo()));
    }

    private static HardwareTelemetry ReadHardware()
    {
        var manufacturer = "";
        var model = "";
        var serial = "";
        var firmware = "";
        DateTime? firmwareDate = null;
        // If WMI returns several rows, the last row's values win. No rows leaves the empty
        // strings.
        foreach (var row in Query("root\\cimv2", "SELECT Manufacturer,Model FROM Win32_ComputerSystem"))
        {
            manufacturer = Text(row["Manufacturer"]);
            model = Text(row["Model"]);
        }
        foreach (var row in Query("root\\cimv2", "SELECT SerialNumber,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS"))
        {
            serial = Text(row["SerialNumber"]);
            firmware = Text(row["SMBIOSBIOSVersion"]);
            // ReleaseDate is a WMI date string. A blank or malformed value leaves firmwareDate
            // null instead of throwing.
            try { if (!string.IsNullOrWhiteSpace(Text(row["ReleaseDate"]))) firmwareDate = ManagementDateTimeConverter.ToDateTime(Text(row["ReleaseDate"])); }
            catch { }
        }
        return new HardwareTelemetry(manufacturer, model, serial, firmware, firmwareDate);
    }

    private static IReadOnlyList<PhysicalDiskTelemetry> ReadPhysicalDisks()
    {
        var disks = new List<PhysicalDiskTelemetry>();
        foreach (var row in Query("root\\cimv2", "SELECT Model,SerialNumber,MediaType,Status,Size FROM Win32_DiskDrive"))
            disks.Add(new PhysicalDiskTelemetry(Text(row["Model"]), Text(row["SerialNumber"]), Text(row["MediaType"]), Text(row["Status"]), ULong(row["Size"])));
        return disks;
    }

    private static SecurityTelemetry ReadSecurity()
    {
        // Null means "could not be determined" and stays distinct from a confirmed false.
        bool? antivirus = null, firewall = null, bitLocker = null, secureBoot = null, tpmReady = null, tpmActive = null;
        var provider = "";
        int? state = null;
        DateTime? definitions = null;

        // Only the first registered product is read, because each path through the loop ends in
        // break.
        foreach (var row in Query("root\\SecurityCenter2", "SELECT displayName,productState FROM AntiVirusProduct"))
        {
            provider = Text(row["displayName"]);
            state = Int(row["productState"]);
            if (state is null) break;
            // Takes the second-lowest byte of productState. For example, 0x061000 shifts to
            // 0x0610, and masking gives 0x10, so antivirus is true.
            var av = (state.Value >> 8) & 0xff;
            antivirus = av == 0x10;
            break;
        }
        // Runs after the SecurityCenter2 query, so a Defender status row overrides provider and
        // antivirus but keeps the productState read above.
        foreach (var row in Query("root\\Microsoft\\Windows\\Defender", "SELECT AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureLastUpdated FROM MSFT_MpComputerStatus"))
        {
            provider = "Microsoft Defender Antivirus";
            // Both flags must be true; a null flag counts as false.
            antivirus = Bool(row["AntivirusEnabled"]) == true && Bool(row["RealTimeProtectionEnabled"]) == true;
            definitions = Date(row["AntivirusSignatureLastUpdated"]);
            break;
        }
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            // Uses late-bound COM, so a missing ProgID or a failing call is absorbed by the catch
            // and leaves firewall null.
            dynamic? policy = type is null ? null : Activator.CreateInstance(type);
            if (policy is not null)
            {
                // True if any of the three indexed entries is enabled.
                firewall = policy.FirewallEnabled[1] || policy.FirewallEnabled[2] || policy.FirewallEnabled[4];
            }
        }
        catch { }
        foreach (var row in Query("root\\CIMV2\\Security\\MicrosoftVolumeEncryption", "SELECT DriveLetter,ProtectionStatus FROM Win32_EncryptableVolume"))
        {
            var driveLetter = Text(row["DriveLetter"]);
            // The system root "C:\" is trimmed to "C:" so it matches the DriveLetter format, and
            // only that volume sets bitLocker.
            var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
            if (string.Equals(driveLetter, systemDrive, StringComparison.OrdinalIgnoreCase))
            {
                bitLocker = Int(row["ProtectionStatus"]) == 1;
                break;
            }
        }
        try
        {
            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null);
            // Any value other than 1 gives false, while a missing value leaves secureBoot null.
            if (value is not null) secureBoot = Convert.ToInt32(value) == 1;
        }
        catch { }
        foreach (var row in Query("root\\CIMV2\\Security\\MicrosoftTpm", "SELECT IsEnabled_InitialValue FROM Win32_Tpm"))
        {
            // Any Win32_Tpm row counts as a present TPM. With no rows, tpmReady becomes false in
            // the return below.
            tpmReady = true;
            tpmActive = Bool(row["IsEnabled_InitialValue"]);
            break;
        }
        return new SecurityTelemetry(antivirus, provider, state, definitions, firewall, bitLocker, secureBoot, tpmReady ?? false, tpmActive);
    }

    private static UpdateTelemetry ReadUpdates()
    {
        DateTime? lastSearch = null;
        try
        {
            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install", "LastSuccessTime", null);
            // A value that cannot be parsed leaves lastSearch null. The parsed local time is
            // stored as UTC.
            if (DateTime.TryParse(Convert.ToString(value), out var parsed)) lastSearch = parsed.ToUniversalTime();
        }
        catch { }
        // Any one of the three markers is enough to report a reboot as required. The last probe is
        // not inside a try.
        var rebootRequired = KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
            || KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
            || Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", null) is not null;
        // A timestamp in the future would give a negative span, so it is clamped to 0 days.
        int? age = lastSearch is null ? null : Math.Max(0, (int)(DateTime.UtcNow - lastSearch.Value).TotalDays);
        return new UpdateTelemetry(lastSearch, age, rebootRequired);
    }

    private static BatteryTelemetry ReadBattery()
    {
        // Only the first battery is reported; its path returns from inside the loop.
        foreach (var row in Query("root\\cimv2", "SELECT DesignCapacity,FullChargeCapacity,EstimatedChargeRemaining FROM Win32_Battery"))
        {
            var design = UInt(row["DesignCapacity"]);
            var full = UInt(row["FullChargeCapacity"]);
            // A null or zero design capacity gives null health, which avoids dividing by zero. For
            // example, 42000 / 50000 gives 84.0.
            double? health = design > 0 && full is not null ? Math.Round(full.Value * 100.0 / design.Value, 1) : null;
            return new BatteryTelemetry(true, design, full, health, UShort(row["EstimatedChargeRemaining"]));
        }
        // No battery rows means a device without a battery, so every value is null.
        return new BatteryTelemetry(false, null, null, null, null);
    }

    private static NetworkTelemetry ReadNetwork()
    {
        var logon = false;
        // The flag is true when the fixed host name resolves to at least one address; a lookup
        // failure leaves it false.
        try { logon = Dns.GetHostAddresses("maps.support-host.example").Length > 0; } catch { }
        var adapters = new List<NetworkAdapterTelemetry>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            try
            {
                var properties = adapter.GetIPProperties();
                adapters.Add(new NetworkAdapterTelemetry(adapter.Name, adapter.NetworkInterfaceType.ToString(), adapter.OperationalStatus.ToString(), adapter.Speed, properties.UnicastAddresses.Select(a => a.Address.ToString()).ToArray(), properties.GatewayAddresses.Select(a => a.Address.ToString()).ToArray(), properties.DnsAddresses.Select(a => a.ToString()).ToArray()));
            }
            catch { }
        }
        return new NetworkTelemetry(logon, adapters);
    }

    private static ReliabilityTelemetry ReadReliability()
    {
        // These counters and the sample list are captured by ReadLog, so both logs add to the same
        // totals.
        var critical = 0;
        var errors = 0;
        var samples = new List<EventSummaryTelemetry>();
        foreach (var log in new[] { "System", "Application" })
        {
            try
            {
                ReadLog(log);
            }
            catch { }
        }
        return new ReliabilityTelemetry(critical, errors, samples);

        // Its own method, so that a runtime without the event log types fails inside the catch above.
        void ReadLog(string log)
        {
            // Matches level 1 or 2 events from the last 86400000 ms, that is 24 hours.
            var query = new EventLogQuery(log, PathType.LogName, "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]");
            // Newest first, so the 12 samples are the most recent events.
            query.ReverseDirection = true;
            using var reader = new EventLogReader(query);
            // Reads at most 100 events per log, so each count stops at 100 even when more events
            // match.
            for (var i = 0; i < 100; i++)
            {
                using var record = reader.ReadEvent();
                if (record is null) break;
                if (record.Level == 1) critical++; else errors++;
                // The sample cap is shared across the logs. System is read first, so when it has
                // 12 or more events, Application contributes no samples.
                if (samples.Count < 12) samples.Add(new EventSummaryTelemetry(log, record.ProviderName ?? "", record.Id, record.Level, record.TimeCreated?.ToUniversalTime()));
            }
        }
    }

    private static SupremoTelemetry ReadSupremo()
    {
        string? clientId = null;
        string? source = null;
        string? registryVersion = null;
        var clientInstalled = false;
        var clientProcessRunning = false;
        var serviceConfigured = false;
        var serviceRunning = false;
        var serviceState = "unknown";

        (RegistryHive hive, RegistryView view, string subKey, string source)[] locations =
        [
            (RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Supremo", "console"),
            (RegistryHive.CurrentUser, RegistryView.Default, @"Software\Supremo", "session")
        ];
        foreach (var location in locations)
        {
            try
            {
                using var hiveKey = RegistryKey.OpenBaseKey(location.hive, location.view);
                using var key = hiveKey.OpenSubKey(location.subKey);
                // A key that exists marks the client as installed, even when it holds no ClientID.
                if (key is null) continue;
                clientInstalled = true;
                var value = Convert.ToString(key.GetValue("ClientID"));
                // The first non-blank ClientID wins; later locations cannot replace it.
                if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(clientId))
                {
                    clientId = value.Trim();
                    source = location.source;
                }
                registryVersion ??= key.GetValue("version")?.ToString();
            }
            catch { }
        }

        var processes = Process.GetProcessesByName("Supremo");
        clientProcessRunning = processes.Length > 0;
        foreach (var process in processes)
        {
            // The executable's file version is used only when no registry location gave a version.
            // Each process handle is disposed whether or not its module can be read.
            try { registryVersion ??= process.MainModule?.FileVersionInfo.FileVersion; }
            catch { }
            finally { process.Dispose(); }
        }

        try
        {
            // Matches services whose name or display name contains "supremo" in any letter case.
            // serviceRunning becomes true if any matching service is running.
            foreach (var service in ServiceController.GetServices().Where(s => s.ServiceName.IndexOf("supremo", StringComparison.OrdinalIgnoreCase) >= 0
                || s.DisplayName.IndexOf("supremo", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                using (service)
                {
                    serviceConfigured = true;
                    serviceRunning |= service.Status == ServiceControllerStatus.Running;
                }
            }
        }
        catch { }
        // serviceState stays "unknown" when no matching service was found.
        if (serviceConfigured) serviceState = "configured";

        return new SupremoTelemetry(
            clientInstalled || clientProcessRunning || serviceConfigured,
            clientInstalled || serviceConfigured,
            clientProcessRunning,
            serviceConfigured,
            serviceRunning,
            serviceState,
            serviceConfigured && serviceRunning,
            registryVersion?.Trim() ?? "",
            clientId,
            source,
            null);
    }

    /// <summary>
    /// Rows are copied into a list so the searcher can be disposed before the caller iterates. A
    /// query that fails part-way still returns the rows read so far, and one that fails at once
    /// returns an empty list.
    /// </summary>
    internal static IEnumerable<ManagementBaseObject> Query(string scope, string query)
    {
        var rows = new List<ManagementBaseObject>();
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementBaseObject row in searcher.Get()) rows.Add(row);
        }
        catch { }
        return rows;
    }
    private static bool KeyExists(RegistryHive hive, string path)
    {
        try { using var h = RegistryKey.OpenBaseKey(hive, RegistryView.Default); using var k = h.OpenSubKey(path); return k is not null; } catch { return false; }
    }
    /// <summary>
    /// Null turns into an empty string, and surrounding whitespace is removed.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value)?.Trim() ?? "";
    /// <summary>
    /// These converters return null for a missing value or one that cannot be converted, such as an
    /// out-of-range number.
    /// </summary>
    private static int? Int(object? value) { try { return value is null ? null : Convert.ToInt32(value); } catch { return null; } }
    private static uint? UInt(object? value) { try { return value is null ? null : Convert.ToUInt32(value); } catch { return null; } }
    internal static ulong? ULong(object? value) { try { return value is null ? null : Convert.ToUInt64(value); } catch { return null; } }
    private static ushort? UShort(object? value) { try { return value is null ? null : Convert.ToUInt16(value); } catch { return null; } }
    private static bool? Bool(object? value) { try { return value is null ? null : Convert.ToBoolean(value); } catch { return null; } }
    /// <summary>
    /// Parses a WMI date string and returns it as UTC.
    /// </summary>
    private static DateTime? Date(object? value) { try { return value is null ? null : ManagementDateTimeConverter.ToDateTime(Text(value)).ToUniversalTime(); } catch { return null; } }
}
