using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace PrisaVan.Tests;

public class AgentSchedulerTests
{
    private readonly List<string> _statuses = new();
    private readonly List<bool> _health = new();

    private AgentScheduler NewScheduler()
    {
        var scheduler = new AgentScheduler();
        scheduler.StatusChanged += _statuses.Add;
        scheduler.HealthStateChanged += _health.Add;
        return scheduler;
    }

    [Fact]
    public async Task SendNowAsync_on_an_unlinked_device_says_to_link_it_in_Settings()
    {
        Profile.Unlink();
        using var scheduler = NewScheduler();

        await Assert.ThrowsAsync<AgentNotEnrolledException>(scheduler.SendNowAsync);

        var status = Assert.Single(_statuses);
        Assert.Contains("not linked to MAPS", status);
        Assert.Contains("Open Settings", status);
        Assert.Contains("failed", status);
        Assert.Single(_health);
    }

    [Fact]
    public async Task EnrolAsync_stores_the_credentials_and_refuses_empty_and_used_codes()
    {
        Profile.Unlink();
        using var scheduler = NewScheduler();
        var code = Profile.NextAuthCode();

        var credentials = await scheduler.EnrolAsync(" " + code.ToLowerInvariant() + " ");

        Assert.True(credentials.AssetId > 0);
        Assert.Equal(credentials, AgentCredentialStore.Load());
        var empty = await Assert.ThrowsAsync<InvalidDataException>(() => scheduler.EnrolAsync("  "));
        Assert.Equal("Enter the MAPS one-time auth code.", empty.Message);
        var used = await Assert.ThrowsAsync<TelemetryHttpException>(() => scheduler.EnrolAsync(code));
        Assert.Contains("already been used", used.Message);
        Assert.Equal(credentials, AgentCredentialStore.Load());
    }

    [Fact]
    public async Task SendNowAsync_after_linking_stores_the_report_at_MAPS()
    {
        using var scheduler = NewScheduler();
        await scheduler.EnrolAsync(Profile.NextAuthCode());
        var before = Directory.GetFiles(Profile.Reports).Length;

        await scheduler.SendNowAsync();

        var report = Directory.GetFiles(Profile.Reports).OrderBy(f => f).Last();
        Assert.Equal(before + 1, Directory.GetFiles(Profile.Reports).Length);
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.Equal(Dns.GetHostName(), json.RootElement.GetProperty("hostname").GetString(), ignoreCase: true);
        Assert.Equal("uk.co.dralarex.maps.asset-health", json.RootElement.GetProperty("schema").GetString());
        Assert.NotEmpty(json.RootElement.GetProperty("drives").EnumerateArray());
        Assert.StartsWith("Telemetry sent at ", Assert.Single(_statuses));
        Assert.Single(_health);
    }

    [Fact]
    public async Task Start_sends_on_its_own_shortly_after_start()
    {
        using var scheduler = NewScheduler();
        await scheduler.EnrolAsync(Profile.NextAuthCode());
        var sent = new TaskCompletionSource<string>();
        scheduler.StatusChanged += status => sent.TrySetResult(status);

        scheduler.Start();

        Assert.Same(sent.Task, await Task.WhenAny(sent.Task, Task.Delay(30000)));
        Assert.StartsWith("Telemetry sent at ", await sent.Task);
        Assert.Single(_health);
    }

    [Fact]
    public async Task SendNowAsync_with_a_rejected_secret_fails_for_good()
    {
        using var scheduler = NewScheduler();
        var credentials = await scheduler.EnrolAsync(Profile.NextAuthCode());
        AgentCredentialStore.Save(credentials with { Secret = "wrong" });

        var failure = await Assert.ThrowsAsync<TelemetryHttpException>(scheduler.SendNowAsync);

        Assert.Equal(HttpStatusCode.Unauthorized, failure.StatusCode);
        Assert.False(failure.IsTransient);
        Assert.Contains("failed", Assert.Single(_statuses));
    }
}
