// Stand-in for Fabric's hosts: meta.fabricmc.net (the loader list for a Minecraft version and a
// loader's launcher profile) and maven.fabricmc.net (the jars that profile lists, made here).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class FabricHosts
{
    public const string Maven = "https://maven.fabricmc.net/";

    /// <summary>Minecraft versions Fabric supports; any other gets an empty loader list.</summary>
    public HashSet<string> Minecraft { get; } = ["1.21.4"];
    /// <summary>Loader versions, newest first; the newest is not yet stable.</summary>
    public List<(string Version, bool Stable)> Loaders { get; } = [("0.16.10", false), ("0.16.9", true), ("0.16.8", true)];
    /// <summary>Every URL asked for.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>Fresh hosts, registered with the proxy in place of any earlier ones.</summary>
    public static FabricHosts Serve()
    {
        var hosts = new FabricHosts();
        StandInProxy.Register("meta.fabricmc.net", hosts.HandleMeta);
        StandInProxy.Register("maven.fabricmc.net", hosts.HandleMaven);
        return hosts;
    }

    private bool Knows(string mc, string loader) => Minecraft.Contains(mc) && Loaders.Any(l => l.Version == loader);

    private static string[] LibraryNames(string mc, string loader) =>
        [$"net.fabricmc:fabric-loader:{loader}", $"net.fabricmc:intermediary:{mc}", "org.ow2.asm:asm:9.7.1"];

    private static string PathOf(string name)
    {
        var p = name.Split(':');
        return $"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{p[1]}-{p[2]}.jar";
    }

    private StandInResponse HandleMeta(StandInRequest request)
    {
        Requests.Enqueue($"https://{request.Host}{request.Path}");
        return request.Path.Trim('/').Split('/') switch
        {
            ["v2", "versions", "loader", var mc] => StandInResponse.Json(new JsonArray(
                (Minecraft.Contains(mc) ? Loaders : []).Select(l => (JsonNode)new JsonObject
                {
                    ["loader"] = new JsonObject { ["version"] = l.Version, ["stable"] = l.Stable },
                }).ToArray())),
            ["v2", "versions", "loader", var mc, var loader, "profile", "json"] when Knows(mc, loader) => StandInResponse.Json(new JsonObject
            {
                ["id"] = $"fabric-loader-{loader}-{mc}",
                ["inheritsFrom"] = mc,
                ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient",
                ["libraries"] = new JsonArray(LibraryNames(mc, loader)
                    .Select(name => (JsonNode)new JsonObject { ["name"] = name, ["url"] = Maven }).ToArray()),
            }),
            _ => StandInResponse.NotFound(),
        };
    }

    private StandInResponse HandleMaven(StandInRequest request)
    {
        Requests.Enqueue($"https://{request.Host}{request.Path}");
        var name = Minecraft.SelectMany(mc => Loaders.SelectMany(l => LibraryNames(mc, l.Version)))
            .FirstOrDefault(n => "/" + PathOf(n) == request.Path);
        return name is null ? StandInResponse.NotFound() : StandInResponse.Bytes(MinecraftHosts.Jar("fabric.mod.json", name));
    }
}
