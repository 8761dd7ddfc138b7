// Stand-in for the server's backend, api.play-server.example: the launcher config, the server
// status, the ban list, player stats, the two admission steps (session and handshake) and pack
// files. Every answer is computed from the state a test sets on it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class Backend
{
    public const string Host = "api.play-server.example";

    /// <summary>The launcher config, sent camelCase as the real backend does; null answers 404.</summary>
    public object? Config { get; set; }
    /// <summary>While true every route answers 503, as a backend that is down.</summary>
    public bool Failing { get; set; }

    public bool Running { get; set; } = true;
    public string Version { get; set; } = "26.3";
    public int MaxPlayers { get; set; } = 20;
    public List<World> Worlds { get; } = [];
    public List<Player> Players { get; } = [];
    public List<Ban> Bans { get; } = [];
    /// <summary>Minecraft access tokens the session step accepts, mapped to their player name.</summary>
    public Dictionary<string, string> Accounts { get; } = [];
    /// <summary>Files served by path, such as modpacks.</summary>
    public Dictionary<string, byte[]> Files { get; } = [];
    /// <summary>"METHOD /path" of every request received.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    private readonly ConcurrentDictionary<string, string> _openTickets = new();

    public sealed class World
    {
        public string Name { get; set; } = "";
        public string Environment { get; set; } = "normal";
        /// <summary>Game time in ticks since the world began; 24000 make a day, tick 0 is 06:00.</summary>
        public long Ticks { get; set; }
        public string Weather { get; set; } = "clear";
        public string Difficulty { get; set; } = "normal";
    }

    public sealed class Player
    {
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        /// <summary>The world the player is in; null when offline.</summary>
        public string? World { get; set; }
        public long PlaytimeSeconds { get; set; }
        public long TodaySeconds { get; set; }
        public long WeekSeconds { get; set; }
        public DateTime? FirstPlayed { get; set; }
    }

    public sealed class Ban
    {
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Source { get; set; } = "Console";
        public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
        /// <summary>Null for a permanent ban.</summary>
        public DateTimeOffset? Expires { get; set; }
    }

    /// <summary>A fresh backend, registered with the proxy in place of any earlier one.</summary>
    public static Backend Serve()
    {
        var backend = new Backend();
        StandInProxy.Register(Host, backend.Handle);
        return backend;
    }

    private StandInResponse Handle(StandInRequest request)
    {
        Requests.Enqueue($"{request.Method} {request.Path}");
        if (Failing)
            return StandInResponse.Json(new JsonObject { ["error"] = "maintenance" }, 503);
        var segments = request.Path.Trim('/').Split('/');
        return (request.Method, segments) switch
        {
            ("GET", ["launcher", "config"]) => Config is null ? StandInResponse.NotFound() : StandInResponse.Json(Config),
            ("GET", ["server", "status"]) => StandInResponse.Json(Status()),
            ("GET", ["players", var name, "ban"]) => BanStatus(name, request.Query.GetValueOrDefault("uuid", "")),
            ("GET", ["players", var name, "stats"]) => Stats(name),
            ("POST", ["session"]) => Session(request.Json?["accessToken"]?.ToString() ?? ""),
            ("POST", ["handshake"]) => Handshake(request.Json),
            ("GET", _) when Files.TryGetValue(request.Path, out var file) => StandInResponse.Bytes(file),
            _ => StandInResponse.NotFound(),
        };
    }

    private JsonObject Status()
    {
        var online = Running ? Players.Where(p => p.World != null).ToList() : [];
        var worlds = new JsonArray();
        foreach (var world in Running ? Worlds : [])
        {
            var ofDay = world.Ticks % 24000;
            worlds.Add(new JsonObject
            {
                ["name"] = world.Name,
                ["environment"] = world.Environment,
                ["players"] = online.Count(p => p.World == world.Name),
                ["day"] = world.Ticks / 24000,
                ["time"] = $"{(ofDay / 1000 + 6) % 24:00}:{ofDay % 1000 * 60 / 1000:00}",
                ["weather"] = world.Weather,
                ["difficulty"] = world.Difficulty,
            });
        }
        return new JsonObject
        {
            ["online"] = Running,
            ["host"] = "play.example",
            ["port"] = 25565,
            ["version"] = Running ? Version : "",
            ["playersOnline"] = online.Count,
            ["playersMax"] = MaxPlayers,
            ["playtimeTotalSeconds"] = Players.Sum(p => p.PlaytimeSeconds),
            ["worlds"] = worlds,
            ["source"] = "stand-in",
        };
    }

    private Ban? ActiveBan(string name, string uuid) => Bans.FirstOrDefault(b =>
        (b.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || (uuid.Length > 0 && b.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)))
        && (b.Expires is null || b.Expires > DateTimeOffset.UtcNow));

    private static JsonObject BanJson(Ban ban) => new()
    {
        ["name"] = ban.Name,
        ["reason"] = ban.Reason,
        ["source"] = ban.Source,
        ["created"] = ban.Created.ToString("O"),
        ["expires"] = ban.Expires?.ToString("O"),
        ["permanent"] = ban.Expires is null,
    };

    private StandInResponse BanStatus(string name, string uuid)
    {
        var ban = ActiveBan(name, uuid);
        return StandInResponse.Json(new JsonObject
        {
            ["fresh"] = true,
            ["banned"] = ban != null,
            ["lastSyncAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["name"] = name,
            ["ban"] = ban is null ? null : BanJson(ban),
        });
    }

    private StandInResponse Stats(string name)
    {
        var player = Players.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (player is null)
            return StandInResponse.Json(new JsonObject { ["found"] = false, ["name"] = name });
        return StandInResponse.Json(new JsonObject
        {
            ["found"] = true,
            ["name"] = player.Name,
            ["online"] = Running && player.World != null,
            ["playtimeSeconds"] = player.PlaytimeSeconds,
            ["todaySeconds"] = player.TodaySeconds,
            ["weekSeconds"] = player.WeekSeconds,
            ["firstPlayed"] = player.FirstPlayed?.ToString("O"),
        });
    }

    private StandInResponse Session(string accessToken)
    {
        if (!Accounts.TryGetValue(accessToken, out var name))
            return StandInResponse.Json(new JsonObject { ["ok"] = false, ["error"] = "unknown access token" }, 401);
        var uuid = Players.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Uuid ?? "";
        if (ActiveBan(name, uuid) is { } ban)
            return StandInResponse.Json(new JsonObject { ["ok"] = false, ["error"] = "banned", ["ban"] = BanJson(ban) }, 403);
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _openTickets[ticket] = name;
        return StandInResponse.Json(new JsonObject { ["ok"] = true, ["token"] = ticket });
    }

    private StandInResponse Handshake(JsonNode? body)
    {
        if (body?["v"]?.GetValue<int>() != 2)
            return StandInResponse.Json(new JsonObject { ["ok"] = false, ["error"] = "unsupported handshake version" }, 400);
        // Each ticket admits once.
        if (!_openTickets.TryRemove(body["token"]?.ToString() ?? "", out var name))
            return StandInResponse.Json(new JsonObject { ["ok"] = false, ["error"] = "ticket unknown or already used" }, 403);
        return StandInResponse.Json(new JsonObject { ["ok"] = true, ["name"] = name });
    }
}
