using System.Text.Json.Nodes;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>The game's files: release list, vanilla and Fabric installs, and what counts as installed.</summary>
public class GameInstallerTests
{
    private readonly MinecraftHosts _mc = MinecraftHosts.Serve();
    private readonly FabricHosts _fabric = FabricHosts.Serve();
    private readonly GameInstaller _installer = new();
    /// <summary>
    /// No handler is attached, so progress reports go nowhere.
    /// </summary>
    private static readonly IProgress<GameInstallProgress> Quiet = new Progress<GameInstallProgress>();

    [Fact]
    public async Task ReleaseVersions_OnlyReleases_FromMojangWhenMirrorFails()
    {
        // Only release ids are expected, newest first.
        Assert.Equal(["1.21.4", "1.19.4"], await _installer.GetReleaseVersionsAsync());

        // With the mirror's manifest broken, the same list must still arrive, and the recorded
        // requests show it came from launchermeta.mojang.com.
        _mc.Broken.Add($"{MinecraftHosts.Mirror}/mc/game/version_manifest_v2.json");
        Assert.Equal(["1.21.4", "1.19.4"], await _installer.GetReleaseVersionsAsync());
        Assert.Contains("https://launchermeta.mojang.com/mc/game/version_manifest_v2.json", _mc.Requests);
    }

    [Fact]
    public async Task Vanilla_InstallsVerifiedFiles_FallingThroughBadSources()
    {
        const string id = "1.21.4";
        // Removing earlier installs forces every file to be fetched again. Without this, the
        // broken URLs might never be requested, and the check after the install would fail.
        foreach (var dir in new[] { Path.Combine(DataPaths.Versions, id), DataPaths.Libraries, DataPaths.Assets })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        // The first source of the version JSON, the client jar and a library answers wrong bytes.
        string[] broken =
        [
            $"{MinecraftHosts.Mirror}/version/{id}/json",
            $"{MinecraftHosts.Mirror}/version/{id}/client",
            MinecraftHosts.LibraryHost + MinecraftHosts.LwjglWindows,
        ];
        _mc.Broken.UnionWith(broken);

        // Even with three sources answering wrong bytes, the install still succeeds and returns
        // the vanilla id itself.
        Assert.Equal(id, await _installer.EnsureVersionAsync(id, "vanilla", "", Quiet, default));

        Assert.All(broken, url => Assert.Contains(url, _mc.Requests));
        var version = JsonNode.Parse(File.ReadAllText(Path.Combine(DataPaths.Versions, id, id + ".json")))!;
        Assert.Equal(id, version["id"]!.ToString());
        AssertVerified(Path.Combine(DataPaths.Versions, id, id + ".jar"), version["downloads"]!["client"]!);
        foreach (var lib in version["libraries"]!.AsArray())
        {
            var artifact = lib!["downloads"]!["artifact"]!;
            var file = Path.Combine(DataPaths.Libraries, artifact["path"]!.ToString());
            // 32-bit Windows and macOS natives are left out; the rest is fetched and checked.
            if (artifact["path"]!.ToString() is MinecraftHosts.LwjglWindowsX86 or MinecraftHosts.LwjglMacos)
                Assert.False(File.Exists(file), file);
            else
                AssertVerified(file, artifact);
        }
        var natives = Path.Combine(DataPaths.Versions, id, "natives");
        // Exactly one native file is expected flat at the top of natives, with a second copy under
        // natives/lwjgl.
        Assert.Equal(["lwjgl.dll"], Directory.GetFiles(natives).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(natives, "lwjgl", "lwjgl.dll")));

