using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarvoLor.Services;

/// <summary>主窗口底部的短暂提示，几秒后自动消失。</summary>
public static class NotifyCenter
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(3.5);
    private static Border? _bar;
    private static TextBlock? _text;
    private static DispatcherTimer? _timer;

    /// <summary>MainWindow hands over its notice bar; until then Show does nothing.</summary>
    public static void Attach(Border bar, TextBlock text)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, bar.Dispatcher) { Interval = ShowFor };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            bar.Visibility = Visibility.Collapsed;
        };
        _timer = timer;
        _text = text;
        _bar = bar;
    }

    public static void Show(string message)
    {
        var bar = _bar;
        if (bar is null)
        {
            return;
        }
        // Some callers continue on a thread-pool thread after an await.
        if (!bar.Dispatcher.CheckAccess())
        {
            bar.Dispatcher.BeginInvoke(new Action(() => Show(message)));
            return;
        }
        _text!.Text = message;
        bar.Visibility = Visibility.Visible;
        // A newer notice replaces the old one and gets the full time.
        _timer!.Stop();
        _timer.Start();
    }
}
