/*
 * Fills a WPF home page from a launcher config and a server status. Bind sets the title, address,
 * version, online badge and metrics, then hands off to BindAnnouncement and BuildWorlds. The
 * fields it stores (_settings, _serverAddress, _autoAddress) and the _announcement set by
 * BindAnnouncement are read later by the click handlers, which use the field defaults until Bind
 * has run. Quick launch passes the stored settings to LaunchCoordinator and raises AuthChanged on
 * success. Clicking the server card copies the address, or shows a notice when automatic routing
 * is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

/// <summary>
/// 主页 —— 公告条 · 服务器卡片 · 指标条 · 世界状态 · 快速启动按钮。</summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Replaced by each Bind call and handed unchanged to LaunchCoordinator when quick launch is
    /// clicked.
    /// </summary>
    private LauncherSettings _settings = new();
    /// <summary>
    /// The announcement whose link AnnouncementLink_Click opens; set to null when the bar shows the
    /// plain status text.
    /// </summary>
    private GarvoLor.Models.AnnouncementInfo? _announcement;
    /// <summary>
    /// Default that ServerCard_Click copies until Bind supplies the configured address.
    /// </summary>
    private string _serverAddress = "play.example";
    /// <summary>
    /// Set from EndpointSelector.IsAuto; when true the card shows a notice instead of copying the
    /// address.
    /// </summary>
    private bool _autoAddress;
    /// <summary>快速启动成功后触发。</summary>
    public event Action? AuthChanged;
    /// <summary>
    /// Separate client at the default base URL, used only to pass to LaunchCoordinator.
    /// </summary>
    private readonly ApiClient _api = new(ApiClient.DefaultBaseUrl);

    public HomeView() => InitializeComponent();

    /// <summary>
    /// Each call overwrites every header, metric, announcement and world row, so it can be repeated
    /// whenever a new status arrives.
    /// </summary>
    public void Bind(LauncherConfig cfg, ServerStatus status, LauncherSettings settings)
    {
        _settings = settings;
        var serverDisplayName = string.IsNullOrWhiteSpace(cfg.ServerName) ? "星野服务器" : cfg.ServerName;
        // Strips a trailing "服务器" so the suffix is not repeated: "星野服务器" becomes "星野", giving the
        // title "星野 · 生存主服". A name that is exactly "服务器" leaves an empty base, which the next
        // line turns back into "星野".
        var baseName = serverDisplayName.EndsWith("服务器")
            ? serverDisplayName[..^3]
            : serverDisplayName;
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "星野";
        ServerTitle.Text = baseName + " · 生存主服";
        var address = string.IsNullOrWhiteSpace(cfg.ServerAddress) ? "play.example" : cfg.ServerAddress;
        _serverAddress = address;
        _autoAddress = EndpointSelector.IsAuto(address);
        ServerAddr.Text = _autoAddress ? "自动选路" : address;
        ServerAddr.ToolTip = _autoAddress ? "启动时自动选择延迟较低的线路" : "点击复制";
        ServerCard.ToolTip = _autoAddress ? "启动时自动选择延迟较低的线路" : "点击复制服务器地址";

        var ver = status.Version?.Trim() ?? "";
        // A version already starting with "BRAVELIO" (in any case) is shown as is. Any other
        // version gets the "BRAVELIO-Core " prefix, and a blank one shows the prefix alone.
        ServerVersion.Text = string.IsNullOrEmpty(ver) ? "BRAVELIO-Core"
            : ver.StartsWith("BRAVELIO", StringComparison.OrdinalIgnoreCase) ? ver : "BRAVELIO-Core " + ver;

        BadgeText.Text = status.Online ? "在线" : "离线";
        StatusDot.Fill = (Brush)FindResource(status.Online ? "StatusDot" : "Orange");
        BadgeText.Foreground = (Brush)FindResource(status.Online ? "Green" : "Orange");

        // The player count shows only when online. StatMax stays empty when the maximum is zero,
        // so the count shows without a denominator.
        SetMetric(StatOnline, status.Online ? status.PlayersOnline.ToString() : null);
        StatMax.Text = status.Online && status.PlayersMax > 0 ? "/ " + status.PlayersMax : "";

        // A null result (zero or negative seconds) hides the value and shows the separate
        // placeholder element instead.
        var pt = FormatShort(status.PlaytimeTotalSeconds);
        StatPlaytime.Visibility = pt is not null ? Visibility.Visible : Visibility.Collapsed;
        StatPlaytimePh.Visibility = pt is not null ? Visibility.Collapsed : Visibility.Visible;
        if (pt is not null) StatPlaytime.Text = pt;

        // Latency shows only when online and the value is at most 2000 ms. For example 812.6
        // rounds to "813" and is orange, since it is above 800. A missing or larger value falls to
        // the placeholder.
        if (!status.Online)
        {
            SetMetric(StatLatency, null);
            StatLatencyUnit.Text = "";
        }
        else if (status.LatencyMs is { } ms && ms <= 2000)
        {
            SetMetric(StatLatency, ((int)Math.Round(ms)).ToString());
            StatLatencyUnit.Text = "ms";
            // Must come after SetMetric, which resets the foreground to the plain text brush.
            StatLatency.Foreground = (Brush)FindResource(ms <= 800 ? "Green" : "Orange");
        }
        else
        {
            SetMetric(StatLatency, null);
            StatLatencyUnit.Text = "";
        }

        BindAnnouncement(cfg, status);
        BuildWorlds(status);
    }

    /// <summary>
    /// Star weights summing to 7.5, so the name column takes 2/7.5 of the row width. Their order
    /// matches the cells array built per row.
    /// </summary>
    private static readonly double[] WorldColumnWeights = { 2, 1.3, 0.8, 0.9, 0.9, 0.8, 0.8 };

    private void BuildWorlds(ServerStatus status)
    {
        // Cleared first so a repeated Bind replaces the rows instead of appending.
        WorldRows.Children.Clear();
        // An empty list is treated like a missing one, so it falls through to sample or
        // placeholder rows.
        var worlds = status.Worlds is { Count: > 0 } ? status.Worlds : null;

        // Sample data is used only when the server sent no worlds and BRAVELIO_MOCK is exactly
        // "1". Otherwise the three placeholder rows below are shown with every field as "—".
        if (worlds is null && Environment.GetEnvironmentVariable("BRAVELIO_MOCK") == "1")
        {
            worlds = new List<WorldStatus>
            {
                new() { Name = "world",          Environment = "主世界", Players = 3, Day = 1284, Time = "18:40", Weather = "晴", Difficulty = "普通" },
                new() { Name = "world_nether",   Environment = "下界",   Players = 1, Day = 1284, Time = "18:40", Weather = "—", Difficulty = "普通" },
                new() { Name = "world_the_end",  Environment = "末地",   Players = 0, Day = 1177, Time = "18:40", Weather = "晴", Difficulty = "普通" },
            };
        }

        worlds ??= new List<WorldStatus>
        {
            new() { Name = "world",         Environment = "主世界" },
            new() { Name = "world_nether",  Environment = "下界" },
            new() { Name = "world_the_end", Environment = "末地" },
        };

        for (var i = 0; i < worlds.Count; i++)
        {
            var world = worlds[i];
            // Each row is its own grid with the same star columns, so the columns line up across
            // rows without a shared grid.
            var row = new Grid { Height = 36 };
            foreach (var w in WorldColumnWeights)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            string[] cells = { world.Name,
                string.IsNullOrWhiteSpace(world.Environment) ? "—" : world.Environment,
                world.Players?.ToString() ?? "—",
                world.Day?.ToString() ?? "—",
                string.IsNullOrWhiteSpace(world.Time) ? "—" : world.Time,
                string.IsNullOrWhiteSpace(world.Weather) ? "—" : world.Weather,
                string.IsNullOrWhiteSpace(world.Difficulty) ? "—" : world.Difficulty };
            // cells and WorldColumnWeights have the same length. Adding a column means changing
            // both, and the XAML header too.
            for (var j = 0; j < WorldColumnWeights.Length; j++)
            {
                var cell = new TextBlock
                {
                    Text = cells[j], FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = j == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = (Brush)FindResource(j == 0 ? "Text"
                        : cells[j] == "—" ? "Text3" : "Text2"),
                };
                if (j == WorldColumnWeights.Length - 1) cell.Margin = new Thickness(0, 0, 2, 0);
                Grid.SetColumn(cell, j);
                row.Children.Add(cell);
            }
            // A hairline goes under every row except the last, spanning all columns.
            if (i < worlds.Count - 1)
            {
                // 行间分割线
                var sep = new Border
                {
                    BorderBrush = (Brush)FindResource("Hairline"), BorderThickness = new Thickness(0, 0, 0, 1),
                    VerticalAlignment = VerticalAlignment.Bottom,
                };
                Grid.SetColumnSpan(sep, WorldColumnWeights.Length);
                row.Children.Add(sep);
            }
            WorldRows.Children.Add(row);
        }
    }

    private void BindAnnouncement(LauncherConfig cfg, ServerStatus status)
    {
        // The status announcement wins when enabled and non-blank. Otherwise the config
        // announcement is used, and it must pass the same checks. If neither passes, the plain
        // status text is used, and if that is blank too the bar is hidden.
        var announcement = status.AnnouncementInfo is { Enabled: true } info && !string.IsNullOrWhiteSpace(info.Body)
            ? info : cfg.Announcement;
        if (announcement is not null && announcement.Enabled && !string.IsNullOrWhiteSpace(announcement.Body))
        {
            _announcement = announcement;
            AnnouncementBar.Visibility = Visibility.Visible;
            AnnouncementTitle.Text = string.IsNullOrWhiteSpace(announcement.Title) ? "公告" : announcement.Title;
            AnnouncementBody.Text = announcement.Body;
            ApplyAnnouncementLevel(announcement.Level);
            if (!string.IsNullOrWhiteSpace(announcement.LinkUrl))
            {
                AnnouncementLink.Visibility = Visibility.Visible;
                AnnouncementLink.Content = string.IsNullOrWhiteSpace(announcement.LinkText)
                    ? "查看详情 ›"
                    : announcement.LinkText + " ›";
            }
            else AnnouncementLink.Visibility = Visibility.Collapsed;
        }
        else if (!string.IsNullOrWhiteSpace(status.Announcement))
        {
            _announcement = null;
            AnnouncementBar.Visibility = Visibility.Visible;
            AnnouncementTitle.Text = "公告";
            AnnouncementBody.Text = status.Announcement;
            ApplyAnnouncementLevel("info");
            AnnouncementLink.Visibility = Visibility.Collapsed;
        }
        else
        {
            AnnouncementBar.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyAnnouncementLevel(string level)
    {
        // The match is case-sensitive, and any level other than "urgent" or "warning", including
        // null, gets the primary colours.
        var (bg, fg) = level switch
        {
            "urgent" => ("UrgentSoft", "Urgent"),
            "warning" => ("OrangeSoft", "Orange"),
            _ => ("PrimarySoft", "Primary"),
        };
        AnnouncementBar.Background = (Brush)FindResource(bg);
        AnnouncementTitle.Foreground = (Brush)FindResource(fg);
    }

    private void AnnouncementLink_Click(object sender, RoutedEventArgs e)
    {
        // Relies on the _announcement stored by BindAnnouncement. A false result from OpenExternal
        // turns into a warning dialog.
        if (_announcement is null || string.IsNullOrWhiteSpace(_announcement.LinkUrl)) return;
        if (!UiDialog.OpenExternal(_announcement.LinkUrl))
            UiDialog.Warn(Window.GetWindow(this), "公告", "链接不是有效的网页地址。", "知道了");
    }

    /// <summary>
    /// A null or empty value shows "暂无数据" small and dim; anything else shows large in the main
    /// brush. Callers that colour the value must do so after this call.
    /// </summary>
    private void SetMetric(TextBlock target, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            target.Text = "暂无数据";
            target.FontSize = 13;
            target.Foreground = (Brush)FindResource("Text3");
        }
        else
        {
            target.Text = value;
            target.FontSize = 30;
            target.Foreground = (Brush)FindResource("Text");
        }
    }

    /// <summary>秒 → 紧凑的 "X时Y分"。</summary>
    private static string? FormatShort(long seconds)
    {
        // Zero or negative yields null, which callers show as the placeholder. Examples: 3725
        // gives h=1, min=2, "1时2分"; 7200 gives "2时"; 59 gives "0分".
        if (seconds <= 0) return null;
        var h = seconds / 3600;
        var min = (seconds % 3600) / 60;
        return h > 0 ? min != 0 ? $"{h}时{min}分" : $"{h}时" : $"{min}分";
    }

    /// <summary>
    /// The button is disabled so repeated clicks cannot start a second launch. On success "已启动"
    /// stays for 1.6 s before finally restores it. A false result resets it at once with no message
    /// here.
    /// </summary>
    private async void QuickLaunch_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;
        button.Content = "启动中…";
        try
        {
            if (await LaunchCoordinator.LaunchAsync(Window.GetWindow(this), _api, _settings))
            {
                AuthChanged?.Invoke();
                button.Content = "已启动";
                NotifyCenter.Show($"{_settings.AccountName} 正在进入星野 · {_settings.GameVersion}");
                await System.Threading.Tasks.Task.Delay(1600);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the launch is shown as a warning rather than left to escape this
            // async void handler.
            UiDialog.Warn(Window.GetWindow(this), "启动失败", ex.Message, "知道了");
        }
        finally
        {
            button.Content = "快速启动";
            button.IsEnabled = true;
        }
    }

    private void ServerCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a Button within the card are marked handled and ignored, so
        // inner buttons do not also copy the address.
        if (e.OriginalSource is DependencyObject dep && FindAncestor<Button>(dep) is not null) { e.Handled = true; return; }
        e.Handled = true;
        if (_autoAddress)
        {
            NotifyCenter.Show("启动器会自动选择延迟较低的线路，不需要手动填写地址");
            return;
        }
        // Clipboard.SetText can throw when the clipboard is busy; the catch shows the address for
        // manual entry instead.
        try { Clipboard.SetText(_serverAddress); NotifyCenter.Show($"已复制服务器地址  {_serverAddress}"); }
        catch { NotifyCenter.Show($"复制失败，请手动填写 {_serverAddress}"); }
    }

    /// <summary>The element itself or its nearest visual ancestor of type T.</summary>
    private static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
    {
        // Starts with d itself, then climbs through VisualTreeHelper parents until a T is found or
        // the root is passed.
        for (DependencyObject? current = d; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is T match) return match;
        return null;
    }

}
