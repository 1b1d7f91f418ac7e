using DalnoNo.Shared;
using Xunit;

namespace DalnoNo.Tests;

/// <summary>HubClient's own jobs against the hub stand-in.</summary>
public sealed class LibraryTests : HubTest
{
    [Fact]
    public async Task Errors_CarryTheHubsCode_AndAuthFailuresSayIsAuth()
    {
        var auth = await Assert.ThrowsAsync<HubException>(() => Client("token-falso").MeAsync());
        Assert.Equal((401, "unauthorized", true), (auth.StatusCode, auth.Code, auth.IsAuth));

        var refused = await Assert.ThrowsAsync<HubException>(() => Client("token-ana").SendAsync(new SendIterationRequest("oi")));
        // A message with neither room nor to gets 400 bad_target; IsAuth is false, and Message
        // carries the hub's text.
        Assert.Equal((400, "bad_target", false), (refused.StatusCode, refused.Code, refused.IsAuth));
        Assert.Equal("informe exatamente um de room e to", refused.Message);
    }

    [Fact]
    public async Task Quota_ReportThenResume()
    {
        var client = Client("token-bruno");
        var report = await client.ReportQuotaAsync(new QuotaReportRequest(100, 0));
        Assert.Equal(("exhausted", 100L), (report.State, report.Used));
        var me = await client.MeAsync();
        Assert.False(me.Enabled);

        var resumed = await Client("token-ana").ResumeSessionAsync(me.Id, new ResumeSessionRequest(QuotaLimit: 500));
        Assert.True(resumed.Enabled);
        // Resume sets CheckedAt to the current time, so it is nulled before comparing.
        Assert.Equal(new SessionQuota(500, 0, "ok", null), resumed.Quota! with { CheckedAt = null });
    }

    [Fact]
    public async Task ChangePassword_RefusesAWrongCurrentOne()
    {
        var client = Client("token-ana");
        var wrong = await Assert.ThrowsAsync<HubException>(() => client.ChangePasswordAsync(new("errada", "nova")));
        Assert.Equal("wrong_password", wrong.Code);
        await client.ChangePasswordAsync(new("senha-ana", "nova"));
        // After the change, the old password no longer matches.
        await Assert.ThrowsAsync<HubException>(() => client.ChangePasswordAsync(new("senha-ana", "outra")));
    }

    [Fact]
    public async Task Ping_ChecksTheHubsHealth() => Assert.True(await Client("token-ana").PingAsync());
}
