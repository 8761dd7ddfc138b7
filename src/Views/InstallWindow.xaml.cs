/*
 * Runs an install dialog where the user picks a game version and a loader kind, then hands the
 * work to GameInstaller and mirrors its progress on screen. The constructor puts a single version
 * entry in the list so the dialog is usable at once, and OnLoaded later swaps in the online
 * release list. Install_Click works out the version, fetches a fabric loader version when one is
 * needed, and runs EnsureVersionAsync with a progress sink and a cancellation token. The _running
 * and _closed flags and the shared token source stop a second run from starting and stop late
 * async continuations from touching a closed window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Services;

namespace GarvoLor.Views;

/// <summary>
/// 安装向导：呼出即内置下载，选版本+加载器后一起拉下来，完事直接启动。
/// 它把 GameInstaller 和 UI 分离——业务在服务里，这里只管交互反馈。
/// </summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Install_Click fills these for the caller to read after the dialog closes. InstalledVersion
    /// is whatever EnsureVersionAsync returned, so it can differ from McVersion.
    /// </summary>
    public string InstalledVersion { get; private set; } = "";
    public string McVersion { get; private set; } = "";
    public string Loader { get; private set; } = "vanilla";
    public string LoaderVersion { get; private set; } = "";

    /// <summary>
    /// These caller presets pick the first version. They also let Install_Click reuse a known
    /// loader version when the user installs that same preset.
    /// </summary>
    private readonly string _presetMc;
    private readonly string _presetLoader;
    private readonly string _presetLoaderVersion;
    private readonly GameInstaller _installer = new();
    /// <summary>
    /// A new source is made for each install attempt and set back to null after a cancelled or
    /// failed run, so the cancel handlers use null-conditional calls.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// This is true from the start of an install until it is cancelled or fails, and it decides
    /// whether the cancel buttons cancel the run or close the dialog.
    /// </summary>
    private bool _running;
    private bool _closed;

    public InstallWindow(string mc = "", string loader = "vanilla", string loaderVersion = "")
    {
        InitializeComponent();
        _presetMc = mc;
        _presetLoader = loader;
        _presetLoaderVersion = loaderVersion;

        // 在线清单加载前先放一个占位版本
        VersionCombo.Items.Add(string.IsNullOrWhiteSpace(mc) ? "26.3" : mc);
        VersionCombo.SelectedIndex = 0;
        // 加载器的所选项：fabric 选 Fabric、否则选原版
        LoaderCombo.SelectedIndex = loader.Equals("fabric", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        UiMotion.DialogIn(this, 0.97);
        Loaded += OnLoaded;
        Closing += (_, _) =>
        {
            _closed = true; // 关窗后异步回调不再操控 UI
            // Any exception from Cancel is swallowed, so closing the window is never blocked.
            try { _cts?.Cancel(); } catch { }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 拉在线版本清单补全下拉选项；失败不阻断，保留当前版本还能装
        try
        {
            var versions = await _installer.GetReleaseVersionsAsync();
            if (_closed) return; // await 返回前窗口已关闭时不再操控 UI
            if (versions.Count > 0)
            {
                var loaderIndex = LoaderCombo.SelectedIndex;
                VersionCombo.Items.Clear();
                foreach (var v in versions) VersionCombo.Items.Add(v);
                // This uses the same fallback as the constructor, so the preset survives the
                // refill. For example, a preset "1.2" that is not in the list is inserted at index
                // 0 and selected.
                var target = string.IsNullOrWhiteSpace(_presetMc) ? "26.3" : _presetMc;
                bool matched = false;
                foreach (var it in VersionCombo.Items)
                    if (string.Equals(it?.ToString(), target, StringComparison.Ordinal))
                    { VersionCombo.SelectedItem = it; matched = true; break; }
                if (!matched)
                {
                    // 清单里没有这个版本时不能强制 Items[0]，否则占位文本会被最新版覆盖
                    VersionCombo.Items.Insert(0, target);
                    VersionCombo.SelectedIndex = 0;
                }
                // Install_Click reads Text first, so Text is set to the target as well as the
                // selection.
                VersionCombo.Text = target;
                // Reapplied from the selection held before the refill, so a loader the user chose
                // while the list loaded is kept.
                LoaderCombo.SelectedIndex = loaderIndex;
            }
            else
            {
                ErrorText.Text = "版本清单获取失败，可手动填写版本号。";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            if (_closed) return;
            ErrorText.Text = "读取版本清单失败：" + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void Loader_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler returns while LoaderHint is not yet available, so selection changes that
        // come before it exists do nothing.
        if (LoaderHint is null) return;
        var isFabric = (LoaderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string == "fabric";
        LoaderHint.Text = isFabric
            ? "将自动解析该版本可用的最新 Fabric 加载器"
            : "原版不做任何修改；青岚整合包地址由 api.modpack.example 下发";
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;

        // Typed text wins, and SelectedItem is used only when the text is blank.
        var mc = VersionCombo.Text?.Trim();
        if (string.IsNullOrWhiteSpace(mc) && VersionCombo.SelectedItem is not null)
            mc = VersionCombo.SelectedItem.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(mc))
        {
            ShowError("请选择或输入游戏版本");
            return;
        }
        // The chosen item's Tag gives the loader id. When nothing is selected or the Tag is not a
        // string, the loader becomes "vanilla".
        var loader = (LoaderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "vanilla";
        McVersion = mc;
        Loader = loader;
        // The flag is set before the first await, so a second click during the install returns at
        // the top.
        _running = true;
        _cts = new System.Threading.CancellationTokenSource();
        Picker.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        InstallButton.IsEnabled = false;
        CancelButton.Content = "取消安装";
        ErrorText.Visibility = Visibility.Collapsed;

        StageText.Text = "准备中…";
        Bar.Value = 0;

        try
        {
            // Fabric 时先备齐加载器版本号；与预设一致时直接复用，省掉一次 meta 请求
            var loaderVersion = "";
            if (loader == "fabric")
            {
                // The preset loader version is reused only when both the version (ignoring case)
                // and the loader match the preset. For example, a preset of "1.2", fabric, "0.9"
                // with the user picking "1.2" and fabric skips the lookup, while picking any other
                // version fetches the latest.
                var samePreset = string.Equals(mc, _presetMc, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(loader, _presetLoader, StringComparison.OrdinalIgnoreCase);
                loaderVersion = samePreset ? _presetLoaderVersion : "";
                if (string.IsNullOrWhiteSpace(loaderVersion))
                {
                    StageText.Text = "解析 Fabric 加载器…";
                    loaderVersion = await _installer.GetLatestFabricLoaderAsync(mc);
                }
                // An empty lookup result ends up in the general catch, which shows this message
                // and offers a retry.
                if (string.IsNullOrWhiteSpace(loaderVersion)) throw new InvalidOperationException(mc + " 暂无可用的 Fabric 加载器");
            }

            LoaderVersion = loaderVersion;
            // Progress<T> is created on the UI thread, so ReportProgress callbacks run there and
            // can set controls directly.
            var progress = new Progress<GameInstallProgress>(ReportProgress);
            string installed = await _installer.EnsureVersionAsync(mc, loader, loaderVersion, progress, _cts!.Token);
            InstalledVersion = installed;
            if (_closed) return; // 安装过程中窗口已关闭，不再改 UI

            Bar.Value = 100;
            PercentText.Text = "100%";
            StageText.Text = "安装完成";
            DetailText.Text = $"版本 {installed} 已就绪，可直接启动。";
            // This short pause leaves the finished state visible before DialogResult closes the
            // window, and _closed is checked again afterwards.
            await System.Threading.Tasks.Task.Delay(600);

            if (_closed) return;
            // 安装完成直接关窗，由启动器进入游戏
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            if (_closed) return;
            // After a cancellation the picker comes back with the install button enabled, so the
            // user can start again or close.
            StageText.Text = "已取消";
            DetailText.Text = "安装已取消，已下载的文件会保留。";
            Picker.Visibility = Visibility.Visible;
            _cts!.Dispose(); _cts = null;
            _running = false;
            InstallButton.IsEnabled = true;
            CancelButton.Content = "关闭";
        }
        catch (Exception ex)
        {
            if (_closed) return;
            ShowError("安装失败：" + ex.Message);
            Picker.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Visible;
            _running = false;
            InstallButton.IsEnabled = true;
            // The install button becomes a retry, and clicking it reruns Install_Click with the
            // current selection.
            InstallButton.Content = "重试";
            CancelButton.Content = "关闭";
            _cts?.Dispose(); _cts = null;
        }
    }

    private void ReportProgress(GameInstallProgress p)
    {
        // The percent is clamped to 0–100 and the label truncates it. For example, 104.5 shows as
        // 100% and 42.9 shows as 42%.
        Bar.Value = Math.Min(100, Math.Max(0, p.Percent));
        PercentText.Text = ((int)Bar.Value) + "%";
        // Each stage key from the installer maps to a label, and any unknown key shows the generic
        // install label.
        StageText.Text = p.Stage switch
        {
            "meta" => "读取版本信息",
            "client" => "下载客户端",
            "libs" => "下载依赖库",
            "natives" => "解压 natives",
            "assets" => "下载资源索引",
            "check" => "检查本地文件",
            "fabric" => "装配 Fabric",
            _ => "安装",
        };
        DetailText.Text = p.Message;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // During an install this only requests cancellation, and the catch in Install_Click then
        // restores the picker. Otherwise the dialog closes with DialogResult false.
        if (_running) _cts?.Cancel();
        else DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // This behaves exactly like Cancel_Click.
        if (_running) _cts?.Cancel();
        else DialogResult = false;
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window can be dragged by pressing anywhere on the root element.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
