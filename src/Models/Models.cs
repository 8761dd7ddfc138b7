/*
 * Plain data classes for what the launcher receives and stores: launcher configuration with its
 * announcement, ban notice, self-update, modpack and changelog parts; player, server and world
 * statistics; installed-instance records; and ban status. There is no logic beyond one read-only
 * alias. Most strings start empty, and non-nullable lists and nested objects start as new
 * instances, so only members declared nullable start as null.
 */
namespace GarvoLor.Models;

/// <summary>
/// Nothing here requires Default to match the Id of an entry in List, so a lookup by it may find
/// none; both start empty.
/// </summary>
public class ModpackManifest
{
    public string Default { get; set; } = "";
    public List<ModpackInfo> List { get; set; } = [];
}

public class ChangelogItem
{
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
}

public class BanNoticeInfo
{
    /// <summary>
    /// Defaults to true, whereas AnnouncementInfo.Enabled defaults to false, so a notice built
    /// without this value counts as switched on.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Title, AppealUrl and AppealText start with non-empty text, so they still hold something to
    /// show when the source leaves them out.
    /// </summary>
    public string Title { get; set; } = "封禁通知";
    public string Intro { get; set; } = "";
    public string AppealUrl { get; set; } = "https://appeal.example";
    public string AppealText { get; set; } = "前往申诉";
    public string UpdatedAt { get; set; } = "";
}

public class BanStatus
{
    public bool Fresh { get; set; }
    public bool Banned { get; set; }
    public string LastSyncAt { get; set; } = "";
    public string Name { get; set; } = "";
    public BanNoticeInfo Notice { get; set; } = new();
    /// <summary>
    /// Notice always starts as an object, but Ban stays null until a ban entry is assigned, so
    /// readers must check it before using its fields.
    /// </summary>
    public BanEntryInfo? Ban { get; set; }
}

/// <summary>服务端下发的启动器配置。</summary>
public class LauncherConfig
{
    public string ServerName { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    /// <summary>
    /// Address is kept apart from ServerAddress; this class neither fills one from the other nor
    /// checks that they agree.
    /// </summary>
    public string Address { get; set; } = "";
    public string MinLauncherVersion { get; set; } = "";
    public string News { get; set; } = "";
    public string LauncherSessionUrl { get; set; } = "";
    public string LauncherHandshakeUrl { get; set; } = "";
    public AnnouncementInfo Announcement { get; set; } = new();
    public BanNoticeInfo BanNotice { get; set; } = new();
    public UpdateInfo Update { get; set; } = new();
    public ModpackManifest Modpacks { get; set; } = new();
    public List<ChangelogRelease> Changelog { get; set; } = [];
    /// <summary>
    /// Starts empty and fixes no keys, so a lookup must allow for a key that is absent.
    /// </summary>
    public Dictionary<string, string> DownloadUrls { get; set; } = new();
}

/// <summary>玩家自身的公开统计。</summary>
public class PlayerStats
{
    public bool Found { get; set; }
    public string Name { get; set; } = "";
    public bool Online { get; set; }
    public long PlaytimeSeconds { get; set; }
    public long TodaySeconds { get; set; }
    public long WeekSeconds { get; set; }
    public DateTime? FirstPlayed { get; set; }
}

/// <summary>服务器状态的归一化结果；延迟与 TPS 可能缺失，故为可空。</summary>
public class ServerStatus
{
    public bool Online { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>服务端给的版本文本；缺失时为空字符串。</summary>
    public string Version { get; set; } = "";
    public int PlayersOnline { get; set; }
    public int PlayersMax { get; set; }
    /// <summary>
    /// Null here means the value was not obtained, which differs from a measured zero; a display
    /// that shows null as 0 loses that difference.
    /// </summary>
    public double? LatencyMs { get; set; }
    /// <summary>近 1 分钟 TPS 均值。</summary>
    public double? TpsOneMinute { get; set; }
    /// <summary>服务器累计游玩时间。</summary>
    public long PlaytimeTotalSeconds { get; set; }
    /// <summary>公告文字。</summary>
    public string Announcement { get; set; } = "";
    /// <summary>
    /// The object form can be null while Announcement starts as an empty string, so code can fall
    /// back to the text when the object is absent.
    /// </summary>
    public AnnouncementInfo? AnnouncementInfo { get; set; }
    /// <summary>多世界快照；没有时为空。</summary>
    public List<WorldStatus> Worlds { get; set; } = [];
    public string Source { get; set; } = "";
}

/// <summary>分世界的公开快照。</summary>
public class WorldStatus
{
    public string Name { get; set; } = "";
    public string Environment { get; set; } = "";
    public int? Players { get; set; }
    public string Time { get; set; } = "";
    public string Weather { get; set; } = "";
    public string Difficulty { get; set; } = "";
    public int? Day { get; set; }
}

/// <summary>服务端清单里的一个整合包。</summary>
public class ModpackInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string McVersion { get; set; } = "";
    public string Loader { get; set; } = "";
    public string LoaderVersion { get; set; } = "";
    /// <summary>
    /// Both DownloadUrl and Sha1 may be null, and SizeBytes stays 0 when no size is given.
    /// </summary>
    public string? DownloadUrl { get; set; }
    /// <summary>
    /// SHA1 of the whole pack file; required for plain zips, optional for an .mrpack whose index
    /// carries per-file hashes.
    /// </summary>
    public string? Sha1 { get; set; }
    public long SizeBytes { get; set; }
    public string ReleaseNotes { get; set; } = "";
    public bool Recommended { get; set; }
}

/// <summary>已安装整合包的 instance.json 记录。</summary>
public class InstalledInstance
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string McVersion { get; set; } = "";
    public string Loader { get; set; } = "";
    public string LoaderVersion { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// The launchable version id (vanilla or loader profile); blank until the game is assembled.
    /// </summary>
    public string VersionId { get; set; } = "";
    /// <summary>"mrpack" or "zip".</summary>
    public string Format { get; set; } = "";
    public string InstalledAt { get; set; } = "";
}

/// <summary>服务器公告；Level 为 info / warning / urgent。</summary>
public class AnnouncementInfo
{
    public bool Enabled { get; set; }
    public string Title { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Body { get; set; } = "";
    public string LinkText { get; set; } = "";
    public string LinkUrl { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

/// <summary>一条封禁记录，字段与服务端封禁名单一致。</summary>
public class BanEntryInfo
{
    public string Name { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Source { get; set; } = "";
    public string Created { get; set; } = "";
    /// <summary>
    /// Null or blank when the ban has no end date.
    /// </summary>
    public string? Expires { get; set; }
    public bool Permanent { get; set; }
    /// <summary>
    /// Read-side name for Permanent, used by the ban notice.
    /// </summary>
    public bool IsPermanent => Permanent;
}

/// <summary>启动器自身的更新信息。</summary>
public class UpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    /// <summary>
    /// Sha256 and Signature have the shapes UpdateService.DownloadAsync checks: 64 hex digits, and
    /// a Base64 RSA signature over version, url and hash joined by newlines.
    /// </summary>
    public bool ForceUpdate { get; set; }
    /// <summary>Hex SHA-256 of the exe.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Base64 RSA signature over version, url and hash.</summary>
    public string Signature { get; set; } = "";
}

/// <summary>更新日志里的一个版本。</summary>
public class ChangelogRelease
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public bool Current { get; set; }
    public string? Label { get; set; }
    /// <summary>
    /// The only list in this file without an initializer, so a release may carry null instead of an
    /// empty list and readers must handle both.
    /// </summary>
    public List<ChangelogItem>? Items { get; set; }
}
