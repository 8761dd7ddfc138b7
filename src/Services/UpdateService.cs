/*
 * Replaces the running launcher exe with a newer build in two steps. DownloadAsync validates the
 * URL and manifest values, streams the file to a .part name in the cache, and keeps it under its
 * final name only after the size floor, SHA-256, MZ header, RSA signature and embedded file
 * version all pass; each failed check deletes the file and throws. ApplyAndRestart copies that
 * file beside the running exe and starts a hidden PowerShell helper that swaps the files once this
 * process exits, so the caller has to exit right after it returns. CleanupLeftovers deals with the
 * backup and staged copy a swap can leave.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarvoLor.Services;

/// <summary>
/// 启动器自更新：下载新版 exe → 校验哈希 → 交给一个与本进程脱离的 PowerShell 助手，
/// 助手等旧进程退出后做一次 move、拉起新 exe。
/// </summary>
public static class UpdateService
{
    /// <summary>正在运行的启动器版本，即 App.AppVersion。</summary>
    public static string CurrentVersion => App.AppVersion;

    /// <summary>单文件自包含 WPF exe 远不止 1MB，这个下限用来挡掉错误页或半截响应。</summary>
    private const long MinExeBytes = 1024 * 1024;

    /// <summary>助手脚本：等旧进程退出、重试改名与替换、替换失败时回滚旧 exe。</summary>
    private const string HelperScript = """
param(
    [Parameter(Mandatory=$true)][string]$Target,
    [Parameter(Mandatory=$true)][string]$Staged,
    [Parameter(Mandatory=$true)][int]$OldPid,
    [Parameter(Mandatory=$true)][string]$Log
)
$ErrorActionPreference = 'Stop'
function WriteLog([string]$Message) {
    try { Add-Content -LiteralPath $Log -Value ((Get-Date -Format 's') + ' ' + $Message) -Encoding UTF8 } catch { }
}
try {
    WriteLog "helper start pid=$OldPid target=$Target"
    $deadline = (Get-Date).AddSeconds(30)
    while ((Get-Process -Id $OldPid -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)) {
        Start-Sleep -Milliseconds 400
    }
    Start-Sleep -Milliseconds 400

    $backup = "$Target.old"
    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue
    $moved = $false
    for ($i = 0; $i -lt 20; $i++) {
        try { Move-Item -LiteralPath $Target -Destination $backup -Force; $moved = $true; break }
        catch { Start-Sleep -Milliseconds 500 }
    }
    if (-not $moved) { throw '无法重命名当前启动器文件' }

    try {
        $placed = $false
        for ($i = 0; $i -lt 20; $i++) {
            try { Move-Item -LiteralPath $Staged -Destination $Target -Force; $placed = $true; break }
            catch { if ($i -ge 19) { throw }; Start-Sleep -Milliseconds 500 }
        }
        if (-not $placed) { throw '无法写入新启动器文件' }
        WriteLog 'replace ok, starting new launcher'
        $newProc = Start-Process -FilePath $Target -WorkingDirectory (Split-Path -Parent $Target) -PassThru
    } catch {
        WriteLog ('replace failed: ' + $_)
        if (-not (Test-Path -LiteralPath $Target)) {
            Move-Item -LiteralPath $backup -Destination $Target -Force -ErrorAction SilentlyContinue
        }
        throw
    }

    Start-Sleep -Seconds 3
    if (-not $newProc.HasExited) {
        Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue
        WriteLog 'done'
    } else {
        WriteLog 'new launcher exited early, backup kept'
    }
} catch {
    WriteLog ('FAILED: ' + $_)
} finally {
    Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
}
""";

    /// <summary>
    /// 当前正在运行的「自身可被更新」的 exe；单文件打包下进程路径正好是启动器的 exe。
    /// dotnet/调试宿主/测试宿主这类承载进程不覆盖——它们是共享 dll 运行时的宿主，不属于可更新的启动器入口。
    /// </summary>
    public static string CurrentExePath
    {
        // Every rejected case returns an empty string rather than null; for example a run through
        // dotnet.exe with the launcher's own dll passes the assembly-name check, but its process
        // name is in HostProcessNames.
        get
        {
            // The entry assembly must carry the launcher's own name, compared without case; any
            // other entry assembly, or none, gives an empty path.
            if (!string.Equals(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name, "GarvoLor", StringComparison.OrdinalIgnoreCase))
                return "";
            var path = Environment.ProcessPath ?? "";
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return "";
            var name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(name) || HostProcessNames.Contains(name))
                return "";
            return Path.GetFullPath(path);
        }
    }

    /// <summary>能定位到一个可替换的 exe 才允许走「下载-覆盖-重启」这条路。</summary>
    public static bool CanSelfUpdate
        => !string.IsNullOrWhiteSpace(CurrentExePath) && File.Exists(CurrentExePath);

    /// <summary>
    /// Both switches are constant false, so DownloadAsync always refuses plain HTTP and always
    /// demands a hash and a signature.
    /// </summary>
    private static bool AllowInsecureUpdate => false;
    private static bool AllowUnsignedUpdate => false;

    /// <summary>
    /// 下载新版 exe 到缓存目录并校验真实哈希与签名。
    /// 校验失败即视为下载异常：删掉半截文件，绝不交给助手覆盖。
    /// </summary>
    public static async Task<string> DownloadAsync(string url, string version, string sha256, string signature, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The URL must be absolute with an http or https scheme; an http URL passes this test and
        // is refused by the next one.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("更新地址不是有效的 HTTP/HTTPS 链接");
        if (uri.Scheme != Uri.UriSchemeHttps && !AllowInsecureUpdate)
            throw new InvalidOperationException("更新地址不是 HTTPS，已拒绝下载");
        // Trimming and lowercasing let a manifest hash in uppercase hex match the lowercase
        // pattern below; a null hash becomes empty and is refused.
        var expectedHash = (sha256 ?? "").Trim().ToLowerInvariant();
        var expectedSignature = (signature ?? "").Trim();
        // Passing this check means expectedHash is exactly 64 hex digits, so the Length == 64
        // guards further down are always true and the hash and signature checks always run.
        if ((!System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$") || expectedSignature.Length == 0) && !AllowUnsignedUpdate)
            throw new InvalidOperationException("服务端更新清单缺少 SHA256 或签名，已拒绝更新");

        var dir = Path.Combine(DataPaths.LauncherRoot, "cache", "updates");
        Directory.CreateDirectory(dir);
        // Any character outside letters, digits, dot, underscore and dash becomes an underscore,
        // so "1.2/3" names the file "GarvoLor-1.2_3.exe" and cannot leave the cache directory.
        var safeVer = System.Text.RegularExpressions.Regex.Replace(version ?? "", @"[^A-Za-z0-9._-]", "_");
        // Spaces were already turned into underscores, so only a null or empty version gets here,
        // giving a file name ending in -latest.exe.
        if (string.IsNullOrWhiteSpace(safeVer)) safeVer = "latest";
        var dest = Path.Combine(dir, $"GarvoLor-{safeVer}.exe");
        // The download is written under a .part name, so a partial or rejected file never sits
        // under the final name.
        var part = dest + ".part";

        progress.Report(new UpdateProgress("正在连接更新服务器…", 0, -1));
        var client = new ApiClient(ApiClient.DefaultBaseUrl);
        var itemProgress = new Progress<(long done, long total)>(p => progress.Report(new UpdateProgress("正在下载新版本…", p.done, p.total)));
        await client.DownloadFileAsync(uri.ToString(), part, itemProgress, ct);

        var written = new FileInfo(part).Length;
        // Anything under 1 MiB, such as a 20 KB error page, is deleted and refused before hashing.
        if (written < MinExeBytes)
        {
            TryDelete(part);
            throw new InvalidOperationException("下载内容为空或过小");
        }

        byte[] hash;
        await using (var stream = File.OpenRead(part))
            hash = await SHA256.HashDataAsync(stream, ct);
        var real = Convert.ToHexString(hash).ToLowerInvariant();
        // Both hashes are turned back into 32 raw bytes and compared in fixed time; any difference
        // deletes the .part file.
        if (expectedHash.Length == 64 && !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(real), Convert.FromHexString(expectedHash)))
        {
            TryDelete(part);
            throw new InvalidOperationException("更新包 SHA256 与清单不一致，已拒绝安装");
        }

        try { File.Move(part, dest, overwrite: true); }
        catch { TryDelete(part); throw; }

        // This check follows the rename, so a failure deletes the final file rather than the .part
        // file.
        if (!LooksLikeExe(dest))
        {
            TryDelete(dest);
            throw new InvalidOperationException("下载地址返回的不是 Windows exe，请检查更新链接");
        }
        // The signed message uses the url argument as received, not the parsed uri the download
        // used, so the signature must cover the URL text exactly as sent, apart from outer
        // whitespace.
        if (expectedHash.Length == 64 && !VerifySignature(version, url, expectedHash, expectedSignature))
        {
            TryDelete(dest);
            throw new InvalidOperationException("更新包签名校验失败，已拒绝安装");
        }

        // 服务端声明的版本不能比刚下载的这份还新——否则用户点「更新」后会原地空转。
        var declared = (version ?? "").Trim();
        if (declared.Length > 0)
        {
            var info = FileVersionInfo.GetVersionInfo(dest);
            var actual = (info.FileVersion ?? info.ProductVersion ?? "").Trim();
            if (actual.Length > 0 && VersionCompare.IsLower(actual, declared))
            {
                TryDelete(dest);
                throw new InvalidOperationException($"下载的启动器版本是 {actual}，低于服务端要求的 {declared}");
            }
        }

        progress.Report(new UpdateProgress("下载完成，签名校验通过", written, written));
        return dest;
    }

    private static readonly string[] UpdatePublicKeys =
    [
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAnXX0aM8zXf0kfNu/S+7r
        l/Ct048BC7ETAUE1hbYVxP4h8Zqg9nC/25N4c+NIxII/u5E8MMgZZkpNy+ekqgDC
        tO8Cgs5ZOyUKSu1DbrfWEQEI/DRALwFcHUkt8kKIQT7RwK2hMyvzJpTVWZ9Bnnur
        qubwWBM4lDhnq/JmQrkQYn+GKAGbdkBK71KEkxJ1U7ede7K1KpbnX9yxXlmbfvU4
        G6UYD2dmZkdICkCwJoX9ha3P+ByMQ3kiU//8jKVvf2hibWp2m7dN0jv5vm/b6a8Y
        9W4iuPnW6VWlYDTaj3vo9/2pdIylta08gOlPLGlaRnsGYCxJ0UhQxLIWVt/zQW0I
        rweNW+KsRaAOXk0/V9ndn1ybC8RM8ysIT7AX4dDjpT4lssRqxpFo9mddco9ECMGd
        7otA7Hor1ds+aqg+l7YdDszOZ79vLrKA2QfKrE+35I/Q7JUtRjFK4eobRD+LS5WJ
        hqHmTSIrs4DXTXqByYUF8lmjLuZWGe+2VRV/vw3u0Fc5AgMBAAE=
        -----END PUBLIC KEY-----
        """,
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx9xwM3D0Zl/xYc6RL+xz
        tIccxbJsAHPOydaKwlstxoWwzrifKqrcbtUpQW5qW5YGcxB+9ljuimoGpTXvDc5U
        SfehAGrX+T67RGqCdGBj+jGIf9O4BZqko+STmqtsPJ0T74d7fXy/vEqHSsv9lXdn
        VF2gBBwMvhkpAPT/L7ssKluUa7seiCrxPcx2xLkn7Yy5y7E/5FJVHjEFoZ1zaNcO
        pYYHi4u5I6Vk5F6TrL+qiKg7PYImLzQARSI866n7BZXkL9jISWmAclx9OjFD9mfR
        0A8yAQDqG+712ygZaRfo6ZMR0EzX7ZZlFljgMaMlm5A/12ObiB+eOCYgoG6VgPPn
        NIVfefofOO8TXxb02OX0Ypn7+gLQ4igJjvfjpHi9JOvd3B1fzcAiqQ9arodJ0lwf
        CVsvX7o9l5OJdZh4wAAm6TSvz6Dt40711jWuxuL2YnltCeT0PPa8WHUpiHPe2Gg2
        LQXdJ7qFN18/iEfFvAv96LVYAtqVXeRkV4TlAWKhkRUxAgMBAAE=
        -----END PUBLIC KEY-----
        """,
    ];

    private static bool VerifySignature(string version, string url, string sha256, string signature)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch { return false; }
        // For version 2.1.0 the signed text is "2.1.0", newline, the URL, newline, the lowercase
        // hash, each part trimmed and no trailing newline, encoded as UTF-8.
        var message = $"{version.Trim()}\n{url.Trim()}\n{sha256.Trim().ToLowerInvariant()}";
        var data = Encoding.UTF8.GetBytes(message);
        // A key that fails to import or throws during verification is skipped, and false is
        // returned only after every key has been tried.
        foreach (var pem in UpdatePublicKeys)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem.AsSpan());
                if (rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// 把新版复制到程序目录内的暂存名，交给脱离的 powershell 助手做替换并拉起新版，本进程随后应立即退出。
    /// </summary>
    public static void ApplyAndRestart(string downloadedExe)
    {
        var target = CurrentExePath;
        if (string.IsNullOrWhiteSpace(target) || !File.Exists(target))
            throw new InvalidOperationException("当前不是以 exe 方式运行，无法自动覆盖安装");
        // Size and MZ header are checked again on the path passed in, independent of
        // DownloadAsync.
        if (!LooksLikeExe(downloadedExe))
            throw new InvalidOperationException("更新包不是有效的 exe");

        var dir = Path.GetDirectoryName(target)!;
        // For target D:\L\App.exe the staged copy is D:\L\App.update.exe; keeping it in the same
        // folder lets the helper place it with a rename rather than a cross-volume copy.
        var staged = Path.Combine(dir, Path.GetFileNameWithoutExtension(target) + ".update.exe");
        try { File.Copy(downloadedExe, staged, overwrite: true); }
        catch (Exception ex) { throw new InvalidOperationException("无法写入启动器目录，请把启动器放到有写入权限的文件夹后再更新：" + ex.Message); }
        var script = Path.Combine(Path.GetTempPath(), "bravelio-update-" + Guid.NewGuid().ToString("N") + ".ps1");
        var log = Path.Combine(DataPaths.Logs, "update.log");
        Directory.CreateDirectory(DataPaths.Logs);
        // Written with a BOM so Windows PowerShell reads the script as UTF-8 and its Chinese
        // messages survive.
        File.WriteAllText(script, HelperScript, new UTF8Encoding(true));

        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powershell)) powershell = "powershell.exe";
        // The helper waits up to 30 seconds for OldPid to exit, renames the target to .old, moves
        // the staged file in with up to 20 tries, starts it, and deletes .old only if the new
        // process still runs 3 seconds later; if placing fails and the target is gone, .old is
        // moved back.
        var arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden " +
                        $"-File \"{script}\" -Target \"{target}\" -Staged \"{staged}\" " +
                        $"-OldPid {Environment.ProcessId} -Log \"{log}\"";
        var psi = new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = dir,
        };
        // Process.Start does not wait for the helper; if it cannot start, the staged copy and
        // script are deleted so nothing is left half-applied.
        try { Process.Start(psi); }
        catch (Exception ex)
        {
            TryDelete(staged);
            TryDelete(script);
            throw new InvalidOperationException("无法启动更新助手：" + ex.Message);
        }
    }

    /// <summary>清理上一次更新遗留的 .old 备份；替换失败回滚后若启动成功也在此收尾。</summary>
    public static void CleanupLeftovers()
    {
        var target = CurrentExePath;
        if (string.IsNullOrWhiteSpace(target)) return;
        var old = target + ".old";
        try
        {
            // A .old with no target beside it means a swap stopped midway, so it is moved back;
            // otherwise it is deleted once its last write time is over 7 days old, e.g. 8 days
            // deleted, 3 days kept. Errors here are swallowed.
            if (File.Exists(old))
            {
                if (!File.Exists(target))
                {
                    File.Move(old, target); // 异常回滚：把旧版还回来
                }
                else if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-7))
                {
                    TryDelete(old);
                }
            }
        }
        catch { }

        // 上次交给助手的暂存副本若没被切换上位，留着就是死文件
        try
        {
            var dir = Path.GetDirectoryName(target);
            if (dir is null) return;
            // A staged copy that still exists was never moved into place by the helper, so it is
            // deleted.
            var staged = Path.Combine(dir, Path.GetFileNameWithoutExtension(target) + ".update.exe");
            if (File.Exists(staged)) TryDelete(staged);
        }
        catch { }
    }

    /// <summary>
    /// False for files under 1 MiB, files not starting with the bytes 'MZ', and any read error, so
    /// callers need no try block.
    /// </summary>
    private static bool LooksLikeExe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length < MinExeBytes) return false;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> magic = stackalloc byte[2];
            fs.ReadExactly(magic);
            return magic[0] == (byte)'M' && magic[1] == (byte)'Z';
        }
        catch { return false; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>承载 dotnet 运行/测试的常见宿主名；它们不能被覆盖更新。</summary>
    private static readonly HashSet<string> HostProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "dotnet", "testhost", "testhostnet", "vstest.console", "devenv", "pwsh", "powershell"
    };
}
