/*
 * Builds borderless modal dialogs in code, styled from application resources such as CardBg and
 * BtnPrimary, with the UiMotion entrance. Info and Warn show one button; Confirm and ConfirmOpen
 * add a cancel button. Show returns true only when OK is clicked. OpenExternal hands http or https
 * links to the shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;

namespace GarvoLor.Services;

/// <summary>应用内轻量对话框（替代系统 MessageBox）</summary>
public static class UiDialog
{
    /// <summary>
    /// WPF uses the first installed family in this comma-separated list.
    /// </summary>
    private static readonly FontFamily UiFont = new("Segoe UI Variable Display, Microsoft YaHei UI, Segoe UI");
    /// <summary>
    /// Info and Warn differ only in their default button text, and both discard the result.
    /// </summary>
    public static void Info(Window? owner, string title, string message, string button = "好")
        => Show(owner, title, message, button, null, null);

    public static void Warn(Window? owner, string title, string message, string button = "知道了")
        => Show(owner, title, message, button, null, null);

    public static bool Confirm(Window? owner, string title, string message, string ok = "确定", string cancel = "取消")
        => Show(owner, title, message, ok, cancel, null);

    public static bool ConfirmOpen(Window? owner, string title, string message, string ok = "打开", string cancel = "取消")
        => Show(owner, title, message, ok, cancel, null);

    /// <summary>
    /// Accepts only absolute http or https URLs. It returns false on a parse failure or when the
    /// shell launch throws.
    /// </summary>
    public static bool OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return false;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// DialogResult becomes true only through OK. Cancel, Escape and any other close make
    /// ShowDialog return false or null, which all give false. onOk runs before the dialog closes.
    /// </summary>
    private static bool Show(Window? owner, string title, string message, string okText, string? cancelText, Action? onOk)
    {
        // WPF requires WindowStyle.None when AllowsTransparency is true. The transparent
        // background with the card's 14-pixel margin leaves room for the drop shadow.
        var win = new Window
        {
            Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = Brushes.Transparent,
            SizeToContent = SizeToContent.Height, Width = 440, ShowInTaskbar = false,
            FontFamily = UiFont, FontWeight = FontWeights.SemiBold
        };

        // FindResource throws when a key is missing, so these keys must exist in the merged theme
        // dictionary.
        var card = new Border
        {
            Margin = new Thickness(14),
            Background = (Brush)Application.Current.FindResource("CardBg"),
            CornerRadius = new CornerRadius(18), BorderBrush = (Brush)Application.Current.FindResource("DialogBorder"),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28, ShadowDepth = 3, Direction = 270, Opacity = .18,
                Color = (Color)Application.Current.FindResource("DialogShadowColor")
            },
        };

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("Text"), TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = message, FontSize = 13, FontWeight = FontWeights.Normal,
            Foreground = (Brush)Application.Current.FindResource("Text2"), TextWrapping = TextWrapping.Wrap,
            LineHeight = 21, Margin = new Thickness(0, 10, 0, 0),
        });

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };

        if (cancelText != null)
        {
            var cancel = new Button
            {
                Content = cancelText,
                Style = (Style)Application.Current.FindResource("BtnGhost"),
                Height = 36, Margin = new Thickness(0, 0, 8, 0)
            };
            // Setting DialogResult on a window shown with ShowDialog closes it.
            cancel.Click += (_, _) => win.DialogResult = false;
            buttons.Children.Add(cancel);
        }

        // IsDefault lets Enter trigger OK.
        var ok = new Button { Content = okText, Style = (Style)Application.Current.FindResource("BtnPrimary"), IsDefault = true };
        ok.Click += (_, _) => { onOk?.Invoke(); win.DialogResult = true; };
        buttons.Children.Add(ok);

        panel.Children.Add(buttons);
        card.Child = panel;
        win.Content = card;
        // Called before ShowDialog so the Loaded animation handler is attached before the window
        // loads.
        UiMotion.DialogIn(win);

        return win.ShowDialog() == true;
    }
}
