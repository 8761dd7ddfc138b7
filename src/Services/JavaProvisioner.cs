/*
 * Finds or installs a Java runtime that meets a required major version. FindSuitable looks first
 * under the launcher's own DataPaths.Jre folder, then among runtimes reported by JavaScanner.
 * EnsureAsync calls it and, only when nothing matches, asks the Adoptium assets API for a package.
 * It downloads the zip into DataPaths.Downloads, trying a mirror before the official link, and
 * checks the size and SHA-256. It then extracts into a temporary folder and moves the Java home
 * into runtime\jdk-{N}. Progress is reported as a fraction and a message through an optional
 * IProgress.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace GarvoLor.Services;

/// <summary>
/// 首次启动自动下载 Java 运行环境（无需用户安装）
/// 来源：Adoptium API（国内优先镜像）→ 解压到 GarvoLor\runtime\jdk-{N}
/// </summary>
public static class JavaProvisioner
{
    /// <summary>
    /// A single client shared by the API query and every file download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };

    /// <summary>查找满足版本要求的 Java（本地内置优先）</summary>
    public static string? FindSuitable(int required)
    {
        // A non-positive requirement is treated as 21, so 0 and -1 both look for Java 21 or newer.
        if (required <= 0) required = 21;

        // 1) 启动器自带 JRE（GarvoLor\runtime 下任意 java.exe）——最高优先
        try
        {
            if (Directory.Exists(DataPaths.Jre))
            {
                // Returns the first java.exe found at any depth whose major version reaches the
                // requirement; the order follows file-system enumeration, not version.
                foreach (var exe in Directory.EnumerateFiles(DataPaths.Jre, "java.exe", SearchOption.AllDirectories))
                {
                    if (JavaScanner.MajorVersion(exe) >= required)
                        return exe;
                }
            }
        }
        catch { /* 扫描内置 JRE 失败则继续 */ }

        // 2) 系统已安装的 Java（可选）
        try
        {
            // Among installed runtimes it picks the lowest major version that still qualifies. For
            // example, with 17 and 21 installed and 17 required, the 17 runtime wins; no match
            // gives null.
            return JavaScanner.Scan()
                .Select(rt => Path.Combine(rt.Path, "bin", "java.exe"))
                .Where(File.Exists)
                .Where(exe => JavaScanner.MajorVersion(exe) >= required)
                .OrderBy(JavaScanner.MajorVersion)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>查找可用 Java（与 FindSuitable 相同）</summary>
    public static string? BundledJava(int required) => FindSuitable(required);

    /// <summary>
    /// 确保有可用 Java：找不到就下载 Adoptium JRE 解压进 GarvoLor\runtime
    /// </summary>
    public static async Task<string> EnsureAsync(int required,
        IProgress<(double fraction, string message)>? progress, CancellationToken ct)
    {
        // An existing runtime skips all network and disk work.
        var found = FindSuitable(required);
        if (found is not null) return found;

        Directory.CreateDirectory(DataPaths.Jre);
        Directory.CreateDirectory(DataPaths.Downloads);
        progress?.Report((0, $"获取 Java {required} 下载信息…"));

        // Requests the latest x64 Windows JDK of the requested major; the first array element's
        // binary.package supplies name, link, size and checksum.
        var api = $"https://api.adoptium.net/v3/assets/latest/{required}/hotspot"
                  + $"?architecture=x64&image_type=jdk&os=windows&vendor=eclipse";
        using var apiRes = await Http.GetAsync(api, ct);
        apiRes.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await apiRes.Content.ReadAsStringAsync(ct)) as JsonArray;
        var pkg = json?.FirstOrDefault()?["binary"]?["package"];
        var name = pkg?["name"]?.ToString();
        var link = pkg?["link"]?.ToString();
        // A missing size becomes 0 and a missing checksum becomes empty, which turn off the length
        // check and the hash checks further on.
        var size = pkg?["size"]?.GetValue<long>() ?? 0;
        var checksum = pkg?["checksum"]?.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(link))
            throw new InvalidOperationException("没有拿到 Java 下载地址，请检查网络后重试");

        var zip = Path.Combine(DataPaths.Downloads, $"jdk-{required}.zip");
        // A zip left over from an earlier run is reused when its length matches, or when no size
        // is known. If a checksum is known it must also match, otherwise the file is deleted and
        // fetched again.
        var zipOk = File.Exists(zip) && (size <= 0 || new FileInfo(zip).Length == size);
        if (zipOk && checksum.Length > 0)
        {
            var hash = await ComputeSha256Async(zip, ct);
            if (!string.Equals(hash, checksum, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(zip); } catch { }
                zipOk = false;
            }
        }

        if (!zipOk)
        {
            // 国内优先镜像，失败再用官方
            var mirrors = new[]
            {
                $"https://mirrors.tuna.tsinghua.edu.cn/Adoptium/{required}/jdk/x64/windows/{name}",
                link,
            };
            // last holds the most recent failure and is cleared on success, so the method throws
            // only after every source has failed.
            Exception? last = null;
            foreach (var url in mirrors)
            {
                try
                {
                    // Cancellation is rethrown at once instead of moving on to the next source.
                    await DownloadFileAsync(url, zip, size, checksum, progress, ct);
                    last = null;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    // 下载中断不可复用，删掉不完整文件再尝试下一个源
                    try { File.Delete(zip); } catch { }
                }
            }
            if (last is not null)
                throw new InvalidOperationException("Java 下载失败：" + last.Message, last);
        }

        progress?.Report((1, "正在解压 Java 运行环境…"));
        var dest = Path.Combine(DataPaths.Jre, $"jdk-{required}");
        // A uniquely named extraction folder keeps half-extracted files out of jdk-{N}, which
        // FindSuitable scans.
        var temp = Path.Combine(DataPaths.Jre, $".extract-{Guid.NewGuid():N}");
        try
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(zip, temp, overwriteFiles: true), ct);

            // The Java home is the parent of the first bin folder holding java.exe, so archives
            // that wrap everything in a top-level folder are handled.
            var exe = Directory.EnumerateFiles(temp, "java.exe", SearchOption.AllDirectories)
                               .FirstOrDefault(p => string.Equals(
                                   Path.GetFileName(Path.GetDirectoryName(p)), "bin",
                                   StringComparison.OrdinalIgnoreCase));
            if (exe is null)
                throw new InvalidOperationException("Java 压缩包结构异常，未找到 bin\\java.exe");

            var javaRoot = Directory.GetParent(Path.GetDirectoryName(exe)!)!.FullName;
            Directory.CreateDirectory(dest);
            // Directories are moved, replacing any existing one of the same name, and files are
            // copied over existing ones; dest itself is not emptied first.
            foreach (var entry in Directory.EnumerateFileSystemEntries(javaRoot))
            {
                var target = Path.Combine(dest, Path.GetFileName(entry));
                if (Directory.Exists(entry))
                {
                    if (Directory.Exists(target))
                        Directory.Delete(target, true);
                    Directory.Move(entry, target);
                }
                else
                {
                    File.Copy(entry, target, true);
                }
            }

            var result = Path.Combine(dest, "bin", "java.exe");
            if (!File.Exists(result))
                throw new InvalidOperationException("Java 安装后未找到 bin\\java.exe");

            // The zip is removed only after the install is confirmed; a failed delete is ignored.
            try { File.Delete(zip); } catch { }
            progress?.Report((1, $"Java {required} 已就绪"));
            return result;
        }
        finally
        {
            // 清理临时目录，避免：
            // 1) GarvoLor\runtime 留下空壳被下次识别
            // 2) 下次下载时与旧残留冲突
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Streams the response to path in 80 KB chunks and reports progress at most every 300 ms.
    /// Afterwards it throws on a short body and, when a checksum is given, on a hash mismatch.
    /// EnsureAsync deletes the file after such a throw.
    /// </summary>
    private static async Task DownloadFileAsync(string url, string path, long expectedSize, string expectedSha256,
        IProgress<(double fraction, string message)>? progress, CancellationToken ct)
    {
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // Content-Length takes precedence over the API size; when both are absent, total is 0 and
        // the reported fraction stays 0.
        var total = res.Content.Headers.ContentLength ?? expectedSize;
        await using var input = await res.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long done = 0, lastReport = -1;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write,
                                                  FileShare.None, 81920, useAsync: true))
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct);
                if (read <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                var ms = clock.ElapsedMilliseconds;
                // With lastReport at -1, the first report waits until roughly 299 ms have elapsed;
                // later ones come at least 300 ms apart.
                if (ms - lastReport >= 300)
                {
                    lastReport = ms;
                    // Example: 50 MB done of 200 MB gives a fraction of 0.25.
                    var p = total > 0 ? (double)done / total : 0;
                    progress?.Report((p, $"下载 Java {FormatSize(done)} / {FormatSize(total)}"));
                }
            }
        }
        // The output stream is closed by this point, so the hash below reads the complete written
        // file.
        if (total > 0 && done < total)
            throw new IOException($"下载不完整（{FormatSize(done)} / {FormatSize(total)}）");

        if (expectedSha256.Length > 0)
        {
            var actual = await ComputeSha256Async(path, ct);
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Java 安装包 SHA256 校验失败");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lower-case hex; both callers compare ignoring case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Examples: 512 gives "512 B", 1536 gives "2 KB" because KB shows no decimals, and 5242880
    /// gives "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} B",
    };
}
