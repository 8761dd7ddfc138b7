using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarvoLor.Models;
using GarvoLor.Services;
using GarvoLor.Views;

namespace GarvoLor;

public partial class MainWindow : Window
{
    /// <summary>The variables App's self-terminating test and screenshot hooks read.</summary>
    private static readonly string[] AutomationVariables =
    [
        "BRAVELIO_SHOT", "BRAVELIO_SHOT_DIALOG", "BRAVELIO_SHOT_LOGIN", "BRAVELIO_TEST_POPUP", "BRAVELIO_TEST_MSDEVICE",
        "BRAVELIO_TEST_COORDINATOR", "BRAVELIO_TEST_MODPACK", "BRAVELIO_TEST_INSTALL", "BRAVELIO_TEST_LAUNCH",
    ];

    private static readonly string[] ShotNames = ["home", "profile", "settings", "changelog", "about"];

    private readonly ApiClient _api = new(ApiClient.DefaultBaseUrl);
    private readonly HomeView _home = new();
    private readonly ProfileView _profile = new();
    private readonly SettingsView _settingsPage;
    // ChangelogView has no margin of its own.
    private readonly ChangelogView _changelog = new() { Margin = new Thickness(24) };
    private readonly AboutView _about = new();
    private readonly UserControl[] _pages;
    private LauncherSettings _settings = new();
    private LauncherConfig _config = new();
    private ServerStatus _status = new();
    private bool _loaded;
    private bool _agreed;
    private bool _startupContinued;

    public MainWindow()
    {
        InitializeComponent();
        _settingsPage = new SettingsView(new ModpackService(_api));
        // Same order as the buttons in NavPanel.
        _pages = [_home, _profile, _settingsPage, _changelog, _about];
        foreach (var page in _pages)
        {
            PageHost.Children.Add(page);
        }
        ShowPage(0);

        _home.AuthChanged += Reload;
        _profile.AuthChanged += Reload;
        _settingsPage.SettingsChanged += Reload;
        _changelog.RefreshRequested += RefreshConfigAsync;
        LaunchProgress.Changed += (text, _) => Dispatcher.InvokeAsync(() => StatusLine.Text = text);
        NotifyCenter.Attach(NoticeBar, NoticeText);
        Loaded += Window_Loaded;
    }

