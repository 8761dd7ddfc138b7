using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarvoLor.Models;

namespace GarvoLor.Services;

/// <summary>
/// 服务器后端的客户端：启动器配置、服务器状态、封禁与个人统计；另有一个通用的文件下载，
/// 游戏文件、整合包与启动器更新都经由它落盘。
/// </summary>
public class ApiClient
{
    public const string DefaultBaseUrl = "https://api.play-server.example";

    /// <summary>
    /// Every instance shares one client: callers create many short-lived ApiClients, and one of
    /// them serves 64 concurrent downloads, which HttpClient handles safely.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // Downloads of large jars and packs are bounded by their caller's token, not by a fixed
        // timeout; the backend calls get RequestTimeout below.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>camelCase on the wire, read case-insensitively.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _baseUrl;

    public ApiClient(string baseUrl) => _baseUrl = (baseUrl ?? "").TrimEnd('/');

    /// <summary>拉取启动器配置；失败时抛出，由调用方回退到缓存。</summary>
    public async Task<LauncherConfig> GetConfigAsync()
    {
        var cfg = await GetJsonAsync<LauncherConfig>("/launcher/config");
        // Callers dereference the nested blocks without null checks, so an explicit null on the
        // wire becomes the default block.
        cfg.Announcement ??= new();
        cfg.BanNotice ??= new();
        cfg.Update ??= new();
        cfg.Modpacks ??= new();
        cfg.Modpacks.List ??= [];
        cfg.Changelog ??= [];
        cfg.DownloadUrls ??= new();
        // Pack ids become folder names, so an unsafe one never leaves this client.
        cfg.Modpacks.List.RemoveAll(pack => pack is null || !DataPaths.IsSafeId(pack.Id));
        return cfg;
    }

    public async Task<ServerStatus> GetStatusAsync()
    {
        var status = await GetJsonAsync<ServerStatus>("/server/status");
        status.Worlds ??= [];
        return status;
    }

    public async Task<BanStatus?> GetBanStatusAsync(string name, string uuid)
    {
        var status = await GetJsonAsync<BanStatus>(
            $"/players/{Uri.EscapeDataString(name ?? "")}/ban?uuid={Uri.EscapeDataString(uuid ?? "")}");
        status.Notice ??= new();
        return status;
    }

    public Task<PlayerStats> GetPlayerStatsAsync(string name) =>
        GetJsonAsync<PlayerStats>($"/players/{Uri.EscapeDataString(name ?? "")}/stats");

    /// <summary>把响应体里的 ban 对象解析成封禁记录；没有时返回 null。</summary>
    public static BanEntryInfo? ParseBan(JsonNode? node) =>
        node is JsonObject ban ? ban.Deserialize<BanEntryInfo>(JsonOptions) : null;

    /// <summary>
    /// 下载任意 http(s) 地址到 path，按 (已收, 总量) 报告进度；总量取 Content-Length，没有时用 knownSize。
    /// 非 2xx 或正文短于声明长度都会抛出；哈希校验与改名由调用方负责。
    /// </summary>
    public async Task DownloadFileAsync(string url, string path, IProgress<(long Done, long Total)> progress,
        CancellationToken ct, long knownSize = -1, int bufferKb = 64)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("下载地址不是有效的 HTTP/HTTPS 链接：" + url);

        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"下载失败（HTTP {(int)response.StatusCode}）", null, response.StatusCode);

        var total = response.Content.Headers.ContentLength ?? knownSize;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var buffer = new byte[Math.Max(1, bufferKb) * 1024];
        long received = 0;
        await using (var input = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true))
        {
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress?.Report((received, total));
            }
        }
        if (total > 0 && received < total)
            throw new IOException($"下载不完整（{received} / {total} 字节）");
    }

    private async Task<T> GetJsonAsync<T>(string path) where T : class
    {
        using var cts = new CancellationTokenSource(RequestTimeout);
        using var response = await Http.GetAsync(_baseUrl + path, cts.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"服务器接口返回 HTTP {(int)response.StatusCode}", null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cts.Token)
               ?? throw new InvalidDataException("服务器接口返回了空内容");
    }
}
