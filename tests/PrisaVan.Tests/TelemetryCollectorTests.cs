using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace PrisaVan.Tests;

public class TelemetryCollectorTests
{
    [Fact]
    public async Task CollectAsync_reports_this_machine_its_load_and_its_drives()
    {
        var payload = await TelemetryCollector.CollectAsync(CancellationToken.None);

        Assert.Equal("1.1", payload.SchemaVersion);
        Assert.Equal("1.0.0", payload.Agent.Version);
        Assert.Equal(Environment.MachineName, payload.Machine.ComputerName);
        Assert.Equal(Environment.ProcessorCount, payload.Machine.ProcessorCount);
        Assert.True(payload.Machine.UptimeSeconds > 0);
        Assert.InRange(payload.Machine.CpuLoadPercent, 0, 100);
        Assert.InRange(payload.Machine.SystemCpuLoadPercent, 0, payload.Machine.CpuLoadPercent);
        Assert.InRange(payload.Machine.TopProcesses.Count, 1, 5);
        Assert.Contains(payload.Health.Drives, d => d.IsReady && d.TotalBytes > 0 && d.FreePercent is >= 0 and <= 100);
        Assert.Equal(payload.Health.Warnings.Count == 0 ? "healthy" : "warning", payload.Health.Status);
        Assert.NotNull(payload.Support.Network);
    }

    [Fact]
    public void Collect_takes_the_Supremo_version_from_the_user_key_when_the_machine_key_has_none()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using (var key = machine.CreateSubKey(@"SOFTWARE\Supremo")) key.SetValue("ClientID", "123 456 789");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Supremo")) key.SetValue("version", "4.10.2");
        try
        {
            var supremo = SupportTelemetryCollector.Collect().RemoteSupport.Supremo;

            Assert.True(supremo.Installed);
            Assert.Equal("123 456 789", supremo.Id);
            Assert.Equal("console", supremo.IdScope);
            Assert.Equal("4.10.2", supremo.Version);
        }
        finally
        {
            machine.DeleteSubKeyTree(@"SOFTWARE\Supremo");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Supremo");
        }
    }

    [Fact]
    public void AssessHealth_warns_only_for_ready_fixed_drives_and_memory_under_ten_percent()
    {
        var drives = new[]
        {
            Drive("C:\\", "Fixed", ready: true, freePercent: 9.9),
            Drive("D:\\", "Fixed", ready: true, freePercent: 10),
            Drive("E:\\", "Removable", ready: true, freePercent: 1),
            Drive("F:\\", "Fixed", ready: false, freePercent: null),
        };

        var lowMemory = AssessHealth(total: 1000, available: 99, drives);
        Assert.Equal("warning", lowMemory.Status);
        Assert.Equal(2, lowMemory.Warnings.Count);
        Assert.Contains("C:\\", lowMemory.Warnings[0]);
        Assert.Contains("memory", lowMemory.Warnings[1]);
        Assert.Same(drives, lowMemory.Drives);

        Assert.Single(AssessHealth(total: 1000, available: 100, drives).Warnings);
        Assert.Single(AssessHealth(total: 0, available: 0, drives).Warnings);

        var healthy = AssessHealth(total: 1000, available: 500, drives.Skip(1).ToArray());
        Assert.Equal("healthy", healthy.Status);
        Assert.Empty(healthy.Warnings);
    }

    private static DriveHealth Drive(string name, string type, bool ready, double? freePercent) =>
        new(name, type, "NTFS", ready, 1000, (long?)(freePercent * 10), freePercent);

    private static HealthInfo AssessHealth(ulong total, ulong available, DriveHealth[] drives) =>
        TelemetryCollector.AssessHealth(
            new MachineInfo("pc", "", "", "", "", 1, 1, total, available, 0, 0, 0, Array.Empty<ProcessCpuUsage>()),
            drives);
}
