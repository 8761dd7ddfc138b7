/*
 * Fills an announcement dialog from an announcement record, replacing blank fields with fallback
 * text and picking the badge wording and colours from the record's level. The link row is shown
 * only when a link address is present. The constructor does all the setup. The Loaded handler then
 * chooses the starting focus once layout is done, and the link button passes the stored address to
 * the shared opener, warning with the address if opening fails.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class AnnouncementWindow : Window
{
    private readonly string _linkUrl;

    public AnnouncementWindow(Models.AnnouncementInfo? ann)
    {
        InitializeComponent();
        // A null record becomes an empty one, so every field below takes its fallback path.
        ann ??= new Models.AnnouncementInfo();

        // The level is trimmed and lower-cased, so " Urgent " matches "urgent"; any other or
        // missing level gets the default styling. The two keys are brush resources, and
        // FindResource throws if either is absent.
        var (levelText, badgeKey, fgKey) = (ann.Level ?? "").Trim().ToLowerInvariant() switch
        {
            "urgent" => ("紧急", "UrgentSoft", "Urgent"),
            "warning" => ("重要", "OrangeSoft", "Orange"),
            _ => ("公告", "PrimarySoft", "Primary"),
        };
        LevelText.Text = levelText;
        LevelBadge.Background = (Brush)FindResource(badgeKey);
        LevelText.Foreground = (Brush)FindResource(fgKey);

        TitleText.Text = string.IsNullOrWhiteSpace(ann.Title) ? "服务器公告" : ann.Title.Trim();
        BodyText.Text = string.IsNullOrWhiteSpace(ann.Body) ? "（公告内容为空）" : ann.Body;
        MetaText.Text = FormatMeta(ann.UpdatedAt);
        FooterText.Text = (ann.Level ?? "").Trim().ToLowerInvariant() == "urgent"
            ? "请阅读后点击「我知道了」继续"
            : "关闭后可在主页公告栏再次查看";

        // The trimmed address is kept in a field because Link_Click reads it later; when it is
        // blank, the link panel keeps its XAML visibility.
        _linkUrl = (ann.LinkUrl ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(_linkUrl))
        {
            LinkPanel.Visibility = Visibility.Visible;
            LinkUrlText.Text = _linkUrl;
            LinkButton.Content = string.IsNullOrWhiteSpace(ann.LinkText) ? "查看详情" : ann.LinkText.Trim();
        }

        Loaded += (_, _) =>
        {
            // 正文较长时让滚动区获得焦点，便于滚轮/方向键浏览
            if (BodyText.ActualHeight > BodyScroll.ActualHeight + 1)
            {
                BodyScroll.Focus();
            }
            else
            {
                ConfirmButton.Focus();
            }
        };
        UiMotion.DialogIn(this, 0.97);
    }

    private static string FormatMeta(string? iso)
    {
        // A blank or unparsable timestamp gives a fixed source line instead of an error.
        if (!string.IsNullOrWhiteSpace(iso) &&
            DateTime.TryParse(iso, out var t))
        {
            return $"发布于 {t.ToLocalTime():yyyy-MM-dd HH:mm}";
        }

        return "来自繁花梦服务器";
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        if (!UiDialog.OpenExternal(_linkUrl))
        {
            UiDialog.Warn(this, "公告", "链接不是有效的网页地址，请手动复制访问。\n\n" + _linkUrl, "知道了");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
