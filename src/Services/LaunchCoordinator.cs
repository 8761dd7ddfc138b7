/*
 * Runs the launcher's game start sequence from account check to a spawned game process, plus the
 * two-step server admission handshake it depends on. LaunchAsync serializes calls and settles the
 * launching state, while LaunchCoreAsync walks fixed stages: account, ban list, agreement, config
 * and route, modpack or plain install, Java, handshake, spawn. Config loading and route probing
 * start before account validation and are awaited later, so they overlap with it. Declined
 * dialogs, cancelled logins and bans return false; handshake and name failures throw. Settings are
 * saved at several stages, so a launch that stops midway keeps the changes made before that point.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using GarvoLor.Models;
using GarvoLor.Views;

namespace GarvoLor.Services;

public static class LaunchCoordinator
{
    /// <summary>
    /// One slot, and it is taken with WaitAsync(0), so a second concurrent launch fails at once
    /// instead of queueing behind the first.
    /// </summary>
    private static readonly SemaphoreSlim LaunchGate = new(1, 1);

    /// <summary>
    /// Returns true only after the game process has been spawned. IsLaunching is checked first,
    /// then the gate rejects any call that overlaps one still inside LaunchCoreAsync.
    /// </summary>
    public static async Task<bool> LaunchAsync(Window owner, ApiClient api, LauncherSettings settings)
    {
        if (LaunchPreload.IsLaunching)
        {
            NotifyCenter.Show("游戏已经在启动，请稍候");
            return false;
        }
        if (!await LaunchGate.WaitAsync(0))
        {
            NotifyCenter.Show("正在启动，请稍候");
            return false;
        }
        try
        {
            // On a false result or an exception the launching state is ended here. The success
            // path ends it only when the spawned process exits, which is wired up inside
            // LaunchCoreAsync.
            var launched = await LaunchCoreAsync(owner, api, settings);
            if (!launched) LaunchPreload.NotifyLaunchFinished();
            return launched;
        }
        catch
        {
            LaunchPreload.NotifyLaunchFinished();
            throw;
        }
        finally
        {
            // The gate is released on every outcome, so it spans only the preparation stages and
            // is not held while the game runs.
            LaunchGate.Release();
        }
    }

    /// <summary>
    /// Stages report progress and record timing marks. The marks are written as one log line only
    /// when the launch succeeds.
    /// </summary>
    private static async Task<bool> LaunchCoreAsync(Window owner, ApiClient api, LauncherSettings settings)
    {
        // 逐阶段打点：定位启动慢卡在哪一步
        var clock = Stopwatch.StartNew();
        var marks = new List<string>();
        // For example, Mark("auth") called 850 ms after the stopwatch started appends
        // "auth=850ms".
        void Mark(string stage) => marks.Add($"{stage}={clock.ElapsedMilliseconds}ms");

        LaunchProgress.Begin();
        LaunchProgress.Report("校验账号");
        // This start notification is paired with NotifyLaunchFinished, called either by
        // LaunchAsync on failure or by the process exit handler below.
        LaunchPreload.NotifyLaunchStarted();

        // 1. configuration and network selection can overlap with Microsoft account validation
        var configTask = LaunchPreload.ConfigAsync(api);
        // The route result is awaited only when the configured address asks for automatic
        // selection; otherwise this task is left unobserved.
        var routeTask = EndpointSelector.GetAsync();

        // Microsoft account required
        var auth = MicrosoftAuthService.LoadSaved();
        // A missing session, or one with a blank token, goes straight to the interactive login.
        // Closing that window returns null and aborts the launch with false.
        if (auth == null || string.IsNullOrWhiteSpace(auth.McAccessToken))
        {
            auth = MicrosoftLoginWindow.Login(owner);
            if (auth == null) return false;
            MicrosoftAuthService.Save(auth);
        }
        else
        {
            try
            {
                // EnsureValidAsync may refresh the session. Only AuthExceptions whose message asks
                // for a re-login or reports expiry fall back to the login window; any other error
                // propagates to LaunchAsync.
                auth = await MicrosoftAuthService.EnsureValidAsync();
            }
            catch (MicrosoftAuthService.AuthException ex) when (
                ex.Message.Contains("重新登录") || ex.Message.Contains("过期"))
            {
                auth = MicrosoftLoginWindow.Login(owner);
                if (auth == null) return false;
                MicrosoftAuthService.Save(auth);
            }
        }
        Mark("auth");
        // Account fields are overwritten from the session on every launch and saved before the
        // name is checked, so an unusable name is still persisted.
        settings.AccountType = "msa";
        settings.AccountName = auth.Name;
        settings.AccountUuid = auth.Uuid;
        settings.AccountXuid = auth.Xuid;
        SettingsStore.Save(settings);

        var name = (settings.AccountName ?? "").Trim();
        // The name must be 3 to 16 letters, digits or underscores. "Steve_01" passes; "ab", or a
        // name containing a space, throws.
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9_]{3,16}$"))
            throw new InvalidOperationException("Microsoft 账户没有返回有效玩家名，请重新登录");

        // 2. 封禁检查
        LaunchProgress.Report("检查封禁名单");
        BanStatus? banStatus = null;
        // A failed lookup, for example when offline, counts as not banned. The handshake can still
        // reject the player later through BanRejectedException.
        try { banStatus = await api.GetBanStatusAsync(name, auth.Uuid); }
        catch { /* 离线不阻断启动 */ }
        if (banStatus != null && banStatus.Banned)
        {
            Mark("ban");
            BanNoticeWindow.ShowBan(owner, banStatus);
            return false;
        }
        Mark("ban-check");

        // 3. 用户协议
        if (!settings.AgreementAccepted && !SettingsStore.Load().AgreementAccepted)
        {
            if (!AgreementWindow.Ask(owner)) return false; // 未同意不允许启动
        }
        settings.AgreementAccepted = true;

        // This built-in address is used unless the loaded or cached config supplies a non-blank
        // ServerAddress.
        var address = "play.example";
        LauncherConfig? cfg;
        try
        {
            // If the refresh throws, PeekConfig may still supply a cached config. cfg can stay
            // null, and then no modpacks are listed and the handshake uses a config holding only
            // the address.
            cfg = await configTask;
            if (!string.IsNullOrWhiteSpace(cfg.ServerAddress)) address = cfg.ServerAddress;
        }
        catch
        {
            // configuration refresh failed: fall back to the preloaded/cached configuration.
            cfg = LaunchPreload.PeekConfig();
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ServerAddress))
                address = cfg.ServerAddress;
        }
        Mark("config");

        // 自动线路
        if (EndpointSelector.IsAuto(address))
        {
            EndpointSelector.Choice? route = null;
            // A failed or faulted probe is swallowed and handled the same way as no result.
            try { route = await routeTask; } catch { }
            if (route != null)
            {
                address = route.Address;
                var why = route.Kind == "ipv6"
                    ? $"IPv6 直连 {route.Ipv6Ms}ms"
                    : $"樱花穿透 {route.Ipv4Ms}ms" + (route.Ipv6Ms is { } v6 ? $"（IPv6 {v6}ms）" : "（无 IPv6）");
                Mark("route:" + route.Kind);
                LaunchProgress.Report("线路：" + why);
            }
            else
            {
                address = EndpointSelector.Ipv4Address;  // 测速失败按可用性首位（樱花穿透）回退
                Mark("route:fallback");
            }
        }

        // 4. 整合包
        var modpacks = new ModpackService(api);
        // A null pack means the plain game under GameRoot, with versionId taken from settings.
        var pack = ResolveTargetPack(cfg, settings, modpacks);
        string versionId = settings.GameVersion;
        var gameDir = DataPaths.GameRoot;
        if (pack != null)
        {
            // 当前选中已装且版本一致则直接沿用，否则安装（目标实例/版本/游戏文件夹）
            var inst = modpacks.GetInstalled(pack.Id);
            // 元数据修复：缺主版本号却版本一致时，补回（避免误弹「更新整合包」）
            if (inst != null && string.IsNullOrWhiteSpace(inst.VersionId) &&
                VersionCompare.Equivalent(inst.Version, pack.Version) &&
                string.Equals(settings.InstanceId, pack.Id, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(settings.GameVersion) &&
                GameInstaller.IsInstalled(settings.GameVersion))
            {
                modpacks.SetVersionId(pack.Id, settings.GameVersion);
                inst = modpacks.GetInstalled(pack.Id);
            }
            // The install dialog is shown when the pack is not installed, its version differs, or
            // IsReady reports it incomplete. Cancelling the dialog aborts the launch; on success
            // the dialog's VersionId is used.
            if (inst == null || !VersionCompare.Equivalent(inst.Version, pack.Version) || !modpacks.IsReady(pack.Id))
            {
                var w = new PackInstallWindow(pack, modpacks) { Owner = owner };
                if (w.ShowDialog() != true) return false;
                versionId = w.VersionId;
            }
            else
            {
                versionId = inst.VersionId;
            }
            // The installed record is read again because the dialog may have rewritten it. Its
            // Minecraft version and loader values win over the pack list's values when they are
            // non-blank.
            gameDir = DataPaths.InstanceDir(pack.Id);
            var saved = modpacks.GetInstalled(pack.Id);
            settings.InstanceId = pack.Id;
            settings.GameVersion = versionId;
            settings.McVersion = !string.IsNullOrWhiteSpace(saved?.McVersion) ? saved!.McVersion : pack.McVersion;
            settings.Loader = !string.IsNullOrWhiteSpace(saved?.Loader) ? saved!.Loader : pack.Loader;
            settings.LoaderVersion = !string.IsNullOrWhiteSpace(saved?.LoaderVersion) ? saved!.LoaderVersion : pack.LoaderVersion;
            SettingsStore.Save(settings);
        }
        else if (!GameInstaller.IsInstalled(versionId))
        {
            // With no saved Minecraft version the dialog starts from "26.3". After installing,
            // InstanceId becomes "vanilla", so ResolveTargetPack returns null on the next launch.
            var w = new InstallWindow(string.IsNullOrWhiteSpace(settings.McVersion) ? "26.3" : settings.McVersion, settings.Loader, "") { Owner = owner };
            if (w.ShowDialog() != true) return false;
            versionId = w.InstalledVersion;
            settings.GameVersion = versionId;
            settings.McVersion = w.McVersion;
            settings.Loader = w.Loader;
            settings.LoaderVersion = w.LoaderVersion;
            settings.InstanceId = "vanilla";
            SettingsStore.Save(settings);
        }
        Mark("pack");

        LaunchProgress.Report("准备游戏文件");

        // Clean up legacy handshake mods left in the pack.
        if (pack != null)
        {
            // A failed cleanup is ignored and does not stop the launch.
            try { modpacks.RemoveLegacyHandshakeMods(pack.Id); } catch { }
        }
        Mark("clean");

        var (width, height) = ParseResolution(settings.Resolution);
        Directory.CreateDirectory(gameDir);

        // The heap is only raised, never lowered. A saved 1024 MB on a 16 GB machine becomes 4096
        // MB.
        var recommendedMemoryMb = RecommendedMemoryMb();
        if (settings.MemoryMb < recommendedMemoryMb)
        {
            LaunchPreload.LogTiming($"raise heap {settings.MemoryMb} -> {recommendedMemoryMb}MB");
            settings.MemoryMb = recommendedMemoryMb;
        }
        Mark("files-ready");
        // When no config could be obtained, the handshake still gets one built from the resolved
        // address.
        var handshakeCfg = cfg ?? new LauncherConfig { ServerAddress = address };
        // Java 探测与版本 json 准备、内存优化并行进行。
        var javaTask = ResolveJavaAsync(versionId, settings);
        // 预先准备版本 json。
        try { GameLauncher.PrepareVersion(versionId); } catch { }
        Mark("prep");

        // Trim working sets only when this PC is under memory pressure.
        if (settings.OptimizeMemoryBeforeLaunch && MemoryOptimizer.ShouldTrim())
            _ = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var n = MemoryOptimizer.TrimWorkingSets();
                try
                {
                    Directory.CreateDirectory(DataPaths.Logs);
                    File.AppendAllText(Path.Combine(DataPaths.Logs, "memory.log"),
                        $"{DateTime.Now:s} trimmed={n} {sw.ElapsedMilliseconds}ms" + Environment.NewLine);
                }
                catch { }
            });
        Mark("memory");

        LaunchProgress.Report("准备 Java");
        var javaExe = await javaTask;
        // The setup window asks for at least major version 21, or for the version's requirement if
        // that is higher. Closing it aborts the launch.
        if (javaExe == null)
        {
            // local Java could not be resolved: prompt the user to download and wait.
            var jw = new JavaSetupWindow(Math.Max(21, GameLauncher.RequiredJavaMajor(versionId))) { Owner = owner };
            if (jw.ShowDialog() != true) return false;
            javaExe = jw.JavaExe;
        }
        // A known JavaMajor is kept only for the same path; ResolveJavaAsync sets it for a saved
        // path that meets the requirement, and another Java is probed again.
        if (!string.Equals(settings.JavaPath, javaExe, StringComparison.OrdinalIgnoreCase)) settings.JavaMajor = 0;
        settings.JavaPath = javaExe;
        // If probing the version throws, JavaMajor keeps its current value, which is 0 when the
        // path just changed.
        try { settings.JavaMajor = settings.JavaMajor > 0 ? settings.JavaMajor : JavaScanner.MajorVersion(javaExe); } catch { }

        Mark("java");

        Mark("natives");

        LaunchProgress.Report("进服校验");
        // Thirty seconds bound both handshake requests together. The filter separates this token's
        // timeout from the per-request HttpClient timeout that PostJsonAsync reports itself.
        using var handshakeCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await LauncherHandshake.SendAsync(handshakeCfg, auth, handshakeCts.Token);
        }
        catch (OperationCanceledException) when (handshakeCts.IsCancellationRequested)
        {
            throw new InvalidOperationException("启动器准入校验超时，请检查网络后重试");
        }
        catch (LauncherHandshake.BanRejectedException banEx)
        {
            Mark("ban-handshake");
            BanNoticeWindow.ShowBan(owner, new BanStatus
            {
                Fresh = true,
                Banned = true,
                Ban = banEx.Ban,
                Notice = handshakeCfg.BanNotice ?? new BanNoticeInfo()
            });
            return false;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("启动器准入校验失败：" + ex.Message);
        }

        Mark("handshake");
        // MemoryMb is floored at 512 MB even if the settings hold less.
        var options = new LaunchOptions
        {
            VersionId = versionId,
            PlayerName = name,
            Uuid = auth?.Uuid ?? "",
            AccessToken = auth?.McAccessToken ?? "0",
            UserType = auth == null ? "legacy" : "msa",
            Xuid = auth?.Xuid ?? "0",
            GameDir = gameDir,
            MemoryMb = Math.Max(512, settings.MemoryMb),
            Width = width,
            Height = height,
            Fullscreen = settings.Fullscreen,
            JvmArgs = settings.JvmArgs,
            JavaPath = settings.JavaPath,
            JavaMajor = settings.JavaMajor,
            ServerAddress = address,
            AutoConnect = settings.AutoConnect,
        };
        LaunchProgress.Report("拉起游戏");
        Process process = GameLauncher.Launch(options, out _);
        Mark("spawn");

        // Mark the launch finished once the game process exits.
        try
        {
            // If a handler cannot be attached, a background wait on the process ends the launching
            // state instead. An already exited process ends it immediately.
            process.EnableRaisingEvents = true;
            if (process.HasExited)
                LaunchPreload.NotifyLaunchFinished();
            else
                process.Exited += (_, _) => LaunchPreload.NotifyLaunchFinished();
        }
        catch { _ = Task.Run(async () => { try { await process.WaitForExitAsync(); } catch { } finally { LaunchPreload.NotifyLaunchFinished(); } }); }

        LaunchProgress.Report("游戏加载中");
        // Both watchers are fire-and-forget. The caller receives true before the game finishes
        // loading.
        _ = LaunchProgress.WatchGameAsync(gameDir, CancellationToken.None);
        _ = MonitorStartupAsync(process, versionId);

        // The timestamp is local time in the sortable "s" format, yyyy-MM-ddTHH:mm:ss.
        settings.LastLaunchAt = DateTime.Now.ToString("s");
        SettingsStore.Save(settings);
        LaunchPreload.LogTiming($"launch {versionId} total={clock.ElapsedMilliseconds}ms " + string.Join(" ", marks));
        return true;
    }

    /// <summary>
    /// Uses the saved Java when it exists and is new enough; otherwise looks for a suitable
    /// provisioned runtime.
    /// </summary>
    private static async Task<string?> ResolveJavaAsync(string versionId, LauncherSettings settings)
    {
        // When no requirement is known (0 or less), the saved path is returned unchecked and may
        // be null. Otherwise a saved Java of major 17 against a requirement of 21 falls through to
        // the provisioned search.
        var required = GameLauncher.RequiredJavaMajor(versionId);
        if (required <= 0) return settings.JavaPath;

        var saved = settings.JavaPath;
        if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
        {
            var major = settings.JavaMajor > 0 ? settings.JavaMajor : JavaScanner.MajorVersion(saved);
            if (major >= required)
            {
                // The probed major is cached in settings so later launches with the same path skip
                // the probe.
                settings.JavaMajor = major;
                return saved;
            }
        }
        // Fall back to a provisioned runtime matching the required major version.
        return await Task.Run(() => JavaProvisioner.FindSuitable(required));
    }

    /// <summary>
    /// Worked values: 16000 MB total gives target 4096 and ceiling 13952, so 4096; 8000 MB gives
    /// 3072; 4000 MB gives 2048 capped to 1952; 2500 MB gives 1024 through the ceiling floor.
    /// </summary>
    private static int RecommendedMemoryMb()
    {
        var totalMb = HardwareInfo.TotalPhysicalMb();
        var target = totalMb >= 15000 ? 4096 : totalMb >= 7000 ? 3072 : 2048;
        var safeCeiling = Math.Max(1024, totalMb - 2048);
        return Math.Min(target, safeCeiling);
    }

    /// <summary>
    /// Waits up to three seconds. A process still running, or one that exited with code 0, is left
    /// alone. A nonzero exit is logged with the last eight log lines, and only the last of those
    /// lines is shown to the user. Every error here is swallowed.
    /// </summary>
    private static async Task MonitorStartupAsync(Process process, string versionId)
    {
        try
        {
            await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
            if (!process.HasExited || process.ExitCode == 0) return;
            var tail = ReadLogTail(8);
            var message = $"游戏进程启动后立即退出（退出码 {process.ExitCode}）";
            LaunchPreload.LogTiming($"{message} version={versionId} tail={tail.Replace(Environment.NewLine, " / ")}");
            NotifyCenter.Show(tail.Length == 0 ? message + "，请查看 logs/latest.log" : message + "：" + tail.Split(Environment.NewLine).LastOrDefault());
        }
        catch { }
    }

    private static (int w, int h) ParseResolution(string resolution)
    {
        // "1920x1080" and "1920 × 1080" both give (1920, 1080). A blank value, "800", or "64x64"
        // (fewer than three digits per side) falls back to (1280, 720).
        var m = System.Text.RegularExpressions.Regex.Match(resolution ?? "", @"(\d{3,5})\s*[×xX]\s*(\d{3,5})");
        return m.Success && int.TryParse(m.Groups[1].Value, out var w) && int.TryParse(m.Groups[2].Value, out var h) ? (w, h) : (1280, 720);
    }

    /// <summary>
    /// 优先匹配用户选中的实例 ID；未选中时依次按默认整合包 ID、推荐项、首项兜底。
    /// </summary>
    private static ModpackInfo? ResolveTargetPack(LauncherConfig? cfg, LauncherSettings settings, ModpackService modpacks)
    {
        // "vanilla" always means no pack. Any other explicit id must match the listed packs or an
        // installed record. A blank id or "default" takes the config's default id, then the first
        // recommended pack, then the first listed pack. With no list, the result is null.
        var selected = (settings.InstanceId ?? "").Trim();
        if (selected.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
            return null;

        var listed = cfg?.Modpacks?.List ?? [];
        if (selected.Length > 0 && !selected.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            var variant = listed.FirstOrDefault(pack => string.Equals(pack.Id, selected, StringComparison.OrdinalIgnoreCase));
            if (variant != null) return variant;

            // A pack built from the installed record has an empty LoaderVersion and DownloadUrl.
            // LaunchCoreAsync fills loader values from the saved record when it has them.
            var installed = modpacks.GetInstalled(selected);
            if (installed != null)
                return new ModpackInfo
                {
                    Id = installed.Id,
                    Name = installed.Name,
                    McVersion = installed.McVersion,
                    Loader = installed.Loader,
                    LoaderVersion = "",
                    Version = installed.Version,
                    DownloadUrl = "",
                    ReleaseNotes = ""
                };

            // A selected server overlay needs its installed metadata. Losing it must not
            // silently switch the selected environment behind the user's back.
            return null;
        }

        if (listed.Count > 0)
        {
            var preferId = cfg?.Modpacks?.Default ?? "";
            return listed.FirstOrDefault(item => string.Equals(item.Id, preferId, StringComparison.OrdinalIgnoreCase))
                   ?? listed.FirstOrDefault(item => item.Recommended)
                   ?? listed.FirstOrDefault();
        }

        return null;
    }

    private static string ReadLogTail(int lines)
    {
        try
        {
            // The game's latest.log is preferred and the launcher log is the fallback. A missing
            // file or a read error yields "". For a 100-line file and lines = 8, the first 92
            // lines are skipped.
            var latestLog = Path.Combine(DataPaths.GameLogs, "latest.log");
            var launcherLog = Path.Combine(DataPaths.Logs, "launcher.log");
            var file = File.Exists(latestLog) ? latestLog : launcherLog;
            if (!File.Exists(file)) return "";
            var all = File.ReadAllLines(file);
            return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - lines)));
        }
        catch { return ""; }
    }
}

