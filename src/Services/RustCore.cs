/*
 * Wraps the exports of the native bravelio_core library: download planning, downloading with
 * progress, Java scanning, launch arguments, ban checks, announcement fingerprints and update
 * verification. The static constructor registers a resolver that copies the embedded DLL into the
 * local application data folder and loads it from there. Initialize should run first, because it
 * probes the version and sets Available and Enabled. Most exports return a pointer to UTF-8 JSON
 * in an envelope: CallText copies and frees the text, CallNode checks "ok" and returns "data" or
 * throws RustCoreException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace GarvoLor.Services;

/// <summary>
/// Downloaded, Skipped and Bytes come from the native "downloaded", "skipped" and "bytes" fields;
/// each failure is already formatted as text.
/// </summary>
public sealed record RustDownloadReport(int Downloaded, int Skipped, long Bytes, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// True only when the list is empty; the counts play no part.
    /// </summary>
    public bool IsClean => Failures.Count == 0;
}

/// <summary>One file of a native download plan: where it comes from, where it goes and its SHA1.</summary>
public sealed record RustPlanFile(string Url, string Path, string Sha1, long Size, string Label);

/// <summary>A finished file reported by the native downloader; Bytes is what it transferred.</summary>
public sealed record RustDownloadProgress(string Label, string Path, long Bytes, long Size);

/// <summary>A call into bravelio_core that returned no result or an explicit failure.</summary>
public sealed class RustCoreException : Exception
{
    public RustCoreException(string message) : base(message)
    {
    }
}

public static class RustCore
{
    private const string Dll = "bravelio_core";
    private const string DllResource = "GarvoLor.libs.bravelio_core.dll";

    /// <summary>
    /// json points to UTF-8 text owned by the native side; user is passed back unchanged, and
    /// Download always passes zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ProgressCallback(nint json, nint user);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_version();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_plan_build([MarshalAs(UnmanagedType.LPUTF8Str)] string versionJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string outDir, [MarshalAs(UnmanagedType.LPUTF8Str)] string storeDir);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_plan_missing([MarshalAs(UnmanagedType.LPUTF8Str)] string planJson);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_download_run_with_progress([MarshalAs(UnmanagedType.LPUTF8Str)] string planJson, uint concurrency, ProgressCallback callback, nint user);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_java_scan([MarshalAs(UnmanagedType.LPUTF8Str)] string candidatesJson);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_launch_args([MarshalAs(UnmanagedType.LPUTF8Str)] string specJson);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_check_ban([MarshalAs(UnmanagedType.LPUTF8Str)] string listJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string player, long now);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_announcement_fingerprint([MarshalAs(UnmanagedType.LPUTF8Str)] string announcementJson);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint bravelio_core_verify_update([MarshalAs(UnmanagedType.LPUTF8Str)] string version, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, [MarshalAs(UnmanagedType.LPUTF8Str)] string sha256, [MarshalAs(UnmanagedType.LPUTF8Str)] string signatureBase64, [MarshalAs(UnmanagedType.LPUTF8Str)] string publicKeyPem);
    /// <summary>
    /// Every non-zero pointer returned by the exports above must come back here; CallText does this
    /// after copying the text.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void bravelio_core_free(nint pointer);

    /// <summary>
    /// Stays empty until Initialize gets a non-empty version from the library.
    /// </summary>
    public static string Version { get; private set; } = "";

    static RustCore()
    {
        // The runtime calls this resolver for the library names of this assembly's DllImports;
        // returning zero falls back to the normal search.
        NativeLibrary.SetDllImportResolver(
            typeof(RustCore).Assembly,
            (name, assembly, searchPath) =>
            {
                // 只托管 bravelio_core；其余 P/Invoke（如 DwmSetWindowAttribute）
                // 必须返回 Zero 交由运行时按原约定搜索。
                if (!string.Equals(name, Dll, StringComparison.OrdinalIgnoreCase))
                {
                    return nint.Zero;
                }
                try
                {
                    // 在启动器数据目录下放一份私有拷贝（版本号入名，覆盖更新不会锁旧文件），
                    // 解压用的临时文件 ProcessId 入名，规避两个进程同名 `.tmp` 互相覆盖。
                    var nativeDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoLor", "native");
                    System.IO.Directory.CreateDirectory(nativeDir);
                    var path = System.IO.Path.Combine(nativeDir, "bravelio_core-1.4.0.dll");
                    // Extraction happens only when the copy is missing or zero bytes long; a
                    // non-empty file already there is loaded as is.
                    if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
                    {
                        using var stream = assembly.GetManifestResourceStream(DllResource);
                        if (stream is null)
                        {
                            return nint.Zero;
                        }
                        // The full copy goes to a temporary file first and is then moved over the
                        // target, so the final path never holds a partly written DLL.
                        var temp = path + "." + Environment.ProcessId + ".tmp";
                        using (var output = System.IO.File.Create(temp))
                        {
                            stream.CopyTo(output);
                        }
                        System.IO.File.Move(temp, path, true);
                    }
                    return NativeLibrary.Load(path);
                }
                catch
                {
                    // Any failure, including NativeLibrary.Load throwing, falls back to the
                    // default search; if that fails too, the first call throws
                    // DllNotFoundException, which Initialize catches.
                    return nint.Zero;
                }
            });
    }

    /// <summary>
    /// Enabled also requires the UseRustCore setting; Available only means the library answered
    /// with a version.
    /// </summary>
    public static bool Enabled { get; private set; }
    public static bool Available { get; private set; }

    public static void Initialize(LauncherSettings settings)
    {
        try
        {
            // The first native call is what triggers the resolver; null or missing data turns into
            // an empty version, so Available becomes false.
            Version = CallNode(bravelio_core_version())?.ToString() ?? "";
            Available = Version.Length > 0;
        }
        catch (Exception error) when (error is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            Available = false;
            Version = "";
            Log("加载 bravelio_core.dll 失败：" + error.Message);
        }
        // A null settings object leaves the core disabled even when it is available.
        Enabled = Available && (settings?.UseRustCore ?? false);
        if (Enabled)
        {
            Log($"Rust 下载器已启用（bravelio-core {Version}）");
        }
    }

    public static JsonObject PlanBuild(string versionJsonPath, string outDir, string storeDir) =>
        CallData(bravelio_core_plan_build(versionJsonPath, outDir, storeDir));

    public static JsonObject PlanMissing(string planJson) =>
        CallData(bravelio_core_plan_missing(planJson));

    /// <summary>
    /// Sends {"files":[...]} with one object per plan entry and blocks until the native run
    /// returns; progress arrives through the callback.
    /// </summary>
    public static RustDownloadReport Download(IReadOnlyList<RustPlanFile> files, int concurrency, Action<RustDownloadProgress>? onProgress, CancellationToken ct)
    {
        var plan = new JsonArray();
        foreach (var file in files)
        {
            plan.Add(new JsonObject
            {
                ["url"] = file.Url,
                ["path"] = file.Path,
                ["sha1"] = file.Sha1,
                ["size"] = file.Size,
                ["label"] = file.Label,
            });
        }
        var request = new JsonObject { ["files"] = plan }.ToJsonString();
        // Exceptions are swallowed here so that none propagates into native code; the token only
        // silences progress reports and is not passed to the native call.
        ProgressCallback callback = (nint json, nint _) =>
        {
            try
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                // This pointer is not freed here, unlike the results that go through CallText.
                var text = Marshal.PtrToStringUTF8(json);
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                // AsObject throws on non-object JSON, and the empty catch below then drops that
                // progress event.
                var node = JsonNode.Parse(text)?.AsObject();
                if (node is null)
                {
                    return;
                }
                onProgress?.Invoke(new RustDownloadProgress(
                    node["label"]?.ToString() ?? "",
                    node["path"]?.ToString() ?? "",
                    node["bytes"]?.GetValue<long>() ?? 0,
                    node["size"]?.GetValue<long>() ?? 0));
            }
            catch
            {
            }
        };
        try
        {
            // Concurrency is clamped to at least one, so 0 or -3 becomes 1 and 8 stays 8.
            var data = CallData(bravelio_core_download_run_with_progress(request, (uint)Math.Max(1, concurrency), callback, nint.Zero));
            var failures = new List<string>();
            if (data["failures"] is JsonArray array)
            {
                foreach (var node in array)
                {
                    var target = node?["target"]?.ToString() ?? "";
                    var error = node?["error"]?.ToString() ?? "";
                    // An entry with target "a.jar" and error "timeout" becomes "a.jar：timeout";
                    // without a target only the error text is kept.
                    failures.Add(string.IsNullOrEmpty(target) ? error : $"{target}：{error}");
                }
            }
            return new RustDownloadReport(
                data["downloaded"]?.GetValue<int>() ?? 0,
                data["skipped"]?.GetValue<int>() ?? 0,
                data["bytes"]?.GetValue<long>() ?? 0,
                failures);
        }
        finally
        {
            // Keeps the delegate reachable until the native run has returned, so the collector
            // cannot free it while native code may still call it.
            GC.KeepAlive(callback);
        }
    }

    public static JsonArray ScanJava(IEnumerable<string> candidates)
    {
        var request = new JsonArray();
        foreach (var candidate in candidates)
        {
            request.Add(candidate);
        }
        // A zero pointer, null data or non-array data all produce an empty array.
        return CallNode(bravelio_core_java_scan(request.ToJsonString())) as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// Returns the "args" array from data, or an empty array when it is missing or not an array.
    /// </summary>
    public static JsonArray LaunchArgs(string specJson) => CallData(bravelio_core_launch_args(specJson))["args"] as JsonArray ?? new JsonArray();

    public static JsonNode? CheckBan(string listJson, string player, long now) => CallNode(bravelio_core_check_ban(listJson, player, now));
    /// <summary>
    /// Goes through CallText directly, so the raw returned text is used without the ok check; a
    /// zero pointer gives an empty string.
    /// </summary>
    public static string Fingerprint(string announcementJson) => CallText(bravelio_core_announcement_fingerprint(announcementJson)) ?? "";
    public static JsonNode? VerifyUpdate(string version, string url, string sha256, string signatureBase64, string publicKeyPem) => CallNode(bravelio_core_verify_update(version, url, sha256, signatureBase64, publicKeyPem));

    /// <summary>
    /// A zero pointer becomes "{}", which has no "ok" field and so throws with the generic failure
    /// message; "ok" must be exactly true, and a result without "data" returns null.
    /// </summary>
    private static JsonNode? CallNode(nint pointer)
    {
        var text = CallText(pointer) ?? "{}";
        // Text that parses to JSON null throws the empty-JSON error; a top-level array makes
        // AsObject throw InvalidOperationException.
        var root = JsonNode.Parse(text)?.AsObject() ?? throw new RustCoreException("bravelio-core 返回了空 JSON");
        if (root["ok"]?.GetValue<bool>() != true)
        {
            throw new RustCoreException(root["message"]?.ToString() ?? "bravelio-core 调用失败");
        }
        return root["data"];
    }

    /// <summary>
    /// Missing or non-object data becomes an empty object, so the callers' field lookups simply
    /// return null.
    /// </summary>
    private static JsonObject CallData(nint pointer) => CallNode(pointer) as JsonObject ?? new JsonObject();

    /// <summary>
    /// The text is copied before the finally block frees the pointer, and the free also runs if the
    /// conversion throws.
    /// </summary>
    private static string? CallText(nint pointer)
    {
        if (pointer == nint.Zero)
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUTF8(pointer);
        }
        finally
        {
            bravelio_core_free(pointer);
        }
    }

    /// <summary>
    /// Each line starts with a sortable local timestamp; any I/O error is ignored so logging never
    /// breaks a call.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataPaths.Logs);
            System.IO.File.AppendAllText(System.IO.Path.Combine(DataPaths.Logs, "rust-core.log"), $"{DateTime.Now:s} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
