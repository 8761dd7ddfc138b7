/*
 * Caches one launcher configuration in memory and on disk so a launch can start from a saved copy
 * instead of waiting on the network. Reads and writes of the cache share the Sync lock, and every
 * fetch goes through StartFetchLocked and FetchAsync, which update memory first and then the file.
 * Warmup prefetches the config alongside other warming work, then refreshes it every four minutes.
 */
using System.IO;
using System.Text.Json;
using GarvoLor.Models;

namespace GarvoLor.Services;

/// <summary>把"首启"做掉 —— 后台预拉起动器清单，并暴露缓存给按钮就地消费。</summary>
public static class LaunchPreload
{
    private static readonly object Sync = new();
    private static LauncherConfig? _config;
    private static DateTime _configAtUtc = DateTime.MinValue;

    /// <summary>缓存多久内直接复用，免得每次启动还要等一次 manifest。</summary>
    private static readonly TimeSpan ConfigTtl = TimeSpan.FromMinutes(5);

    /// <summary>超过这个年龄的缓存不再直接复用，必须等一次新的拉取。</summary>
    private static readonly TimeSpan ConfigStaleMax = TimeSpan.FromMinutes(30);

    /// <summary>上次成功的配置落盘处，进程启动时读它做乐观出发。</summary>
    private static readonly string ConfigCacheFile =
        Path.Combine(DataPaths.Config, "launcher-config.json");

    // 单飞：后台预拉取和按钮并发时共享同一次请求
    private static Task<LauncherConfig>? _inflight;

    /// <summary>
    /// Volatile because the launch flow writes it on one thread while the Warmup task reads it on
    /// another without taking Sync.
    /// </summary>
    private static volatile bool _launching;

    public static void NotifyLaunchStarted() => _launching = true;

    public static void NotifyLaunchFinished() => _launching = false;

    public static bool IsLaunching => _launching;

