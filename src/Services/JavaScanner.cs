/*
 * Finds Java runtimes on this machine and reads their versions. Scan returns a list cached for 90
 * seconds, built by ScanUncached from JAVA_HOME, common install roots, scoop app folders and PATH.
 * Every candidate goes through AddIfRuntime, which locates a real Java home, drops duplicates and
 * records the version. MajorVersion maps a java.exe to its major version through its own cache and
 * is what JavaProvisioner uses to choose a runtime. The list cache fields are guarded by
 * CacheSync, and Invalidate forces the next Scan to rescan.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace GarvoLor.Services;

/// <summary>查找本机 Java 组件（兼容官方 1.8 与 Adoptium 等命名）</summary>
public static class JavaScanner
{
    /// <summary>
    /// Path is the Java home containing bin, not the executable; Version is the raw version text
    /// and may be empty.
    /// </summary>
    public record JavaRuntime(string Path, string Version);

    /// <summary>
    /// Null means no scan has run yet or the cache was invalidated; it is read and written only
    /// under CacheSync.
    /// </summary>
    private static List<JavaRuntime>? _cache;

    /// <summary>收录 Java 的标准安装根（不是布局特定，而是跨供应商的安装惯例）</summary>
    private static readonly (Environment.SpecialFolder Root, string Sub)[] Roots =
    {
        (Environment.SpecialFolder.ProgramFiles,     "Java"),
        (Environment.SpecialFolder.ProgramFiles,     "Eclipse Adoptium"),
        (Environment.SpecialFolder.ProgramFiles,     "Zulu"),
        (Environment.SpecialFolder.ProgramFiles,     "BellSoft"),
        (Environment.SpecialFolder.ProgramFiles,     "Microsoft"),
        (Environment.SpecialFolder.ProgramFiles,     "Amazon Corretto"),
        (Environment.SpecialFolder.ProgramFilesX86,  "Java"),
        (Environment.SpecialFolder.LocalApplicationData, @"Programs\Eclipse Adoptium"),
        (Environment.SpecialFolder.LocalApplicationData, @"Programs\Microsoft"),
    };

    /// <summary>后台预热扫描结果（不阻塞调用方）</summary>
    public static void Warm() => _ = Task.Run(() => Scan());

    /// <summary>使缓存失效（如安装/卸载 Java 后调用）</summary>
    public static void Invalidate()
    {
        // Clearing both fields under the lock ensures the next Scan finds no valid cache.
        lock (CacheSync)
        {
            _cache = null;
            _cacheAtUtc = DateTime.MinValue;
        }
    }

    /// <summary>扫描本机 Java（带 TTL 缓存，避免每次启动都全量扫盘）</summary>
    public static List<JavaRuntime> Scan()
    {
        lock (CacheSync)
        {
            // A list younger than the TTL is returned as is, so every caller shares the same
            // instance.
            if (_cache is not null && DateTime.UtcNow - _cacheAtUtc < CacheTtl)
                return _cache;
        }

        // The scan runs outside the lock, so concurrent callers after expiry may each scan, and
        // the last one to finish overwrites the cache.
        var found = ScanUncached();
        lock (CacheSync)
        {
            _cache = found;
            _cacheAtUtc = DateTime.UtcNow;
        }
        return found;
    }

    // ---------- 唯一的候选来源（所有方式最终都汇入 list，由 AddIfRuntime 统一验真去重）----------
    private static List<JavaRuntime> ScanUncached()
    {
        var list = new List<JavaRuntime>();

        // ① JAVA_HOME（技术惯例，比扫描更精准）
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome)) AddIfRuntime(list, javaHome);

        // ② 标准安装根下的「一层子目录即一个候选」——不预设 OpenJDK/bin 等任何嵌套
        foreach (var (root, sub) in Roots)
        {
            var dir = Path.Combine(Environment.GetFolderPath(root), sub);
            if (!Directory.Exists(dir)) continue;
            // Each immediate child of an install root is one candidate; AddIfRuntime searches up
            // to two levels below it.
            foreach (var child in Directory.EnumerateDirectories(dir))
                AddIfRuntime(list, child);   // 内部自带多层深探，兼容 OpenJDK/bin 嵌套
        }

        // ③ Scoop：默认按用户安装在 %USERPROFILE%\scoop（版本号不定，故走扫描）
        ScanScoop(list);

        // ④ PATH 里的 java.exe 兜底（例如官方 1.8）
        ScanPathJava(list);

        // Ordered by the version string, highest first under the default string comparison.
        return list.OrderByDescending(r => r.Version).ToList();
    }

    /// <summary>Scoop：读环境变量 SCOOP（用户若自定义路径则用之），否则退回默认 %USERPROFILE%\scoop；
    /// 并扫全盘固定驱动器的 scoop 目录，覆盖 scoop 安装在任意盘符的情况。</summary>
    private static void ScanScoop(List<JavaRuntime> list)
    {
        var roots = new List<string>();
        var env = Environment.GetEnvironmentVariable("SCOOP");
        if (!string.IsNullOrWhiteSpace(env))
            roots.Add(Path.Combine(env, "apps"));
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The same folder can appear more than once, for example when SCOOP points at the
        // profile's scoop folder; repeated homes are dropped by AddIfRuntime's path check.
        roots.Add(Path.Combine(userProfile, "scoop", "apps"));

        // 额外扫所有固定驱动器，找 scoop\apps（处理装在 D:\ 等自定义路径的情况）
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped, and only fixed drives are probed for a
                // scoop\apps folder.
                if (!drive.IsReady) continue;
                if (drive.DriveType != DriveType.Fixed) continue;
                roots.Add(Path.Combine(drive.RootDirectory.FullName, "scoop", "apps"));
            }
        }
        catch { }

        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (var pkgDir in Directory.EnumerateDirectories(root))
                {
                    var name = Path.GetFileName(pkgDir);
                    // Only package folders whose name contains jdk or java, ignoring case, are
                    // examined.
                    if (!(name.Contains("jdk", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("java", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // current 是指向当前版本目录的 junction，先单独尝试，再逐个尝试各版本目录
                    AddIfRuntime(list, Path.Combine(pkgDir, "current"));
                    // Enumeration yields current a second time; that identical path is dropped by
                    // AddIfRuntime.
                    foreach (var child in Directory.EnumerateDirectories(pkgDir))
                        AddIfRuntime(list, child);
                }
            }
            catch { }
        }
    }

    private static void ScanPathJava(List<JavaRuntime> list)
    {
        try
        {
            foreach (var raw in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = raw.Trim();
                // Only PATH entries that directly contain java.exe count, and their parent is
                // taken as the home; for example, C:\jdk\bin gives C:\jdk.
                if (!File.Exists(Path.Combine(entry, "java.exe"))) continue;
                var javaHome = Path.GetDirectoryName(entry); // entry 是 bin 时，再上一级是 Java Home
                if (javaHome is not null) AddIfRuntime(list, javaHome);
            }
        }
        catch { }
    }

    // ---------- 验真 + 去重（唯一出入口：任何候选都必须先过 FindJavaHome + 真实版本读取）----------
    private static void AddIfRuntime(List<JavaRuntime> list, string dir)
    {
        try
        {
            // home is the first folder at or below dir, at most two levels deep, that has
            // bin\javaw.exe or bin\java.exe.
            var home = FindJavaHome(dir, 0);   // 内部深探兼容 home/bin 嵌套
            if (home is null) return;                                // 没有 java.exe → 非真实 Java
            // Duplicates are compared by resolved home path, ignoring case, so a runtime reached
            // through several routes is listed once.
            if (list.Any(r => string.Equals(r.Path, home, StringComparison.OrdinalIgnoreCase)))
                return;                                              // 同一真实 home 去重（无论被多少方式/什么版本号命中）
            list.Add(new JavaRuntime(home, ReadVersion(home)));      // 版本仅展示用，不做任何删减
        }
        catch { }
    }

    // 最多向下探两层子目录，找出真实 Java Home
    private static string? FindJavaHome(string dir, int depth)
    {
        // Called with depth 0, it checks dir, its children and its grandchildren. For example,
        // root\vendor\jdk-17 is found from root, but root\a\b\jdk is not.
        if (string.IsNullOrWhiteSpace(dir)) return null;
        if (File.Exists(Path.Combine(dir, "bin", "javaw.exe")) ||
            File.Exists(Path.Combine(dir, "bin", "java.exe")))
            return dir;
        if (depth >= 2) return null;
        try
        {
            // Depth-first search that stops at the first match in enumeration order, so a folder
            // holding several JDKs yields only one.
            foreach (var child in Directory.EnumerateDirectories(dir))
            {
                var found = FindJavaHome(child, depth + 1);
                if (found is not null) return found;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Prefers JAVA_VERSION from the release file with its quotes stripped, so
    /// JAVA_VERSION="17.0.9" gives 17.0.9. Otherwise it runs java -version and takes the quoted
    /// version from standard error; any failure gives an empty string.
    /// </summary>
    private static string ReadVersion(string dir)
    {
        try
        {
            var releaseFile = Path.Combine(dir, "release");
            if (File.Exists(releaseFile))
            {
                foreach (var line in File.ReadLines(releaseFile))
                    if (line.StartsWith("JAVA_VERSION="))
                        return line["JAVA_VERSION=".Length..].Trim('"');
            }
            var exe = Path.Combine(dir, "bin", "java.exe");
            if (!File.Exists(exe)) return "";
            var psi = new ProcessStartInfo(exe, "-version")
            {
                RedirectStandardError = true, RedirectStandardOutput = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            var text = proc?.StandardError.ReadToEnd() ?? "";
            var m = Regex.Match(text, @"version ""([^""]+)""");
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { }
        return "";
    }

    private static DateTime _cacheAtUtc = DateTime.MinValue;
    private static readonly object CacheSync = new();
    /// <summary>
    /// The lifetime of a Scan result before the next call rescans.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(90);

    /// <summary>Java 版本主版本号（1.8.x → 8，21 → 21；解析不出来返回 0）</summary>
    public static int MajorFromVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return 0;
        var parts = version.Split('.');
        // A failed parse leaves n at 0. For example, "21.0.2" gives 21, "17" gives 17 and "21-ea"
        // gives 0.
        int.TryParse(parts[0], out var n);
        // Legacy 1.x numbering takes the second part, so "1.8.0_392" gives 8.
        if (n == 1 && parts.Length > 1) int.TryParse(parts[1], out n);
        return n;
    }

    /// <summary>某个 java.exe 所属 JDK 的主版本（带缓存；解析不到返回 0）</summary>
    public static int MajorVersion(string javaExe)
    {
        if (string.IsNullOrWhiteSpace(javaExe)) return 0;
        // The key is the lower-cased path, so differently cased spellings share one entry.
        var key = javaExe.ToLowerInvariant();
        if (MajorCache.TryGetValue(key, out var cached)) return cached;

        // Two parent steps from bin\java.exe reach the home; C:\jdk\bin\java.exe gives C:\jdk.
        var javaHome = Path.GetDirectoryName(Path.GetDirectoryName(javaExe));  // .../bin -> JDK 根
        if (string.IsNullOrWhiteSpace(javaHome)) return 0;
        var version = ReadVersion(javaHome);
        var major = MajorFromVersion(version);
        // Only positive results are stored, so a 0 is retried on the next call; Invalidate does
        // not clear this cache.
        if (major > 0) MajorCache[key] = major;
        return major;
    }

    /// <summary>
    /// A thread-safe map from lower-cased java.exe path to major version, kept for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> MajorCache = new();
}
