/*
 * Runs the download-and-install flow for one UpdateInfo in a frameless dialog. RunAsync downloads
 * through UpdateService with throttled progress, then applies the package and shuts the
 * application down. Cancel, the close button and the Closing event share the current cancellation
 * source and the _applying, _failed and _forceExit flags. Those flags decide whether a close
 * cancels the download, exits the launcher or is let through once installation has begun. Retry
 * reruns the same flow after an error.
 */
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

/// <summary>
/// Custom frameless update dialog. force=true: mandatory — cannot dismiss
/// and cancelling closes the launcher.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _update;
    private readonly bool _force;
    private readonly bool _autoStart;
    /// <summary>
    /// Replaced on each RunAsync run; starting with an instance lets a close before any run cancel
    /// without a null check.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _applying;
    private bool _failed;
    private bool _forceExit;
    /// <summary>
    /// Together with _lastStage, throttles progress redraws in OnProgress.
    /// </summary>
    private long _lastUiTick;
    private string _lastStage = "";

    public UpdateWindow(UpdateInfo update, bool force, bool autoStart = true)
    {
        InitializeComponent();
        _update = update;
        _force = force;
        _autoStart = autoStart;

        CurrentVersionText.Text = $"v{UpdateService.CurrentVersion}";
        NewVersionText.Text = $"→  v{update.LatestVersion}";
        if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
        {
            ReleaseNotesText.Text = update.ReleaseNotes;
            ReleaseNotesText.Visibility = Visibility.Visible;
        }

        if (_force)
        {
            CloseButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "退出启动器";   // cancel == exit while mandatory
        }

        if (_autoStart)
            Loaded += async (_, _) => await RunAsync();

        // Once _applying is set the close is let through untouched. Otherwise the download is
        // cancelled; for a mandatory update the first close is refused and a shutdown is queued,
        // and _forceExit lets the close caused by that shutdown proceed.
        Closing += (_, e) =>
        {
            if (_applying) return;
            _cts.Cancel();
            if (_force && !_forceExit)
            {
                // the X button (which bypasses the disabled Cancel) still cannot dismiss:
                // cancelling shuts the application down instead
                e.Cancel = true;
                _forceExit = true;
                Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
            }
        };
    }

    private async Task RunAsync()
    {
        // Clears the error state left by ShowError so Retry starts from a fresh progress view.
        _failed = false;
        ErrorText.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = _force ? "退出启动器" : "取消下载";
        CancelButton.IsEnabled = true;
        ProgressPanel.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = true;
        Bar.Value = 0;
        StageText.Text = "准备下载…";
        PercentText.Text = "";
        DetailText.Text = "正在连接下载源…";

        _cts = new CancellationTokenSource();
        // Checked after the token is replaced, so a missing URL ends in the error view with Retry
        // shown.
        if (string.IsNullOrWhiteSpace(_update.DownloadUrl))
        {
            ShowError("服务端没有填写更新下载地址，请联系管理员。");
            return;
        }

        try
        {
            var localPath = await UpdateService.DownloadAsync(
                _update.DownloadUrl, _update.LatestVersion, _update.Sha256, _update.Signature,
                new Progress<UpdateProgress>(OnProgress), _cts.Token);

            // Checked after the download returns so that a cancel arriving late still stops the
            // install step and closes the window, as a cancel during the download does.
            _cts.Token.ThrowIfCancellationRequested();

            StageText.Text = "正在覆盖安装…";
            DetailText.Text = "启动器即将退出，替换完成后会自动重新打开。";
            Bar.IsIndeterminate = false;
            Bar.Value = 100;
            PercentText.Text = "100%";
            _applying = true;              // past the point of no return: block the window X close
            CancelButton.IsEnabled = false;
            CloseButton.IsEnabled = false;

            UpdateService.ApplyAndRestart(localPath);
            await Task.Delay(500);          // give the updater a moment to start
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            if (_applying) return; // Apply step owns the process now
            Close();
        }
        catch (Exception e)
        {
            // This also catches a failure thrown by ApplyAndRestart; ShowError clears _applying so
            // closing works again.
            ShowError(e.Message);
        }
    }

    private void OnProgress(UpdateProgress p)
    {
        var now = Environment.TickCount64;
        // Redraws only when the stage changes, when at least 120 ms have passed, or when the
        // download is complete, so the throttle never drops the final 100%.
        if (p.Stage != _lastStage || now - _lastUiTick >= 120 || (p.Total > 0 && p.Downloaded >= p.Total))
        {
            _lastUiTick = now;
            _lastStage = p.Stage;
            StageText.Text = p.Stage;
            if (p.Total > 0)
            {
                Bar.IsIndeterminate = false;
                // For example 5242880 of 10485760 bytes gives 50, shown as 50% and 5.0 MB / 10.0
                // MB.
                Bar.Value = Math.Clamp(p.Downloaded * 100.0 / p.Total, 0, 100);
                PercentText.Text = $"{Bar.Value:0}%";
                DetailText.Text = $"{Mb(p.Downloaded)} / {Mb(p.Total)}";
            }
            else
            {
                Bar.IsIndeterminate = true;
                PercentText.Text = "下载中";
                DetailText.Text = Mb(p.Downloaded);
            }
        }
    }

    private void ShowError(string message)
    {
        _failed = true;
        _applying = false;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        RetryButton.Visibility = Visibility.Visible;
        CancelButton.Content = _force ? "退出启动器" : "关闭";
        CancelButton.IsEnabled = true;
        CloseButton.IsEnabled = true;
        StageText.Text = "更新失败";
        Bar.IsIndeterminate = false;
        PercentText.Text = "";
        DetailText.Text = "可以重试，或手动到下载地址获取新版";
    }

    /// <summary>
    /// Divides by 1048576, so 1572864 bytes reads 1.5 MB; zero or negative counts read 0 MB.
    /// </summary>
    private static string Mb(long bytes) =>
        bytes > 0 ? $"{bytes / 1048576.0:0.0} MB" : "0 MB";

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole rerun so repeated clicks cannot start overlapping downloads.
        RetryButton.IsEnabled = false;
        await RunAsync();
        RetryButton.IsEnabled = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Nothing can be cancelled once installation has started.
        if (_applying) return;
        if (_force)
        {
            _cts.Cancel();
            Application.Current.Shutdown();
            return;
        }
        // After a failure there is no download to cancel, so the window just closes.
        if (_failed)
        {
            Close();
            return;
        }
        // RunAsync closes the window when it sees the cancellation, rather than this handler
        // closing it here.
        _cts.Cancel();
        CancelButton.IsEnabled = false;
        StageText.Text = "正在取消…";
    }

    /// <summary>
    /// The title-bar close button follows the same rules as Cancel.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