    static LaunchPreload()
    {
        // 进程一起来就读到落盘的配置。
        // _configAtUtc 置成刚好过了 TTL，让它下次使用时触发后台刷新；
        // 但在 ConfigStaleMax 之内仍可直接复用。
        try
        {
            if (File.Exists(ConfigCacheFile))
            {
                _config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigCacheFile));
                // Backdating by exactly ConfigTtl makes the first ConfigAsync call return this
                // copy at once and also start a background fetch; a missing or unreadable file
                // leaves _config null, so the first caller waits on the network.
                _configAtUtc = DateTime.UtcNow - ConfigTtl;
            }
        }
        catch
        {
        }
    }

    /// <summary>当前缓存的配置 —— 没有就返回 null，由调用方回落到 await。</summary>
    public static LauncherConfig? PeekConfig()
    {
        lock (Sync)
            return _config;
    }

    /// <summary>直接注入一份配置并刷新时间戳。</summary>
    public static void SetConfig(LauncherConfig cfg)
    {
        if (cfg == null)
            return;
        lock (Sync)
        {
            _config = cfg;
            _configAtUtc = DateTime.UtcNow;
        }
    }

    public static Task<LauncherConfig> ConfigAsync(ApiClient api)
    {
        Task<LauncherConfig> existing;
        lock (Sync)
        {
            // Example: a config 12 minutes old is under the 30-minute limit, so it is returned
            // immediately, and because 12 is past the 5-minute TTL a background fetch starts if
            // none is running; at 40 minutes old this branch is skipped and the caller awaits a
            // fetch.
            if (_config != null && DateTime.UtcNow - _configAtUtc < ConfigStaleMax)
            {
                // 新鲜时直接复用；过了 TTL 但没过上限，先把旧的递出去再后台刷新
                if (DateTime.UtcNow - _configAtUtc >= ConfigTtl && _inflight == null)
                    StartFetchLocked(api);
                return Task.FromResult(_config);
            }
            existing = _inflight ?? StartFetchLocked(api);
        }
        // If the fetch fails, AwaitAsync falls back to whatever config is cached, even one older
        // than ConfigStaleMax.
        return AwaitAsync(existing);
    }

    /// <summary>拉一次最新配置；已有请求在飞时共享它，免得并发打两次同一个请求。</summary>
    public static async Task<LauncherConfig> RefreshConfigAsync(ApiClient api)
    {
        Task<LauncherConfig> existing;
        lock (Sync)
            existing = _inflight ?? StartFetchLocked(api);
        return await AwaitAsync(existing);
    }

    /// <summary>
    /// Must be called while holding Sync; it publishes the task as _inflight, so later callers
    /// share it, and attaches a continuation that clears the slot once the task ends, whether it
    /// succeeded or failed.
    /// </summary>
    private static Task<LauncherConfig> StartFetchLocked(ApiClient api)
    {
        var task = FetchAsync(api);
        _inflight = task;
        _ = task.ContinueWith(_ =>
        {
            lock (Sync)
            {
                // The reference check keeps a finished task from clearing a newer request that
                // replaced it.
                if (ReferenceEquals(_inflight, task))
                    _inflight = null;
            }
        }, TaskScheduler.Default);
        return task;
    }

    private static async Task<LauncherConfig> AwaitAsync(Task<LauncherConfig> task)
    {
        try
        {
            return await task;
        }
        catch
        {
            // 刷新失败但还有旧值可用时退回旧值，别让启动因为一次瞬时断网就瘫了
            LauncherConfig? stale;
            lock (Sync)
                stale = _config;
            if (stale != null)
                return stale;
            throw;
        }
    }

    private static async Task<LauncherConfig> FetchAsync(ApiClient api)
    {
        var cfg = await api.GetConfigAsync();
        // Memory is updated before the disk write, so a failed write only costs the next cold
        // start its saved copy.
        SetConfig(cfg);
        // 落盘为下一次冷启动准备 —— 让乐观出发第一次就能管用
        try
        {
            Directory.CreateDirectory(DataPaths.Config);
            File.WriteAllText(ConfigCacheFile, JsonSerializer.Serialize(cfg));
        }
        catch
        {
        }
        return cfg;
    }

    /// <summary>
    /// 空闲时的后台预热：预热端点、拉起动器清单、探测 Java、解析已安装版本、
    /// 热身游戏目录文件缓存、按需刷新登录令牌，之后每 4 分钟刷新一次清单。
    /// </summary>
    public static void Warmup(ApiClient api, LauncherSettings settings)
    {
        EndpointSelector.WarmPeriodic();
        _ = Task.Run(async () =>
        {
            // 清单预拉 —— 和下面的 Java 探测并发跑
            var cfgTask = RefreshConfigAsync(api);

            // 预拉 Java 探测结果：没有可用路径就整体扫描，否则只补主版本号
            string javaPath = (settings?.JavaPath ?? "").Trim();
            try
            {
                // With no usable Java path the scanner is warmed; with a valid path only a missing
                // major version (zero or less) is filled in on the settings object.
                if (javaPath.Length == 0 || !File.Exists(javaPath))
                    JavaScanner.Warm();
                else if (settings!.JavaMajor <= 0)
                    settings.JavaMajor = JavaScanner.MajorVersion(javaPath);
            }
            catch
            {
            }

            // 已安装的版本提前解析启动计划
            string version = (settings?.GameVersion ?? "").Trim();
            try
            {
                if (version.Length > 0 && GameInstaller.IsInstalled(version))
                {
                    GameLauncher.GetPlan(version);
                    GameLauncher.PrepareVersion(version);
                }
            }
            catch
            {
            }

            try
            {
                await cfgTask;
            }
            catch
            {
            }

            // 游戏目录文件缓存热身 —— 正在启动时跳过
            try
            {
                // The six-second pause and the IsLaunching check keep the file-cache scan from
                // competing with a launch that has already begun.
                await Task.Delay(6000);
                if (!IsLaunching)
                {
                    string id = (settings?.InstanceId ?? "").Trim();
                    string dir = id.Length > 0 && id != "vanilla"
                        ? DataPaths.InstanceDir(id)
                        : DataPaths.GameRoot;
                    GameLauncher.WarmFileCache(version, dir);
                }
            }
            catch
            {
            }

            // 登录令牌快到期时提前刷新
            try
            {
                var saved = MicrosoftAuthService.LoadSaved();
                if (saved != null && !string.IsNullOrWhiteSpace(saved.RefreshToken))
                {
                    var expiresAt = DateTimeOffset.FromUnixTimeSeconds(saved.McTokenExpiresAtUtc);
                    // Example: a token expiring in ten minutes falls inside the 15-minute window
                    // and is refreshed now; one with an hour left is not touched.
                    if (expiresAt <= DateTimeOffset.UtcNow.AddMinutes(15))
                        await MicrosoftAuthService.EnsureValidAsync(default);
                }
            }
            catch
            {
            }

            while (true)
            {
                // Four minutes is shorter than the five-minute ConfigTtl, so while this loop runs
                // ConfigAsync normally finds a fresh cache; the loop has no exit and lasts for the
                // life of the process.
                await Task.Delay(TimeSpan.FromMinutes(4));
                try
                {
                    await RefreshConfigAsync(api);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Appends one line with a sortable local timestamp; any IO error is dropped so timing never
    /// breaks a launch.
    /// </summary>
    internal static void LogTiming(string detail)
    {
        try
        {
            Directory.CreateDirectory(DataPaths.Logs);
            File.AppendAllText(
                Path.Combine(DataPaths.Logs, "launch-timing.log"),
                $"{DateTime.Now:s} {detail}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
