using GarvoLor.Models;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>The backend's jobs: config, server status, ban check and player stats.</summary>
public class BackendTests
{
    private readonly Backend _backend = Backend.Serve();
    private readonly ApiClient _api = new(ApiClient.DefaultBaseUrl);

    [Fact]
    public async Task Config_DropsUnsafePackIds_AndPreloadServesCacheWhenBackendFails()
    {
        // The "../escape" pack id is expected to be dropped from the config the client returns,
        // while "main" is kept.
        _backend.Config = new LauncherConfig
        {
            ServerName = "星野",
            Modpacks = new ModpackManifest { List = [new ModpackInfo { Id = "main" }, new ModpackInfo { Id = "../escape" }] },
        };

        var cfg = await _api.GetConfigAsync();
        Assert.Equal("星野", cfg.ServerName);
        Assert.Equal(["main"], cfg.Modpacks.List.Select(p => p.Id));

        // Refreshing once while the backend still answers gives the preload something to fall back
        // on. Once Failing is set, the direct call throws, but the refresh still returns the
        // earlier server name.
        await LaunchPreload.RefreshConfigAsync(_api);
        _backend.Failing = true;
        await Assert.ThrowsAnyAsync<HttpRequestException>(_api.GetConfigAsync);
        Assert.Equal("星野", (await LaunchPreload.RefreshConfigAsync(_api)).ServerName);
    }

    [Fact]
    public async Task Status_ReadsPlayersAndWorlds()
    {
        _backend.Worlds.Add(new Backend.World { Name = "world" });
        _backend.Players.Add(new Backend.Player { Name = "Alice", World = "world" });

        var status = await _api.GetStatusAsync();

        Assert.True(status.Online);
        Assert.Equal(1, status.PlayersOnline);
        var world = Assert.Single(status.Worlds);
        Assert.Equal(("world", 1), (world.Name, world.Players));
    }

    [Fact]
    public async Task BanStatus_BannedAndClean()
    {
        // Only Name and Reason are set on this ban, and the result is expected to report it as
        // permanent.
        _backend.Bans.Add(new Backend.Ban { Name = "Griefer", Reason = "破坏" });

        var banned = await _api.GetBanStatusAsync("Griefer", "");
        Assert.True(banned!.Banned);
        Assert.Equal("破坏", banned.Ban!.Reason);
        Assert.True(banned.Ban.IsPermanent);

        var clean = await _api.GetBanStatusAsync("Alice", "a1");
        Assert.False(clean!.Banned);
        Assert.Null(clean.Ban);
    }

    [Fact]
    public async Task PlayerStats_FoundAndNotFound()
    {
        // The time is built as UTC and compared after ToUniversalTime, so the check holds whatever
        // local zone the value comes back in.
        var first = new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        _backend.Players.Add(new Backend.Player { Name = "Alice", PlaytimeSeconds = 7200, TodaySeconds = 600, WeekSeconds = 3600, FirstPlayed = first });

        var stats = await _api.GetPlayerStatsAsync("Alice");
        Assert.True(stats.Found);
        Assert.Equal((7200L, 600L, 3600L), (stats.PlaytimeSeconds, stats.TodaySeconds, stats.WeekSeconds));
        Assert.Equal(first, stats.FirstPlayed!.Value.ToUniversalTime());

        Assert.False((await _api.GetPlayerStatsAsync("Nobody")).Found);
    }
}
