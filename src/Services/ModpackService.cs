/*
 * Installs a modpack into its own instance directory and then makes sure the matching game version
 * and loader are present. InstallFullAsync drives the flow. It reuses the recorded install when
 * the version is equivalent; otherwise InstallAsync takes a verified cached archive or downloads
 * one, checks its SHA1, and unpacks it into a staging directory. CommitInstance then swaps that
 * directory into place and carries player data over from the old one. The instance.json record,
 * read by GetInstalled and rewritten by SetVersionId, is the state shared between these steps.
 * Progress from every step is mapped onto one 0–100 scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarvoLor.Models;

namespace GarvoLor.Services;

/// <summary>
/// Downloaded and Total carry byte counts while downloading and item counts during game assembly;
/// steps with no count report 0 for both.
/// </summary>
public readonly record struct ModpackProgress(InstallStage Stage, double Percent, string Message, long Downloaded, long Total);

/// <summary>原生整合包安装管线：下载 → 校验 SHA1 → 安装件 → 装配游戏版本。无任何宿主依赖。</summary>
public class ModpackService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Top-level names moved from the old instance into the new one on update, so worlds,
    /// screenshots, packs and settings survive a reinstall; each name may be a directory or a file.
    /// </summary>
    private static readonly string[] PreservedUserEntries =
    {
        "saves", "screenshots", "resourcepacks", "shaderpacks",
        "options.txt", "optionsof.txt", "servers.dat"
    };

    private readonly ApiClient _api;
    private readonly GameInstaller _game = new();

    public ModpackService(ApiClient api) => _api = api;

    public InstalledInstance? GetInstalled(string id)
    {
        var file = DataPaths.InstanceFile(id);
        if (!File.Exists(file)) return null;
        // An unreadable or malformed record counts as not installed, so callers fall back to
        // reinstalling instead of failing.
        try { return JsonSerializer.Deserialize<InstalledInstance>(File.ReadAllText(file)); }
        catch { return null; }
    }

    public bool IsInstalled(string id, out string installedVersion)
    {
        var inst = GetInstalled(id);
        // Set to an empty string when nothing is installed, so the out value is never null.
        installedVersion = inst?.Version ?? "";
        return inst != null;
    }

    /// <summary>整合包是否已安装且它的游戏版本也已装齐；这是"启动即玩"的判定，文件被误删照样重装。</summary>
    public bool IsReady(string id)
    {
        var inst = GetInstalled(id);
        // A record with a blank VersionId is not ready, because no game version has been assembled
        // for it yet.
        return inst != null && !string.IsNullOrWhiteSpace(inst.VersionId) && GameInstaller.IsInstalled(inst.VersionId);
    }

    public void SetVersionId(string id, string versionId)
    {
        var inst = GetInstalled(id);
        // Does nothing when no record exists, so it cannot create a record for an uninstalled
        // pack.
        if (inst == null) return;
        inst.VersionId = versionId ?? "";
        // A failed write is thrown, so an install never reports an instance without its version.
        File.WriteAllText(DataPaths.InstanceFile(id), JsonSerializer.Serialize(inst, JsonOptions));
    }

    /// <summary>兼容清理：旧服务端版曾把 bravelio-client.jar 随整合包分发。服主升级后应随整合包移除；没移除时，stock 客户端也主动删除。</summary>
    public void RemoveLegacyHandshakeMods(string id)
    {
        if (GetInstalled(id) == null) return;
        var modsDir = Path.Combine(DataPaths.InstanceDir(id), "mods");
        if (!Directory.Exists(modsDir)) return;
        // Only top-level jars are checked, and names are matched by case-insensitive substring;
        // jars in subfolders are left alone.
        foreach (var jar in Directory.EnumerateFiles(modsDir, "*.jar", SearchOption.TopDirectoryOnly))
        {
            if (!Path.GetFileName(jar).Contains("bravelio-client", StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(jar); } catch { /* 占用中的文件下次再删 */ }
        }
    }

    /// <summary>完整安装：整合包 + 原版/Fabric 游戏。版本未变时也复验游戏文件——玩家误删游戏后照样能启动。</summary>
    public async Task<InstalledInstance> InstallFullAsync(ModpackInfo pack, IProgress<ModpackProgress> progress, CancellationToken ct)
    {
        // 多个子阶段复用同一进度条；底层校验会短暂重传前一阶段 100%，不能把用户看到的进度条拉回去。
        var reportedPercent = 0.0;
        var reportGate = new object();

        // Progress<T> callbacks may run on different threads, so the lock keeps the read-max-write
        // of reportedPercent atomic and the shown percent never decreases.
        void ReportMonotonic(ModpackProgress value)
        {
            lock (reportGate)
            {
                var percent = Math.Max(value.Percent, reportedPercent);
                reportedPercent = percent;
                progress.Report(value with { Percent = percent });
            }
        }

        // Maps pack-install progress from 0–100 onto 0–55; for example, extraction at 80 shows as
        // 44.
        void ReportPack(ModpackProgress p) =>
            ReportMonotonic(p with { Percent = Math.Min(55, p.Percent * 0.55) });

        // Maps game assembly from 0–100 onto 55–99.5, leaving 100 to the final Done report; for
        // example, 50 becomes 77.25.
        void ReportGame(GameInstallProgress p) =>
            ReportMonotonic(new ModpackProgress(InstallStage.Assembly,
                55 + Math.Min(44.5, p.Percent * 0.445), p.Message, p.Done, p.Total));

        InstalledInstance? inst = GetInstalled(pack.Id);
        // The pack is reinstalled only when nothing is recorded or the recorded version is not
        // equivalent to the offered one.
        if (inst == null || !VersionCompare.Equivalent(inst.Version, pack.Version))
            inst = await InstallAsync(pack, new Progress<ModpackProgress>(ReportPack), ct);
        else
            ReportMonotonic(new ModpackProgress(InstallStage.Assembly, 55,
                !string.IsNullOrEmpty(inst.VersionId) && GameInstaller.IsInstalled(inst.VersionId)
                    ? "整合包与游戏版本已就绪"
                    : "整合包已安装，检查游戏版本…", 0, 0));

        // Values in the installed record win over the server's pack info; for mrpack installs they
        // come from the manifest.
        var mc = !string.IsNullOrWhiteSpace(inst.McVersion) ? inst.McVersion : pack.McVersion;
        if (string.IsNullOrWhiteSpace(mc))
            throw new InvalidOperationException("整合包没有提供 Minecraft 版本号");
        var loader = !string.IsNullOrWhiteSpace(inst.Loader) ? inst.Loader : pack.Loader;
        // A blank loader is treated as vanilla, so the loader check below only rejects loaders
        // that are actually named.
        if (string.IsNullOrWhiteSpace(loader)) loader = "vanilla";
        var loaderVer = !string.IsNullOrWhiteSpace(inst.LoaderVersion) ? inst.LoaderVersion : pack.LoaderVersion;

        // Only vanilla and fabric are accepted, compared case-insensitively.
        if (!loader.Equals("vanilla", StringComparison.OrdinalIgnoreCase)
            && !loader.Equals("fabric", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"该整合包使用 {loader} 加载器，启动器目前只能自动装配原版与 Fabric；请让服主提供 Fabric 版整合包");

        ReportMonotonic(new ModpackProgress(InstallStage.Assembly, 55, "装配游戏版本与加载器…", 0, 0));
        var gameProgress = new Progress<GameInstallProgress>(ReportGame);
        // Runs even when the pack was already installed, and the version id it returns is written
        // into the instance record.
        var versionId = await _game.EnsureVersionAsync(mc, loader, loaderVer, gameProgress, ct);
        SetVersionId(pack.Id, versionId);
        ReportMonotonic(new ModpackProgress(InstallStage.Done, 100, "整合包与游戏版本已就绪", 0, 0));
        // Re-read from disk so the returned record includes the VersionId just written.
        return GetInstalled(pack.Id)!;
    }

    public async Task<InstalledInstance> InstallAsync(ModpackInfo pack, IProgress<ModpackProgress> progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(pack.DownloadUrl))
            throw new InvalidOperationException("整合包未提供下载地址");

        // 纵深防御：服务端 ApiClient 已拒绝非法 id，这里再校验一次——id 会拼进文件路径，非法的必须在动磁盘之前截下。
        if (!DataPaths.IsSafeId(pack.Id))
            throw new InvalidOperationException("整合包标识包含非法字符，已拒绝安装");

        // The trimmed id is used for every path and for the saved record.
        var instanceId = pack.Id.Trim();
        var instanceDir = DataPaths.InstanceDir(instanceId);
        // The last segment of the instance path names the staging directory that sits beside it.
        var safeInstanceName = Path.GetFileName(instanceDir);
        // The cache file is keyed by id and version, with "latest" used when the version is blank.
        var zipPath = DataPaths.DownloadCache(instanceId, string.IsNullOrWhiteSpace(pack.Version) ? "latest" : pack.Version);

        progress.Report(new ModpackProgress(InstallStage.Download, 0, "开始下载整合包…", 0, pack.SizeBytes));
        var partPath = zipPath + ".part";
        if (!await TryUseCachedPackAsync(zipPath, instanceId, pack, progress, ct))
        {
            // 下载交给 ApiClient；中断时删掉 .part 重试一次。
            for (int attempt = 1;; attempt++)
            {
                // retry is set only by the retryable catch. A successful download leaves the loop
                // through break.
                var retry = false;
                // Cancellation is rethrown at once; the first other failure deletes the partial
                // file, waits 1.2 seconds and tries again; a failure on the second attempt
                // propagates because the filter no longer matches.
                try
                {
                    // The expected size is passed along, or -1 when the pack does not state one.
                    await _api.DownloadFileAsync(pack.DownloadUrl!, partPath,
                        new Progress<(long Received, long Total)>(p =>
                        {
                            // The size reported during transfer is preferred over pack.SizeBytes,
                            // and the percent is capped at 99 until verification; for example, 30
                            // MB of 60 MB gives 50.
                            var total = p.Total > 0 ? p.Total : pack.SizeBytes;
                            var pct = total > 0 ? Math.Min(99, p.Received * 100.0 / total) : 0;
                            progress.Report(new ModpackProgress(InstallStage.Download, pct,
                                $"下载中 {FormatSize(p.Received)}" + (total > 0 ? $" / {FormatSize(total)}" : ""), p.Received, total));
                        }), ct, pack.SizeBytes > 0 ? pack.SizeBytes : -1, 128);
                    break; // 下载成功完成 → 跳出重试循环
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception) when (attempt < 2)
                {
                    retry = true;
                }
                if (retry)
                {
                    TryDelete(partPath);
                    progress.Report(new ModpackProgress(InstallStage.Download, 0, "下载中断，正在重试…", 0, pack.SizeBytes));
                    await Task.Delay(1200, ct);
                    continue;
                }
            }

            // 校验：既不是 mrpack 又没有 SHA1 的包拒绝安装；有 SHA1 时按清单哈希再验一次。
            if (!MrpackInstaller.HasIndex(partPath) && string.IsNullOrWhiteSpace(pack.Sha1))
            {
                TryDelete(partPath);
                throw new InvalidOperationException("整合包缺少 SHA1，已拒绝安装；请联系服主补齐清单哈希");
            }

            if (!string.IsNullOrWhiteSpace(pack.Sha1))
            {
                progress.Report(new ModpackProgress(InstallStage.Verify, 50, "校验文件完整性…", 0, 0));
                // The hash comes back as lowercase hex and is compared ignoring case, so an
                // uppercase SHA1 in the pack info still matches.
                var hash = await ComputeSha1Async(partPath, ct);
                if (!string.Equals(hash, pack.Sha1, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(partPath);
                    throw new InvalidOperationException("文件校验未通过（SHA1 不匹配），已取消安装");
                }
            }

            // Only a download that passed the checks above replaces the cache file, and any older
            // file at that path is replaced.
            TryDelete(zipPath);
            File.Move(partPath, zipPath, overwrite: true);
        }

        // The previous record is read before the commit overwrites it, so its VersionId can be
        // carried over.
        var previous = GetInstalled(instanceId);
        // Staging sits in the same parent as the instances and has a random 8-character suffix, so
        // the later Directory.Move stays on one volume and parallel installs do not collide.
        var stagingDir = Path.Combine(DataPaths.Instances, "." + safeInstanceName + ".staging-" + Guid.NewGuid().ToString("N")[..8]);

        try
        {
            Directory.CreateDirectory(stagingDir);

            // 安装：mrpack 走清单处理器；其余格式按 zip 解压。
            InstalledInstance inst;
            if (MrpackInstaller.HasIndex(zipPath))
            {
                progress.Report(new ModpackProgress(InstallStage.Verify, 44, "mrpack 清单校验通过…", 0, 0));
                // Progress goes straight through, because the mrpack handler reports its own
                // percentages within the pack range.
                var result = await MrpackInstaller.InstallAsync(zipPath, stagingDir, pack, _api, progress, ct);
                // 以 mrpack 清单解析结果为准，覆盖服务端给出的名称、版本与加载器信息。
                if (!string.IsNullOrWhiteSpace(result.McVersion)) pack.McVersion = result.McVersion;
                if (!string.IsNullOrWhiteSpace(result.Loader)) pack.Loader = result.Loader;
                if (!string.IsNullOrWhiteSpace(result.LoaderVersion)) pack.LoaderVersion = result.LoaderVersion;
                if (!string.IsNullOrWhiteSpace(result.Name)) pack.Name = result.Name;
                if (!string.IsNullOrWhiteSpace(result.Version)) pack.Version = result.Version;
                // VersionId is kept only when the previous version is equivalent; otherwise it
                // stays blank so InstallFullAsync assembles a fresh game version.
                inst = new InstalledInstance
                {
                    Id = instanceId,
                    Name = pack.Name,
                    McVersion = pack.McVersion,
                    Loader = pack.Loader,
                    LoaderVersion = pack.LoaderVersion,
                    Version = pack.Version,
                    Format = "mrpack",
                    VersionId = previous is not null && VersionCompare.Equivalent(previous.Version, pack.Version) ? previous.VersionId : "",
                    InstalledAt = DateTime.UtcNow.ToString("O")
                };
            }
            else
            {
                progress.Report(new ModpackProgress(InstallStage.Extract, 70, "解压整合包…", 0, 0));
                await ExtractZipAsync(zipPath, stagingDir, ct, progress);
                inst = new InstalledInstance
                {
                    Id = instanceId,
                    Name = pack.Name,
                    McVersion = pack.McVersion,
                    Loader = pack.Loader,
                    LoaderVersion = pack.LoaderVersion,
                    Version = pack.Version,
                    Format = "zip",
                    VersionId = previous is not null && VersionCompare.Equivalent(previous.Version, pack.Version) ? previous.VersionId : "",
                    InstalledAt = DateTime.UtcNow.ToString("O")
                };
            }

            // The standard folders are created even when the archive lacks them, so the game and
            // the preserve step find them.
            foreach (var sub in new[] { "mods", "config", "saves", "resourcepacks", "shaderpacks" })
                Directory.CreateDirectory(Path.Combine(stagingDir, sub));

            // 记录实例元信息。
            File.WriteAllText(Path.Combine(stagingDir, "instance.json"), JsonSerializer.Serialize(inst, JsonOptions));
            // The record is written into staging first, so it goes live in the same move as the
            // files.
            CommitInstance(stagingDir, instanceDir);
            progress.Report(new ModpackProgress(InstallStage.Done, 100, "安装完成", 0, 0));
            // On success staging has already been moved away; on failure or cancellation the
            // finally block removes whatever is left.
            return inst;
        }
        finally
        {
            // 失败或取消时 stagingDir 仍在；成功时 Move 后只剩 0 项，这里再删是空操作。
            if (Directory.Exists(stagingDir))
                TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>全量更新用临时 staging 提交：双重 move 与异常清理都在这里，安装方法只传路径。</summary>
    private static void CommitInstance(string stagingDir, string instanceDir)
    {
        // The old instance is renamed aside rather than deleted, so it can be put back if a later
        // step fails.
        var backupDir = instanceDir + ".old-" + Guid.NewGuid().ToString("N")[..8];
        var movedUserEntries = new List<(string BackupPath, string LivePath)>();
        // These flags and the list record how far the swap got, so the catch undoes only the steps
        // that finished.
        var oldInstanceBackedUp = false;
        var newInstanceLive = false;
        try
        {
            if (Directory.Exists(instanceDir))
            {
                Directory.Move(instanceDir, backupDir);
                oldInstanceBackedUp = true;
            }

            // If this move fails, newInstanceLive stays false and the catch moves the backup back
            // into place.
            Directory.Move(stagingDir, instanceDir);
            newInstanceLive = true;
            if (oldInstanceBackedUp)
            {
                // Each preserved entry replaces whatever the new pack shipped under that name; for
                // example, the pack's own options.txt is dropped in favor of the player's.
                foreach (var entry in PreservedUserEntries)
                {
                    var sourcePath = Path.Combine(backupDir, entry);
                    var targetPath = Path.Combine(instanceDir, entry);
                    if (Directory.Exists(sourcePath))
                    {
                        if (Directory.Exists(targetPath)) Directory.Delete(targetPath, recursive: true);
                        else if (File.Exists(targetPath)) File.Delete(targetPath);
                        Directory.Move(sourcePath, targetPath);
                        // Each move is recorded so rollback can return it to the backup.
                        movedUserEntries.Add((sourcePath, targetPath));
                    }
                    else if (File.Exists(sourcePath))
                    {
                        if (Directory.Exists(targetPath)) Directory.Delete(targetPath, recursive: true);
                        else if (File.Exists(targetPath)) File.Delete(targetPath);
                        File.Move(sourcePath, targetPath);
                        movedUserEntries.Add((sourcePath, targetPath));
                    }
                }
                // The backup is removed only after every entry has been carried over; if deletion
                // fails the .old directory simply remains.
                TryDeleteDirectory(backupDir);
            }
        }
        catch (Exception installError)
        {
            // userDataRestoreFailed is set when moving user data back fails. In that case the new
            // directory is kept instead of deleted, so that user data is not lost.
            var userDataRestoreFailed = false;
            // User entries go back into the backup first, so deleting the new instance cannot take
            // player data with it.
            foreach (var moved in movedUserEntries)
            {
                try
                {
                    if (Directory.Exists(moved.LivePath)) Directory.Move(moved.LivePath, moved.BackupPath);
                    else if (File.Exists(moved.LivePath)) File.Move(moved.LivePath, moved.BackupPath);
                }
                catch { userDataRestoreFailed = true; }
            }

            Exception? deleteError = null;
            Exception? restoreError = null;
            // 出错时删除新实例，把旧实例放回原位。
            if (newInstanceLive && !userDataRestoreFailed && Directory.Exists(instanceDir))
            {
                try { Directory.Delete(instanceDir, recursive: true); }
                catch (Exception error) { deleteError = error; }
            }

            // The backup is restored only when the instance slot is empty, so it never overwrites
            // a directory that was kept.
            if (oldInstanceBackedUp && Directory.Exists(backupDir) && !Directory.Exists(instanceDir))
            {
                try { Directory.Move(backupDir, instanceDir); }
                catch (Exception error) { restoreError = error; }
            }

            // Any incomplete rollback is raised as an AggregateException with the original error
            // first, followed by what went wrong while undoing.
            if (deleteError is not null || restoreError is not null || userDataRestoreFailed)
            {
                var errors = new List<Exception> { installError };
                if (userDataRestoreFailed)
                    errors.Add(new IOException("部分用户数据未能从新实例搬回旧实例，已保留新目录和 backup。"));
                if (deleteError is not null) errors.Add(deleteError);
                if (restoreError is not null) errors.Add(restoreError);
                throw new AggregateException("整合包更新失败，旧实例回滚未完整完成，请检查实例目录和 .old backup。", errors);
            }

            // A complete rollback rethrows the original error unchanged.
            throw;
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
            // 清理失败不影响已提交的安装结果。
        }
    }

    /// <summary>
    /// 先找本地已下载好的整合包缓存（含同一实例的旧版缓存），通过校验就跳过下载。没有可用缓存时返回 false，改走常规下载。
    /// </summary>
    private static async Task<bool> TryUseCachedPackAsync(string zipPath, string instanceId, ModpackInfo pack, IProgress<ModpackProgress> progress, CancellationToken ct)
    {
        // Other caches are searched only when the exact cache file is missing and a SHA1 is known
        // to match candidates against.
        if (!File.Exists(zipPath) && !string.IsNullOrWhiteSpace(pack.Sha1))
        {
            // 缓存文件名随版本号变化；按内容哈希在同一实例的旧缓存里找同一个包，省下重新下载。
            foreach (var candidate in FindSiblingCaches(zipPath, instanceId))
            {
                try
                {
                    // A candidate without an mrpack index is skipped, and the first one whose hash
                    // matches is copied into place.
                    if (!MrpackInstaller.HasIndex(candidate)) continue;
                    if (!string.IsNullOrWhiteSpace(pack.Sha1))
                    {
                        progress.Report(new ModpackProgress(InstallStage.Verify, 5, "校验旧版缓存…", 0, 0));
                        if (!string.Equals(await ComputeSha1Async(candidate, ct), pack.Sha1, StringComparison.OrdinalIgnoreCase)) continue;
                    }

                    File.Copy(candidate, zipPath, overwrite: true);
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch { /* 读不到/被占用也不影响重新下载 */ }
            }
        }

        // From here the exact cache file is checked whether it was found on disk or copied just
        // above.
        if (!File.Exists(zipPath)) return false;
        try
        {
            // A file without an mrpack index is never reused from cache, so plain zip packs are
            // always downloaded again.
            if (!MrpackInstaller.HasIndex(zipPath)) return false;
            // 读得到的文件也要先核对内容哈希：半截缓存、手动塞错的包都会默默装进实例
            if (!string.IsNullOrWhiteSpace(pack.Sha1))
            {
                progress.Report(new ModpackProgress(InstallStage.Verify, 5, "校验本地整合包缓存…", 0, 0));
                if (!string.Equals(await ComputeSha1Async(zipPath, ct), pack.Sha1, StringComparison.OrdinalIgnoreCase)) return false;
            }

            // A reused cache is reported at 50 within the download range, which maps to about 27
            // on the combined bar.
            var length = new FileInfo(zipPath).Length;
            progress.Report(new ModpackProgress(InstallStage.Download, 50, "已找到下载好的整合包，跳过下载", length, length));
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    private static IEnumerable<string> FindSiblingCaches(string zipPath, string instanceId)
    {
        var dir = Path.GetDirectoryName(zipPath);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) yield break;
        // Matches files named with the instance id, a dash and a .zip ending in the cache folder,
        // skipping the target path itself.
        foreach (var file in Directory.EnumerateFiles(dir, instanceId + "-*.zip"))
            if (!string.Equals(file, zipPath, StringComparison.OrdinalIgnoreCase)) yield return file;
    }

    private static async Task<string> ComputeSha1Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var bytes = await SHA1.HashDataAsync(stream, ct);
        // Produces 40 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* 非关键 */ }
    }

    /// <summary>
    /// The archive is rejected before any write if it has more than 20000 entries or declares more
    /// than 8 GiB uncompressed; negative entry sizes count as 0.
    /// </summary>
    private static async Task ExtractZipAsync(string zipPath, string targetDir, CancellationToken ct, IProgress<ModpackProgress>? progress)
    {
        var fullTarget = Path.GetFullPath(targetDir);
        using var archive = ZipFile.OpenRead(zipPath);
        int total = archive.Entries.Count;
        if (total > 20000) throw new InvalidOperationException("压缩包文件数量异常，已拒绝解压");

        long uncompressed = 0;
        foreach (var entry in archive.Entries)
        {
            uncompressed += Math.Max(0, entry.Length);
            if (uncompressed > 8L * 1024 * 1024 * 1024) throw new InvalidOperationException("压缩包解压后体积异常，已拒绝解压");
        }

        // 服主把目录可能先打成了整合包名/ 顶层——探测并整体剥掉，避免出现双层目录。
        var rootPrefix = FindRootPrefix(archive);
        int index = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes are normalized so archives made on Windows match the prefix and ignore
            // rules.
            var name = entry.FullName.Replace('\\', '/');
            if (IsIgnoredEntry(name)) continue;

            if (!string.IsNullOrEmpty(rootPrefix) && name.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(rootPrefix.Length);
            name = name.TrimStart('/');
            if (name.Length == 0)
                continue;

            // Each entry must resolve inside the target directory; a name such as "../x" resolves
            // outside it and aborts the whole extraction.
            var dest = Path.GetFullPath(Path.Combine(fullTarget, name));
            if (!dest.StartsWith(fullTarget + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && dest != fullTarget)
                throw new InvalidOperationException("压缩包包含越界路径条目，已拒绝解压");

            // An entry with an empty Name is a directory entry, so it is created rather than
            // extracted.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(dest);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
            index++;
            // Extraction fills 70–90; for example, file 50 of 200 reports 75. Directory and
            // skipped entries are not counted, so the bar may stop short of 90.
            progress?.Report(new ModpackProgress(InstallStage.Extract, 70 + (total <= 0 ? 0 : index * 20.0 / total), $"解压中 {index}/{total}", 0, 0));
            // ExtractToFile 是阻塞 I/O；逐条让出调度器，确保取消与进度回调能及时执行。
            await Task.Yield();
        }
    }

    /// <summary>
    /// Skips macOS resource-fork folders and desktop metadata files both when looking for a root
    /// prefix and when extracting.
    /// </summary>
    private static bool IsIgnoredEntry(string path)
    {
        if (path.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)) return true;
        var file = Path.GetFileName(path);
        return file is ".DS_Store" or "Thumbs.db";
    }

    /// <summary>
    /// Returns "X/" only when every kept entry sits under one folder X, X is not itself a game
    /// folder, and X's direct children include a game marker; for example, "Pack/mods/a.jar" and
    /// "Pack/options.txt" give "Pack/".
    /// </summary>
    private static string? FindRootPrefix(ZipArchive archive)
    {
        var knownTopLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mods", "config", "saves", "resourcepacks", "shaderpacks",
            "versions", "libraries", "assets", ".minecraft", "logs", "screenshots"
        };
        var gameMarkers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mods", "config", "saves", "resourcepacks", "shaderpacks", "versions", "libraries", "assets", ".minecraft",
            "manifest.json", "mmc-pack.json", "instance.cfg", "options.txt", "optionsof.txt"
        };
        string? topLevel = null;
        var children = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in archive.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            if (IsIgnoredEntry(path)) continue;

            int slash = path.IndexOf('/');
            // Any entry at the archive root means there is no common wrapper folder.
            if (slash <= 0) return null;

            var current = path[..slash];
            topLevel ??= current;
            if (!string.Equals(topLevel, current, StringComparison.OrdinalIgnoreCase)) return null;

            var rest = path[(slash + 1)..];
            int nextSlash = rest.IndexOf('/');
            // Records the next path segment, or the rest of the path when the entry sits directly
            // under the top folder.
            children.Add(nextSlash > 0 ? rest[..nextSlash] : rest);
        }

        if (topLevel is null || knownTopLevel.Contains(topLevel)) return null;
        if (!children.Overlaps(gameMarkers)) return null;
        return topLevel + "/";
    }

    /// <summary>
    /// Uses the current culture's decimal separator; for example, 1536 gives "1.5 KB" and 5 GiB
    /// gives "5.00 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
    }
}
