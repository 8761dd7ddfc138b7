/*
 * Builds a modal ban notice from a ban status, filling the player, reason, start and expiry from
 * the ban entry, and reporting whether the ban list was synced. The intro is shown only when the
 * notice is enabled and has text. When the notice gives no appeal address, a built-in default is
 * used. The appeal and copy buttons both use that stored address and write success or failure into
 * the hint line. ShowBan is the entry point: it sets an optional owner and blocks until the window
 * closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class BanNoticeWindow : Window
{
    private readonly string _appealUrl;

    public BanNoticeWindow(BanStatus status)
    {
        InitializeComponent();
        // Missing notice or entry objects are replaced with empty ones; the placeholder entry
        // carries the status name, so the player line still has a name.
        var notice = status.Notice ?? new BanNoticeInfo();
        var ban = status.Ban ?? new BanEntryInfo { Name = status.Name };

        _appealUrl = (notice.AppealUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(_appealUrl))
        {
            _appealUrl = "https://appeal.example";
        }

        TitleText.Text = string.IsNullOrWhiteSpace(notice.Title)
            ? "封禁通知"
            : notice.Title.Trim();
        PlayerText.Text = string.IsNullOrWhiteSpace(ban.Name) ? status.Name : ban.Name;
        ReasonText.Text = string.IsNullOrWhiteSpace(ban.Reason) ? "未填写原因" : ban.Reason;
        CreatedText.Text = FormatTime(ban.Created, "未知");
        // Permanent bans skip the expiry timestamp entirely.
        ExpiresText.Text = ban.IsPermanent
            ? "永久封禁"
            : FormatTime(ban.Expires, "未知");

        var intro = (notice.Intro ?? "").Trim();
        if (!notice.Enabled || intro.Length == 0)
        {
            IntroPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            IntroText.Text = intro;
        }

        AppealUrlText.Text = _appealUrl;
        AppealButton.Content = string.IsNullOrWhiteSpace(notice.AppealText)
            ? "前往申诉"
            : notice.AppealText.Trim();
        AppealHint.Text = "请复制申诉地址到浏览器打开；申诉时请附上你的玩家名与封禁截图。";

        // The empty fallback lets the sync line drop the time: a fresh status with a blank
        // LastSyncAt shows the plain synced message.
        var checkedAt = FormatTime(status.LastSyncAt, "");
        CheckedText.Text = status.Fresh
            ? (checkedAt.Length > 0
                ? "封禁名单同步于 " + checkedAt
                : "封禁名单已同步")
            : "封禁名单暂未同步，进服时服务端仍会拦截";

        UiMotion.DialogIn(this, 0.97);
    }

    public static void ShowBan(Window? owner, BanStatus status)
    {
        var window = new BanNoticeWindow(status);
        if (owner is not null)
        {
            window.Owner = owner;
        }
        window.ShowDialog();
    }

    /// <summary>
    /// A blank value yields the caller's fallback, but an unparsable one is shown as is rather than
    /// being replaced.
    /// </summary>
    private static string FormatTime(string? iso, string fallback)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return fallback;
        }

        if (!DateTime.TryParse(iso, out var t))
        {
            return iso;
        }

        return t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Appeal_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_appealUrl))
        {
            return;
        }

        // Only absolute http or https addresses reach the shell, so other schemes never launch
        // anything and only the hint changes.
        if (!Uri.TryCreate(_appealUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            AppealHint.Text = "无法自动打开浏览器，请复制上方申诉地址手动访问。";
            return;
        }

        try
        {
            // UseShellExecute opens the address in the default browser instead of treating it as
            // an executable path; any failure only updates the hint.
            Process.Start(new ProcessStartInfo(_appealUrl)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            AppealHint.Text = "无法自动打开浏览器，请复制上方申诉地址手动访问。";
        }
    }

    private void CopyAppeal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If Clipboard.SetText throws, for example while another process holds the clipboard,
            // the catch turns that into a hint message.
            Clipboard.SetText(_appealUrl);
            AppealHint.Text = "申诉地址已复制到剪贴板。";
        }
        catch
        {
            AppealHint.Text = "复制失败，请手动选中上方地址复制。";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