        var indexPath = Path.Combine(DataPaths.Assets, "indexes", id + ".json");
        AssertVerified(indexPath, version["assetIndex"]!);
        var objects = JsonNode.Parse(File.ReadAllText(indexPath))!["objects"]!.AsObject();
        Assert.NotEmpty(objects);
        // Asset objects are stored as objects/<first two hash characters>/<hash>. For example,
        // hash "ab12…" goes under objects/ab. The entry's hash is passed as the expected SHA-1.
        foreach (var (_, obj) in objects)
        {
            var hash = obj!["hash"]!.ToString();
            AssertVerified(Path.Combine(DataPaths.Assets, "objects", hash[..2], hash), obj, hash);
        }
    }

    [Fact]
    public async Task Vanilla_LibraryNoSourceServes_EndsInstallNamingIt()
    {
        // The jar is deleted and marked missing on every source, so the install has to fail. The
        // error must name the file, and both the library host and the mirror's maven path must
        // have been tried.
        var jar = Path.Combine(DataPaths.Libraries, MinecraftHosts.Brigadier);
        if (File.Exists(jar))
            File.Delete(jar);
        _mc.Missing.Add(MinecraftHosts.Brigadier);

        var error = await Assert.ThrowsAsync<IOException>(() => _installer.EnsureVersionAsync("1.21.4", "vanilla", "", Quiet, default));

        Assert.Contains("brigadier-1.3.10.jar", error.Message);
        Assert.Contains(MinecraftHosts.LibraryHost + MinecraftHosts.Brigadier, _mc.Requests);
        Assert.Contains($"{MinecraftHosts.Mirror}/maven/{MinecraftHosts.Brigadier}", _mc.Requests);
    }

    [Fact]
    public async Task Fabric_StableLoaderFirst_ProfileInheritsVanilla()
    {
        // The stable 0.16.9 is picked for 1.21.4, and an empty string is returned for 1.19.4.
        Assert.Equal("0.16.9", await _installer.GetLatestFabricLoaderAsync("1.21.4"));
        Assert.Equal("", await _installer.GetLatestFabricLoaderAsync("1.19.4"));

        // Another test may have installed this loader already.
        const string loaderJar = "net/fabricmc/fabric-loader/0.16.9/fabric-loader-0.16.9.jar";
        var loaderFile = Path.Combine(DataPaths.Libraries, loaderJar);
        if (File.Exists(loaderFile))
            File.Delete(loaderFile);
        // An empty loader version lets the installer pick, and the id shows it took 0.16.9 as
        // above.
        var id = await _installer.EnsureVersionAsync("1.21.4", "fabric", "", Quiet, default);

        // Loader profile ids take the form fabric-loader-<loader>-<game version>.
        Assert.Equal("fabric-loader-0.16.9-1.21.4", id);
        var profile = JsonNode.Parse(File.ReadAllText(Path.Combine(DataPaths.Versions, id, id + ".json")))!;
        Assert.Equal("1.21.4", profile["inheritsFrom"]!.ToString());
        // The mirror has no Fabric jars, so they come from the profile's own Maven.
        Assert.Contains($"{MinecraftHosts.Mirror}/maven/{loaderJar}", _mc.Requests);
        Assert.Contains(FabricHosts.Maven + loaderJar, _fabric.Requests);
        Assert.True(File.Exists(loaderFile));
        // The launch plan of the loader profile uses Knot as its main class, has the loader jar on
        // the semicolon-separated classpath, and takes its client jar from the parent 1.21.4.
        var plan = GameLauncher.GetPlan(id);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", plan.MainClass);
        Assert.Contains(loaderFile, plan.Classpath.Split(';'));
        Assert.Equal(Path.Combine(DataPaths.Versions, "1.21.4", "1.21.4.jar"), plan.ClientJar);

        // With no stable loader listed, the newest one is taken.
        _fabric.Loaders.RemoveAll(l => l.Stable);
        Assert.Equal("0.16.10", await _installer.GetLatestFabricLoaderAsync("1.21.4"));
    }

    [Fact]
    public async Task Installed_NeedsJsonAndOwnOrParentJar()
    {
        // Here the loader version is given explicitly, so 0.16.8 is installed rather than the
        // stable one.
        var fabricId = await _installer.EnsureVersionAsync("1.21.4", "fabric", "0.16.8", Quiet, default);
        // A loader profile whose parent was never installed has no jar to run.
        var orphan = Path.Combine(DataPaths.Versions, "fabric-loader-0.16.8-25w05a");
        Directory.CreateDirectory(orphan);
        File.WriteAllText(Path.Combine(orphan, "fabric-loader-0.16.8-25w05a.json"), """{"id":"fabric-loader-0.16.8-25w05a","inheritsFrom":"25w05a"}""");
        try
        {
            // The vanilla id has both its JSON and its jar, and the Fabric id has its JSON plus
            // its parent's jar. The orphan and its never-installed parent have neither, so both
            // count as not installed.
            Assert.True(GameInstaller.IsInstalled("1.21.4"));
            Assert.True(GameInstaller.IsInstalled(fabricId));
            Assert.False(GameInstaller.IsInstalled("fabric-loader-0.16.8-25w05a"));
            Assert.False(GameInstaller.IsInstalled("25w05a"));
            var installed = GameInstaller.InstalledVersions();
            Assert.Contains("1.21.4", installed);
            Assert.Contains(fabricId, installed);
            Assert.DoesNotContain("fabric-loader-0.16.8-25w05a", installed);
        }
        finally
        {
            // The orphan is removed even when an assertion fails, so it cannot leak into other
            // tests' InstalledVersions.
            Directory.Delete(orphan, true);
        }
    }

    /// <summary>
    /// Compares (SHA-1, size) on disk with the download entry. A given sha1 replaces the entry's
    /// own "sha1" field, which asset objects need.
    /// </summary>
    private static void AssertVerified(string path, JsonNode download, string? sha1 = null)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal((sha1 ?? download["sha1"]!.ToString(), download["size"]!.GetValue<long>()),
            (Packs.Sha1(bytes), (long)bytes.Length));
    }
}
