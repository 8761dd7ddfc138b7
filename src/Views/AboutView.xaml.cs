/*
 * Shows the launcher version and a list of components, checks the server for a newer or required
 * launcher version, and opens the privacy page and the user agreement. Bind must run before the
 * view shows anything: it fills VersionText and the Components list from the config it is given.
 * The update check fetches a fresh config through _api rather than using the bound one. It then
 * picks one of three outcomes: the self-update window, an offer to open the download link, or a
 * message that no direct link is configured.
 */
using System.Windows.Controls;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// The running launcher's version, compared against the server's minimum and latest versions.
    /// </summary>
    private const string CurrentVersion = App.AppVersion;

    /// <summary>
    /// One client per view, reused by every update check, always aimed at ApiClient.DefaultBaseUrl.
    /// </summary>
    private readonly ApiClient _api = new(ApiClient.DefaultBaseUrl);
    /// <summary>
    /// Holds the config from the last Bind; a null argument there is replaced with an empty config.
    /// </summary>
    private LauncherConfig _config = new();

    public AboutView()
    {
        InitializeComponent();
    }

    private static List<ComponentRow> BuildComponents(LauncherConfig cfg)
    {
        // The changelog row reads "server · local fallback" only when the config carries at least
        // one changelog entry. A null config, a null list or an empty list all give "local
        // fallback" alone.
        var changelogSource = cfg?.Changelog is { Count: > 0 } ? "服务端下发 · 本地兜底" : "本地兜底";
        // Every row is fixed text except the changelog row.
        return new List<ComponentRow>
        {
            new(".NET 10 / WPF 运行时", "Microsoft"),
            new("JSON 解析", "System.Text.Json"),
            new("版本清单与下载", "launchermeta.mojang.com · BMCLAPI 镜像"),
            new("Fabric 装配", "meta.fabricmc.net"),
            new("更新日志", changelogSource),
            new("文档中心", "docs.play-server.example"),
        };
    }

    public void Bind(LauncherConfig cfg, ServerStatus status, LauncherSettings settings)
    {
        _config = cfg ?? new();
        VersionText.Text = $"v{CurrentVersion}";
        Components.ItemsSource = BuildComponents(_config);
    }

    /// <summary>
    /// The button is disabled and relabelled for the whole check. The finally block restores it on
    /// every exit, including the early return and any exception.
    /// </summary>
    private async void CheckUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        button.IsEnabled = false;
        var original = button.Content;
        button.Content = "检查中…";
        try
        {
            var cfg = await _api.GetConfigAsync();
            var minVer = cfg.MinLauncherVersion;
            var update = cfg.Update;
            // A blank minimum means no minimum is enforced. The same blank rule applies to
            // LatestVersion below.
            var needMin = !string.IsNullOrWhiteSpace(minVer) && VersionCompare.IsLower(CurrentVersion, minVer);
            var needLatest = !string.IsNullOrWhiteSpace(update.LatestVersion)
                && VersionCompare.IsLower(CurrentVersion, update.LatestVersion);
            if (!needMin && !needLatest)
            {
                UpdateHint.Text = $"已检查 · 当前 v{CurrentVersion} 为最新";
                UiDialog.Info(System.Windows.Window.GetWindow(this), "检查更新",
                    $"当前已是最新版本（v{CurrentVersion}）。", "好");
                return;
            }

            // Falling below the minimum forces the update whatever the server's ForceUpdate flag
            // says.
            var force = needMin || update.ForceUpdate;
            // The minimum message wins over the new-version message. Release notes are appended on
            // a new line only when they are not blank.
            var prompt = needMin
                ? $"当前版本 {CurrentVersion} 低于最低要求 {minVer}，请更新后再启动游戏。"
                : $"发现新版本 {update.LatestVersion}。{(string.IsNullOrWhiteSpace(update.ReleaseNotes) ? "" : "\n" + update.ReleaseNotes)}";
            // Here the latest version wins instead. If the current version is below both the
            // minimum and the latest, the hint names the latest while the prompt names the
            // minimum.
            UpdateHint.Text = needLatest ? $"发现新版本 v{update.LatestVersion}" : $"需要更新至 v{minVer}";

            var owner = System.Windows.Window.GetWindow(this);
            if (!string.IsNullOrWhiteSpace(update.DownloadUrl) && UpdateService.CanSelfUpdate)
            {
                var win = new UpdateWindow(update, force, true)
                {
                    Owner = owner,
                };
                // ShowDialog blocks until the update window closes, so the button stays disabled
                // meanwhile.
                win.ShowDialog();
                return;
            }

            if (!string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                var open = UiDialog.Confirm(owner, "检查更新",
                    $"{prompt}\n\n当前运行方式不支持自动覆盖，是否打开下载地址？", "打开", "稍后");
                // A false return from OpenExternal means the link was not opened, and that case is
                // reported as an invalid web link.
                if (open && !UiDialog.OpenExternal(update.DownloadUrl))
                    UiDialog.Warn(owner, "检查更新", "下载地址不是有效的网页链接。", "知道了");
            }
            else
            {
                // With no download URL, only the dialog kind depends on force; both say the direct
                // link is not configured.
                if (force)
                    UiDialog.Warn(owner, "检查更新", $"{prompt}\n\n服务端还没有配置 exe 更新直链。", "知道了");
                else
                    UiDialog.Info(owner, "检查更新", $"{prompt}\n\n服务端还没有配置 exe 更新直链。", "好");
            }
        }
        catch (System.Exception ex)
        {
            // Any failure in fetching or reading the config lands here, and its message is shown
            // to the user.
            UpdateHint.Text = "检查更新失败";
            UiDialog.Warn(System.Windows.Window.GetWindow(this), "检查更新", $"无法连接更新服务：{ex.Message}", "知道了");
        }
        finally
        {
            button.Content = original;
            button.IsEnabled = true;
        }
    }

    private void Privacy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!UiDialog.OpenExternal("https://www.play-server.example/privacy.html"))
            UiDialog.Warn(System.Windows.Window.GetWindow(this), "隐私政策", "无法打开隐私政策页面。", "知道了");
    }

    private void Agreement_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var accepted = AgreementWindow.Ask(System.Windows.Window.GetWindow(this));
        if (accepted)
            UiDialog.Info(System.Windows.Window.GetWindow(this), "用户协议", "已记录：同意用户协议。", "好");
        else
        {
            // Declining or closing the agreement never writes settings. Reloading them therefore
            // reports whether an earlier consent is still stored.
            var previous = SettingsStore.Load().AgreementAccepted;
            UiDialog.Info(System.Windows.Window.GetWindow(this), "用户协议",
                previous ? "已关闭用户协议，保留之前的同意状态。" : "已关闭用户协议，未记录同意状态。", "好");
        }
    }

    /// <summary>
    /// Each entry in the component list; Name and Value become its properties.
    /// </summary>
    private record ComponentRow(string Name, string Value);
}
