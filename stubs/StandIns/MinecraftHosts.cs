// Stand-in for where the game's files come from: the BMCLAPI mirror bmclapi2.bangbang93.com and
// Mojang's launchermeta.mojang.com, piston-meta.mojang.com, piston-data.mojang.com,
// libraries.minecraft.net and resources.download.minecraft.net. It makes every file itself
// (version manifest, version JSONs, client jars, libraries, asset indexes and objects), lists
// their real SHA1 and size, and serves each at its Mojang URL and under the mirror's routes
// (the mirror's /maven/ holds Mojang's libraries only).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class MinecraftHosts
{
    public const string Mirror = "https://bmclapi2.bangbang93.com";
    public const string LibraryHost = "https://libraries.minecraft.net/";
    private const string Meta = "https://piston-meta.mojang.com";
    private const string Data = "https://piston-data.mojang.com";
    private const string Resources = "https://resources.download.minecraft.net";

    public const string Brigadier = "com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar";
    public const string LwjglWindows = "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows.jar";
    public const string LwjglWindowsX86 = "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows-x86.jar";
    public const string LwjglMacos = "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-macos.jar";

    /// <summary>The manifest's versions, newest first.</summary>
    private static readonly (string Id, string Type)[] Versions = [("25w05a", "snapshot"), ("1.21.4", "release"), ("1.19.4", "release")];

    /// <summary>Every version lists these libraries: path, Maven name, the one file inside, the OS its rule allows.</summary>
    private static readonly (string Path, string Name, string Entry, string? Os)[] Libraries =
    [
        (Brigadier, "com.mojang:brigadier:1.3.10", "com/mojang/brigadier/CommandDispatcher.class", null),
        (LwjglWindows, "org.lwjgl:lwjgl:3.3.3:natives-windows", "windows/x64/org/lwjgl/lwjgl.dll", "windows"),
        (LwjglWindowsX86, "org.lwjgl:lwjgl:3.3.3:natives-windows-x86", "windows/x86/org/lwjgl/lwjgl32.dll", "windows"),
        (LwjglMacos, "org.lwjgl:lwjgl:3.3.3:natives-macos", "macos/x64/org/lwjgl/liblwjgl.dylib", "osx"),
    ];

    private const string GameArgs = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} " +
        "--assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} " +
        "--accessToken ${auth_access_token} --userType ${user_type} --versionType ${version_type}";

    /// <summary>Each file by every URL that serves it; the same bytes for every instance, so files installed earlier stay valid.</summary>
    private static readonly Lazy<Dictionary<string, byte[]>> Files = new(Build);

    /// <summary>URLs answered with their first byte changed.</summary>
    public HashSet<string> Broken { get; } = [];
    /// <summary>Library paths that no source serves.</summary>
    public HashSet<string> Missing { get; } = [];
    /// <summary>Every URL asked for.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>A fresh set of hosts, registered with the proxy in place of any earlier one.</summary>
    public static MinecraftHosts Serve()
    {
        var hosts = new MinecraftHosts();
        foreach (var host in new[] { Mirror, LibraryHost, Meta, Data, Resources, "https://launchermeta.mojang.com" })
            StandInProxy.Register(new Uri(host).Host, hosts.Handle);
        return hosts;
    }

    private StandInResponse Handle(StandInRequest request)
    {
        var url = $"https://{request.Host}{request.Path}";
        Requests.Enqueue(url);
        if (request.Method != "GET" || Missing.Any(path => url.EndsWith("/" + path)) || !Files.Value.TryGetValue(url, out var body))
            return StandInResponse.NotFound();
        if (Broken.Contains(url))
        {
            body = (byte[])body.Clone();
            body[0] ^= 0xFF;
        }
        return StandInResponse.Bytes(body);
    }

    private static Dictionary<string, byte[]> Build()
    {
        var files = new Dictionary<string, byte[]>();
        void Put(byte[] body, params string[] urls)
        {
            foreach (var url in urls)
                files[url] = body;
        }
        JsonObject Download(byte[] body, string url) => new() { ["sha1"] = Packs.Sha1(body), ["size"] = body.Length, ["url"] = url };

        var manifest = new JsonArray();
        foreach (var (id, type) in Versions)
        {
            var objects = new JsonObject();
            foreach (var name in new[] { "minecraft/lang/en_us.json", "icons/icon_16x16.png" })
            {
                var bytes = Encoding.UTF8.GetBytes($"{name} of {id}");
                var hash = Packs.Sha1(bytes);
                objects[name] = new JsonObject { ["hash"] = hash, ["size"] = bytes.Length };
                Put(bytes, $"{Mirror}/assets/{hash}", $"{Resources}/{hash[..2]}/{hash}");
            }
            var index = Utf8(new JsonObject { ["objects"] = objects });
            var indexUrl = $"{Meta}/v1/packages/{Packs.Sha1(index)}/{id}.json";
            Put(index, $"{Mirror}/assets/{id}", indexUrl);
            var assetIndex = Download(index, indexUrl);
            assetIndex["id"] = id;

            var client = Jar("net/minecraft/client/main/Main.class", "client " + id);
            var clientUrl = $"{Data}/v1/objects/{Packs.Sha1(client)}/client.jar";
            Put(client, $"{Mirror}/version/{id}/client", clientUrl);

            var libraries = new JsonArray();
            foreach (var lib in Libraries)
            {
                var jar = Jar(lib.Entry, lib.Name);
                Put(jar, LibraryHost + lib.Path, $"{Mirror}/maven/{lib.Path}");
                var artifact = Download(jar, LibraryHost + lib.Path);
                artifact["path"] = lib.Path;
                var entry = new JsonObject { ["name"] = lib.Name, ["downloads"] = new JsonObject { ["artifact"] = artifact } };
                if (lib.Os != null)
                    entry["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = lib.Os } });
                libraries.Add(entry);
            }

            var game = new JsonArray(GameArgs.Split(' ').Select(a => (JsonNode)a).ToArray());
            game.Add(new JsonObject
            {
                ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["features"] = new JsonObject { ["is_demo_user"] = true } }),
                ["value"] = "--demo",
            });
            // The version JSON leaves out fields Mojang's carry, such as releaseTime, time,
            // logging and minimumLauncherVersion.
            var version = Utf8(new JsonObject
            {
                ["id"] = id,
                ["type"] = type,
                ["mainClass"] = "net.minecraft.client.main.Main",
                ["javaVersion"] = new JsonObject { ["majorVersion"] = 21 },
                ["assetIndex"] = assetIndex,
                ["downloads"] = new JsonObject { ["client"] = Download(client, clientUrl) },
                ["libraries"] = libraries,
                ["arguments"] = new JsonObject
                {
                    ["game"] = game,
                    ["jvm"] = new JsonArray(
                        new JsonObject
                        {
                            ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = "osx" } }),
                            ["value"] = new JsonArray("-XstartOnFirstThread"),
                        },
                        "-cp", "${classpath}"),
                },
            });
            var versionUrl = $"{Meta}/v1/packages/{Packs.Sha1(version)}/{id}.json";
            Put(version, $"{Mirror}/version/{id}/json", versionUrl);
            // Entries carry no sha1, time or releaseTime, and the manifest has no latest block,
            // unlike Mojang's version_manifest_v2.
            manifest.Add(new JsonObject { ["id"] = id, ["type"] = type, ["url"] = versionUrl });
        }
        Put(Utf8(new JsonObject { ["versions"] = manifest }),
            $"{Mirror}/mc/game/version_manifest_v2.json", "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json");
        return files;
    }

    /// <summary>A jar holding one file; fixed entry times keep the bytes, and so the SHA1, the same on every run.</summary>
    internal static byte[] Jar(string entryName, string text)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry(entryName);
            entry.LastWriteTime = new DateTimeOffset(2024, 12, 3, 10, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(entry.Open());
            // The entry holds plain text, not a real class file or native library.
            writer.Write(text);
        }
        return stream.ToArray();
    }

    private static byte[] Utf8(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

}
