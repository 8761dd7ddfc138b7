using System.Collections.Concurrent;
using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>The game's start: the arguments it gets, and the window line the launcher watches for.</summary>
public class GameLauncherTests
{
    private const string Token = "mc-access-7f3a9c";
    private static readonly string Java = StandInJdk.Create(Path.Combine(AppContext.BaseDirectory, "standin-jdk-21"), 21);
    private readonly MinecraftHosts _mc = MinecraftHosts.Serve();

    [Fact]
    public async Task Launch_PassesAccountMemoryWindowAndQuickPlay_RedactsToken()
    {
        var gameDir = DataPaths.GameRoot;
        // RunAsync installs 1.21.4 before launching, so the launch finds its JSON and jar.
        var (args, commandLine) = await RunAsync(Options("1.21.4", gameDir));

        Assert.Equal("Alice", After(args, "--username"));
        Assert.Equal("1.21.4", After(args, "--version"));
        Assert.Equal(gameDir, After(args, "--gameDir"));
        Assert.Equal("0b3f5c1e2d4a4b6c8e9f0a1b2c3d4e5f", After(args, "--uuid"));
        Assert.Equal(Token, After(args, "--accessToken"));
        Assert.Equal("msa", After(args, "--userType"));
        // MemoryMb 1536 is expected to appear as -Xmx1536M.
        Assert.Contains("-Xmx1536M", args);
        Assert.Equal(("1024", "600"), (After(args, "--width"), After(args, "--height")));
        Assert.Equal("play.example:25565", After(args, "--quickPlayMultiplayer"));
        // The -cp value ends with the client jar, so the jar comes last on the classpath.
        Assert.EndsWith(Path.Combine(DataPaths.Versions, "1.21.4", "1.21.4.jar"), After(args, "-cp"));
        // Arguments behind rules for another OS or a feature the launcher never sets stay out.
        Assert.DoesNotContain("-XstartOnFirstThread", args);
        Assert.DoesNotContain("--demo", args);
        // The returned command line shows the token as *** right after --accessToken, while the
        // game itself received the real token.
        Assert.DoesNotContain(Token, commandLine);
        Assert.Contains("--accessToken ***", commandLine);

        // Quick play exists only from 1.20 on.
        Assert.DoesNotContain("--quickPlayMultiplayer", (await RunAsync(Options("1.19.4", gameDir))).Args);
    }

    [Fact]
    public void Launch_RefusesVersionNotInstalled()
    {
        // Nothing is installed for this id, so Launch throws before starting any process, and the
        // message names the version.
        var error = Assert.Throws<InvalidOperationException>(() =>
            GameLauncher.Launch(Options("25w05a", DataPaths.GameRoot), out _));
        Assert.Contains("25w05a", error.Message);
    }

    [Fact]
    public async Task WatchGame_ReportsWindowOnceGameLogsUser_NotForOldLog()
    {
        // The version is installed up front so that the later launch needs no download while the
        // watcher is already polling.
        await InstallAsync("1.21.4");
        var gameDir = DataPaths.GameRoot;
        var log = Path.Combine(gameDir, "logs", "latest.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // A log from an earlier session, which must not count for this one.
        File.WriteAllText(log, "[Server thread/INFO]: Alice joined the game\n");
        // Backdating the old log by an hour gives it a write time well before the watch starts.
        File.SetLastWriteTime(log, DateTime.Now.AddHours(-1));

        var reports = new ConcurrentQueue<(string, bool)>();
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // Changed handler on the watcher's thread.
        var window = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(string text, bool done)
        {
            reports.Enqueue((text, done));
            if (text == "游戏窗口已出现")
                window.TrySetResult();
        }
        LaunchProgress.Changed += OnChanged;
        using var cts = new CancellationTokenSource();
        try
        {
            var watch = LaunchProgress.WatchGameAsync(gameDir, cts.Token);
            // The watcher polls every 500 ms; the game starts after it has seen the old log once.
            await Task.Delay(700);
            using (var game = GameLauncher.Launch(Options("1.21.4", gameDir), out _))
                game.WaitForExit();
            await window.Task.WaitAsync(TimeSpan.FromSeconds(10));
            cts.Cancel();
            // Cancelled mid-delay the watcher throws; cancelled between polls it just returns.
            try { await watch; } catch (OperationCanceledException) { }
            // Exactly one report is expected: the window text with done set. The old log must not
            // have produced any report.
            Assert.Equal([("游戏窗口已出现", true)], reports);
        }
        finally
        {
            // Changed is a static event, so the handler is removed here or it would outlive this
            // test.
            LaunchProgress.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// With AutoConnect on, "play.example" is expected to be passed on as play.example:25565 for
    /// quick play.
    /// </summary>
    private static LaunchOptions Options(string version, string gameDir) => new()
    {
        VersionId = version,
        PlayerName = "Alice",
        Uuid = "0b3f5c1e2d4a4b6c8e9f0a1b2c3d4e5f",
        AccessToken = Token,
        UserType = "msa",
        GameDir = gameDir,
        MemoryMb = 1536,
        Width = 1024,
        Height = 600,
        JavaPath = Java,
        JavaMajor = 21,
        ServerAddress = "play.example",
        AutoConnect = true,
    };

    private static Task InstallAsync(string version) =>
        new GameInstaller().EnsureVersionAsync(version, "vanilla", "", new Progress<GameInstallProgress>(), default);

    /// <summary>Installs and starts the version; returns what the stand-in game printed, as launcher.log holds it.</summary>
    private static async Task<(List<string> Args, string CommandLine)> RunAsync(LaunchOptions options)
    {
        await InstallAsync(options.VersionId);
        using var game = GameLauncher.Launch(options, out var commandLine);
        game.WaitForExit();
        Assert.Equal(0, game.ExitCode);
        return ([.. File.ReadAllLines(Path.Combine(DataPaths.Logs, "launcher.log"))], commandLine);
    }

    /// <summary>
    /// Returns the value after a flag. A missing flag fails with its name instead of an index
    /// error.
    /// </summary>
    private static string After(List<string> args, string flag)
    {
        var at = args.IndexOf(flag);
        Assert.True(at >= 0, flag + " missing");
        return args[at + 1];
    }
}