    public static bool IsAutomationMode()
        => AutomationVariables.Any(name => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)));

    /// <summary>App calls this once the first-run agreement is accepted.</summary>
    public void ResumeAfterAgreement()
    {
        _agreed = true;
        // AgreementWindow saved its own copy; the old object would write AgreementAccepted=false back.
        Reload();
        ContinueStartup();
    }

    public void CaptureShots(string dir)
    {
        Directory.CreateDirectory(dir);
        var root = (FrameworkElement)Content;
        for (var i = 0; i < _pages.Length; i++)
        {
            ShowPage(i);
            UpdateLayout();
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
            // The content's size, not the window's, which includes the frame.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight),
                96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(dir, ShotNames[i] + ".png"));
            encoder.Save(fs);
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _settings = SettingsStore.Load();
        ApplySettings();
        _agreed |= IsAutomationMode() || _settings.AgreementAccepted;
        // Until the requests end, the pages hold the saved settings rather than their own defaults,
        // which a quick launch would save over settings.json.
        _config = LaunchPreload.PeekConfig() ?? new LauncherConfig();
        BindAll();
        var config = LoadConfigAsync();
        var status = LoadStatusAsync();
        _config = await config;
        _status = await status;
        // _settings may have been reloaded by ResumeAfterAgreement during the awaits.
        BindAll();
        _loaded = true;
        ContinueStartup();
    }

    private async Task<LauncherConfig> LoadConfigAsync()
    {
        try
        {
            // Offline, this hands out the disk copy; it throws only when there has never been one.
            return await LaunchPreload.RefreshConfigAsync(_api);
        }
        catch
        {
            return new LauncherConfig();
        }
    }

    private async Task<ServerStatus> LoadStatusAsync()
    {
        try
        {
            return await _api.GetStatusAsync();
        }
        catch
        {
            return new ServerStatus();
        }
    }

    private async Task RefreshConfigAsync()
    {
        try
        {
            _config = await LaunchPreload.RefreshConfigAsync(_api);
        }
        catch
        {
            NotifyCenter.Show("无法连接服务器，更新日志未刷新");
        }
        BindAll();
    }

    /// <summary>The start-up steps that wait for both the first bind and the agreement.</summary>
    private void ContinueStartup()
    {
        if (!_loaded || !_agreed || _startupContinued)
        {
            return;
        }
        _startupContinued = true;
        LaunchPreload.Warmup(_api, _settings);
        if (IsAutomationMode())
        {
            return;
        }
        // A forced update ends in a restart or an exit, so the announcement waits for the next start.
        if (!CheckMinVersion())
        {
            ShowAnnouncement();
        }
    }

    /// <summary>
    /// Follows AboutView.CheckUpdate_Click for the minimum-version case; true when UpdateWindow
    /// was opened.
    /// </summary>
    private bool CheckMinVersion()
    {
        var min = _config.MinLauncherVersion;
        if (string.IsNullOrWhiteSpace(min) || !VersionCompare.IsLower(App.AppVersion, min))
        {
            return false;
        }
        var update = _config.Update;
        var prompt = $"当前版本 {App.AppVersion} 低于最低要求 {min}，请更新后再启动游戏。";
        if (!string.IsNullOrWhiteSpace(update.DownloadUrl) && UpdateService.CanSelfUpdate)
        {
            new UpdateWindow(update, true, true) { Owner = this }.ShowDialog();
            return true;
        }
        if (!string.IsNullOrWhiteSpace(update.DownloadUrl))
        {
            var open = UiDialog.Confirm(this, "检查更新",
                $"{prompt}\n\n当前运行方式不支持自动覆盖，是否打开下载地址？", "打开", "稍后");
            if (open && !UiDialog.OpenExternal(update.DownloadUrl))
            {
                UiDialog.Warn(this, "检查更新", "下载地址不是有效的网页链接。", "知道了");
            }
        }
        else
        {
            UiDialog.Warn(this, "检查更新", $"{prompt}\n\n服务端还没有配置 exe 更新直链。", "知道了");
        }
        return false;
    }

    private void ShowAnnouncement()
    {
        // The same source as HomeView's announcement bar.
        var ann = _status.AnnouncementInfo is { Enabled: true } info && !string.IsNullOrWhiteSpace(info.Body)
            ? info : _config.Announcement;
        if (ann is null || !ann.Enabled || string.IsNullOrWhiteSpace(ann.Body))
        {
            return;
        }
        var key = AnnouncementGate.BuildKey(ann);
        if (AnnouncementGate.IsConfirmed(key))
        {
            return;
        }
        new AnnouncementWindow(ann) { Owner = this }.ShowDialog();
        AnnouncementGate.MarkConfirmed(key, ann);
    }

    /// <summary>The views save their own copies of the settings before raising their events.</summary>
    private void Reload()
    {
        _settings = SettingsStore.Load();
        ApplySettings();
        BindAll();
    }

    private void ApplySettings()
    {
        UiMotion.Enabled = !_settings.ReduceMotion;
        Topmost = _settings.AlwaysOnTop;
    }

    private void BindAll()
    {
        _home.Bind(_config, _status, _settings);
        _profile.Bind(_config, _status, _settings);
        _settingsPage.Bind(_config, _status, _settings);
        _changelog.Bind(_config, _status, _settings);
        _about.Bind(_config, _status, _settings);
    }

    private void Nav_Click(object sender, RoutedEventArgs e) => ShowPage(NavPanel.Children.IndexOf((UIElement)sender));

    private void ShowPage(int index)
    {
        // Hidden pages stay in the tree, so Window.GetWindow still finds their owner.
        for (var i = 0; i < _pages.Length; i++)
        {
            var on = i == index;
            _pages[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            var nav = (Button)NavPanel.Children[i];
            nav.Background = on ? (Brush)FindResource("PrimarySoft") : Brushes.Transparent;
            nav.Foreground = (Brush)FindResource(on ? "Primary" : "Text2");
            nav.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
