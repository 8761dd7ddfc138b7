/*
 * Shows a dialog that installs one modpack through ModpackService and mirrors its progress in the
 * window. The constructor fills the header, and the Loaded event starts RunAsync. RunAsync creates
 * a cancellation source, streams progress reports into the bar and texts, and checks the returned
 * version id with GameInstaller before setting DialogResult to true. _running decides whether the
 * Cancel and Close buttons cancel the run or close the window. _closed, set on Closing, stops
 * later UI updates. After a cancel or a failure the button becomes Close, and Retry is shown only
 * after a failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class PackInstallWindow : Window
{
    private readonly ModpackInfo _pack;
    private readonly ModpackService _modpacks;
    /// <summary>
    /// Created for each run, then disposed and set to null after a cancel or failure, which is why
    /// every use is null-conditional.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Checked after each await so that no controls are updated and DialogResult is not set once
    /// the window is closing.
    /// </summary>
    private bool _closed;

    /// <summary>Version id returned by the last install; empty if none was returned.</summary>
    public string VersionId { get; private set; } = "";

    public PackInstallWindow(ModpackInfo pack, ModpackService modpacks)
    {
        InitializeComponent();
        _pack = pack;
        _modpacks = modpacks;

        // The pack counts as already downloaded only if an installed record exists and
        // VersionCompare finds its version equivalent; this choice picks the heading and the meta
        // line.
        var installed = modpacks.GetInstalled(pack.Id);
        var samePack = installed is not null
                       && VersionCompare.Equivalent(installed.Version, pack.Version);

        HeadingText.Text = samePack ? "装配游戏版本" : "准备整合包";
        Title = HeadingText.Text;
        PackName.Text = $"{pack.Name}  v{pack.Version}";
        PackMeta.Text = BuildMeta(samePack);

        Closing += (_, _) =>
        {
            _closed = true;
            // Any exception from Cancel is swallowed so that closing can't fail.
            try { _cts?.Cancel(); } catch { }
        };
        Loaded += (_, _) => RunAsync();
    }

    private string BuildMeta(bool samePack)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_pack.McVersion)) parts.Add("Minecraft " + _pack.McVersion);
        if (!string.IsNullOrWhiteSpace(_pack.Loader)) parts.Add("加载器 " + _pack.Loader);
        if (samePack)
        {
            parts.Add("整合包已下载，只装配游戏版本与加载器");
        }
        else
        {
            if (_pack.SizeBytes > 0) parts.Add("下载约 " + FormatSize(_pack.SizeBytes));
            parts.Add("支持 .mrpack，逐文件校验后装配独立实例");
        }
        // For example, McVersion 1.20.1 with no loader, not yet downloaded and SizeBytes 0 gives
        // two parts joined by " · ".
        return string.Join(" · ", parts);
    }

    private async void RunAsync()
    {
        if (_running) return;
        _running = true;
        _cts = new CancellationTokenSource();

        RetryButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "取消";
        ErrorText.Visibility = Visibility.Collapsed;
        Bar.Value = 0;
        PercentText.Text = "0%";
        StageText.Text = "正在检查本地文件…";
        DetailText.Text = "正在准备下载…";

        try
        {
            // Progress<T> posts each report to the context captured here (the UI thread), so the
            // handler can set controls directly.
            var progress = new Progress<ModpackProgress>(p =>
            {
                Bar.Value = p.Percent;
                // The cast truncates, so 99.9 shows as 99%.
                PercentText.Text = ((int)p.Percent) + "%";
                StageText.Text = p.Stage switch
                {
                    InstallStage.Download => "下载整合包",
                    InstallStage.Verify => "校验文件",
                    InstallStage.Extract => "合并配置",
                    InstallStage.Assembly => "装配游戏版本",
                    InstallStage.Done => "准备完成",
                    _ => "准备中",
                };
                DetailText.Text = p.Message;
            });

            var result = await _modpacks.InstallFullAsync(_pack, progress, _cts.Token);
            VersionId = result?.VersionId ?? "";
            // A missing version id, or one GameInstaller doesn't report as installed, is turned
            // into a failure handled by the general catch below.
            if (string.IsNullOrWhiteSpace(VersionId) || !GameInstaller.IsInstalled(VersionId))
                throw new InvalidOperationException("游戏版本没有装配完成，请重试");

            if (_closed) return;
            Bar.Value = 100;
            PercentText.Text = "100%";
            StageText.Text = "准备完成";
            DetailText.Text = "游戏版本 " + VersionId + " 已就绪，马上进入服务器。";
            // The window may close during this delay, so _closed is checked again before
            // DialogResult is set, which closes the dialog.
            await Task.Delay(500);
            if (_closed) return;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            if (_closed) return;
            StageText.Text = "已取消";
            DetailText.Text = "取消后已下载的文件会保留，下次继续。";
            CancelButton.Content = "关闭";
            // Clearing _running lets the next Cancel or Close click close the dialog instead of
            // cancelling.
            _running = false;
            _cts?.Dispose();
            _cts = null;
        }
        catch (Exception ex)
        {
            if (_closed) return;
            StageText.Text = "准备失败";
            DetailText.Text = "可以检查网络后重试。";
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            CancelButton.Content = "关闭";
            _running = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is down, since WPF throws otherwise.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        RunAsync();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a run is active, the click only requests cancellation; RunAsync's catch then
        // relabels the button so that a second click closes.
        if (_running) { _cts?.Cancel(); return; }
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_running) { _cts?.Cancel(); return; }
        DialogResult = false;
    }

    private static string FormatSize(long bytes)
    {
        // Units step by 1024, for example 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB".
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
    }
}
