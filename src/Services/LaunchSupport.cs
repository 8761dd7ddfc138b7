/*
 * Reports launch progress to listeners and, under memory pressure, asks Windows to trim other
 * processes' working sets. LaunchProgress times the launch with one stopwatch, raises Changed for
 * each status and watches the game's latest.log for milestones; MemoryOptimizer decides when
 * trimming is worth doing and performs it through Win32 calls.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GarvoLor.Services;

public static class LaunchProgress
{
    /// <summary>
    /// Listeners get the status text and a flag that is true for milestones seen in the game log.
    /// </summary>
    public static event Action<string, bool>? Changed;

    public static void Begin()
    {
        Clock.Restart();
        Report("准备启动");
    }

    public static void Report(string text) => Report(text, false);

    public static void Report(string text, bool done)
    {
        Changed?.Invoke(text, done);
    }

    /// <summary>
    /// Whole seconds, truncated: 1999 ms reads as 1.
    /// </summary>
    public static int ElapsedSeconds => (int)(Clock.ElapsedMilliseconds / 1000);

    public static async Task WatchGameAsync(string gameDir, CancellationToken ct)
    {
        string logPath = Path.Combine(gameDir, "logs", "latest.log");
        DateTime watchStart = DateTime.Now;
        DateTime deadline = DateTime.UtcNow.AddSeconds(180);
        bool sawWindow = false;

        while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            // Cancellation during this delay ends the method with an OperationCanceledException
            // rather than a normal return.
            await Task.Delay(500, ct);
            try
            {
                if (!File.Exists(logPath))
                    continue;
                // A log last written more than a second before watching began is left from an
                // earlier run and is skipped; both times are local.
                if (File.GetLastWriteTime(logPath) < watchStart.AddSeconds(-1))
                    continue;
                string tail = ReadTail(logPath, 200);
                if (tail.Contains("加入了游戏", StringComparison.Ordinal) ||
                    tail.Contains("joined the game", StringComparison.Ordinal))
                {
                    Report("已进入服务器", true);
                    break;
                }
                // The window milestone is reported only once, while the join marker ends the
                // watch.
                if (!sawWindow && tail.Contains("Setting user:", StringComparison.Ordinal))
                {
                    sawWindow = true;
                    Report("游戏窗口已出现", true);
                }
            }
            catch
            {
            }
        }
    }

    private static string ReadTail(string path, int lines)
    {
        // ReadWrite sharing lets the file be read while the game keeps writing it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var rows = new List<string>(lines);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            rows.Add(line);
            if (rows.Count > lines)
                rows.RemoveAt(0);
        }
        return string.Join("\n", rows);
    }

    private static readonly Stopwatch Clock = new();
}

public static class MemoryOptimizer
{
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessSetQuota = 0x0100;

    private static readonly string[] SkipNames =
    [
        "System", "Idle", "Registry", "Memory Compression", "Secure System",
        "explorer", "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost",
        "TextInputHost", "dwm", "java", "javaw"
    ];

    public static bool ShouldTrim() => HardwareInfo.AvailablePhysicalMb() < 2048;

    public static int TrimWorkingSets()
    {
        int trimmed = 0;
        int self = Environment.ProcessId;

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Ids up to 4, this process, working sets under 128 MiB and the listed system,
                // shell and Java processes are left alone.
                if (process.Id <= 4 || process.Id == self)
                    continue;
                if (process.WorkingSet64 < 128L * 1024 * 1024)
                    continue;
                if (SkipNames.Any(n => string.Equals(n, process.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Both rights are requested because EmptyWorkingSet needs them; a zero handle
                // skips the process.
                IntPtr handle = OpenProcess(ProcessQueryInformation | ProcessSetQuota, false, process.Id);
                if (handle == IntPtr.Zero)
                    continue;
                try
                {
                    if (EmptyWorkingSet(handle))
                        trimmed++;
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            catch
            {
            }
            finally
            {
                // Each Process object is disposed whether it was trimmed, skipped or threw.
                process.Dispose();
            }
        }

        // Counts only processes whose trim call reported success.
        return trimmed;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
