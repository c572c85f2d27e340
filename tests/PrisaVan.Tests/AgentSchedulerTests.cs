using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace PrisaVan.Tests;

public class AgentSchedulerTests
{
    [Fact]
    public async Task SendNowAsync_on_an_unlinked_device_says_to_link_it_in_Settings()
    {
        Profile.Unlink();
        using var scheduler = new AgentScheduler();
        var statuses = new List<string>();
        var health = new List<bool>();
        scheduler.StatusChanged += statuses.Add;
        scheduler.HealthStateChanged += health.Add;

        await Assert.ThrowsAsync<AgentNotEnrolledException>(scheduler.SendNowAsync);

        var status = Assert.Single(statuses);
        Assert.Contains("not linked to MAPS", status);
        Assert.Contains("Open Settings", status);
        Assert.Contains("failed", status);
        Assert.Single(health);
    }
}
