/*
 * Makes sure a Java runtime of the required version is available before launch and reports its
 * path through JavaExe. On load it first asks JavaProvisioner for an existing suitable install,
 * and otherwise downloads one with progress and cancellation. Success closes the window with
 * DialogResult true, while a failure keeps it open with the error and a close button. The cancel
 * button and the Closing event both cancel the one shared token source.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Services;

namespace GarvoLor.Views;

/// <summary>
/// 启动前自动补齐所需版本的 Java 到本地目录，供启动时自动选用。
/// </summary>
public partial class JavaSetupWindow : Window
{
    /// <summary>最终可用的 java 可执行文件路径；null = 失败或取消。</summary>
    public string? JavaExe { get; private set; }

    private readonly int _required;
    /// <summary>
    /// One source lives for the whole window, so cancelling from the button or on close stops
    /// EnsureAsync.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private bool _running;

    public JavaSetupWindow(int required)
    {
        InitializeComponent();
        _required = required;
        TitleText.Text = $"准备 Java {required} 运行环境";
        DescText.Text = $"当前版本需要 Java {required}。启动器会自动下载对应的 JDK 到自己的文件夹，玩家无需单独安装 Java。";
        UiMotion.DialogIn(this, 0.97);
        // 设置了 BRAVELIO_SHOT_DIALOG 时只展示窗口，不自动开始准备
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVELIO_SHOT_DIALOG")))
            Loaded += async (_, _) => await StartAsync();
        Closing += (_, _) => { try { _cts.Cancel(); } catch { } };
    }

    private async Task StartAsync()
    {
        if (_running) return;
        _running = true;
        // pct is a fraction. The bar is clamped to 0–1 but the label is not, so 0.456 gives a bar
        // value of 0.456 and the text "46%".
        var progress = new Progress<(double pct, string status)>(p =>
        {
            Bar.Value = Math.Clamp(p.pct, 0, 1);
            PercentText.Text = (p.pct * 100).ToString("0") + "%";
            StatusText.Text = p.status;
        });
        try
        {
            // 已有可用的兼容 Java 时直接返回
            var found = JavaProvisioner.FindSuitable(_required);
            // An existing suitable path is used directly and no download happens.
            if (found != null)
            {
                JavaExe = found;
                DialogResult = true;
                Close();
                return;
            }
            JavaExe = await JavaProvisioner.EnsureAsync(_required, progress, _cts.Token);
            StatusText.Text = "Java 已就绪，马上进入游戏…";
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancellation just closes the window, leaving DialogResult unset and JavaExe null.
            Close();
        }
        catch (Exception ex)
        {
            // Clearing _running lets StartAsync run again if it is called. The button now simply
            // closes the window.
            _running = false;
            StatusText.Text = "准备失败：" + ex.Message;
            CancelButton.Content = "关闭";
            CancelButton.IsEnabled = true;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // This cancels any running download before closing. The Closing handler cancels again,
        // which has no further effect.
        _cts.Cancel();
        Close();
    }
}
