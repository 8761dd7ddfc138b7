// Stand-in for Eclipse Adoptium: the latest-release lookup on api.adoptium.net, and the two places
// JavaProvisioner downloads the JDK zip from, the TUNA mirror (mirrors.tuna.tsinghua.edu.cn) and
// the release link on github.com. Each zip is built by StandInJdk; the lookup gives its real size
// and SHA-256.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

public sealed partial class Adoptium
{
    public const string Api = "api.adoptium.net";
    public const string Mirror = "mirrors.tuna.tsinghua.edu.cn";
    public const string Releases = "github.com";

    /// <summary>While true the mirror answers 503, so only the release link can serve.</summary>
    public bool MirrorDown { get; set; }
    /// <summary>While true both download hosts serve another JDK's zip than the one the lookup announces.</summary>
    public bool WrongBytes { get; set; }
    /// <summary>"host/path" of every download request, in order.</summary>
    public ConcurrentQueue<string> Downloads { get; } = new();

    private readonly ConcurrentDictionary<int, byte[]> _zips = new();

    /// <summary>A fresh Adoptium, registered with the proxy in place of any earlier one.</summary>
    public static Adoptium Serve()
    {
        var adoptium = new Adoptium();
        StandInProxy.Register(Api, adoptium.Latest);
        StandInProxy.Register(Mirror, adoptium.Download);
        StandInProxy.Register(Releases, adoptium.Download);
        return adoptium;
    }

    public static string Name(int major) => $"OpenJDK{major}U-jdk_x64_windows_hotspot_{major}.0.5_11.zip";

    private static string MirrorPath(int major) => $"/Adoptium/{major}/jdk/x64/windows/{Name(major)}";

    private static string LinkPath(int major) =>
        $"/adoptium/temurin{major}-binaries/releases/download/jdk-{major}.0.5+11/{Name(major)}";

    private byte[] Zip(int major) => _zips.GetOrAdd(major, StandInJdk.Zip);

    // GET /v3/assets/latest/{major}/hotspot?architecture=x64&image_type=jdk&os=windows&vendor=eclipse
    private StandInResponse Latest(StandInRequest request)
    {
        var match = LatestRoute().Match(request.Path);
        if (request.Method != "GET" || !match.Success)
            return StandInResponse.NotFound();
        var release = new JsonArray();
        var wanted = new Dictionary<string, string>
        {
            ["architecture"] = "x64", ["image_type"] = "jdk", ["os"] = "windows", ["vendor"] = "eclipse",
        };
        // Like the real API, a query no release fits gives an empty list.
        if (wanted.All(w => request.Query.GetValueOrDefault(w.Key) == w.Value))
        {
            var major = int.Parse(match.Groups[1].Value);
            var zip = Zip(major);
            release.Add(new JsonObject
            {
                ["binary"] = new JsonObject
                {
                    ["package"] = new JsonObject
                    {
                        ["name"] = Name(major),
                        ["link"] = $"https://{Releases}{LinkPath(major).Replace("+", "%2B")}",
                        ["size"] = zip.LongLength,
                        ["checksum"] = Convert.ToHexStringLower(SHA256.HashData(zip)),
                    },
                },
            });
        }
        return StandInResponse.Json(release);
    }

    private StandInResponse Download(StandInRequest request)
    {
        Downloads.Enqueue(request.Host + request.Path);
        if (request.Host == Mirror && MirrorDown)
            return new StandInResponse { Status = 503 };
        var match = NameRoute().Match(request.Path);
        if (request.Method != "GET" || !match.Success)
            return StandInResponse.NotFound();
        var major = int.Parse(match.Groups[1].Value);
        var path = request.Host == Mirror ? MirrorPath(major) : LinkPath(major);
        if (request.Path != path)
            return StandInResponse.NotFound();
        return StandInResponse.Bytes(Zip(WrongBytes ? major + 1 : major));
    }

    [GeneratedRegex(@"^/v3/assets/latest/(\d+)/hotspot$")]
    private static partial Regex LatestRoute();

    [GeneratedRegex(@"/OpenJDK(\d+)U-jdk_x64_windows_hotspot_[^/]+\.zip$")]
    private static partial Regex NameRoute();
}