/// <summary>
/// 启动器进服校验：先用正版令牌换取票据，再提交握手；
/// 只有服务端返回 ok=true 时才允许继续启动，而不是只看 HTTP 状态码。
/// </summary>
public static class LauncherHandshake
{
    /// <summary>
    /// Carries the parsed ban entry so the launch flow can show its details instead of a plain
    /// error.
    /// </summary>
    public class BanRejectedException : Exception
    {
        public GarvoLor.Models.BanEntryInfo Ban { get; }
        public BanRejectedException(GarvoLor.Models.BanEntryInfo ban, string message) : base(message)
        {
            Ban = ban;
        }
    }

    public static string ResolveHandshakeUrl(GarvoLor.Models.LauncherConfig cfg)
    {
        var configured = (cfg?.LauncherHandshakeUrl ?? "").Trim();
        if (configured.Length > 0)
        {
            configured = configured.TrimEnd('/');
            return configured.EndsWith("/handshake", StringComparison.OrdinalIgnoreCase) ? configured : configured + "/handshake";
        }

        var host = (cfg?.ServerAddress ?? "").Trim();
        if (host.Length == 0) host = "play.example";
        if (host.Contains("://", StringComparison.Ordinal))
            host = new Uri(host).Host;
        else if (host.Contains(':'))
            host = host.Split(':')[0];

        // Without a configured HTTPS endpoint only loopback hosts may use the plaintext endpoint.
        if (!IsLoopbackHost(host)) throw new InvalidOperationException("服务端没有配置 HTTPS 进服校验地址，无法启动");
        return "http://" + host + ":38212/handshake";
    }

