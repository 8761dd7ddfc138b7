/*
 * Installs modpacks through ModpackService.InstallFullAsync against servers for the backend, the
 * Modrinth CDN, Minecraft and Fabric. Publish places the pack bytes on the backend and returns a
 * ModpackInfo carrying their SHA-1 and size. Mrpack builds an .mrpack whose indexed files are
 * served from the CDN, plus one override file. Each test checks the files in the instance folder,
 * the record returned by GetInstalled, IsReady, or the backend's request log.
 */
using System.Text;
using GarvoLor.Models;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>Modpacks installed the way ModpackView and PackInstallWindow install them.</summary>
public class ModpackTests
{
    private readonly Backend _backend = Backend.Serve();
    private readonly ModrinthCdn _cdn = ModrinthCdn.Serve();
    /// <summary>
    /// _minecraft and _fabric are only created here, so their hosts are serving while installs run.
    /// </summary>
    private readonly MinecraftHosts _minecraft = MinecraftHosts.Serve();
    private readonly FabricHosts _fabric = FabricHosts.Serve();
    /// <summary>
    /// ApiClient uses its default base URL; its requests reach the Backend through the proxy that
    /// StandInSetup installs.
    /// </summary>
    private readonly ModpackService _service = new(new ApiClient(ApiClient.DefaultBaseUrl));

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>Publishes a pack file on the backend and returns the config entry that points at it.</summary>
    private ModpackInfo Publish(string id, string version, byte[] file)
    {
        // The same path appears in the backend request log, for example "GET
        // /files/stars-2.0.zip".
        var path = $"/files/{id}-{version}.zip";
        _backend.Files[path] = file;
        // The config always says 1.19.4 and vanilla. For an .mrpack the index overrides these
        // values; a plain zip keeps them.
        return new ModpackInfo
        {
            Id = id, Name = id, Version = version, McVersion = "1.19.4", Loader = "vanilla",
            DownloadUrl = $"https://{Backend.Host}{path}", Sha1 = Packs.Sha1(file), SizeBytes = file.Length,
        };
    }

    /// <summary>
    /// Every pack built here targets game 1.21.4 with Fabric loader 0.16.9 and ships
    /// config/client.toml containing "fov = 90" as an override.
    /// </summary>
    private byte[] Mrpack(string version, params (string Path, byte[] Content)[] files) =>
        Packs.Mrpack(_cdn, "星野整合包", version, "1.21.4", "0.16.9", files, [("config/client.toml", Bytes("fov = 90"))]);

    private static Task<InstalledInstance> InstallAsync(ModpackService service, ModpackInfo pack) =>
        service.InstallFullAsync(pack, new Progress<ModpackProgress>(), CancellationToken.None);

    [Fact]
    public async Task Mrpack_InstallsFilesOverridesAndGame_SecondInstallReusesDownload()
    {
        var pack = Publish("stars", "2.0", Mrpack("2.0", ("mods/stars-core.jar", Bytes("core"))));

        var installed = await InstallAsync(_service, pack);

        var dir = DataPaths.InstanceDir("stars");
        Assert.Equal("core", File.ReadAllText(Path.Combine(dir, "mods", "stars-core.jar")));
        Assert.Equal("fov = 90", File.ReadAllText(Path.Combine(dir, "config", "client.toml")));
        // The index's versions win over the config's.
        var saved = _service.GetInstalled("stars")!;
        Assert.Equal(("1.21.4", "fabric", "0.16.9", "mrpack"), (saved.McVersion, saved.Loader, saved.LoaderVersion, saved.Format));
        // The version id is built as fabric-loader-{loader}-{game}, which gives
        // fabric-loader-0.16.9-1.21.4 here.
        Assert.Equal("fabric-loader-0.16.9-1.21.4", installed.VersionId);
        Assert.True(GameInstaller.IsInstalled(installed.VersionId));
        Assert.True(_service.IsReady("stars"));

        // After the instance folder is deleted, a second install has to rebuild it. A single
        // backend request shows that it reused the pack downloaded the first time.
        Directory.Delete(dir, true);
        await InstallAsync(_service, pack);
        Assert.True(_service.IsReady("stars"));
        Assert.Single(_backend.Requests, r => r == "GET /files/stars-2.0.zip");
    }

    [Fact]
    public async Task Zip_StripsWrapperFolder_RefusesEntryLeavingIt()
    {
        // Both entries sit under the same "Plain Pack/" folder, which is stripped so that
        // mods/plain.jar lands at the instance root.
        var pack = Publish("plain", "1.0", Packs.Zip([("Plain Pack/mods/plain.jar", Bytes("plain")), ("Plain Pack/options.txt", Bytes("lang:zh_cn"))]));
        var installed = await InstallAsync(_service, pack);
        Assert.Equal("plain", File.ReadAllText(Path.Combine(DataPaths.InstanceDir("plain"), "mods", "plain.jar")));
        // A zip pack on vanilla uses the config's game version, 1.19.4, as its version id.
        Assert.Equal(("zip", "1.19.4"), (installed.Format, installed.VersionId));

        // The second entry resolves outside the instance folder, so the whole install is refused:
        // nothing is written at the game root and nothing is recorded.
        var escape = Publish("escape", "1.0", Packs.Zip([("Pack/mods/a.jar", Bytes("a")), ("Pack/../../escaped.txt", Bytes("x"))]));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(_service, escape));
        Assert.Contains("越界", error.Message);
        Assert.False(File.Exists(Path.Combine(DataPaths.GameRoot, "escaped.txt")));
        Assert.Null(_service.GetInstalled("escape"));
    }

    [Fact]
    public async Task PackFileWithOtherSha1_IsRefused()
    {
        var pack = Publish("tampered", "1.0", Packs.Zip([("mods/a.jar", Bytes("a"))]));
        // The published SHA-1 still describes the first archive, so the download fails the hash
        // check.
        _backend.Files["/files/tampered-1.0.zip"] = Packs.Zip([("mods/a.jar", Bytes("evil"))]);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(_service, pack));
        Assert.Contains("SHA1 不匹配", error.Message);
        Assert.Null(_service.GetInstalled("tampered"));
    }

    [Fact]
    public async Task MrpackFileNotMatchingIndex_AbortsAndKeepsPreviousInstance()
    {
        await InstallAsync(_service, Publish("keep", "1.0", Mrpack("1.0", ("mods/keep.jar", Bytes("v1")))));

        var update = Publish("keep", "1.1", Mrpack("1.1", ("mods/keep.jar", Bytes("v1.1"))));
        // Finds the CDN entry holding the 1.1 mod and replaces its bytes, so they no longer match
        // the hash in the index.
        var served = _cdn.Files.Single(f => f.Value.SequenceEqual(Bytes("v1.1"))).Key;
        _cdn.Files[served] = Bytes("v1.X");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(_service, update));
        Assert.Contains("校验未通过", error.Message);
        // The failed update leaves the 1.0 record and its mod file in place.
        Assert.Equal("1.0", _service.GetInstalled("keep")!.Version);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(DataPaths.InstanceDir("keep"), "mods", "keep.jar")));
    }
}
