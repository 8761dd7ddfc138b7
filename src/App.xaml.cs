/*
 * Starts the launcher and keeps it to one running copy per session. Unhandled errors from the UI
 * thread, the AppDomain and unobserved tasks are written to a size-capped crash log, and an
 * embedded Accessibility assembly is supplied when the runtime cannot find it. Startup takes a
 * named mutex; a second copy brings the first copy's window forward and exits, unless it was
 * started with --restart and the old copy frees the mutex in time. Then settings, the native core
 * and the theme are set up, the main window is shown and the agreement is asked for. Environment
 * variables can queue self-tests and screenshot runs that end by shutting the app down.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GarvoLor.Models;
using GarvoLor.Services;
using GarvoLor.Views;

namespace GarvoLor;

public partial class App : Application
{
    /// <summary>
    /// Written into every crash log entry, so each trace shows which build produced it.
    /// </summary>
    public const string AppVersion = "1.4.0";

    /// <summary>
    /// Serializes crash log writes, because the three handlers can fire on different threads at the
    /// same moment.
    /// </summary>
    private static readonly object CrashLogGate = new();

    public App()
    {
        // The first two UI exceptions are logged, shown in a message box and marked handled so the
        // app keeps running. Interlocked.Increment returns 1 and then 2 for those, and 3 for the
        // third, which passes the check below.
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("UI", args.Exception);
            if (Interlocked.Increment(ref _uiCrashCount) > 2)
            {
                // After repeated UI exceptions the exception is let through
                // instead of being swallowed here forever.
                args.Handled = false;
                return;
            }

            // Showing a dialog while the UI is in a bad state can throw too, and an exception
            // escaping this handler would end the app, so it is swallowed.
            try
            {
                MessageBox.Show(
                    "启动器遇到了一个问题，已记录到日志：\n" + CrashLogPath + "\n\n" +
                    args.Exception.Message + "\n\n如果界面显示不正常，请重启启动器。",
                    "星野启动器", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
            }
            args.Handled = true;
        };
        // Only logs, since this event cannot stop the process from ending. ExceptionObject need
        // not be an Exception; the cast then yields null and LogCrash writes its placeholder text.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash("AppDomain", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash("Task", args.Exception);
            // Marks the task exception as observed once it has been logged, so it is not raised
            // again at finalization.
            args.SetObserved();
        };

        // The Accessibility assembly is embedded and served on demand when the
        // runtime asks for it.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            // args.Name is a full display name such as "Accessibility, Version=..., Culture=...".
            // The trailing comma matches the simple name exactly, so a name that only starts with
            // "Accessibility" is not served. Returning null hands the request back to the
            // runtime's normal failure path.
            if (!args.Name.StartsWith("Accessibility,", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                // The name must match the embedded manifest resource exactly. A missing resource
                // gives null rather than an exception.
                using var stream = typeof(App).Assembly.GetManifestResourceStream("GarvoLor.Assets.Accessibility.dll");
                if (stream is null)
                {
                    return null;
                }
                // The buffer is sized from the stream length. ReadExactly throws if fewer bytes
                // arrive, and the catch below turns that into a null result.
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                return System.Reflection.Assembly.Load(bytes);
            }
            catch
            {
                return null;
            }
        };
    }

    /// <summary>
    /// Falls back to a file in the temp folder when resolving DataPaths.Logs throws, so crashes
    /// that happen before data paths work still get logged.
    /// </summary>
    private static string CrashLogPath
    {
        get
        {
            try
            {
                return Path.Combine(DataPaths.Logs, "crash.log");
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "bravelio-crash.log");
            }
        }
    }

    /// <summary>
    /// Builds one entry from the time, the source tag, AppVersion and the exception text, then
    /// appends it to the log. Everything runs inside a catch-all, so logging never throws out of an
    /// exception handler.
    /// </summary>
    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source} v{AppVersion}{Environment.NewLine}" +
                        $"{ex?.ToString() ?? "(no exception object)"}{Environment.NewLine}{Environment.NewLine}";
            // Path lookup, size check and write all happen under the lock. Without it, two threads
            // could both see an oversized file and overwrite each other's entries.
            lock (CrashLogGate)
            {
                var path = CrashLogPath;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var info = new FileInfo(path);
                    // The log is capped near 512 KiB (524288 bytes). A 600 KB file is replaced by
                    // the new entry alone, while a 100 KB file gets the entry appended.
                    if (info.Exists && info.Length > 512 * 1024)
                    {
                        File.WriteAllText(path, entry);
                    }
                    else
                    {
                        File.AppendAllText(path, entry);
                    }
                }
                catch
                {
                    // If the chosen path fails (directory creation, size check or write), the
                    // entry goes to the temp file instead. If that fails as well, the outer catch
                    // drops it.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "bravelio-crash.log"), entry);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Held in a static field for the app's whole lifetime, so the mutex handle stays open and
    /// ownership is kept until exit.
    /// </summary>
    private static Mutex? _singleInstance;
    /// <summary>
    /// True only when this process acquired the mutex. OnExit checks it because releasing a mutex
    /// the thread does not own throws.
    /// </summary>
    private static bool _ownsSingleInstance;
    /// <summary>
    /// ShowWindow command that restores a minimized window before it is brought forward.
    /// </summary>
    private const int SwRestore = 9;
    /// <summary>
    /// Counts UI exceptions for the limit in the dispatcher handler. It is updated with
    /// Interlocked.
    /// </summary>
    private static int _uiCrashCount;

    /// <summary>
    /// Typed access to the running application, cast from Application.Current.
    /// </summary>
    public static App Current => (App)Application.Current;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // Brings the window of the launcher copy that is already running to the front.
    private static void ActivateExistingWindow()
    {
        // Other copies are found by this executable's file name without extension. A copy started
        // from a file with a different name is not found.
        var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        // Tries up to 10 times, 200 ms apart, which is about 2 seconds in total. The other copy's
        // MainWindowHandle stays zero until it has a main window, so an early attempt can find
        // nothing.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                {
                    // Each Process object is disposed, including the one returned from inside the
                    // block.
                    using (process)
                    {
                        // GetProcessesByName also returns the current process, which must not
                        // activate itself.
                        if (process.Id == Environment.ProcessId)
                        {
                            continue;
                        }
                        var handle = process.MainWindowHandle;
                        if (handle == IntPtr.Zero)
                        {
                            continue;
                        }
                        ShowWindow(handle, SwRestore);
                        SetForegroundWindow(handle);
                        return;
                    }
                }
            }
            catch
            {
            }
            // Blocks the calling thread, which is the startup thread when this is called from
            // OnStartup.
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Releases the mutex only if this copy owns it. Errors are ignored so base.OnExit always runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_ownsSingleInstance)
            {
                _singleInstance?.ReleaseMutex();
            }
        }
        catch
        {
        }
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Automation runs skip the single-instance check.
        if (!GarvoLor.MainWindow.IsAutomationMode())
        {
            // The Local\ prefix scopes the mutex to the current session, so each signed-in user
            // can run a copy. Passing false means it is not owned on creation; WaitOne(0) below
            // tries to take it without waiting.
            _singleInstance = new Mutex(false, @"Local\GarvoLor.SingleInstance");
            try
            {
                _ownsSingleInstance = _singleInstance.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner ended without releasing it. The wait
                // still grants ownership, so this copy is treated as the owner.
                _ownsSingleInstance = true;
            }

            // A restart waits for the exiting instance to release the mutex.
            if (!_ownsSingleInstance && e.Args.Any(a => string.Equals(a, "--restart", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    _ownsSingleInstance = _singleInstance.WaitOne(TimeSpan.FromSeconds(10));
                }
                catch (AbandonedMutexException)
                {
                    _ownsSingleInstance = true;
                }
            }

            // Shutdown does not stop this method, so the return keeps a non-owning copy from
            // creating windows or queuing hooks.
            if (!_ownsSingleInstance)
            {
                ActivateExistingWindow();
                Shutdown();
                return;
            }
        }

        // Runs before settings are loaded. RustCore gets the loaded settings, and the theme is
        // applied before MainWindow is constructed.
        UpdateService.CleanupLeftovers();
        var settings = SettingsStore.Load();
        RustCore.Initialize(settings);
        // BRAVELIO_THEME overrides the saved theme.
        var envTheme = Environment.GetEnvironmentVariable("BRAVELIO_THEME");
        ThemeManager.Apply(string.IsNullOrWhiteSpace(envTheme) ? settings.Theme : envTheme);

        var window = new MainWindow();
        // Assigned so Application.MainWindow refers to this window.
        MainWindow = window;
        window.Show();

        // The agreement has to be accepted before the launcher goes on.
        if (!GarvoLor.MainWindow.IsAutomationMode() && !settings.AgreementAccepted)
        {
            // Declining shuts down and returns before any test or screenshot hook is queued.
            // ResumeAfterAgreement runs only on the path where the agreement was just accepted.
            if (!AgreementWindow.Ask(window))
            {
                Shutdown();
                return;
            }
            window.ResumeAfterAgreement();
        }

        // Test hook: with BRAVELIO_TEST_POPUP=1 the launcher opens a tooltip popup and
        // closes it on its own.
        if (Environment.GetEnvironmentVariable("BRAVELIO_TEST_POPUP") == "1")
        {
            // Each hook below is queued at ApplicationIdle, so it starts after pending startup
            // work, and each ends with Shutdown. If several hook variables are set, whichever
            // finishes first ends the app. This one waits 3 s, holds a tooltip open for 600 ms and
            // overwrites its temp log with the result.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(3000);
                var logPath = Path.Combine(Path.GetTempPath(), "bravelio-popup-test.log");
                try
                {
                    var tip = new System.Windows.Controls.ToolTip { Content = "popup ok", PlacementTarget = window, IsOpen = true };
                    await Task.Delay(600);
                    tip.IsOpen = false;
                    File.WriteAllText(logPath, $"{DateTime.Now:HH:mm:ss} popup ok{Environment.NewLine}");
                }
                catch (Exception ex)
                {
                    File.WriteAllText(logPath, $"{DateTime.Now:HH:mm:ss} popup failed: {ex}{Environment.NewLine}");
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Screenshot hook: with BRAVELIO_SHOT_DIALOG=<dir> the launcher opens its modal
        // sub-dialogs (install pack, agreement, ban notice, announcement, Java guide, update
        // prompt) and writes a PNG of each for visual checks.
        var dialogDir = Environment.GetEnvironmentVariable("BRAVELIO_SHOT_DIALOG");
        if (!string.IsNullOrWhiteSpace(dialogDir))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(3000);
                try
                {
                    Directory.CreateDirectory(dialogDir);

                    // Shows the window centered and forces a layout pass. The empty Invoke at
                    // Render priority runs only after pending render work has been processed. The
                    // pass is repeated after a blocking 320 ms pause, then the window content is
                    // captured and saved as a PNG.
                    void Shoot(System.Windows.Window w, string name)
                    {
                        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        w.Show();
                        w.UpdateLayout();
                        w.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                        Thread.Sleep(320);
                        w.UpdateLayout();
                        w.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                        // At 96 DPI one device-independent unit is one pixel, and the ceiling
                        // rounds the size up. For example, 480.4 × 300 becomes 481 × 300.
                        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)Math.Ceiling(w.ActualWidth),
                            (int)Math.Ceiling(w.ActualHeight),
                            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        // Only the Content visual is rendered, without window chrome. If Content
                        // is not a Visual, a blank bitmap of the same size is still saved.
                        if (w.Content is System.Windows.Media.Visual visual)
                        {
                            bmp.Render(visual);
                        }
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                        using (var fs = File.Create(Path.Combine(dialogDir, name)))
                        {
                            encoder.Save(fs);
                        }
                        w.Close();
                    }

                    // Sample data fills each dialog. Everything is in one try, so the first
                    // failure skips the remaining shots and goes straight to Shutdown.
                    Shoot(new InstallWindow("26.3", "vanilla", ""), "install.png");
                    Shoot(new AgreementWindow(), "agreement.png");
                    Shoot(new BanNoticeWindow(new BanStatus
                    {
                        Banned = true,
                        Name = "DemoPlayer01",
                        LastSyncAt = DateTime.Now.ToString("o"),
                        Fresh = true,
                        Ban = new BanEntryInfo
                        {
                            Name = "DemoPlayer01",
                            Reason = "使用外挂（飞行、加速）",
                            Source = "Console",
                            Created = DateTime.Now.AddDays(-2).ToString("o"),
                            Permanent = true
                        },
                        Notice = new BanNoticeInfo
                        {
                            Enabled = true,
                            Title = "星野 · 封禁通知",
                            Intro = "你已被星野服务器封禁。如对处罚有疑问，请通过申诉地址提交申诉。",
                            AppealUrl = "https://appeal.server.example",
                            AppealText = "前往申诉"
                        }
                    }), "ban.png");
                    Shoot(new AnnouncementWindow(new AnnouncementInfo
                    {
                        Enabled = true,
                        Title = "周五晚间维护公告",
                        Level = "warning",
                        Body = "为了给大家更稳定的游戏环境，服务器计划于本周五 22:00 至 23:30 进行例行维护。\n\n维护内容：\n· 更新服务端核心到 26.3 最新构建\n· 修复末地传送门偶发失效的问题\n· 调整主城商店部分商品价格\n\n维护期间服务器将无法进入，已在线玩家会在维护前 10 分钟收到游戏内提醒。请提前安排下线时间，避免进度丢失。\n\n维护完成后会在官网和启动器同步开放通知，感谢大家的理解与支持。",
                        LinkText = "查看公告帖",
                        LinkUrl = "https://server.example/news/1",
                        UpdatedAt = DateTime.Now.ToString("o")
                    }), "announcement.png");
                    Shoot(new JavaSetupWindow(25), "javasetup.png");
                    Shoot(new UpdateWindow(new UpdateInfo
                    {
                        LatestVersion = "1.3.0",
                        DownloadUrl = "https://example.com/GarvoLor.exe",
                        ReleaseNotes = "自动下载 exe、覆盖当前版本并重启，更新地址可填任意直链。"
                    }, false, false), "update.png");
                }
                catch
                {
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Microsoft API smoke test: writes the device-code reply to a log.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVELIO_TEST_MSDEVICE")))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(1500);
                var logPath = Path.Combine(Path.GetTempPath(), "bravelio-msdevice-test.log");
                try
                {
                    // Logs the code, verification URI, expiry and polling interval from the real
                    // device-code request. Any failure is logged instead, and the log file is
                    // overwritten either way.
                    var prompt = await MicrosoftAuthService.RequestDeviceCodeAsync();
                    File.WriteAllText(logPath,
                        $"ok code={prompt.UserCode} uri={prompt.VerificationUri} expires={prompt.ExpiresIn} interval={prompt.Interval}{Environment.NewLine}");
                }
                catch (Exception ex)
                {
                    File.WriteAllText(logPath, $"failed: {ex}{Environment.NewLine}");
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Screenshot hook: with BRAVELIO_SHOT_LOGIN=<dir> the launcher renders the
        // Microsoft device-code window to a PNG.
        var loginShotDir = Environment.GetEnvironmentVariable("BRAVELIO_SHOT_LOGIN");
        if (!string.IsNullOrWhiteSpace(loginShotDir))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(3000);
                try
                {
                    Directory.CreateDirectory(loginShotDir);
                    // Mock by default; BRAVELIO_MS_LIVE=1 renders the real dialog instead.
                    if (Environment.GetEnvironmentVariable("BRAVELIO_MS_LIVE") != "1")
                    {
                        Environment.SetEnvironmentVariable("BRAVELIO_MS_MOCK", "1");
                    }
                    var login = new Views.MicrosoftLoginWindow
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    // Uses the same show, layout, render flush and pause sequence as Shoot above,
                    // then saves login.png.
                    login.Show();
                    login.UpdateLayout();
                    login.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                    Thread.Sleep(320);
                    login.UpdateLayout();
                    login.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)Math.Ceiling(login.ActualWidth),
                        (int)Math.Ceiling(login.ActualHeight),
                        96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    if (login.Content is System.Windows.Media.Visual visual)
                    {
                        bmp.Render(visual);
                    }
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    using (var fs = File.Create(Path.Combine(loginShotDir, "login.png")))
                    {
                        encoder.Save(fs);
                    }
                    login.Close();
                }
                catch
                {
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Screenshot hook: with BRAVELIO_SHOT=<dir> the launcher renders its own
        // window to a PNG shortly after starting, so the UI can be checked without a real click.
        var shotDir = Environment.GetEnvironmentVariable("BRAVELIO_SHOT");
        if (!string.IsNullOrWhiteSpace(shotDir))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(4000);
                // Waits 4 s before asking the main window to capture itself. Errors are ignored so
                // Shutdown still runs.
                try { window.CaptureShots(shotDir!); } catch { }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Self-test of the launch flow: with BRAVELIO_TEST_COORDINATOR=<version> the launcher
        // runs the whole launch for that version and later kills the java processes it started.
        var testCoordinator = Environment.GetEnvironmentVariable("BRAVELIO_TEST_COORDINATOR");
        if (!string.IsNullOrWhiteSpace(testCoordinator))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var logPath = Path.Combine(Path.GetTempPath(), "bravelio-self-test.log");
                // Snapshot of java process IDs taken before the launch, so that afterwards only
                // java processes started since then are killed.
                var javaBefore = System.Diagnostics.Process.GetProcessesByName("java").Select(p => p.Id).ToHashSet();
                try
                {
                    // The coordinator test and the install and launch test share this temp log,
                    // and each clears it at start.
                    File.WriteAllText(logPath, "");
                    var testSettings = SettingsStore.Load();
                    testSettings.AgreementAccepted = true;
                    testSettings.GameVersion = testCoordinator;
                    testSettings.AutoConnect = true;
                    var testApi = new ApiClient(ApiClient.DefaultBaseUrl);
                    // Settings are loaded fresh and changed in memory, with the agreement
                    // accepted, the version taken from the variable and auto-connect on, before
                    // running the full launch.
                    var ok = await LaunchCoordinator.LaunchAsync(window, testApi, testSettings);
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} coordinator ok={ok}{Environment.NewLine}");
                    await Task.Delay(15000);
                    foreach (var java in System.Diagnostics.Process.GetProcessesByName("java"))
                    {
                        if (!javaBefore.Contains(java.Id))
                        {
                            try
                            {
                                // After 15 s, each new java process is killed along with its child
                                // processes. A failed kill is skipped silently.
                                java.Kill(true);
                                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} killed java {java.Id}{Environment.NewLine}");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} FAILED: {ex}{Environment.NewLine}");
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Self-test of the modpack pipeline: with BRAVELIO_TEST_MODPACK=<id> the launcher
        // installs that pack from the server config and logs the result.
        var testModpack = Environment.GetEnvironmentVariable("BRAVELIO_TEST_MODPACK");
        if (!string.IsNullOrWhiteSpace(testModpack))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var logPath = Path.Combine(Path.GetTempPath(), "bravelio-modpack-test.log");
                void Log(string line)
                {
                    try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}"); } catch { }
                }
                try
                {
                    File.WriteAllText(logPath, "");
                    Log($"data root = {DataPaths.Root}");
                    var api = new ApiClient(ApiClient.DefaultBaseUrl);
                    var config = await api.GetConfigAsync();
                    // A missing config, Modpacks section or list turns the chain into null and
                    // leads to the not-found path. The first pack whose id matches without regard
                    // to case is used.
                    var pack = config?.Modpacks?.List?
                        .FirstOrDefault(p => string.Equals(p.Id, testModpack, StringComparison.OrdinalIgnoreCase));
                    if (pack is null)
                    {
                        Log($"pack not found in config: {testModpack}");
                        Shutdown();
                        return;
                    }
                    Log($"pack={pack.Id} ver={pack.Version} size={pack.SizeBytes} sha1={pack.Sha1} url={pack.DownloadUrl}");
                    var service = new ModpackService(api);
                    // The Progress object is created on the dispatcher thread, so its callbacks
                    // are posted back there and each stage line is appended in order.
                    var progress = new Progress<ModpackProgress>(p =>
                        Log($"[{p.Stage} {p.Percent:0.0}] {p.Message}"));
                    var start = DateTime.UtcNow;
                    var installed = await service.InstallFullAsync(pack, progress, CancellationToken.None);
                    // Logs the elapsed seconds, the installed version data, which prints as empty
                    // when the result is null, and whether the service now reports the pack ready.
                    Log($"ok {DateTime.UtcNow.Subtract(start).TotalSeconds:0.0}s version={installed?.Version} versionId={installed?.VersionId} ready={service.IsReady(pack.Id)}");
                }
                catch (Exception ex)
                {
                    Log($"FAILED: {ex}");
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // Self-test of the install + launch chain: install the given version,
        // then start the game, stop it after a while and log the launcher log tail.
        var testInstall = Environment.GetEnvironmentVariable("BRAVELIO_TEST_INSTALL");
        var testLaunch = Environment.GetEnvironmentVariable("BRAVELIO_TEST_LAUNCH");
        if (!string.IsNullOrWhiteSpace(testInstall) || !string.IsNullOrWhiteSpace(testLaunch))
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var logPath = Path.Combine(Path.GetTempPath(), "bravelio-self-test.log");
                void Log(string line)
                {
                    try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}"); } catch { }
                }
                try
                {
                    File.WriteAllText(logPath, "");
                    Log($"start test, data root = {DataPaths.Root}");

                    if (!string.IsNullOrWhiteSpace(testInstall))
                    {
                        var progress = new Progress<GameInstallProgress>(p =>
                        {
                            // Logs negative percents, and otherwise only values within 0.5 of a
                            // multiple of 10. For example, 20.3 leaves 0.3 and is logged, 25
                            // leaves 5 and is skipped, and 39.8 leaves 9.8 and is skipped.
                            if (p.Percent < 0 || Math.Abs(p.Percent % 10) < 0.5)
                            {
                                Log($"[install {p.Percent:0}] {p.Stage} {p.Message}");
                            }
                        });
                        var installer = new GameInstaller();
                        // BRAVELIO_TEST_LOADER picks the loader profile to install.
                        var loader = Environment.GetEnvironmentVariable("BRAVELIO_TEST_LOADER") ?? "vanilla";
                        var loaderVersion = loader == "fabric"
                            ? await installer.GetLatestFabricLoaderAsync(testInstall)
                            : "";
                        Log($"loader={loader} {loaderVersion}");
                        // Returns the installed version id. The launch step below uses
                        // BRAVELIO_TEST_LAUNCH, not this id, so the install and launch steps can
                        // be run independently.
                        var id = await installer.EnsureVersionAsync(testInstall, loader, loaderVersion, progress, CancellationToken.None);
                        Log($"install ok: {id}");
                    }

                    if (!string.IsNullOrWhiteSpace(testLaunch))
                    {
                        var options = new LaunchOptions
                        {
                            VersionId = testLaunch,
                            PlayerName = "TestPlayer",
                            GameDir = DataPaths.Root,
                            MemoryMb = 2048,
                            Width = 1280,
                            Height = 720,
                            ServerAddress = "server.example",
                            AutoConnect = true
                        };
                        // Starts the game with fixed test options and returns the process along
                        // with the command line that was used, which is logged.
                        var process = GameLauncher.Launch(options, out var command);
                        Log($"[cmd] {command}");
                        // Gives the game 40 s to start or fail before checking whether it has
                        // exited.
                        await Task.Delay(40000);
                        Log($"hasExited={process.HasExited}{(process.HasExited ? " code=" + process.ExitCode : "")}");
                        if (!process.HasExited)
                        {
                            // Scripted smoke runs must not leave a live game behind.
                            process.Kill(entireProcessTree: true);
                            Log("killed after smoke test");
                        }
                        var logFile = Path.Combine(DataPaths.Logs, "launcher.log");
                        if (File.Exists(logFile))
                        {
                            var lines = File.ReadAllLines(logFile);
                            // Takes the last 40 lines, or the whole file if it is shorter. With
                            // 100 lines the range is 60..100, and with 25 lines it is 0..25.
                            var tail = lines[Math.Max(0, lines.Length - 40)..];
                            Log("---- launcher.log tail ----" + Environment.NewLine + string.Join(Environment.NewLine, tail));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"FAILED: {ex}");
                }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }
    }
}