    private static bool IsLoopbackHost(string host)
    {
        // Brackets are trimmed so a bracketed IPv6 literal parses. No name other than "localhost"
        // is resolved, so other loopback hostnames count as non-loopback.
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var address)
               && System.Net.IPAddress.IsLoopback(address);
    }

    private static string ResolveSessionUrl(GarvoLor.Models.LauncherConfig cfg)
    {
        var configured = (cfg?.LauncherSessionUrl ?? "").Trim();
        if (configured.Length > 0) return configured.TrimEnd('/');

        // Derives the session URL by replacing the trailing "/handshake" with "/session";
        // ResolveHandshakeUrl throws for non-loopback hosts, so this path only works with a
        // configured or loopback endpoint.
        var handshake = ResolveHandshakeUrl(cfg);
        if (handshake.EndsWith("/handshake", StringComparison.OrdinalIgnoreCase))
            return handshake[..^"/handshake".Length] + "/session";
        throw new InvalidOperationException("服务端没有配置正版校验地址，无法启动");
    }

    public static async Task SendAsync(GarvoLor.Models.LauncherConfig cfg, MicrosoftAuthService.AuthSession? auth, CancellationToken ct)
    {
        // Both endpoints are resolved and checked before any request, so the access token is never
        // posted to a plain-HTTP, non-loopback URL.
        if (auth == null || string.IsNullOrWhiteSpace(auth.McAccessToken)) throw new InvalidOperationException("没有可用的正版登录令牌，请重新登录");
        var sessionUrl = ResolveSessionUrl(cfg);
        var handshakeUrl = ResolveHandshakeUrl(cfg);
        RequireSecureEndpoint(sessionUrl, "正版校验");
        RequireSecureEndpoint(handshakeUrl, "进服校验");

        // With redirects disabled, a 3xx answer arrives as a non-2xx status and is rejected by
        // PostJsonAsync rather than followed.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        };
        // Each request is limited to 15 seconds, with 10 seconds for connecting. The caller's
        // token bounds the pair as a whole.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };

        var sessionBody = new JsonObject { ["accessToken"] = auth.McAccessToken };
        var token = await PostJsonAsync(client, sessionUrl, sessionBody, "正版校验", ct);
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("正版校验服务没有返回票据");

        // The handshake reply is checked only for ok=true. Its return value is always "" and is
        // discarded.
        var handshakeBody = new JsonObject { ["v"] = 2, ["token"] = token };
        await PostJsonAsync(client, handshakeUrl, handshakeBody, "进服校验", ct);
    }

    private static void RequireSecureEndpoint(string url, string stage)
    {
        // An HTTPS scheme passes, and so does a loopback or "localhost" host over plain HTTP;
        // anything else throws. A malformed URL throws from the Uri constructor.
        var uri = new Uri(url);
        if (uri.Scheme == Uri.UriSchemeHttps) return;
        if (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return;
        throw new InvalidOperationException(stage + "地址不是 HTTPS，拒绝发送正版令牌：" + url);
    }

    private static async Task<string> PostJsonAsync(HttpClient client, string url, JsonObject body, string stage, CancellationToken ct)
    {
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            // Cancellation while the caller's token is still live is the HttpClient timeout and is
            // reported as a connection timeout. Cancellation of the caller's token itself
            // propagates, so SendAsync's timeout filter can catch it.
            response = await client.PostAsync(url, content, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(stage + "服务连接超时：" + url);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"{stage}服务连接失败：{url}（{ex.Message}）");
        }

        var status = response.StatusCode;
        string raw;
        // The response is disposed once the body is read, even if reading throws.
        try { raw = await response.Content.ReadAsStringAsync(ct); }
        finally { response.Dispose(); }

        if (status < System.Net.HttpStatusCode.OK || status >= System.Net.HttpStatusCode.MultipleChoices)
        {
            // A non-2xx body carrying a parsable ban becomes BanRejectedException. Any other
            // non-2xx status throws with the code and at most 120 characters of the body.
            var ban = TryParseBan(raw);
            if (ban != null)
                throw new BanRejectedException(ban, "你已被星海谷服务器封禁");
            throw new InvalidOperationException($"{stage}被拒绝（HTTP {(int)status}）{(string.IsNullOrWhiteSpace(raw) ? "" : "：" + Truncate(raw))}");
        }

        JsonObject root;
        try { root = JsonNode.Parse(raw) as JsonObject ?? throw new InvalidOperationException(stage + "服务返回了无法识别的内容"); }
        catch (System.Text.Json.JsonException) { throw new InvalidOperationException(stage + "服务返回了无法识别的内容"); }
        // A 2xx reply still fails unless "ok" is the JSON value true; missing or false both throw.
        if (root["ok"]?.GetValue<bool>() != true)
        {
            throw new InvalidOperationException(stage + "服务没有确认结果");
        }
        var token = root["token"]?.GetValue<string>() ?? "";
        // Only the session stage yields a ticket. The handshake stage always returns "".
        return stage == "正版校验" ? token : "";
    }

    /// <summary>
    /// For example, a 200-character body is cut to its first 120 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string text) => text.Length <= 120 ? text : text[..120] + "…";

    /// <summary>
    /// 当服务器侧被拒原因是封禁时，尝试解析封禁详情。
    /// </summary>
    private static GarvoLor.Models.BanEntryInfo? TryParseBan(string raw)
    {
        // A blank body, a non-object body, or any parse error yields null. ParseBan receives
        // root["ban"], which is null when that key is absent.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject root) return null;
            return ApiClient.ParseBan(root["ban"]);
        }
        catch { return null; }
    }
}
