using GarvoLor.Models;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>The admission handshake the launcher passes before it starts the game.</summary>
public class HandshakeTests
{
    private readonly Backend _backend = Backend.Serve();

    private static readonly LauncherConfig Config = new()
    {
        LauncherSessionUrl = $"https://{Backend.Host}/session",
        LauncherHandshakeUrl = $"https://{Backend.Host}/handshake",
    };

    private static MicrosoftAuthService.AuthSession Session(string token) => new() { McAccessToken = token };

    [Fact]
    public async Task SendAsync_Accepted()
    {
        _backend.Accounts["mc-alice"] = "Alice";

        await LauncherHandshake.SendAsync(Config, Session("mc-alice"), default);
        // The session call is expected first, then the handshake.
        Assert.Equal(["POST /session", "POST /handshake"], _backend.Requests);
    }

    [Fact]
    public async Task SendAsync_Refused_WithBanOrPlainError()
    {
        _backend.Accounts["mc-griefer"] = "Griefer";
        _backend.Bans.Add(new Backend.Ban { Name = "Griefer", Reason = "炸服" });

        // A banned account gets a BanRejectedException carrying the ban, while an unknown token
        // gets a plain refusal that reports HTTP 401.
        var banned = await Assert.ThrowsAsync<LauncherHandshake.BanRejectedException>(() => LauncherHandshake.SendAsync(Config, Session("mc-griefer"), default));
        Assert.Equal(("Griefer", "炸服", true), (banned.Ban.Name, banned.Ban.Reason, banned.Ban.IsPermanent));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherHandshake.SendAsync(Config, Session("mc-unknown"), default));
        Assert.Contains("正版校验被拒绝（HTTP 401）", refused.Message);
    }

    [Fact]
    public async Task SendAsync_RefusesPlainHttpBeforeAnyRequest()
    {
        _backend.Accounts["mc-alice"] = "Alice";
        var insecure = new LauncherConfig { LauncherHandshakeUrl = $"http://{Backend.Host}/handshake" };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherHandshake.SendAsync(insecure, Session("mc-alice"), default));
        Assert.Contains("不是 HTTPS", error.Message);
        // No request reaches the backend at all, so the URL check comes before the session call.
        Assert.Empty(_backend.Requests);
    }
}
