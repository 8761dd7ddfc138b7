/*
 * Installs game versions into the shared data directories from DataPaths. It fetches version
 * metadata from a mirror, with an official host as a second choice. It then downloads the client
 * jar, libraries, Windows natives and asset objects, and can add a Fabric loader profile on top.
 * EnsureVersionAsync is the entry point: it installs the vanilla version first, then optionally
 * calls InstallFabricAsync, which saves the profile JSON and installs that profile's libraries.
 * File downloads go through DownloadAsync, which tries URLs in order, writes a ".part" file,
 * checks SHA-1 when one is given, then moves the file into place. IsExistingFileValidAsync lets a
 * rerun skip files that already match. Asset failures are logged to assets-error.log and counted
 * without stopping the install, while library or natives failures throw an IOException.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace GarvoLor.Services;

/// <summary>
/// 游戏本体安装器：用 BMCLAPI 镜像拉取客户端 jar / 依赖库 / natives / 资源索引，
/// 无需官方启动器与正版账号；可叠加 Fabric 加载器为整合包补齐运行环境。
/// 全部落盘到共享的 .minecraft 目录（DataPaths.GameDir）。
/// </summary>
public class GameInstaller
{
    /// <summary>
    /// Mirror base used for manifests, version JSON, client jars, Maven libraries and asset
    /// objects. Most call sites pair it with an official host as a second URL.
    /// </summary>
    private const string BmclApi = "https://bmclapi2.bangbang93.com";
    /// <summary>
    /// Fabric metadata service, queried with no fallback URL. If it cannot be reached,
    /// GetLatestFabricLoaderAsync returns "" and InstallFabricAsync throws.
    /// </summary>
    private const string FabricMeta = "https://meta.fabricmc.net";

    /// <summary>
    /// Used only for small JSON requests, each limited to 20 seconds. File transfers go through
    /// _download instead.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ApiClient _download = new ApiClient(ApiClient.DefaultBaseUrl);

    /// <summary>官方 release 版本号（按发布时间倒序，供「手动安装」镜像下拉）</summary>
    public async Task<List<string>> GetReleaseVersionsAsync()
    {
        // The mirror manifest is tried first, then the official one. If both fail, GetJsonAsync
        // returns null and the method returns an empty list.
        var root = await GetJsonAsync(new[]
        {
            $"{BmclApi}/mc/game/version_manifest_v2.json",
            "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json"
        });
        var list = new List<string>();
        if (root?["versions"] is not JsonArray arr)
            return list;
        foreach (var v in arr)
        {
            // Only entries whose type is exactly "release" are kept. The list keeps the manifest's
            // own order and is not sorted here.
            if (v?["type"]?.ToString() != "release")
                continue;
            var id = v!["id"]?.ToString();
            // Ids rejected by DataPaths.IsSafeId are dropped, so they can never be offered later
            // as a directory name.
            if (!string.IsNullOrWhiteSpace(id) && DataPaths.IsSafeId(id))
                list.Add(id);
        }
        return list;
    }

    /// <summary>最新稳定 Fabric 加载器版本（供手动安装时省一次查询）</summary>
    public async Task<string> GetLatestFabricLoaderAsync(string mcVersion)
    {
        // The version is checked and trimmed before it is placed in the URL, and it is also
        // percent-escaped.
        mcVersion = RequireSafeId(mcVersion);
        var arr = (await GetJsonAsync(new[]
        {
            $"{FabricMeta}/v2/versions/loader/{Uri.EscapeDataString(mcVersion)}"
        })) as JsonArray;
        if (arr == null)
            return "";
        // The first entry with stable == true wins, so the result depends on the order the service
        // returns. Example: entries A (stable false) and B (stable true) give B.
        foreach (var entry in arr)
        {
            var loader = entry?["loader"];
            if (loader?["stable"]?.GetValue<bool>() == true)
                return loader?["version"]?.ToString() ?? "";
        }
        // With no stable entry, the first entry's version is used. An empty array gives "", which
        // EnsureVersionAsync turns into an exception.
        return arr.Count > 0 ? (arr[0]?["loader"]?["version"]?.ToString() ?? "") : "";
    }

    /// <summary>确保某个 MC 版本 + 加载器已安装，返回其版本 id（调用方据此传 -y --installed）。</summary>
    public async Task<string> EnsureVersionAsync(string mcVersion, string loader, string loaderVersion,
        IProgress<GameInstallProgress> progress, CancellationToken ct)
    {
        // A blank version gets its own message here, before RequireSafeId would reject it with the
        // generic one.
        if (string.IsNullOrWhiteSpace(mcVersion))
            throw new InvalidOperationException("版本号为空");
        mcVersion = RequireSafeId(mcVersion);

        var vanillaId = mcVersion;
        // Vanilla is installed even when a loader is requested. The Fabric profile written later
        // has no jar of its own, and HasClientJar finds the game jar through the profile's
        // inheritsFrom parent.
        await InstallVanillaAsync(vanillaId, progress, ct);

        // A blank loader or "vanilla" (any case) stops after the vanilla install and returns the
        // plain version id.
        if (string.IsNullOrWhiteSpace(loader) ||
            loader.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
            return vanillaId;

        // Any loader other than Fabric throws here, after the vanilla files are already on disk.
        if (!loader.Equals("fabric", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"暂不支持 {loader} 加载器，请在整合包内自带或改用 Fabric");

        // When no loader version is supplied, the newest stable loader for this game version is
        // looked up first.
        if (string.IsNullOrWhiteSpace(loaderVersion))
        {
            progress.Report(new GameInstallProgress("fabric", 55, "解析 Fabric 加载器版本…"));
            loaderVersion = await GetLatestFabricLoaderAsync(mcVersion);
            if (string.IsNullOrWhiteSpace(loaderVersion))
                throw new InvalidOperationException($"{mcVersion} 暂无可用 Fabric 加载器");
        }

        return await InstallFabricAsync(mcVersion, loaderVersion, progress, ct);
    }

    /// <summary>
    /// Null becomes "", and the value is trimmed before the check. Callers must use the returned
    /// string, because it is the trimmed form: " x " comes back as "x".
    /// </summary>
    private static string RequireSafeId(string id)
    {
        var t = (id ?? "").Trim();
        if (!DataPaths.IsSafeId(t))
            throw new InvalidOperationException("版本标识包含非法字符，已拒绝安装。");
        return t;
    }

    /// <summary>已安装（含 jar）的版本列表</summary>
    public static List<string> InstalledVersions()
    {
        // Any error while listing the versions directory, such as the directory not existing, is
        // swallowed and yields an empty list.
        var list = new List<string>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(DataPaths.Versions))
            {
                var id = Path.GetFileName(dir);
                // Directory names that fail the id check are ignored rather than passed to path
                // building.
                if (!DataPaths.IsSafeId(id)) continue;
                if (IsInstalled(id)) list.Add(id);
            }
        }
        catch { }
        // Sorted ordinally and case-insensitively, so the order is alphabetic rather than by
        // release.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public static bool IsInstalled(string id)
    {
        // A version counts as installed only when its "<id>.json" exists and a non-empty client
        // jar is found, either its own or its parent's.
        if (!DataPaths.IsSafeId(id)) return false;
        var dir = Path.Combine(DataPaths.Versions, id);
        var json = Path.Combine(dir, id + ".json");
        if (!File.Exists(json)) return false;
        return HasClientJar(dir, id, json);
    }

    private static bool HasClientJar(string dir, string id, string jsonPath)
    {
        // The version's own jar is checked first. A zero-length jar is treated as absent, which
        // catches downloads that were created but never filled.
        var jar = Path.Combine(dir, id + ".jar");
        if (File.Exists(jar) && new FileInfo(jar).Length > 0) return true;
        try
        {
            // Otherwise the JSON's inheritsFrom names a parent whose jar is accepted. Only one
            // level is followed, and unreadable or malformed JSON gives false.
            var root = JsonNode.Parse(File.ReadAllText(jsonPath));
            var parent = root?["inheritsFrom"]?.ToString();
            if (string.IsNullOrWhiteSpace(parent) || !DataPaths.IsSafeId(parent)) return false;
            var parentJar = Path.Combine(DataPaths.Versions, parent, parent + ".jar");
            return File.Exists(parentJar) && new FileInfo(parentJar).Length > 0;
        }
        catch { return false; }
    }

    /// <summary>安装原版（release）版本到 .minecraft。</summary>
    public async Task InstallVanillaAsync(string id, IProgress<GameInstallProgress> progress, CancellationToken ct)
    {
        // The natives folder is created up front because InstallLibrariesAsync extracts into
        // "<version>/natives".
        id = RequireSafeId(id);
        var dir = Path.Combine(DataPaths.Versions, id);
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "natives"));

        progress.Report(new GameInstallProgress("meta", 2, $"读取 {id} 版本信息…"));

        // The fetched JSON is written to disk unchanged, so later reads and IsInstalled see the
        // same document used here.
        var versionJson = await GetVersionJsonAsync(id);
        if (versionJson == null)
            throw new InvalidOperationException($"无法获取 {id} 的版本信息（网络或版本号不存在）");

        // 保存版本 json
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), versionJson.ToJsonString(), ct);

        // 客户端 jar
        var clientJar = Path.Combine(dir, id + ".jar");
        // If the JSON has no size, -1 turns off the size check. If it has no valid SHA-1, any
        // non-empty existing jar is accepted.
        var clientInfo = versionJson["downloads"]?["client"];
        var clientSha1 = clientInfo?["sha1"]?.ToString();
        var clientSize = clientInfo?["size"]?.GetValue<long>() ?? -1;
        if (!await IsExistingFileValidAsync(clientJar, clientSha1, clientSize, ct))
        {
            // A stale or partial jar is removed before downloading, so a failed attempt cannot
            // leave an old file that would pass the size check.
            TryDeleteFile(clientJar);
            progress.Report(new GameInstallProgress("client", 8, $"下载客户端 {id}.jar…"));
            // The mirror endpoint is tried first, then the URL from the JSON. A missing URL
            // becomes "" and DownloadAsync skips it.
            await DownloadAsync(new[]
            {
                $"{BmclApi}/version/{id}/client",
                Url(clientInfo?["url"])
            }, clientJar, ct, (p) =>
            {
                // Client progress maps bytes onto 8–30 percent. Example: 10 MB of 20 MB gives 8 +
                // 10*22/20 = 19; an unknown total stays at 8. Math.Min keeps the value at or below
                // 30.
                var pct = 8 + (p.Total > 0 ? p.Done * 22.0 / p.Total : 0);
                progress.Report(new GameInstallProgress("client", Math.Min(30, pct),
                    $"下载客户端 {FormatSize(p.Done)} / {FormatSize(p.Total)}", p.Done, p.Total));
            }, clientSha1, clientSize);
        }
        else
        {
            // Reports 30 directly so the bar lines up with where the library phase begins.
            progress.Report(new GameInstallProgress("client", 30, "客户端已校验，检查依赖库…"));
        }

        // 依赖库
        await InstallLibrariesAsync(versionJson, progress, 30, 55, ct, id);

        // 资源索引 + 资源（大头）。失败只记录、不中断整体安装，最后汇报剩余缺失数。
        var assetFailures = 0;
        // Assets run last. Every error in this block except cancellation is turned into a failure
        // count, so a broken index never fails the install.
        var assetIndex = versionJson["assetIndex"];
        if (assetIndex != null)
        {
            try
            {
                var assetId = assetIndex["id"]?.ToString();
                // The index id becomes a file name under assets/indexes, so it must pass the id
                // check or the whole asset step is skipped.
                if (!string.IsNullOrWhiteSpace(assetId) && DataPaths.IsSafeId(assetId))
                {
                    var indexPath = Path.Combine(DataPaths.Assets, "indexes", assetId + ".json");
                    var indexSha1 = assetIndex["sha1"]?.ToString();
                    var indexSize = assetIndex["size"]?.GetValue<long>() ?? -1;
                    // An existing index with matching size and SHA-1 is reused, so a rerun skips
                    // straight to checking objects.
                    if (!await IsExistingFileValidAsync(indexPath, indexSha1, indexSize, ct))
                    {
                        TryDeleteFile(indexPath);
                        progress.Report(new GameInstallProgress("assets", 88, "下载资源索引…"));
                        await DownloadAsync(new[]
                        {
                            $"{BmclApi}/assets/{assetId}",
                            Url(assetIndex["url"])
                        }, indexPath, ct, onProgress: null, expectedSha1: indexSha1, knownSize: indexSize);
                    }
                    // Returns how many asset objects are still missing after all download
                    // attempts, not whether the index succeeded.
                    assetFailures = await DownloadAssetsAsync(indexPath, progress, 90, 99, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it aborts the install instead of being counted as a
                // missing asset.
                throw;
            }
            catch (Exception ex)
            {
                // Makes the count at least 1, so the final message still reports missing assets
                // even when the failure happened before any object was counted.
                assetFailures = Math.Max(assetFailures, 1);
                progress.Report(new GameInstallProgress("assets", 99,
                    "资源索引下载失败，已跳过资源文件"));
                try
                {
                    // Logging is best-effort, and a failure to write the log is ignored.
                    Directory.CreateDirectory(DataPaths.Logs);
                    File.AppendAllText(Path.Combine(DataPaths.Logs, "assets-error.log"),
                        $"{DateTime.Now:s} index={ex.Message}{Environment.NewLine}");
                }
                catch { }
            }
        }

        // Reports the "done" stage even when assets are missing; the message then tells the user
        // that reinstalling fills the gaps.
        progress.Report(new GameInstallProgress(
            "done",
            100,
            assetFailures > 0
                ? $"{id} 安装完成，{assetFailures} 个资源文件缺失（可重新安装补齐）"
                : $"{id} 安装完成"));
    }

    /// <summary>下载并应用资源对象文件到缺失的那一部分（已存在的跳过）</summary>
    private async Task<int> DownloadAssetsAsync(string indexPath, IProgress<GameInstallProgress> progress,
        double from, double to, CancellationToken ct)
    {
        // When this environment variable is exactly "1", asset objects are not downloaded and no
        // failures are reported.
        if (Environment.GetEnvironmentVariable("BRAVELIO_SKIP_ASSETS") == "1")
            return 0;

        // A missing index file or an index without an "objects" map means there is nothing to
        // fetch, and 0 is returned.
        if (!File.Exists(indexPath)) return 0;
        var root = JsonNode.Parse(await File.ReadAllTextAsync(indexPath, ct));
        var objects = root?["objects"] as JsonObject;
        if (objects == null) return 0;

        // 先建清单（收集目标哈希 + 大小），便于并发下载和准确的字节进度
        var targets = new List<(string hash, long size)>();
        // Several names may share one object; it is listed once so no two tasks write the same file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var kv in objects)
        {
            // Entries without a 40-character hex hash are ignored. Sizes below zero are clamped to
            // 0, so totalBytes never goes down.
            if (kv.Value is not JsonObject o) continue;
            var hash = o["hash"]?.ToString();
            var size = o["size"]?.GetValue<long>() ?? 0;
            if (!IsSha1Hex(hash) || !seen.Add(hash!)) continue;
            targets.Add((hash!, Math.Max(0, size)));
            totalBytes += Math.Max(0, size);
        }
        // An index whose entries were all invalid or duplicates ends the step with no failures.
        if (targets.Count == 0) return 0;

        // Bytes of objects already on disk are added to done, so progress starts partway instead
        // of at from.
        long done = 0;

        // 先扫描当前已存在（且大小吻合）的文件，只下载确实缺失或损坏的部分
        var existing = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Builds a map from file name to length for every file under assets/objects. Only the
        // name, which is the hash, is matched, not the two-character folder. If listing fails, the
        // map stays empty and every object is downloaded.
        try
        {
            var objRoot = Path.Combine(DataPaths.Assets, "objects");
            foreach (var file in Directory.EnumerateFiles(objRoot, "*", SearchOption.AllDirectories))
            {
                var n = Path.GetFileName(file);
                try { existing[n] = new FileInfo(file).Length; } catch { }
            }
        }
        catch { }

        var pending = new List<(string hash, long size)>();
        foreach (var t in targets)
        {
            // A file already on disk is accepted when it is non-empty and either the index size is
            // unknown (0) or equal. Example: index size 1234 and file 1234 is skipped, while file
            // 1000 is downloaded again. The hash is not checked here.
            if (existing.TryGetValue(t.hash, out var sz) && sz > 0 && (t.size <= 0 || sz == t.size))
            {
                done += t.size;
                continue;
            }
            pending.Add(t);
        }

        // With nothing pending, the bar jumps to the end of this phase and the step reports
        // success.
        if (pending.Count == 0)
        {
            progress.Report(new GameInstallProgress("assets", to,
                $"资源已齐（{targets.Count} 个文件）", done, totalBytes));
            return 0;
        }

        // ===== rust 批量下载（资源专用）=====
        if (RustCore.Enabled)
        {
            // When RustCore is enabled, the pending list and byte counts go to the RustCore path,
            // which has its own fallback and retry round.
            return await DownloadAssetsWithRustAsync(pending, done, totalBytes,
                targets.Count, progress, from, to, ct);
        }

        // ========== .NET 侧 C#（兼容 / 回退）==========
        var clock = Stopwatch.StartNew();
        // Starting at -1000 ms means the first Report call is never held back by the 400 ms
        // throttle.
        var lastReport = -1000L;
        var completed = 0;

        // Throttled to one report every 400 ms unless forced. The percent maps done/total onto
        // from..to; example: from 90, to 99, half the bytes gives 90 + 9*0.5 = 94.5.
        void Report(bool force = false)
        {
            var now = clock.ElapsedMilliseconds;
            if (!force && now - lastReport < 400) return;
            lastReport = now;
            double frac = totalBytes > 0 ? Math.Min(1.0, (double)done / totalBytes) : 1.0;
            progress.Report(new GameInstallProgress("assets",
                from + (to - from) * frac,
                $"下载资源 {completed}/{pending.Count} · {FormatSize(done)} / {FormatSize(totalBytes)}",
                done, totalBytes));
        }

        // At most 64 objects download at once, and the remaining tasks wait on this gate.
        using var gate = new SemaphoreSlim(64); // 64 路并发
        var failures = new System.Collections.Concurrent.ConcurrentQueue<string>();

        // A failed download is recorded and does not stop the other tasks. The finally block
        // counts the item as completed either way, so progress still reaches the end.
        async Task DownloadOneAsync((string hash, long size) item)
        {
            await gate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var dest = AssetObjectPath(item.hash);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Objects are stored as objects/<first two hex chars>/<hash>; example: "ab12…"
                // goes under objects/ab/. The official URL uses the same two-character prefix.
                var prefix = item.hash[..2];
                var url1 = $"{BmclApi}/assets/{item.hash}";
                var url2 = $"https://resources.download.minecraft.net/{prefix}/{item.hash}";
                try
                {
                    // The object's hash is passed as the expected SHA-1, so a corrupt or wrong
                    // file is rejected and the next URL is tried.
                    await DownloadAsync(new[] { url1, url2 }, dest, ct, onProgress: null, expectedSha1: item.hash, knownSize: item.size);
                }
                catch (Exception ex)
                {
                    failures.Enqueue($"{item.hash}：{ex.Message}");
                }
            }
            finally
            {
                // These counters are shared by up to 64 concurrent tasks, hence Interlocked.
                Interlocked.Increment(ref completed);
                Interlocked.Add(ref done, item.size);
                Report();
                gate.Release();
            }
        }

        // Every task is created at once; the semaphore, not this line, limits how many run.
        var tasks = pending.Select(DownloadOneAsync).ToList();
        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        // A final forced report makes sure the bar shows the finished totals even if the last
        // update was held back.
        Report(force: true);

        // 资源镜像缺文件在新服务器端特别常见，只记录、不拦截启动
        if (!failures.IsEmpty)
        {
            // Only the first five failures are quoted. Example: 8 failures show five plus "3 more
            // not listed", and the full count goes to the log and the return value.
            var count = failures.Count;
            var sample = string.Join("；", failures.Take(5));
            var more = count > 5 ? $"；另有 {count - 5} 个未列出" : "";
            var pct = totalBytes > 0 ? from + (to - from) * Math.Min(1.0, (double)done / totalBytes) : to;
            progress.Report(new GameInstallProgress("assets", pct,
                $"资源下载失败 {count} 个，已跳过并继续安装", done, totalBytes));
            try
            {
                Directory.CreateDirectory(DataPaths.Logs);
                File.AppendAllText(Path.Combine(DataPaths.Logs, "assets-error.log"),
                    $"{DateTime.Now:s} failed={count} {sample}{more}{Environment.NewLine}");
            }
            catch { }
            return failures.Count;
        }

        return 0;
    }

    /// <summary>
    /// Expects at least two characters; the callers only pass hashes that already passed IsSha1Hex.
    /// </summary>
    private static string AssetObjectPath(string hash) => Path.Combine(DataPaths.Assets, "objects", hash[..2], hash);

    /// <summary>
    /// The first pass uses only the official resources URL, handed to RustCore.Download on a worker
    /// thread with 64 in parallel. If that call throws, the .NET fallback takes over. Otherwise
    /// each reported failure gets one more try through DownloadAsync, mirror first. The return
    /// value is the number still failing.
    /// </summary>
    private async Task<int> DownloadAssetsWithRustAsync(
        List<(string hash, long size)> pending,
        long doneBase,
        long totalBytes,
        int totalCount,
        IProgress<GameInstallProgress> progress,
        double from,
        double to,
        CancellationToken ct)
    {
        // Each plan entry carries the official URL, the local object path, the hash and the size,
        // in the order RustPlanFile expects.
        var files = pending.Select(item => new RustPlanFile(
            $"https://resources.download.minecraft.net/{item.hash[..2]}/{item.hash}",
            AssetObjectPath(item.hash),
            item.hash,
            item.size,
            item.hash)).ToList();

        // Single-element arrays hold the counters that the per-item callback updates with
        // Interlocked from worker threads.
        var done = new[] { doneBase };
        var completed = new[] { 0 };
        var clock = Stopwatch.StartNew();
        var lastReport = -1000L;

        void Report(bool force = false)
        {
            var now = clock.ElapsedMilliseconds;
            if (!force && now - lastReport < 400) return;
            lastReport = now;
            double frac = totalBytes > 0 ? Math.Min(1.0, (double)done[0] / totalBytes) : 1.0;
            progress.Report(new GameInstallProgress("assets",
                from + (to - from) * frac,
                $"下载资源 {completed[0]}/{pending.Count} · {FormatSize(done[0])} / {FormatSize(totalBytes)}",
                done[0], totalBytes));
        }

        RustDownloadReport report;
        try
        {
            // Each finished item adds its reported byte count and bumps completed before the
            // throttled Report call.
            report = await Task.Run(() =>
                RustCore.Download(files, 64, item =>
                {
                    Interlocked.Add(ref done[0], item.Bytes);
                    Interlocked.Increment(ref completed[0]);
                    Report();
                }, ct), ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Any error other than cancellation is logged, and the remaining work goes to the .NET
            // path, which continues from the bytes already counted.
            try
            {
                Directory.CreateDirectory(DataPaths.Logs);
                File.AppendAllText(Path.Combine(DataPaths.Logs, "assets-error.log"),
                    $"{DateTime.Now:s} rust-download fallback={ex.Message}{Environment.NewLine}");
            }
            catch { }
            // .NET 侧并发下载兜底：资源对象很小、失败代价低，失败只跳过
            return await DownloadAssetsFallbackAsync(pending, done[0], totalBytes, progress, from, to, ct);
        }
        Report(true);

        // 官方地址缺的文件再走镜像、官方补下一轮
        var failures = report.Failures.Count;
        // Objects that failed in the first pass are retried one at a time, with the mirror ahead
        // of the official host.
        if (failures > 0)
        {
            progress.Report(new GameInstallProgress("assets", to,
                $"{failures} 个文件镜像失败，用官方地址补下…", done[0], totalBytes));
            for (var i = 0; i < pending.Count; i++)
            {
                var item = pending[i];
                // A pending item is retried only when some failure text starts with its hash,
                // ignoring case.
                if (!report.Failures.Any(f => f.StartsWith(item.hash, StringComparison.OrdinalIgnoreCase)))
                    continue;
                try
                {
                    var dest = AssetObjectPath(item.hash);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    await DownloadAsync(new[]
                    {
                        $"{BmclApi}/assets/{item.hash}",
                        $"https://resources.download.minecraft.net/{item.hash[..2]}/{item.hash}"
                    }, dest, ct, onProgress: null, expectedSha1: item.hash, knownSize: item.size);
                    // A successful retry lowers the remaining count and adds the object's size to
                    // the byte total.
                    failures--;
                    done[0] += item.size;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the retry loop; other errors leave the item counted as
                    // failed.
                    throw;
                }
                catch { }
            }
            Report(true);
        }

        // Only objects still missing after the retry round are logged.
        if (failures > 0)
        {
            try
            {
                Directory.CreateDirectory(DataPaths.Logs);
                File.AppendAllText(Path.Combine(DataPaths.Logs, "assets-error.log"),
                    $"{DateTime.Now:s} failed={failures} （rust 下载，官方补下后仍缺）{Environment.NewLine}");
            }
            catch { }
        }

        // This count becomes the missing-asset number shown in the final "done" message.
        return failures;
    }

    /// <summary>.NET 侧并发下载资源（rust 不可用时的兜底）</summary>
    private async Task<int> DownloadAssetsFallbackAsync(
        List<(string hash, long size)> pending,
        long doneBase,
        long totalBytes,
        IProgress<GameInstallProgress> progress,
        double from,
        double to,
        CancellationToken ct)
    {
        // Same concurrency limit as the main path. Here progress is reported after every object,
        // without the 400 ms throttle, and failures are returned but not logged.
        using var gate = new SemaphoreSlim(64);
        var failures = new System.Collections.Concurrent.ConcurrentQueue<string>();
        long done = doneBase;
        var completed = 0;

        async Task DownloadOneAsync((string hash, long size) item)
        {
            await gate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var dest = AssetObjectPath(item.hash);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                try
                {
                    await DownloadAsync(new[]
                    {
                        $"{BmclApi}/assets/{item.hash}",
                        $"https://resources.download.minecraft.net/{item.hash[..2]}/{item.hash}"
                    }, dest, ct, onProgress: null, expectedSha1: item.hash, knownSize: item.size);
                }
                catch (Exception ex)
                {
                    failures.Enqueue($"{item.hash}：{ex.Message}");
                }
            }
            finally
            {
                // The value returned by Increment is this task's own completion number, so each
                // message shows a consistent count even while other tasks run.
                var c = Interlocked.Increment(ref completed);
                Interlocked.Add(ref done, item.size);
                double frac = totalBytes > 0 ? Math.Min(1.0, (double)done / totalBytes) : 1.0;
                progress.Report(new GameInstallProgress("assets",
                    from + (to - from) * frac,
                    $"下载资源 {c}/{pending.Count} · {FormatSize(done)} / {FormatSize(totalBytes)}",
                    done, totalBytes));
                gate.Release();
            }
        }

        var tasks = pending.Select(DownloadOneAsync).ToList();
        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        return failures.Count;
    }

    /// <summary>安装 Fabric 加载器（叠加在指定 MC 版本上）。</summary>
    public async Task<string> InstallFabricAsync(string mcVersion, string loaderVersion,
        IProgress<GameInstallProgress> progress, CancellationToken ct)
    {
        // The game version is checked; the loader version is only escaped when placed in the URL.
        mcVersion = RequireSafeId(mcVersion);
        if (string.IsNullOrWhiteSpace(loaderVersion))
            throw new InvalidOperationException("Fabric 加载器版本为空");

        progress.Report(new GameInstallProgress("fabric", 60, "获取 Fabric 装配信息…"));
        // Fetches the loader's ready-made version profile, which is saved as the new version's
        // JSON.
        var profile = await GetJsonAsync(new[]
        {
            $"{FabricMeta}/v2/versions/loader/{Uri.EscapeDataString(mcVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json"
        });
        if (profile == null)
            throw new InvalidOperationException("无法获取 Fabric 装配信息");

        // If the profile has no id, one is built as "fabric-loader-<loader>-<mc>"; example: loader
        // "L" and game "M" give "fabric-loader-L-M". Either way it must pass the id check because
        // it becomes a directory name.
        var id = profile["id"]?.ToString();
        if (string.IsNullOrWhiteSpace(id))
            id = $"fabric-loader-{loaderVersion}-{mcVersion}";
        id = RequireSafeId(id);

        var dir = Path.Combine(DataPaths.Versions, id);
        Directory.CreateDirectory(dir);
        // The profile is saved unchanged; its inheritsFrom field is what lets IsInstalled find the
        // vanilla jar.
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), profile.ToJsonString(), ct);

        // 装 Fabric 依赖库
        await InstallLibrariesAsync(profile, progress, 65, 95, ct, nativesOwner: id);

        // Returns the profile id, which callers launch instead of the vanilla id.
        progress.Report(new GameInstallProgress("done", 100, $"{id} 装配完成"));
        return id;
    }

    /// <summary>
    /// Works in two phases. Ordinary library jars download concurrently; natives jars are then
    /// checked and extracted one by one into "&lt;owner&gt;/natives". All failures are collected,
    /// and one IOException is thrown at the end.
    /// </summary>
    private async Task InstallLibrariesAsync(JsonNode versionJson, IProgress<GameInstallProgress> progress,
        double from, double to, CancellationToken ct, string? nativesOwner = null)
    {
        // A JSON without a libraries array installs nothing and reports no progress.
        var libs = versionJson["libraries"] as JsonArray;
        if (libs == null) return;

        var targets = new List<(string filePath, string url, string? fallbackUrl, string? sha1, long size)>();
        var nativeTargets = new List<(string jar, string? url, string nativesDir, string? sha1, long size)>();
        foreach (var lib in libs)
        {
            // Libraries whose rules do not allow this OS and architecture are skipped before any
            // path is worked out.
            if (!RulesAllow(lib!["rules"])) continue;
            var artifact = lib["downloads"]?["artifact"];
            // Uses the explicit artifact path when present; otherwise the path is built from the
            // Maven coordinate in "name", as for entries that give only name and url.
            var path = artifact?["path"]?.ToString() ?? PathFromName(lib["name"]?.ToString());
            var url = artifact?["url"]?.ToString();
            var sha1 = artifact?["sha1"]?.ToString();
            var size = artifact?["size"]?.GetValue<long>() ?? -1;
            // The library's own repository base, used as the last download URL for Maven-style
            // entries.
            var baseUrl = lib["url"]?.ToString();
            // Fabric meta 常返回 url="" — 这种也要走 MirrorMaven（按本地 path 拉 Maven）
            if (IsForeignArchNatives(path))
                continue; // 装错架构的 natives
            // Every path is resolved under the libraries directory; any path that would land
            // outside it is skipped without download or error.
            if (!string.IsNullOrWhiteSpace(path))
            {
                var safe = SafeLibraryPath(path);
                if (safe == null)
                    continue;
                // The url may be null here; Url() turns it into "" and DownloadAsync skips empty
                // URLs.
                targets.Add((safe, url!, baseUrl, sha1, size));
                // natives 作为普通 library 下载（含 windows-x86/windows-x86_64），没有 classifier
                if (IsWindowsNatives(path))
                {
                    // Natives for this version go to "<owner>/natives". With no owner,
                    // Path.Combine skips the empty part and they land in the versions folder's own
                    // "natives".
                    var nativesDir = Path.Combine(DataPaths.Versions, nativesOwner ?? "", "natives");
                    nativeTargets.Add((safe, url, nativesDir, sha1, size));
                }
            }

            // For entries using a "natives" map, the Windows classifier key has ${arch} replaced
            // by 64 or 32 from process bitness; example: "natives-windows-${arch}" becomes
            // "natives-windows-64".
            var natives = lib["natives"]?["windows"]?.ToString();
            if (!string.IsNullOrWhiteSpace(natives))
            {
                natives = natives.Replace("${arch}", Environment.Is64BitProcess ? "64" : "32");
                var classifier = lib["downloads"]?["classifiers"]?[natives];
                var nPath = classifier?["path"]?.ToString();
                var nUrl = classifier?["url"]?.ToString();
                var nSha1 = classifier?["sha1"]?.ToString();
                var nSize = classifier?["size"]?.GetValue<long>() ?? -1;
                // Classifier natives need both a path and a URL and must not be for another
                // architecture. They are added only to the natives list, so they download in the
                // sequential phase.
                if (!string.IsNullOrWhiteSpace(nPath) && !IsForeignArchNatives(nPath) && !string.IsNullOrWhiteSpace(nUrl))
                {
                    var nativesDir = Path.Combine(DataPaths.Versions, nativesOwner ?? "", "natives");
                    var safe = SafeLibraryPath(nPath);
                    if (safe != null)
                        nativeTargets.Add((safe, nUrl, nativesDir, nSha1, nSize));
                }
            }
        }

        // The total covers both phases, so one from→to range spans downloads and natives
        // extraction.
        var total = targets.Count + nativeTargets.Count;
        var done = 0;
        // Concurrency is twice the processor count, clamped to 16–48. Examples: 4 cores gives 8,
        // raised to 16; 32 cores gives 64, capped at 48.
        var libraryGate = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount * 2, 16, 48));
        // Keyed by file path ignoring case, so the natives phase can clear a failure recorded for
        // the same jar in the first phase.
        var failures = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var downloads = targets.Select(async target =>
            {
                await libraryGate.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is counted when an item starts, before the validity check. Example:
                    // from 30, to 55, total 50, n=10 gives 30 + 25*10/50 = 35.
                    var n = Interlocked.Increment(ref done);
                    var pct = from + (to - from) * n / Math.Max(1, total);
                    progress.Report(new GameInstallProgress("libs", pct,
                        $"依赖库 {n}/{total} · {Path.GetFileName(target.filePath)}", n, total));
                    // A file already matching its size and SHA-1 is left alone, which makes reruns
                    // cheap.
                    if (await IsExistingFileValidAsync(target.filePath, target.sha1, target.size, ct)) return;
                    TryDeleteFile(target.filePath);
                    // 有 url 先下；再走镜像；最后按 maven 路径 + 库自带的 maven 地址拉（Fabric 依赖）
                    var rel = target.filePath.Replace(DataPaths.Libraries, "").TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
                    // Builds "<library base>/<relative path>" with forward slashes, trimming a
                    // trailing slash from the base. It is left empty when the library has no base
                    // URL.
                    var maven = string.IsNullOrWhiteSpace(target.fallbackUrl)
                        ? ""
                        : $"{target.fallbackUrl.TrimEnd('/')}/{rel}";
                    try
                    {
                        // URL order is the artifact's own url, then the mirror's Maven path, then
                        // the library's base repository; blank entries are skipped.
                        await DownloadAsync(new[] { Url(target.url), MirrorMaven(target.filePath), maven }, target.filePath,
                            ct, onProgress: null, expectedSha1: target.sha1, knownSize: target.size);
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded and the other downloads continue. It is only
                        // raised after the natives phase.
                        failures[target.filePath] = $"{Path.GetFileName(target.filePath)}：{ex.Message}";
                    }
                }
                finally { libraryGate.Release(); }
            }).ToList();
            await Task.WhenAll(downloads);

            // 解压本版本私有的 natives jar 到版本隔离目录
            foreach (var nx in nativeTargets)
            {
                // Natives run sequentially, and cancellation is checked before each jar.
                ct.ThrowIfCancellationRequested();
                var n = Interlocked.Increment(ref done);
                var pct = from + (to - from) * n / Math.Max(1, total);
                progress.Report(new GameInstallProgress("natives", pct, "解压 natives…", n, total));
                try
                {
                    // The jar is fetched again if missing or invalid, with the mirror ahead of the
                    // classifier URL.
                    if (!await IsExistingFileValidAsync(nx.jar, nx.sha1, nx.size, ct))
                    {
                        TryDeleteFile(nx.jar);
                        await DownloadAsync(new[] { MirrorMaven(nx.jar), Url(nx.url) }, nx.jar, ct, onProgress: null, expectedSha1: nx.sha1, knownSize: nx.size);
                    }
                    // Files go to the natives root and also to a subfolder chosen from the jar
                    // path.
                    ExtractNatives(nx.jar, nx.nativesDir, NativeSubdir(nx.jar));
                    // A natives-windows jar can be in both lists, so a successful extraction
                    // clears any failure recorded for it in the download phase.
                    failures.TryRemove(nx.jar, out _);
                }
                catch (Exception ex)
                {
                    failures[nx.jar] = $"natives {Path.GetFileName(nx.jar)}：{ex.Message}";
                }
            }

            // Any remaining failure stops the install with up to five examples; a missing library
            // would otherwise only show up at game start.
            if (!failures.IsEmpty)
            {
                var count = failures.Count;
                var sample = string.Join("；", failures.Values.Take(5));
                var more = count > 5 ? $"；另有 {count - 5} 个未列出" : "";
                throw new IOException($"依赖库未安装完整，{count} 个文件失败：{sample}{more}。请重试安装或检查网络。");
            }
        }
        finally
        {
            // The semaphore is disposed even when downloads or extraction throw.
            libraryGate.Dispose();
        }
    }

    /// <summary>
    /// 获取版本 JSON。先走 BMCLAPI 显式端点（/version/{id}/json），
    /// 再退回通过 version_manifest_v2 查表（兼容镜像未暴露 /version 的老版本）。
    /// </summary>
    private async Task<JsonNode?> GetVersionJsonAsync(string id)
    {
        // The id goes into a URL path here, so it is checked again even when the caller already
        // did.
        id = RequireSafeId(id);
        // 1) 镜像显式端点
        try
        {
            // The mirror's direct version endpoint is tried first; a null result falls through to
            // the manifest lookup.
            var json = await GetJsonAsync(new[]
            {
                $"{BmclApi}/version/{id}/json"
            });
            if (json != null) return json;
        }
        catch { }

        // 2) 退回 manifest 查表
        var manifest = await GetJsonAsync(new[]
        {
            $"{BmclApi}/mc/game/version_manifest_v2.json",
            "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json"
        });
        // Searches the manifest for an exact id match and fetches that entry's url; a missing url
        // becomes "" and yields null.
        var versions = manifest?["versions"] as JsonArray;
        if (versions != null)
        {
            foreach (var v in versions)
            {
                if (v?["id"]?.ToString() != id) continue;
                return await GetJsonAsync(new[] { Url(v?["url"]) });
            }
        }
        return null;
    }

    /// <summary>依次尝试多个 URL 拉取 JSON</summary>
    private async Task<JsonNode?> GetJsonAsync(IEnumerable<string> urls)
    {
        // URLs are tried in order. Blank URLs, HTTP errors, timeouts, empty bodies and unparsable
        // JSON all move on to the next one, and null means none worked.
        foreach (var url in urls)
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                var text = await _http.GetStringAsync(url);
                if (!string.IsNullOrWhiteSpace(text))
                    return JsonNode.Parse(text);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// 逐个 URL 尝试下载，先写到 .part 临时文件，成功后原子改名。
    /// </summary>
    /// <param name="expectedSha1">期望 SHA1，下载完成后校验。</param>
    private async Task DownloadAsync(IEnumerable<string> urls, string dest, CancellationToken ct, Action<(long Done, long Total)>? onProgress,
        string? expectedSha1 = null, long knownSize = -1)
    {
        // The expected hash is lowercased when valid; an absent or malformed value turns
        // verification off.
        var expected = IsSha1Hex(expectedSha1) ? expectedSha1!.ToLowerInvariant() : null;
        var errors = new List<string>();
        foreach (var url in urls)
        {
            // Blank URLs are skipped, so callers can pass optional URLs as "" in fixed positions.
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Writing to a ".part" file keeps an interrupted transfer from ever looking like a
                // finished file at dest.
                var part = dest + ".part";
                // 用发送进度节流（150ms），避免 Progress 在 UI 线程堆积
                var clock = Stopwatch.StartNew();
                var last = -1000L;
                // Byte progress is held to one call every 150 ms before it reaches the caller's
                // callback.
                var progress = new Progress<(long, long)>(p =>
                {
                    var now = clock.ElapsedMilliseconds;
                    if (now - last < 150) return;
                    last = now;
                    onProgress?.Invoke(p);
                });
                await _download.DownloadFileAsync(url, part, progress, ct, knownSize, 16);
                // On a hash mismatch the part file is deleted and an IOException is thrown, which
                // the catch below turns into "try the next URL".
                if (expected != null)
                {
                    var got = await ComputeSha1Async(part, ct);
                    if (!string.Equals(got, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(part); } catch { }
                        throw new IOException("下载文件 SHA1 校验失败");
                    }
                }
                // 强制最后报一次
                onProgress?.Invoke((new FileInfo(part).Length, new FileInfo(part).Length));
                // Any old file at dest is deleted first because File.Move without overwrite fails
                // when the target exists.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
                return;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation is not caught here, so it stops the loop at once instead of trying
                // the remaining URLs.
                errors.Add($"{url} → {ex.Message}");
            }
        }
        // Reached when every URL failed or all were blank. The message lists each URL with its
        // error, separated by "；".
        throw new IOException($"下载失败：{string.Join("；", errors)}");
    }

    /// <summary>
    /// A missing or empty file is invalid, and size is compared only when a positive size is known.
    /// Without a valid SHA-1, any file passing those checks is accepted; example: size -1 and no
    /// hash accepts any non-empty file.
    /// </summary>
    private static async Task<bool> IsExistingFileValidAsync(string path, string? expectedSha1, long expectedSize, CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        if (info.Length <= 0) return false;
        if (expectedSize > 0 && info.Length != expectedSize) return false;
        if (!IsSha1Hex(expectedSha1)) return true;
        return string.Equals(await ComputeSha1Async(path, ct), expectedSha1!.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteFile(string path)
    {
        // Deletion errors such as a locked file are ignored; a later write or move then reports
        // the problem.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static async Task<string> ComputeSha1Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA1.HashDataAsync(stream, ct);
        // Lowercase hex, always 40 characters, matching the form IsSha1Hex accepts.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts Windows natives paths except arm64 ones. For x86 variants it keeps only the one
    /// matching process bitness: in a 64-bit process "natives-windows-x86_64" passes and
    /// "natives-windows-x86" fails. A plain "natives-windows" passes.
    /// </summary>
    public static bool IsWindowsNatives(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.ToLowerInvariant();
        if (!p.Contains("natives-windows", StringComparison.Ordinal)) return false;
        if (p.Contains("arm64", StringComparison.Ordinal)) return false;
        if (p.Contains("natives-windows-x86", StringComparison.Ordinal))
        {
            var x64 = p.Contains("natives-windows-x86_64", StringComparison.Ordinal);
            if (Environment.Is64BitProcess != x64) return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the real process architecture. An arm64 jar is foreign unless on Arm64, an x86_64 jar
    /// only on X86, and a 32-bit x86 jar on anything but X86. The x86_64 test must come before x86
    /// because "x86_64" contains "x86".
    /// </summary>
    public static bool IsForeignArchNatives(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Replace('\\', '/').ToLowerInvariant();
        if (!p.Contains("natives-windows", StringComparison.Ordinal)) return false;
        var arch = RuntimeInformation.ProcessArchitecture;
        if (p.Contains("natives-windows-arm64", StringComparison.Ordinal))
            return arch != Architecture.Arm64;
        if (p.Contains("natives-windows-x86_64", StringComparison.Ordinal))
            return arch == Architecture.X86;
        if (p.Contains("natives-windows-x86", StringComparison.Ordinal))
            return arch != Architecture.X86;
        return false;
    }

    /// <summary>把官方 Maven urls 映射到 BMCLAPI 镜像</summary>
    private static string MirrorMaven(string localPath)
    {
        // Strips the libraries folder prefix from the absolute path to get the Maven-relative
        // path. Example: "<Libraries>\org\a\b.jar" becomes the mirror's "/maven/org/a/b.jar".
        var rel = localPath.Replace(DataPaths.Libraries, "").TrimStart(Path.DirectorySeparatorChar, '/');
        return $"{BmclApi}/maven/" + rel.Replace('\\', '/');
    }

    /// <summary>
    /// Empty or rooted paths give null. Otherwise the resolved full path must start with the
    /// libraries root plus a separator, so "../../x.jar" or a path equal to the root itself gives
    /// null.
    /// </summary>
    internal static string? SafeLibraryPath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            return null;
        var root = Path.GetFullPath(DataPaths.Libraries).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// True only for exactly 40 hex characters of either case; null gives false.
    /// </summary>
    private static bool IsSha1Hex(string? value) =>
        value?.Length == 40 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// A missing node becomes "", which the URL-trying loops skip.
    /// </summary>
    private static string Url(JsonNode? node) => node?.ToString() ?? "";

    /// <summary>Maven 坐标 "group:artifact:version[:classifier]" → 相对库目录的路径</summary>
    private static string? PathFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Example: "a.b:c:1.0" gives "a/b/c/1.0/c-1.0.jar", and with a fourth part "natives" gives
        // "c-1.0-natives.jar". Fewer than three parts gives null, and parts after the fourth are
        // ignored.
        var parts = name.Split(':');
        if (parts.Length < 3) return null;
        var group = parts[0].Replace('.', '/');
        var art = parts[1];
        var ver = parts[2];
        var classifier = parts.Length > 3 ? "-" + parts[3] : "";
        return $"{group}/{art}/{ver}/{art}-{ver}{classifier}.jar";
    }

    /// <summary>版本 json 的规则评估（仅对简单的 os/name 规则生效）</summary>
    public static bool RulesAllow(JsonNode? rules)
    {
        // No rules means allowed. Otherwise it starts disallowed, and each matching rule sets the
        // result from its action, so the last match wins. Example: [allow, disallow os=osx] stays
        // allowed, while [allow os=osx] is not allowed on Windows.
        if (rules is not JsonArray arr || arr.Count == 0) return true;
        var allow = false;
        foreach (var r in arr)
        {
            var action = r?["action"]?.ToString();
            var name = r?["os"]?["name"]?.ToString();
            var arch = r?["os"]?["arch"]?.ToString();
            var match = (name == null || name == "windows") &&
                        (arch == null || arch == (Environment.Is64BitProcess ? "x86_64" : "x86"));
            // Any rule with a "features" object never matches, so feature-gated entries do not
            // change the result.
            if (r?["features"] != null) match = false;
            if (match) allow = action != "disallow";
        }
        return allow;
    }

    /// <summary>格式化字节数为可读大小</summary>
    public static string FormatSize(long bytes)
    {
        // Zero or negative sizes show as unknown. Thresholds are powers of 1024; example: 1536
        // gives "1.5 KB", and 3 GiB gives "3.00 GB".
        if (bytes <= 0) return "未知";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
    }

    /// <summary>解压版本 json 里的 natives 到 destDir（lwjgl.dll、jtracy.dll 等，藏在 natives-windows jar 里）</summary>
    public static List<string> ExtractNatives(string jarPath, string destDir, string subDir = "")
    {
        // A missing jar throws before any folder is created.
        if (!File.Exists(jarPath))
            throw new IOException("依赖库缺失：" + Path.GetFileName(jarPath));

        // 先解压到根目录，再镜像到子目录
        Directory.CreateDirectory(destDir);
        // Each library file is written to destDir and, when subDir is set, again into that
        // subfolder.
        if (!string.IsNullOrWhiteSpace(subDir))
            Directory.CreateDirectory(Path.Combine(destDir, subDir));
        var extracted = new List<string>();
        var failures = new List<string>();
        using var zip = System.IO.Compression.ZipFile.OpenRead(jarPath);
        foreach (var entry in zip.Entries)
        {
            // jar 条目用 "/"，ZipArchiveEntry.Name 只给文件名，不受分隔符影响
            var fileName = Path.GetFileName(entry.Name);
            // Directory entries have an empty Name and are skipped.
            if (string.IsNullOrEmpty(fileName)) continue;
            // Only .dll, .so and .dylib files are taken. Folder structure inside the jar is
            // flattened, so same-named files overwrite each other and the last one wins.
            if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith(".so", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase)) continue;
            var target = Path.Combine(destDir, fileName);
            try
            {
                // Overwrite lets a rerun replace DLLs from an earlier extraction.
                entry.ExtractToFile(target, overwrite: true);
                extracted.Add(target);
            }
            catch (Exception ex)
            {
                // A failed file is recorded and the loop continues, so one message can report
                // every failed file.
                failures.Add($"{fileName}：{ex.Message}");
            }
            if (!string.IsNullOrWhiteSpace(subDir))
            {
                var target2 = Path.Combine(destDir, subDir, fileName);
                try
                {
                    entry.ExtractToFile(target2, overwrite: true);
                    extracted.Add(target2);
                }
                catch (Exception ex)
                {
                    failures.Add($"{Path.Combine(subDir, fileName)}：{ex.Message}");
                }
            }
        }
        // 有文件解压失败就必须报错，否则游戏启动时才报"找不到 DLL"
        if (failures.Count > 0)
        {
            // Only the first five failures are quoted, and the rest are given as a count.
            var sample = string.Join("；", failures.Take(5));
            var more = failures.Count > 5 ? $"；另有 {failures.Count - 5} 个未列出" : "";
            throw new IOException($"natives 解压失败 {failures.Count} 个文件：{sample}{more}");
        }
        // Lists every path written, including both the root and subfolder copies.
        return extracted;
    }

    /// <summary>按库文件名分到版本目录子目录（LWJGL.dll 须在 lwjgl/）</summary>
    public static string NativeSubdir(string path)
    {
        // Checks run in a fixed order, so a path containing both "lwjgl" and "jna" goes to
        // "lwjgl". "jtracy" and anything unmatched both go to "java".
        var p = (path ?? "").Replace('\\', '/').ToLowerInvariant();
        if (p.Contains("lwjgl")) return "lwjgl";
        if (p.Contains("jtracy")) return "java";
        if (p.Contains("jna")) return "jna";
        if (p.Contains("netty")) return "netty";
        return "java";
    }
}

/// <summary>安装进度</summary>
public record GameInstallProgress(string Stage, double Percent, string Message,
    long Done = 0, long Total = 0);
