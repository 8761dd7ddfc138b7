/*
 * Draws a changelog timeline into the Timeline panel, one block per release. It uses releases
 * mapped from the launcher config, or the built-in list when mapping yields none. Bind records the
 * server version, maps the config releases and rebuilds the visuals only when a signature of
 * version plus mapped content changes. Render gives each release a header with its date and an
 * optional "当前" badge, then one row per item with a coloured type tag from MakeTag. The refresh
 * button awaits RefreshRequested subscribers, or re-renders locally when none are attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class ChangelogView : UserControl
{
    /// <summary>
    /// Server version from the last Bind. It is used only in the render signature, so a version
    /// change forces a redraw even when the release data is unchanged.
    /// </summary>
    private string _currentVersion = "";
    /// <summary>本次渲染对应的签名，结果变了才重绘（避免轮询导致滚动位置反复归零）。</summary>
    private string _renderedSig = "";
    /// <summary>
    /// Starts on the fallback list, so a Render triggered by the refresh button before any Bind
    /// still shows data.
    /// </summary>
    private List<LogRelease> _displayReleases = Releases;

    // 本地兜底数据：仅当配置未提供或提供为空时使用
    private static readonly List<LogRelease> Releases = new()
    {
        new("v26.3", "2026-11-24", true, new()
        {
            new("fix","服务器核心与客户端版本升级至 26.3"),
            new("add","适配 26.3 的客户端资源与运行环境"),
        }),
        new("v1.21.11", "2026-06-12", false, new()
        {
            new("add","生存主服正式上线：城镇、家园、拍卖、商店、结婚、酿酒、钓鱼等全部玩法"),
            new("add","箱子商店 + 全球拍卖行，自由经济体系"),
            new("add","容器锁 + 领地保护 + 方块记录，三重防熊"),
            new("add","一键砍树、快速落叶等便利优化"),
            new("add","在线时长奖励系统：1h/5h/12h/24h 节点"),
            new("add","游戏内语音聊天支持"),
            new("add","背包自动备份，14 天内可恢复"),
            new("add","苦力怕爆炸不破坏地形（彩色纸屑特效）"),
            new("add","自定义钓鱼、农场系统、史莱姆区块查询"),
            new("add","聊天翻译支持 30+ 种语言"),
            new("fix","核心版本升级至 1.21.11"),
        }),
        new("v1.21.1", "", false, new()
        {
            new("add","大厅 & 跑酷服首次上线"),
        }),
    };

    private record LogEntry(string Type, string Text);
    private record LogRelease(string Ver, string Date, bool Current, List<LogEntry> Items);

    public ChangelogView() { InitializeComponent(); }

    public void Bind(LauncherConfig cfg, ServerStatus status, LauncherSettings settings)
    {
        _currentVersion = status.Version;
        var mapped = MapReleases(cfg.Changelog);
        // Falls back when the config list is null or every entry was skipped during mapping.
        _displayReleases = mapped.Count > 0 ? mapped : Releases;

        // The signature covers the mapped list, not the displayed one. For example, with an empty
        // config and version "26.3" it is always "26.3|", so repeated polls cause no redraw.
        var sig = _currentVersion + "|" + Signature(mapped);
        // A redraw still happens with an unchanged signature if the timeline currently has no
        // children.
        if (sig == _renderedSig && Timeline.Children.Count > 0) return;
        _renderedSig = sig;
        Render();
    }

    private static List<LogRelease> MapReleases(List<ChangelogRelease>? releases)
    {
        var list = new List<LogRelease>();
        if (releases == null) return list;
        foreach (var r in releases)
        {
            // Releases with a null or blank version are dropped. A release whose items are all
            // skipped is still kept, with no rows.
            if (r == null || string.IsNullOrWhiteSpace(r.Version)) continue;
            var items = new List<LogEntry>();
            foreach (var it in r.Items ?? new List<ChangelogItem>())
            {
                if (it == null || string.IsNullOrWhiteSpace(it.Text)) continue;
                items.Add(new LogEntry(it.Type, it.Text));
            }
            // A release counts as current if its flag is set or its label contains "当前". A null
            // label is treated as empty text.
            list.Add(new LogRelease(r.Version, r.Date, r.Current || (r.Label ?? "").Contains("当前"), items));
        }
        return list;
    }

    private static string Signature(List<LogRelease> releases)
    {
        var sb = new StringBuilder();
        foreach (var r in releases)
        {
            // Fields are separated by U+001F, and each item's type and text by U+001E. This keeps
            // boundaries distinct, so "v1","2" and "v12","" give different signatures.
            sb.Append(r.Ver).Append('\u001F').Append(r.Date).Append('\u001F').Append(r.Current ? '1' : '0').Append('\u001F');
            foreach (var i in r.Items) sb.Append(i.Type).Append('\u001E').Append(i.Text).Append('\u001F');
        }
        return sb.ToString();
    }

    public event Func<Task>? RefreshRequested;

    private void Render()
    {
        // Every render rebuilds the whole tree from _displayReleases rather than updating it in
        // place.
        Timeline.Children.Clear();
        foreach (var r in _displayReleases)
        {
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };

            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // FindResource throws if a brush key such as "Text" is not defined in reachable
            // resources.
            head.Children.Add(new TextBlock { Text = r.Ver, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = (Brush)FindResource("Text") });
            // An empty or null date is shown as "初始部署".
            head.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(r.Date) ? "初始部署" : r.Date,
                FontSize = 11.5, Margin = new Thickness(10, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Text3")
            });
            if (r.Current)
            {
                var tag = new Border
                {
                    Background = (Brush)FindResource("GreenSoft"), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(10, 1, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                tag.Child = new TextBlock { Text = "当前", Foreground = (Brush)FindResource("Green"), FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold };
                head.Children.Add(tag);
            }
            block.Children.Add(head);

            foreach (var item in r.Items)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var tag = MakeTag(item.Type);
                // The tag is docked left. The text block, added last, fills the remaining width,
                // so long item text wraps beside the tag.
                DockPanel.SetDock(tag, Dock.Left);
                row.Children.Add(tag);
                row.Children.Add(new TextBlock
                {
                    Text = item.Text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                    Foreground = (Brush)FindResource("Text2"), Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                block.Children.Add(row);
            }
            Timeline.Children.Add(block);
        }
    }

    private Border MakeTag(string type)
    {
        // Any type other than exactly "add" or "fix", including null or different casing, gets the
        // neutral "调整" tag.
        var (label, bgKey, fgKey) = type switch
        {
            "add" => ("新增", "TagGreenBg", "TagGreenFg"),
            "fix" => ("修复", "TagOrangeBg", "TagOrangeFg"),
            _ => ("调整", "ChipBg", "Text2"),
        };
        // Fixed 34×18 size keeps every tag the same width, so item texts line up.
        var b = new Border
        {
            CornerRadius = new CornerRadius(4), Width = 34, Height = 18,
            Background = (Brush)FindResource(bgKey), Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        b.Child = new TextBlock
        {
            Text = label, FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource(fgKey)
        };
        return b;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscribers, the current data is simply redrawn.
        if (RefreshRequested == null) { Render(); return; }
        // Disabled while awaiting to block overlapping refreshes. The finally block re-enables it
        // even when the handler throws.
        RefreshButton.IsEnabled = false;
        try { await RefreshRequested(); }
        finally { RefreshButton.IsEnabled = true; }
    }
}
