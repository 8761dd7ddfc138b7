/*
 * Installs a Modrinth-format pack into a target folder. It reads the index from the zip and drops
 * files marked unsupported on the client. Each remaining file goes to a .part file, tried against
 * its listed URLs in order, and is checked for size, SHA1 and SHA512 before it is moved into
 * place. After that, the override folders are extracted over the result, and the minecraft and
 * loader dependencies are read back in an MrpackResult. Progress runs from 45 to 90 percent during
 * downloads and sits at 90 during extraction. Every destination path passes through InsideTarget.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarvoLor.Models;

namespace GarvoLor.Services;

/// <summary>
/// .mrpack（Modrinth 格式）安装：读 modrinth.index.json，逐个下载客户端文件并校验大小、SHA1 与 SHA512，
/// 校验失败即中止；再把 overrides/ 与 client-overrides/ 复制进目标目录。
/// </summary>
internal static class MrpackInstaller
{
    private const string IndexName = "modrinth.index.json";

    /// <summary>
    /// Later folders win, so client-only overrides replace the shared ones.
    /// </summary>
    private static readonly string[] OverrideFolders = ["overrides/", "client-overrides/"];

    /// <summary>
    /// Index dependency keys mapped to the loader names the game installer understands.
    /// </summary>
    private static readonly (string Key, string Loader)[] LoaderKeys =
    [
        ("fabric-loader", "fabric"), ("quilt-loader", "quilt"), ("forge", "forge"), ("neoforge", "neoforge"),
    ];

    /// <summary>
    /// Any failure to open the zip, such as a missing file or one that is not a zip, gives false
    /// instead of an exception.
    /// </summary>
    public static bool HasIndex(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            return zip.GetEntry(IndexName) != null;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<MrpackResult> InstallAsync(string zipPath, string targetDir, ModpackInfo pack, ApiClient api,
        IProgress<ModpackProgress> progress, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A missing index entry or an index that parses to JSON null throws; a parse error from
        // JsonNode.Parse propagates as is.
        JsonNode index;
        await using (var stream = (zip.GetEntry(IndexName) ?? throw new InvalidOperationException("整合包缺少 modrinth.index.json")).Open())
            index = JsonNode.Parse(stream) ?? throw new InvalidOperationException("modrinth.index.json 内容为空");

        // The target is normalised once so InsideTarget can compare full paths by prefix.
        var fullTarget = Path.GetFullPath(targetDir);
        // Files the client cannot use are left out; optional ones are shipped for players, so they
        // are installed too.
        var files = (index["files"] as JsonArray ?? [])
            .Where(f => f?["env"]?["client"]?.ToString() != "unsupported")
            .ToList();
        // Entries without fileSize count as zero toward the byte total.
        long totalBytes = files.Sum(f => f?["fileSize"]?.GetValue<long>() ?? 0);
        long doneBytes = 0;
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i]!;
            var relative = file["path"]?.ToString() ?? "";
            var dest = InsideTarget(fullTarget, relative);
            // When the size is missing this is -1; DownloadFileAsync then treats the length as
            // unknown, and MatchesAsync skips the size check.
            var size = file["fileSize"]?.GetValue<long>() ?? -1;
            var baseDone = doneBytes;
            // The percent is fixed at the file's start. For example, 500 of 1000 bytes done gives
            // 45 + 22.5 = 67.5. With no sizes it goes by file count, so the second of three files
            // gives 45 + 15 = 60.
            var percent = 45 + (totalBytes > 0 ? baseDone * 45.0 / totalBytes : i * 45.0 / files.Count);
            var label = $"下载整合包文件 {i + 1}/{files.Count} · {Path.GetFileName(dest)}";
            progress.Report(new ModpackProgress(InstallStage.Download, percent, label, baseDone, totalBytes));

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The file stays under a .part name until it is verified, so dest only ever holds a
            // checked file.
            var part = dest + ".part";
            var errors = new List<string>();
            var downloaded = false;
            // Each listed source is tried in turn until one delivers the file.
            foreach (var url in (file["downloads"] as JsonArray ?? []).Select(u => u?.ToString() ?? ""))
            {
                // Cancellation is rethrown at once so it stops the install rather than counting as
                // a failed source. With no listed URLs the loop never runs and the throw below
                // reports an empty error list.
                try
                {
                    await api.DownloadFileAsync(url, part, new Progress<(long Done, long Total)>(p =>
                        progress.Report(new ModpackProgress(InstallStage.Download, percent, label, baseDone + p.Done, totalBytes))),
                        ct, size, 128);
                    downloaded = true;
                    break;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            if (!downloaded)
            {
                ModpackService.TryDelete(part);
                throw new InvalidOperationException($"整合包文件 {relative} 下载失败：{string.Join("；", errors)}");
            }
            // A file that fails its size or hash aborts the whole install; nothing of it is kept.
            if (!await MatchesAsync(part, size, file["hashes"]?["sha1"]?.ToString(), file["hashes"]?["sha512"]?.ToString(), ct))
            {
                ModpackService.TryDelete(part);
                throw new InvalidOperationException($"整合包文件 {relative} 校验未通过（大小、SHA1 或 SHA512 不符），已中止安装");
            }
            File.Move(part, dest, overwrite: true);
            // Only the declared size is added, and an unknown size of -1 adds nothing.
            doneBytes += Math.Max(0, size);
        }

        progress.Report(new ModpackProgress(InstallStage.Extract, 90, "复制整合包覆盖文件…", 0, 0));
        foreach (var folder in OverrideFolders)
        {
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var name = entry.FullName.Replace('\\', '/');
                // This skips entries outside the folder and the folder entry itself, whose empty
                // remainder InsideTarget would reject.
                if (!name.StartsWith(folder, StringComparison.Ordinal) || name.Length == folder.Length)
                    continue;
                // For example, "overrides/config/a.toml" becomes "config/a.toml" under the target.
                var dest = InsideTarget(fullTarget, name[folder.Length..]);
                // An empty Name marks a directory entry.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(dest);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Because overrides come after the downloads, an override with the same path
                // replaces the downloaded file.
                entry.ExtractToFile(dest, overwrite: true);
            }
        }

        var dependencies = index["dependencies"];
        // LoaderKeys order decides when several loaders are listed. With none, the default tuple
        // has a null Key and Loader.
        var loader = LoaderKeys.FirstOrDefault(l => dependencies?[l.Key] != null);
        return new MrpackResult
        {
            FileCount = files.Count,
            Name = index["name"]?.ToString() ?? "",
            Version = index["versionId"]?.ToString() ?? "",
            McVersion = dependencies?["minecraft"]?.ToString() ?? "",
            // With no loader named, MrpackResult's own default stands.
            Loader = loader.Loader ?? new MrpackResult().Loader,
            LoaderVersion = loader.Key is null ? "" : dependencies?[loader.Key]?.ToString() ?? "",
        };
    }

    /// <summary>
    /// Resolves a pack-relative path and refuses one that would land outside the target folder.
    /// </summary>
    private static string InsideTarget(string fullTarget, string relative)
    {
        // GetFullPath resolves ".." segments before the check. For example, "../x" resolves
        // outside the target and throws. The check requires the separator after the target, so a
        // sibling folder such as "target2" fails. A path resolving to the target itself, such as
        // ".", fails too. The comparison ignores case, as Windows paths do.
        var dest = Path.GetFullPath(Path.Combine(fullTarget, relative.Replace('\\', '/')));
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)
            || !dest.StartsWith(fullTarget + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("整合包包含越界路径，已拒绝安装：" + relative);
        return dest;
    }

    private static async Task<bool> MatchesAsync(string path, long size, string? sha1, string? sha512, CancellationToken ct)
    {
        // A wrong size is rejected before any hashing is done.
        if (size >= 0 && new FileInfo(path).Length != size)
            return false;
        await using var stream = File.OpenRead(path);
        var actualSha1 = Convert.ToHexString(await SHA1.HashDataAsync(stream, ct));
        // The same stream is rewound so it can be read a second time for SHA512.
        stream.Position = 0;
        var actualSha512 = Convert.ToHexString(await SHA512.HashDataAsync(stream, ct));
        // The index must carry both hashes; a missing one counts as a mismatch.
        return string.Equals(actualSha1, sha1, StringComparison.OrdinalIgnoreCase)
               && string.Equals(actualSha512, sha512, StringComparison.OrdinalIgnoreCase);
    }
}
