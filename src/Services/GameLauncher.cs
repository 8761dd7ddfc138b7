/*
 * Builds and starts the Minecraft Java process for an installed version. A version's JSON and
 * every parent it inherits from are loaded into a chain, and BuildPlan folds that chain into a
 * VersionPlan holding the main class, classpath, argument templates and required Java. The plan is
 * cached in memory and as JSON beside the version, and is checked against the chain files' write
 * times before reuse. Native libraries are extracted into the version's natives folder and
 * recorded with a stamp, a signature of the native jars and a manifest of extracted file sizes.
 * Launch fills the templates with player, path and window values, picks a Java runtime and starts
 * the process, appending its output to a log. WarmFileCache separately reads library, version and
 * mod jars in the background so that later reads come from the system cache.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GarvoLor.Services;

/// <summary>使用 JVM / 游戏参数模板启动 Minecraft</summary>
public class GameLauncher
{
    /// <summary>
    /// Placeholder names that Substitute replaces in argument templates. A key listed here but
    /// missing from the values map is replaced with an empty string.
    /// </summary>
    public static readonly string[] PlaceholderKeys =
    {
        "auth_player_name", "version_name", "game_directory", "assets_root", "assets_index_name",
        "auth_uuid", "auth_access_token", "auth_session", "clientid", "auth_xuid", "user_type", "version_type",
        "natives_directory", "launcher_name", "launcher_version", "classpath", "classpath_separator",
        "library_directory", "resolution_width", "resolution_height"
    };

    /// <summary>
    /// Both files live in a version's natives folder. The stamp holds the native-jar signature, and
    /// the manifest lists each extracted file with its size.
    /// </summary>
    private const string NativesStampName = ".bravelio-natives.stamp";
    private const string NativesManifestName = ".bravelio-natives.manifest";

    /// <summary>
    /// Plans keyed by version id. Every read and write in GetPlan happens inside PlanLock, so
    /// concurrent callers build a plan at most once per invalidation.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VersionPlan> PlanCache = new();
    private static readonly object PlanLock = new();
    /// <summary>
    /// Keys of the form "versionId|gameDir" that have been warmed or are being warmed. The byte
    /// value is unused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> CacheWarmMarks = new();
    /// <summary>
    /// Parsed inheritance chains keyed by version id. An entry is reused while every JSON file
    /// keeps its recorded write time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ChainEntry> ChainCache = new();

    /// <summary>启动游戏进程</summary>
    public static Process Launch(LaunchOptions o, out string commandLine)
    {
        // The version must be chosen and installed before any plan is built, because BuildPlan
        // throws on missing files.
        if (string.IsNullOrWhiteSpace(o.VersionId))
            throw new InvalidOperationException("未选择游戏版本");

        if (!GameInstaller.IsInstalled(o.VersionId))
        {
            throw new InvalidOperationException($"版本 {o.VersionId} 尚未安装，请先在设置里下载");
        }

        // Phase entries are cumulative milliseconds since this point, for example "files=12ms
        // args=30ms".
        var phaseClock = Stopwatch.StartNew();
        var phases = new List<string>();
        void Phase(string name) => phases.Add($"{name}={phaseClock.ElapsedMilliseconds}ms");

        // 内存/分辨率兜底
        int totalMb = HardwareInfo.TotalPhysicalMb();
        // The clamped limits are written back into the caller's options. With 8192 MB of physical
        // memory, a request for 16000 becomes 7168. With 1200 MB physical, the upper bound is
        // Math.Max(512, 176) = 512, so any request becomes 512.
        o.MemoryMb = Math.Clamp(o.MemoryMb, 512, Math.Max(512, totalMb - 1024));
        o.Width = Math.Clamp(o.Width, 320, 7680);
        o.Height = Math.Clamp(o.Height, 240, 4320);

        // Building a plan also extracts natives. The readiness check below still runs because a
        // cached plan skips that step.
        VersionPlan plan = GetPlan(o.VersionId);

        string versionNatives = Path.Combine(DataPaths.Versions, o.VersionId, "natives");
        Directory.CreateDirectory(versionNatives);
        // Natives are prepared again when the version JSON's time, the native-jar signature or any
        // file size in the manifest no longer matches.
        if (!NativesReady(o.VersionId, versionNatives))
            PrepareVersion(o.VersionId);

        // A cached plan is validated only when it is loaded, so the client jar is checked again
        // right before launch.
        if (!File.Exists(plan.ClientJar))
            throw new InvalidOperationException("客户端 jar 缺失，请重新下载版本");

        Phase("files");

        string classPath = plan.Classpath;

        // Without a UUID, an offline UUID is derived from the player name. auth_session is "-"
        // when the UUID is blank or the token is null or "0"; otherwise it is
        // "token:<token>:<uuid>".
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = o.PlayerName,
            ["version_name"] = o.VersionId,
            ["game_directory"] = o.GameDir,
            ["assets_root"] = DataPaths.Assets,
            ["assets_index_name"] = plan.AssetIndex,
            ["auth_uuid"] = string.IsNullOrWhiteSpace(o.Uuid) ? OfflineUuid(o.PlayerName) : o.Uuid,
            ["auth_access_token"] = string.IsNullOrWhiteSpace(o.AccessToken) ? "0" : o.AccessToken,
            ["auth_session"] = string.IsNullOrWhiteSpace(o.Uuid) || o.AccessToken is null or "0" ? "-" : $"token:{o.AccessToken}:{o.Uuid}",
            ["clientid"] = string.IsNullOrWhiteSpace(o.ClientId) ? "0" : o.ClientId,
            ["auth_xuid"] = string.IsNullOrWhiteSpace(o.Xuid) ? "0" : o.Xuid,
            ["user_type"] = string.IsNullOrWhiteSpace(o.UserType) ? "legacy" : o.UserType,
            ["version_type"] = plan.VersionType,
            ["natives_directory"] = versionNatives,
            ["launcher_name"] = "GarvoLor",
            ["launcher_version"] = App.AppVersion,
            ["classpath"] = classPath,
            ["classpath_separator"] = ";",
            ["library_directory"] = DataPaths.Libraries,
            ["resolution_width"] = o.Width.ToString(),
            ["resolution_height"] = o.Height.ToString()
        };

        // Fixed JVM options come first, then the user's options, then the version's own JVM
        // templates. Xms is capped at 2048, so 4096 MB gives -Xmx4096M -Xms2048M.
        var jvm = new List<string>
        {
            $"-Xmx{o.MemoryMb}M",
            $"-Xms{Math.Min(o.MemoryMb, 2048)}M",
            "-XX:+UseG1GC",
            "-XX:+ParallelRefProcEnabled",
            "-XX:MaxGCPauseMillis=200",
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:G1NewSizePercent=30",
            "-XX:G1MaxNewSizePercent=40",
            "-XX:G1HeapRegionSize=8M",
            "-XX:G1ReservePercent=20",
            "-XX:G1MixedGCCountTarget=4",
            "-XX:InitiatingHeapOccupancyPercent=15",
            "-XX:SurvivorRatio=32",
            "-XX:MaxTenuringThreshold=1",
            "-Dfile.encoding=UTF-8",
            $"-Djava.library.path={versionNatives}",
            "-Dminecraft.launcher.brand=GarvoLor",
            $"-Dminecraft.launcher.version={App.AppVersion}"
        };

        // SplitArgs splits on whitespace outside double quotes and drops the quote characters
        // themselves.
        if (!string.IsNullOrWhiteSpace(o.JvmArgs))
            foreach (var a in SplitArgs(o.JvmArgs))
                jvm.Add(a);

        foreach (string tpl in plan.JvmTemplates)
            jvm.Add(Substitute(tpl, values));

        // Newer version JSONs supply the classpath through their own templates. When no JVM
        // template mentions ${classpath, -cp or -classpath, the classpath is added here instead.
        if (!plan.JvmTemplates.Any(a => a.Contains("${classpath") || a == "-cp" || a == "-classpath"))
        {
            jvm.Add("-cp");
            jvm.Add(classPath);
        }

        // The main class must follow every JVM option and come before the game arguments.
        jvm.Add(plan.MainClass);

        // Modern "arguments.game" templates are used when present. Otherwise the legacy
        // single-string minecraftArguments is split and substituted.
        List<string> game = plan.GameTemplates.Count > 0
            ? plan.GameTemplates.Select(a => Substitute(a, values)).ToList()
            : SplitArgs(plan.LegacyGameArgs ?? "").Select(a => Substitute(a, values)).ToList();

        if (o.Fullscreen)
            game.Add("--fullscreen");
        else
        {
            game.Add("--width"); game.Add(o.Width.ToString());
            game.Add("--height"); game.Add(o.Height.ToString());
        }

        // Quick play is added only when the plan marked the version as 1.20 or newer. A server
        // address without a colon gets port 25565.
        if (o.AutoConnect && !string.IsNullOrWhiteSpace(o.ServerAddress) && plan.QuickPlay)
        {
            game.Add("--quickPlayMultiplayer");
            game.Add(WithDefaultPort(o.ServerAddress));
        }

        // Throws if no runtime meets the plan's required Java major version.
        string java = ResolveJava(o.JavaPath, plan.RequiredJava, o.JavaMajor);
        var all = new List<string>(jvm);
        all.AddRange(game);
        // The displayed command line hides the access token and quotes arguments that contain
        // spaces. The process itself receives its arguments as a list, not from this string.
        commandLine = RedactCommandLine(string.Join(" ", all.Select(Quote)), o);

        var psi = new ProcessStartInfo
        {
            FileName = java,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = o.GameDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each argument separately, so spaces in paths need no manual quoting.
        foreach (string a in all)
            psi.ArgumentList.Add(a);

        Phase("args");

        Directory.CreateDirectory(DataPaths.Logs);
        var logPath = Path.Combine(DataPaths.Logs, "launcher.log");

        // Output handlers are attached before Start, but reading begins only at
        // BeginOutputReadLine, which runs after the log header is written.
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

        p.OutputDataReceived += (_, e) => AppendLog(logPath, e.Data);
        p.ErrorDataReceived += (_, e) => AppendLog(logPath, e.Data);

        if (!p.Start())
            throw new InvalidOperationException("游戏进程启动失败");

        Phase("start");

        try
        {
            // WriteAllText replaces any earlier launcher.log content, so each launch's log starts
            // with this header. The command line is already redacted.
            File.WriteAllText(logPath,
                $"[GarvoLor] {DateTime.Now:s} launch {o.VersionId}{Environment.NewLine}" +
                $"[cmd] {java} {commandLine}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }

        Phase("log");
        // Phase timing is logged only when the whole launch took more than 80 ms.
        if (phaseClock.ElapsedMilliseconds > 80)
            LaunchPreload.LogTiming("launch-phases " + string.Join(" ", phases));

        // Failures when raising the priority are ignored, so the started process is still
        // returned.
        try { p.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }

        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        return p;
    }

    private static readonly object LogLock = new();

    private static void AppendLog(string path, string? line)
    {
        // Null or empty lines are dropped, including the null delivered when a stream closes.
        if (string.IsNullOrEmpty(line)) return;
        // Output and error lines arrive on two threads; one append at a time keeps both.
        lock (LogLock)
            try { File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8); } catch { }
    }

    // ---------- 版本链 / 参数 / 依赖（均带缓存） ----------

    private static string PlanPath(string id) => Path.Combine(DataPaths.Versions, id, "bravelio-plan.json");

    /// <summary>
    /// Returns a plan from memory, then from bravelio-plan.json, then by building a new one. A
    /// cached copy is used only if IsValid confirms the chain timestamps and that every classpath
    /// jar and the client jar exist.
    /// </summary>
    public static VersionPlan GetPlan(string id)
    {
        // The id is checked before it is combined into any path.
        if (!DataPaths.IsSafeId(id))
            throw new InvalidOperationException("版本标识包含非法字符，已拒绝读取版本计划。");

        lock (PlanLock)
        {
            if (PlanCache.TryGetValue(id, out VersionPlan? memory)
                && memory != null && memory.IsValid())
            {
                return memory;
            }

            try
            {
                // Any read or parse error, including a missing plan file, falls through to
                // rebuilding.
                var disk = JsonSerializer.Deserialize<VersionPlan>(File.ReadAllText(PlanPath(id)));
                if (disk != null && disk.IsValid())
                {
                    PlanCache[id] = disk;
                    return disk;
                }
            }
            catch { }

            VersionPlan built = BuildPlan(id);
            PlanCache[id] = built;
            // Writing the plan file is best effort; the in-memory copy is used even if the write
            // fails.
            try { File.WriteAllText(PlanPath(id), JsonSerializer.Serialize(built)); } catch { }
            return built;
        }
    }

    /// <summary>
    /// Folds the chain, child first, into one plan. Throws when the client jar or any library file
    /// is missing.
    /// </summary>
    private static VersionPlan BuildPlan(string id)
    {
        List<JsonNode> chain = LoadChain(id);
        // For each scalar field, the first non-blank value in chain order wins, so a loader
        // version's mainClass overrides its parent's. RequiredJava is 0 when no node declares a
        // positive javaVersion.majorVersion.
        var plan = new VersionPlan
        {
            MainClass = chain.Select(n => n["mainClass"]?.ToString()).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                        ?? "net.minecraft.client.main.Main",
            AssetIndex = chain.Select(n => n["assetIndex"]?["id"]?.ToString())
                             .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "legacy",
            VersionType = chain.Select(n => n["type"]?.ToString())
                             .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "release",
            RequiredJava = chain.Select(n => n["javaVersion"]?["majorVersion"]?.GetValue<int>() ?? 0).FirstOrDefault(v => v > 0),
            QuickPlay = SupportsQuickPlay(chain),
            JvmTemplates = CollectArguments(chain, "jvm"),
            GameTemplates = CollectArguments(chain, "game"),
            LegacyGameArgs = chain.Select(n => n["minecraftArguments"]?.ToString())
                                  .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? ""
        };

        // The recorded paths and write times let IsValid detect later edits to any chain file.
        foreach (JsonNode node in chain)
            plan.ChainPaths.Add(VersionJsonPath(node));
        foreach (string path in plan.ChainPaths)
            plan.ChainTicks.Add(File.GetLastWriteTimeUtc(path).Ticks);

        // 从继承链收集全部库（模组加载器只提供少数几条库）
        var libs = new List<(string name, string full)>();

        // Libraries are taken child first and deduplicated by full path, ignoring case, so the
        // first occurrence fixes the classpath order.
        foreach (JsonNode node in chain)
        {
            if (node["libraries"] is not JsonArray arr) continue;
            foreach (JsonNode lib in arr)
            {
                if (!GameInstaller.RulesAllow(lib["rules"])) continue;
                var name = lib["name"]?.ToString() ?? "";
                var relPath = lib["downloads"]?["artifact"]?["path"]?.ToString();
                // Without a downloads path, the Maven coordinate is converted to a path by
                // NameToPath.
                if (string.IsNullOrWhiteSpace(relPath))
                    relPath = NameToPath(name);
                if (string.IsNullOrWhiteSpace(relPath)) continue;
                var full = GameInstaller.SafeLibraryPath(relPath);
                // 跨 OS/架构 LWJGL natives 会被 Windows 加载器排除
                if (full == null || GameInstaller.IsForeignArchNatives(full)) continue;
                if (!libs.Any(x => x.full.Equals(full, StringComparison.OrdinalIgnoreCase)))
                    libs.Add((name, full));
            }
        }

        // 客户端 jar
        string? client = null;
        // Each node's candidate jar is versions/<jar>/<jar>.jar when it names a safe "jar" id, or
        // otherwise the jar named after the node's own folder. The first candidate that exists
        // wins.
        foreach (JsonNode node in chain)
        {
            var jar = node["jar"]?.ToString();
            if (!DataPaths.IsSafeId(jar)) jar = null;
            string cand = !string.IsNullOrWhiteSpace(jar)
                ? Path.Combine(DataPaths.Versions, jar, jar + ".jar")
                : Path.Combine(Path.GetDirectoryName(VersionJsonPath(node))!,
                    Path.GetFileName(Path.GetDirectoryName(VersionJsonPath(node)))! + ".jar");
            if (File.Exists(cand)) { client = cand; break; }
            // A node that declares a client download is accepted even if its jar is not present
            // yet. In that case the existence check below throws.
            if (node["downloads"]?["client"] != null) { client = cand; break; }
        }

        if (client == null)
        {
            // Falls back to the jar of the first node that has no inheritsFrom.
            string provider = FindVanillaProvider(chain);
            if (!DataPaths.IsSafeId(provider))
                throw new InvalidOperationException("版本清单中的客户端标识非法，已拒绝启动");
            client = Path.Combine(DataPaths.Versions, provider, provider + ".jar");
        }

        if (!File.Exists(client))
            throw new InvalidOperationException("客户端 jar 缺失，请重新下载版本");

        // Every missing library is counted, but only the first file name is shown.
        var missingLib = libs.Where(l => !File.Exists(l.full)).Select(l => Path.GetFileName(l.full)).ToList();
        if (missingLib.Count > 0)
            throw new InvalidOperationException($"缺少 {missingLib.Count} 个依赖库（首个：{missingLib[0]}），请重新安装该版本后启动");

        plan.ClientJar = client;
        // The classpath is semicolon-separated with the client jar last, for example
        // "...\lwjgl.jar;...\1.20.1.jar".
        plan.Classpath = string.Join(";", libs.Select(l => l.full).Append(client));
        // Building also extracts natives, so a freshly built plan is ready to launch.
        PrepareVersion(id);
        return plan;
    }

    /// <summary>
    /// Write time of the version's own JSON, which is recorded in .bravelio-ready. Returns 0 if
    /// reading the time throws.
    /// </summary>
    private static long VersionStamp(string id)
    {
        try
        {
            return File.GetLastWriteTimeUtc(Path.Combine(DataPaths.Versions, id, id + ".json")).Ticks;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Ready only when three markers agree. .bravelio-ready must hold the current VersionStamp, the
    /// stamp file must hold the current native-jar signature, and every manifest row must match a
    /// file of the same size. Any read error counts as not ready.
    /// </summary>
    private static bool NativesReady(string id, string nativesDir)
    {
        long stamp = VersionStamp(id);
        if (!Directory.Exists(nativesDir)) return false;
        try
        {
            if (File.ReadAllText(Path.Combine(nativesDir, ".bravelio-ready")).Trim() != stamp.ToString())
                return false;
            // The signature is recomputed from the chain, so a replaced native jar is noticed even
            // when the version JSON is unchanged.
            string sig = NativeSignature(CollectNativeJars(LoadChain(id)));
            if (File.Exists(Path.Combine(nativesDir, NativesStampName))
                && File.ReadAllText(Path.Combine(nativesDir, NativesStampName)).Trim() == sig
                && NativesManifestReady(nativesDir))
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// A failed write only makes the next readiness check fail.
    /// </summary>
    private static void MarkPrepared(string id)
    {
        long stamp = VersionStamp(id);
        try { File.WriteAllText(Path.Combine(DataPaths.Versions, id, "natives", ".bravelio-ready"), stamp.ToString()); } catch { }
    }

    /// <summary>
    /// Returns at once when natives are already ready. Otherwise it extracts them and marks the
    /// folder.
    /// </summary>
    public static void PrepareVersion(string id)
    {
        if (!DataPaths.IsSafeId(id))
            throw new InvalidOperationException("版本标识包含非法字符，已拒绝准备版本。");

        string versionNatives = Path.Combine(DataPaths.Versions, id, "natives");
        if (NativesReady(id, versionNatives))
            return;
        List<JsonNode> chain = LoadChain(id);
        EnsureNatives(versionNatives, CollectNativeJars(chain));
        // Runs after EnsureNatives, so if extraction throws, the ready marker is not updated.
        MarkPrepared(id);
    }

    /// <summary>
    /// 用后台顺序读取把库、版本和 mods 放进系统缓存．
    /// </summary>
    public static void WarmFileCache(string versionId, string gameDir)
    {
        // Runs at most once per version and game folder while the mark stays set. The mark is
        // removed only when the outer try catches an exception. After a normal finish, or a stop
        // because a launch began, repeat calls do nothing.
        if (string.IsNullOrWhiteSpace(versionId) || !DataPaths.IsSafeId(versionId))
            return;
        string key = $"{versionId}|{gameDir}";
        if (!CacheWarmMarks.TryAdd(key, 0))
            return;
        // The work runs on the thread pool and is not awaited.
        _ = Task.Run(() =>
        {
            // One reusable 1 MiB buffer is used, and its contents are discarded; only the act of
            // reading fills the system file cache. A pass stops after 1500 MiB or 15 seconds.
            const int window = 1024 * 1024;
            byte[] buffer = new byte[window];
            long budget = 1500L * 1024 * 1024;
            long warmed = 0;
            var clock = Stopwatch.StartNew();
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Only libraries with an explicit downloads path are warmed here, unlike
                    // BuildPlan, which also converts Maven names.
                    foreach (JsonNode node in LoadChain(versionId))
                    {
                        if (node["libraries"] is not JsonArray arr) continue;
                        foreach (JsonNode lib in arr)
                        {
                            if (!GameInstaller.RulesAllow(lib["rules"])) continue;
                            string? rel = lib["downloads"]?["artifact"]?["path"]?.ToString();
                            string? full = string.IsNullOrWhiteSpace(rel) ? null : GameInstaller.SafeLibraryPath(rel);
                            if (full == null || GameInstaller.IsForeignArchNatives(full)) continue;
                            files.Add(full);
                        }
                    }
                }
                catch { }
                try
                {
                    // Every top-level jar of every installed version is included, not only this
                    // version's.
                    foreach (string dir in Directory.EnumerateDirectories(DataPaths.Versions))
                        foreach (string jar in Directory.EnumerateFiles(dir, "*.jar", SearchOption.TopDirectoryOnly))
                            files.Add(jar);
                }
                catch { }
                var modDirs = new List<string> { DataPaths.Mods };
                if (!string.IsNullOrWhiteSpace(gameDir))
                    modDirs.Add(Path.Combine(gameDir, "mods"));
                foreach (string dir in modDirs)
                {
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (string jar in Directory.EnumerateFiles(dir, "*.jar", SearchOption.TopDirectoryOnly))
                            files.Add(jar);
                    }
                    catch { }
                }

                foreach (string file in files)
                {
                    // Limits are checked between files, so the last file read may push the total
                    // past the budget.
                    if (warmed >= budget || clock.ElapsedMilliseconds > 15000)
                        break;
                    // 启动瞬间让位：别干扰 JVM 的热身
                    if (LaunchPreload.IsLaunching)
                        return;
                    try
                    {
                        var info = new FileInfo(file);
                        if (!info.Exists || info.Length == 0) continue;
                        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite, window, FileOptions.SequentialScan);
                        // The launch check also runs after every 1 MiB block, so a large file read
                        // stops early too.
                        while (fs.Read(buffer, 0, buffer.Length) > 0)
                        {
                            if (LaunchPreload.IsLaunching)
                                return;
                        }
                        // Missing and zero-length files are skipped and do not count toward the
                        // budget.
                        warmed += info.Length;
                    }
                    catch { }
                }
            }
            catch
            {
                CacheWarmMarks.TryRemove(key, out _);
            }
        });
    }

    /// <summary>
    /// Collects native jars from two layouts. Older libraries name a Windows classifier under
    /// "natives", with ${arch} replaced by 64 or 32 to match this process. Newer libraries list the
    /// natives jar as a normal artifact, recognized by IsWindowsNatives.
    /// </summary>
    private static List<(string jar, string subDir)> CollectNativeJars(List<JsonNode> chain)
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? jar, string? sub)
        {
            if (string.IsNullOrWhiteSpace(jar)) return;
            // Pairs are deduplicated on jar plus subfolder, ignoring case, so the same jar with
            // two subfolders is kept twice.
            string k = jar + "|" + sub;
            if (!seen.Add(k)) return;
            list.Add((jar, sub ?? ""));
        }

        foreach (JsonNode node in chain)
        {
            if (node["libraries"] is not JsonArray arr) continue;
            foreach (JsonNode lib in arr)
            {
                if (!GameInstaller.RulesAllow(lib["rules"])) continue;

                string? nativesClassifier = lib["natives"]?["windows"]?.ToString();
                if (!string.IsNullOrWhiteSpace(nativesClassifier))
                {
                    nativesClassifier = nativesClassifier.Replace("${arch}", Environment.Is64BitProcess ? "64" : "32");
                    var classifierPath = lib["downloads"]?["classifiers"]?[nativesClassifier]?["path"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(classifierPath))
                    {
                        string? resolved = GameInstaller.SafeLibraryPath(classifierPath);
                        if (resolved != null && !GameInstaller.IsForeignArchNatives(resolved))
                            Add(resolved, GameInstaller.NativeSubdir(classifierPath));
                    }
                }

                var artifactPath = lib["downloads"]?["artifact"]?["path"]?.ToString();
                if (!string.IsNullOrWhiteSpace(artifactPath))
                {
                    string? resolved = GameInstaller.SafeLibraryPath(artifactPath);
                    if (resolved != null && GameInstaller.IsWindowsNatives(resolved))
                        Add(resolved, GameInstaller.NativeSubdir(resolved));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Extracts each native jar unless the stored signature matches and the manifest still checks
    /// out.
    /// </summary>
    private static void EnsureNatives(string nativesDir, List<(string jar, string subDir)> jars)
    {
        Directory.CreateDirectory(nativesDir);
        string stampPath = Path.Combine(nativesDir, NativesStampName);
        string manifestPath = Path.Combine(nativesDir, NativesManifestName);

        // An empty list writes an empty manifest and the stamp "none", which is also what
        // NativeSignature returns for no jars, so the next readiness check passes.
        if (jars.Count == 0)
        {
            File.WriteAllLines(manifestPath, Array.Empty<string>(), new UTF8Encoding(false));
            File.WriteAllText(stampPath, "none");
            return;
        }

        string sig = NativeSignature(jars);
        try
        {
            if (File.Exists(stampPath)
                && File.ReadAllText(stampPath).Trim() == sig
                && NativesManifestReady(nativesDir))
                return;
        }
        catch { }

        var created = new List<string>();
        // ExtractNatives returns the files it wrote, and only those go into the manifest.
        foreach (var (jar, subDir) in jars)
            created.AddRange(GameInstaller.ExtractNatives(jar, nativesDir, subDir));

        WriteNativesManifest(nativesDir, manifestPath, created);
        // The stamp is written only after every extraction and the manifest have succeeded.
        File.WriteAllText(stampPath, sig);
    }

    /// <summary>
    /// SHA-256 hex of one line per jar, "path|length|ticks|subdir", sorted by path then subfolder,
    /// ignoring case. List order does not matter, but a replaced or touched jar changes the result.
    /// </summary>
    private static string NativeSignature(List<(string jar, string subDir)> jars)
    {
        if (jars.Count == 0) return "none";
        var parts = new StringBuilder();
        foreach (var (jar, sub) in jars.OrderBy(j => j.jar, StringComparer.OrdinalIgnoreCase)
                                       .ThenBy(j => j.subDir, StringComparer.OrdinalIgnoreCase))
        {
            var fi = new FileInfo(jar);
            parts.Append(jar).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks)
                 .Append('|').Append(sub).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parts.ToString())));
    }

    private static void WriteNativesManifest(string nativesDir, string manifestPath, IEnumerable<string> files)
    {
        // Each row is a path relative to the natives folder plus the file size, for example
        // "lwjgl.dll|123456". Rooted paths and paths containing a ".." segment are dropped, and
        // duplicates (ignoring case) are kept once.
        string[] rows = files
            .Where(File.Exists)
            .Select(path => Path.GetRelativePath(nativesDir, Path.GetFullPath(path)))
            .Where(rel => !Path.IsPathRooted(rel)
                && !rel.Split(Path.DirectorySeparatorChar).Contains(".."))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(rel =>
            {
                string full = Path.Combine(nativesDir, rel);
                var fi = new FileInfo(full);
                return $"{rel}|{fi.Length}";
            })
            .ToArray();
        File.WriteAllLines(manifestPath, rows, new UTF8Encoding(false));
    }

    /// <summary>
    /// Blank rows are skipped. Any malformed row, path escaping the folder, missing file or size
    /// mismatch makes the whole manifest not ready.
    /// </summary>
    private static bool NativesManifestReady(string nativesDir)
    {
        try
        {
            string manifestPath = Path.Combine(nativesDir, NativesManifestName);
            if (!File.Exists(manifestPath))
                return false;
            string rootFull = Path.GetFullPath(nativesDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string row in File.ReadAllLines(manifestPath))
            {
                if (string.IsNullOrWhiteSpace(row)) continue;
                // The last '|' separates the path from the size. A cut of 0 or less rejects rows
                // with no separator or an empty path.
                int cut = row.LastIndexOf('|');
                if (cut <= 0) return false;
                string rel = row[..cut];
                if (Path.IsPathRooted(rel) || rel.Split(Path.DirectorySeparatorChar).Contains(".."))
                    return false;
                if (!long.TryParse(row[(cut + 1)..], out long expected))
                    return false;
                string full = Path.GetFullPath(Path.Combine(nativesDir, rel));
                // rootFull ends with a separator, so a sibling folder such as "natives2" fails the
                // prefix test.
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    return false;
                var fi = new FileInfo(full);
                if (!fi.Exists || fi.Length != expected)
                    return false;
            }
            return true;
        }
        catch { return false; }
    }

    // ---------- JSON ----------

    private sealed class ChainEntry
    {
        /// <summary>
        /// Parallel lists: index i of Paths, Ticks and Nodes all describe the same chain file.
        /// </summary>
        public List<string> Paths = new();
        public List<long> Ticks = new();
        public List<JsonNode> Nodes = new();
    }

    /// <summary>
    /// Follows inheritsFrom upward from the requested version and returns nodes child first. A
    /// cached chain is returned as the same list instance while all file times still match.
    /// </summary>
    public static List<JsonNode> LoadChain(string id)
    {
        if (ChainCache.TryGetValue(id, out ChainEntry? cached) && cached != null && ChainValid(cached))
            return cached.Nodes;

        var chain = new List<JsonNode>();
        var paths = new List<string>();
        var ticks = new List<long>();
        string? cur = id;
        int guard = 0;

        // At most 8 files are read; a longer chain is cut off without an error.
        while (!string.IsNullOrWhiteSpace(cur) && guard++ < 8)
        {
            if (!DataPaths.IsSafeId(cur))
                throw new InvalidOperationException("版本标识包含非法字符，已拒绝启动。");
            string json = Path.Combine(DataPaths.Versions, cur, cur + ".json");
            if (!File.Exists(json))
                throw new InvalidOperationException("缺少版本文件：" + cur + ".json");

            // Parse errors propagate to the caller.
            var node = JsonNode.Parse(File.ReadAllText(json))!;
            chain.Add(node);
            paths.Add(json);
            ticks.Add(File.GetLastWriteTimeUtc(json).Ticks);
            cur = node["inheritsFrom"]?.ToString();
        }

        ChainCache[id] = new ChainEntry { Paths = paths, Ticks = ticks, Nodes = chain };
        return chain;
    }

    /// <summary>
    /// Any missing file, changed write time or read error invalidates the entry.
    /// </summary>
    private static bool ChainValid(ChainEntry entry)
    {
        for (int i = 0; i < entry.Paths.Count; i++)
        {
            try
            {
                if (!File.Exists(entry.Paths[i]))
                    return false;
                if (File.GetLastWriteTimeUtc(entry.Paths[i]).Ticks != entry.Ticks[i])
                    return false;
            }
            catch
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The path comes from the node's "id" field, not from the folder the file was loaded from. An
    /// unsafe id maps to a fixed "__invalid__" path instead.
    /// </summary>
    private static string VersionJsonPath(JsonNode node)
    {
        string nodeId = node["id"]?.ToString() ?? "";
        if (!DataPaths.IsSafeId(nodeId))
            return Path.Combine(DataPaths.Versions, "__invalid__", "__invalid__.json");
        return Path.Combine(DataPaths.Versions, nodeId, nodeId + ".json");
    }

    /// <summary>
    /// Returns the first node without inheritsFrom. If the chain was cut off at 8 nodes, the last
    /// node's id is used instead.
    /// </summary>
    private static string FindVanillaProvider(List<JsonNode> chain)
    {
        foreach (JsonNode n in chain)
        {
            // 没有继承父版本的节点才是 vanilla 客户端提供者
            if (n["inheritsFrom"] == null)
                return n["id"]?.ToString() ?? "";
        }
        return chain[^1]["id"]?.ToString() ?? "";
    }

    /// <summary>
    /// Concatenates one section of "arguments" from every node, child first. Plain strings are
    /// taken as they are. Objects are kept only if their rules allow, and their value may be a
    /// single string or an array. Blank entries are dropped.
    /// </summary>
    private static List<string> CollectArguments(List<JsonNode> chain, string section)
    {
        var list = new List<string>();
        foreach (JsonNode node in chain)
        {
            if (node["arguments"]?[section] is not JsonArray arr) continue;
            foreach (JsonNode item in arr)
            {
                if (item is not JsonObject obj)
                {
                    AddIfNotBlank(list, item?.ToString());
                    continue;
                }
                if (!GameInstaller.RulesAllow(obj["rules"])) continue;
                JsonNode? value = obj["value"];
                if (value is JsonArray values)
                {
                    foreach (JsonNode? v in values)
                        AddIfNotBlank(list, v?.ToString());
                }
                else
                {
                    AddIfNotBlank(list, value?.ToString());
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Modern game templates are used if any node has them. Otherwise the first non-blank legacy
    /// string is split and substituted. Returns an empty list if neither exists.
    /// </summary>
    private static List<string> CollectGameArguments(List<JsonNode> chain, Dictionary<string, string> values)
    {
        var list = new List<string>();
        List<string> raw = CollectArguments(chain, "game");
        if (raw.Count > 0)
        {
            foreach (string str in raw)
                list.Add(Substitute(str, values));
            return list;
        }
        string? legacy = chain.Select(n => n["minecraftArguments"]?.ToString())
                             .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            foreach (string str in SplitArgs(legacy))
                list.Add(Substitute(str, values));
        }
        return list;
    }

    private static void AddIfNotBlank(List<string> list, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            list.Add(value);
    }

    /// <summary>
    /// Example: "--gameDir ${game_directory}" with game_directory "C:\g" becomes "--gameDir C:\g".
    /// A placeholder not in PlaceholderKeys, such as "${foo}" in "--x ${foo}", is then removed,
    /// leaving "--x ".
    /// </summary>
    private static string Substitute(string input, Dictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(input)) return input;
        foreach (string key in PlaceholderKeys)
        {
            string repl = values.TryGetValue(key, out string? v) ? v : "";
            input = input.Replace("${" + key + "}", repl);
        }
        if (input.Contains("${"))
            input = Regex.Replace(input, @"\$\{[^}]+\}", "");
        return input;
    }

    /// <summary>
    /// There is no escape handling; every double quote toggles quoting. For example, -Xss1M
    /// "-Dname=a b" gives ["-Xss1M", "-Dname=a b"], and an empty quoted pair yields nothing.
    /// </summary>
    public static List<string> SplitArgs(string line)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool inQuote = false;
        foreach (char c in line)
        {
            if (c == '"') { inQuote = !inQuote; continue; }
            if (char.IsWhiteSpace(c) && !inQuote)
            {
                if (sb.Length > 0) { list.Add(sb.ToString()); sb.Clear(); }
                continue;
            }
            sb.Append(c);
        }
        if (sb.Length > 0) list.Add(sb.ToString());
        return list;
    }

    /// <summary>
    /// Converts a Maven coordinate to a repository path; fewer than three parts gives null.
    /// "org.lwjgl:lwjgl:3.3.1:natives-windows" becomes
    /// "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar", and parts after the fourth are
    /// ignored.
    /// </summary>
    private static string? NameToPath(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var p = name.Split(':');
        if (p.Length < 3) return null;
        var group = p[0].Replace('.', '/');
        var artifact = p[1];
        var version = p[2];
        var cls = p.Length > 3 ? "-" + p[3] : "";
        return $"{group}/{artifact}/{version}/{artifact}-{version}{cls}.jar";
    }

    private static string RedactCommandLine(string line, LaunchOptions o)
    {
        // The placeholder token "0" is left alone, because replacing it would rewrite every 0
        // digit in the command line.
        if (!string.IsNullOrWhiteSpace(o.AccessToken) && o.AccessToken != "0")
            line = line.Replace(o.AccessToken!, "***", StringComparison.Ordinal);
        return line;
    }

    /// <summary>
    /// Used only for the displayed command line; the process receives its arguments unquoted
    /// through ArgumentList.
    /// </summary>
    private static string Quote(string arg) => arg.Contains(' ') ? "\"" + arg + "\"" : arg;

    /// <summary>
    /// The same name always yields the same UUID, because it comes from the MD5 hash of
    /// "OfflinePlayer:" followed by the name.
    /// </summary>
    public static string OfflineUuid(string name)
    {
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // v3 UUID
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
        // Sets byte 8's top two bits to 10, after byte 6's high nibble was forced to 3.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        var s = Convert.ToHexString(hash).ToLowerInvariant();
        // The 32 hex digits are split into groups of 8-4-4-4-12.
        return $"{s[..8]}-{s.Substring(8, 4)}-{s.Substring(12, 4)}-{s.Substring(16, 4)}-{s[20..]}";
    }

    /// <summary>
    /// Any colon counts as a port, so "host:25570" stays as it is and "localhost" becomes
    /// "localhost:25565".
    /// </summary>
    private static string WithDefaultPort(string address)
    {
        if (address.Contains(':')) return address;
        return address + ":25565";
    }

    private static bool SupportsQuickPlay(List<JsonNode> chain)
    {
        // Uses the last id in the chain that starts with digits.digits, which is the most distant
        // such ancestor. "1.20.1" gives 1 and 20, so true; "1.19.4" gives false; no numeric id
        // gives false.
        Match m = Regex.Match(chain.Select(n => n["id"]?.ToString() ?? "").LastOrDefault(id => Regex.IsMatch(id, @"^\d+\.\d+")) ?? "", @"^(\d+)\.(\d+)");
        if (!m.Success) return false;
        int major = int.Parse(m.Groups[1].Value), minor = int.Parse(m.Groups[2].Value);
        return major > 1 || (major == 1 && minor >= 20);
    }

    /// <summary>
    /// Serialized as bravelio-plan.json, so every settable property here is part of that file.
    /// </summary>
    public sealed class VersionPlan
    {
        public List<string> ChainPaths { get; set; } = new();
        public List<long> ChainTicks { get; set; } = new();
        public string ClientJar { get; set; } = "";
        public string Classpath { get; set; } = "";
        public string MainClass { get; set; } = "net.minecraft.client.main.Main";
        public string AssetIndex { get; set; } = "legacy";
        public string VersionType { get; set; } = "release";
        public int RequiredJava { get; set; }
        public bool QuickPlay { get; set; }
        public List<string> JvmTemplates { get; set; } = new();
        public List<string> GameTemplates { get; set; } = new();
        public string LegacyGameArgs { get; set; } = "";

        /// <summary>
        /// A plan is usable only if all of these hold: the chain files exist with their recorded
        /// times, the classpath and client jar are set, every classpath entry exists, and no entry
        /// is a foreign-architecture native jar.
        /// </summary>
        public bool IsValid()
        {
            if (ChainPaths.Count == 0 || ChainPaths.Count != ChainTicks.Count)
                return false;
            for (int i = 0; i < ChainPaths.Count; i++)
            {
                try
                {
                    if (!File.Exists(ChainPaths[i]))
                        return false;
                    if (File.GetLastWriteTimeUtc(ChainPaths[i]).Ticks != ChainTicks[i])
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(Classpath) || string.IsNullOrWhiteSpace(ClientJar))
                return false;
            foreach (string jar in Classpath.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!File.Exists(jar))
                    return false;
                if (GameInstaller.IsForeignArchNatives(jar))
                    return false;
            }
            return File.Exists(ClientJar);
        }
    }

    /// <summary>
    /// Returns 0 on any failure, including an unsafe or uninstalled version, and ResolveJava treats
    /// 0 as no requirement.
    /// </summary>
    public static int RequiredJavaMajor(string versionId)
    {
        try { return GetPlan(versionId).RequiredJava; }
        catch { return 0; }
    }

    /// <summary>
    /// The preferred java.exe is used if it meets the requirement; knownMajor lets it pass without
    /// probing. Otherwise the lowest major version that meets the requirement is chosen among the
    /// preferred and scanned runtimes. For example, with required 17 and candidates 8, 21 and 17,
    /// the result is 17.
    /// </summary>
    public static string ResolveJava(string? preferred, int required, int knownMajor = 0)
    {
        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred) && required > 0)
        {
            if (knownMajor >= required)
                return preferred;
            if (JavaScanner.MajorVersion(preferred) >= required)
                return preferred;
        }

        var candidates = new List<(string exe, int major)>();
        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred))
            candidates.Add((preferred, JavaScanner.MajorVersion(preferred)));

        foreach (JavaScanner.JavaRuntime rt in JavaScanner.Scan())
        {
            string exe = Path.Combine(rt.Path, "bin", "java.exe");
            if (File.Exists(exe) && !candidates.Any(c => c.exe.Equals(exe, StringComparison.OrdinalIgnoreCase)))
                candidates.Add((exe, JavaScanner.MajorFromVersion(rt.Version)));
        }

        if (candidates.Count == 0)
            throw new InvalidOperationException("未找到可用的 Java，请在设置里指定 java.exe");

        // With no requirement, the first candidate wins, which is the preferred path whenever that
        // file exists.
        if (required <= 0)
            return candidates[0].exe;

        (string? chosen, _) = candidates.Where(c => c.major >= required).OrderBy(c => c.major).FirstOrDefault();
        if (chosen != null) return chosen;

        throw new InvalidOperationException($"该版本需要 Java {required} 及以上，本机 Java 版本过低，请安装后再启动");
    }
}

/// <summary>一次游戏启动的参数。</summary>
public class LaunchOptions
{
    public string VersionId { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string Uuid { get; set; } = "";
    /// <summary>
    /// Null or "0" means no real token. Launch then passes "0" as the token and "-" as the session.
    /// </summary>
    public string? AccessToken { get; set; }
    public string ClientId { get; set; } = "";
    public string Xuid { get; set; } = "";
    public string UserType { get; set; } = "";
    /// <summary>
    /// Working directory of the game process and the value of the game_directory placeholder.
    /// </summary>
    public string GameDir { get; set; } = "";
    /// <summary>
    /// Launch clamps this to the range 512 through physical memory minus 1024 MB and writes the
    /// clamped value back.
    /// </summary>
    public int MemoryMb { get; set; } = 2048;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Fullscreen { get; set; }
    public string JvmArgs { get; set; } = "";
    /// <summary>
    /// The preferred java.exe. It is replaced by a scanned runtime when its major version is below
    /// the requirement.
    /// </summary>
    public string? JavaPath { get; set; }
    /// <summary>
    /// Major version of JavaPath, if already known. When it meets the requirement, ResolveJava
    /// skips probing that runtime.
    /// </summary>
    public int JavaMajor { get; set; }
    public string ServerAddress { get; set; } = "";
    /// <summary>
    /// Takes effect only with a non-blank ServerAddress and a version that supports quick play.
    /// </summary>
    public bool AutoConnect { get; set; }
}
