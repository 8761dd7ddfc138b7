/*
 * Runs a Microsoft device-code sign-in as a modal dialog: on load it requests a user code from
 * MicrosoftAuthService, shows it and copies it to the clipboard, then polls in the background
 * until the user finishes in the browser. One CancellationTokenSource, replaced on each start or
 * retry, ties the request and the poll together, and closing or cancelling the window cancels it.
 * The _closed flag keeps late async completions from touching the UI after close. Login wraps the
 * dialog and returns the session only when it ends with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class MicrosoftLoginWindow : Window
{
    private System.Threading.CancellationTokenSource _cts;
    private MicrosoftAuthService.DeviceCodePrompt _prompt;
    /// <summary>
    /// Set once a session has been received, so a later failure inside PollAsync is not shown as an
    /// error.
    /// </summary>
    private bool _finished;
    private bool _closed;

    public MicrosoftAuthService.AuthSession Session { get; private set; }

    public MicrosoftLoginWindow()
    {
        InitializeComponent();
        UiMotion.DialogIn(this, 0.97);

        Loaded += (_, _) => StartAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            _cts?.Cancel();
        };

        // When BRAVELIO_MS_MOCK is "1", a fixed sample prompt is shown and StartAsync returns at
        // once, so no request is made.
        if (Environment.GetEnvironmentVariable("BRAVELIO_MS_MOCK") == "1")
        {
            ShowPrompt(new MicrosoftAuthService.DeviceCodePrompt
            {
                UserCode = "ABCDEFGH",
                VerificationUri = "https://www.microsoft.com/link",
                Message = "预览"
            });
            SetStatus("等待你在浏览器中完成授权…");
        }
    }

    public static MicrosoftAuthService.AuthSession Login(Window owner)
    {
        var win = new MicrosoftLoginWindow { Owner = owner };
        return win.ShowDialog() == true ? win.Session : null;
    }

    private async void StartAsync()
    {
        if (Environment.GetEnvironmentVariable("BRAVELIO_MS_MOCK") == "1")
            return;

        // Cancelling the previous source stops a poll still running from an earlier attempt before
        // a retry starts a new one.
        _cts?.Cancel();
        _cts = new System.Threading.CancellationTokenSource();

        RetryButton.Visibility = Visibility.Collapsed;
        CopyButton.IsEnabled = false;
        OpenButton.IsEnabled = false;
        SetStatus("正在获取登录代码…");
        CopyHint.Text = "正在连接微软登录服务…";

        try
        {
            _prompt = await MicrosoftAuthService.RequestDeviceCodeAsync(_cts.Token);
            // The window may have closed while the request was pending, and then the UI must not
            // be updated.
            if (_closed) return;

            ShowPrompt(_prompt);
            SetStatus("等待你在浏览器中完成授权…");
            CopyButton.IsEnabled = true;
            OpenButton.IsEnabled = true;

            // Polling is not awaited; PollAsync catches its own exceptions.
            _ = PollAsync(_prompt, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!_closed)
                ShowError(ErrorText(ex));
        }
    }

    private async System.Threading.Tasks.Task PollAsync(MicrosoftAuthService.DeviceCodePrompt prompt,
                                                       System.Threading.CancellationToken ct)
    {
        try
        {
            // SetStatus is passed as the progress callback and marshals itself to the UI thread
            // when called from another thread.
            var session = await MicrosoftAuthService.WaitForLoginAsync(prompt, SetStatus, ct);
            if (_closed) return;

            Session = session;
            _finished = true;
            CopyHint.Text = "登录成功";
            SetStatus("欢迎回来，" + session.Name);
            // The short pause lets the success message be seen before setting DialogResult closes
            // the window.
            await System.Threading.Tasks.Task.Delay(350, ct);
            if (_closed) return;

            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!_closed && !_finished)
                ShowError(ErrorText(ex));
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void ShowPrompt(MicrosoftAuthService.DeviceCodePrompt prompt)
    {
        CodeText.Text = FormatCode(prompt.UserCode);
        CopyHint.Text = "代码已复制，可直接粘贴";
        OpenButton.IsEnabled = true;
        CopyButton.IsEnabled = true;

        // Clipboard access can throw; the hint then asks the user to use the copy button instead.
        try { Clipboard.SetText(prompt.UserCode); }
        catch { CopyHint.Text = "请点击“复制代码”"; }
    }

    private static string FormatCode(string code)
    {
        var raw = (code ?? "").Trim();
        // Only an 8-character code is split, so "ABCDEFGH" becomes "ABCD EFGH"; other lengths are
        // shown trimmed as they are, and null becomes empty.
        if (raw.Length != 8) return raw;
        return raw.Substring(0, 4) + " " + raw.Substring(4);
    }

    private void SetStatus(string text)
    {
        if (_closed) return;
        // Invoke waits for the UI thread to apply the update; the re-entered call then passes this
        // check.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetStatus(text));
            return;
        }
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Text2");
        StatusText.Text = text;
    }

    private void ShowError(string text)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
        StatusText.Text = text;
        RetryButton.Visibility = Visibility.Visible;
        CopyButton.IsEnabled = false;
        OpenButton.IsEnabled = false;
    }

    private static string ErrorText(Exception ex)
    {
        // AuthException messages are shown as they are; any other exception gets the generic
        // network message.
        if (ex is MicrosoftAuthService.AuthException)
            return ex.Message;
        return "无法连接微软登录服务，请检查网络后重试";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_prompt == null) return;
        try
        {
            Clipboard.SetText(_prompt.UserCode);
            SetStatus("代码已复制到剪贴板，请在浏览器中粘贴");
        }
        catch
        {
            SetStatus("复制失败，请手动选中代码");
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_prompt == null) return;

        try { Clipboard.SetText(_prompt.UserCode); }
        catch { }

        try
        {
            // Falls back to the standard link page when the prompt carries no verification
            // address.
            var uri = string.IsNullOrWhiteSpace(_prompt.VerificationUri)
                ? "https://www.microsoft.com/link"
                : _prompt.VerificationUri;
            if (!UiDialog.OpenExternal(uri))
            {
                ShowError("无法打开浏览器，请手动访问 microsoft.com/link");
                return;
            }
            SetStatus("浏览器已打开，输入代码完成登录后本窗口会自动继续");
        }
        catch
        {
            ShowError("无法打开浏览器，请手动访问 microsoft.com/link");
        }
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        StartAsync();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling first stops a pending request or poll before DialogResult closes the dialog.
        _cts?.Cancel();
        DialogResult = false;
    }
}
