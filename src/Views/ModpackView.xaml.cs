/*
 * Lists the modpacks from the launcher config as cards and lets the user install or update them
 * one at a time or in a batch, and switch the active instance to an installed pack. Bind builds a
 * signature from the config and the installed state, and it rebuilds the cards only when that
 * signature changes. BuildCard asks ModpackService for each pack's installed and ready state. Both
 * install paths share the `_busy` flag, which blocks a second install and any re-render from Bind.
 * When they finish they clear `_signature` and call Render, so every card is rebuilt from fresh
 * service state. Choosing a pack writes it into the shared settings, saves them and raises
 * InstanceChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class ModpackView : UserControl
{
    private readonly ModpackService _service;
    /// <summary>
    /// Ids of checked packs. The set outlives card rebuilds, and Render prunes it to ids still in
    /// `_packs`.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    private List<ModpackInfo> _packs = new();
    private LauncherSettings _settings = new();
    /// <summary>
    /// True while either install path runs. Bind then skips rendering, further installs are ignored
    /// and the batch button stays disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Signature of the last rendered state. Resetting it to empty makes the next comparison fail,
    /// so the next Bind re-renders.
    /// </summary>
    private string _signature = "";

    public event Action? InstanceChanged;

    public ModpackView(ModpackService service)
    {
        _service = service;
        InitializeComponent();
    }

    /// <summary>
    /// Each pack contributes its id, advertised version, installed version and installed VersionId,
    /// with "-" when not installed, and the active instance id is appended. For example, an
    /// uninstalled pack "a" at 1.2 with instance "a" gives "a:1.2:-:-|#a". Any difference leads to
    /// a full Render.
    /// </summary>
    public void Bind(LauncherConfig cfg, ServerStatus status, LauncherSettings settings)
    {
        _settings = settings;
        _packs = cfg.Modpacks.List ?? new List<ModpackInfo>();
        var sig = new List<string>();
        foreach (var pack in _packs)
        {
            var inst = _service.GetInstalled(pack.Id);
            sig.Add($"{pack.Id}:{pack.Version}:{inst?.Version ?? "-"}:{inst?.VersionId ?? "-"}");
        }
        sig.Add("#" + _settings.InstanceId);
        var signature = string.Join("|", sig);
        // The signature is neither stored nor rendered while busy, so cards showing live progress
        // are not destroyed. The install code re-renders when it finishes.
        if (_busy) return;
        // When no packs exist the panel has no children, so every Bind re-renders the empty state.
        if (signature == _signature && ListPanel.Children.Count > 0) { UpdateSelectionUi(); return; }
        _signature = signature;
        Render();
    }

    private void Render()
    {
        // Pruning keeps the selection count shown by UpdateSelectionUi limited to packs that are
        // still listed.
        _selected.RemoveWhere(id => !_packs.Exists(p => p.Id == id));
        ListPanel.Children.Clear();
        EmptyHint.Visibility = _packs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadSelectedButton.Visibility = _packs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var pack in _packs)
            ListPanel.Children.Add(BuildCard(pack));
        UpdateSelectionUi();
    }

    /// <summary>
    /// A pack counts as ready only if it is installed, its installed version is Equivalent to the
    /// advertised one, and the service reports it ready. These three flags drive both buttons.
    /// `installed` is captured here for the use button's click handler.
    /// </summary>
    private Border BuildCard(ModpackInfo pack)
    {
        var installed = _service.GetInstalled(pack.Id);
        var sameVersion = installed != null && VersionCompare.Equivalent(installed.Version, pack.Version);
        var ready = installed != null && sameVersion && _service.IsReady(pack.Id);
        const double actionWidth = 132;
        var border = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = (Brush)FindResource("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 14, 0, 14),
            Margin = new Thickness(0)
        };

        var actions = new StackPanel { Width = actionWidth, VerticalAlignment = VerticalAlignment.Center };
        var installButton = new Button { Style = (Style)FindResource("PackAction"), Foreground = Brushes.White };
        // This IsEnabled is overwritten by RefreshUseButton below.
        var useButton = new Button
        {
            Style = (Style)FindResource("BtnGhost"), Height = 27,
            Margin = new Thickness(0, 6, 0, 0), FontSize = 11.5, Content = "使用此包",
            IsEnabled = installed != null
        };
        var progress = new ProgressBar
        {
            Style = (Style)FindResource("SlimProgress"), Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        var progressMsg = new TextBlock
        {
            FontSize = 11, Foreground = (Brush)FindResource("Text3"),
            Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        actions.Children.Add(installButton);
        actions.Children.Add(useButton);
        actions.Children.Add(progress);
        actions.Children.Add(progressMsg);

        var body = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        // IsChecked is set before the Checked and Unchecked handlers are attached. Restoring the
        // selection therefore fires no handler during construction.
        var check = new CheckBox
        {
            Style = (Style)FindResource("PackCheck"), Tag = pack.Id,
            IsChecked = _selected.Contains(pack.Id), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0), ToolTip = "选择下载"
        };
        check.Checked += delegate { _selected.Add(pack.Id); UpdateSelectionUi(); };
        check.Unchecked += delegate { _selected.Remove(pack.Id); UpdateSelectionUi(); };
        titleRow.Children.Add(check);
        titleRow.Children.Add(new TextBlock
        {
            Text = pack.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Text")
        });
        if (pack.Recommended)
        {
            titleRow.Children.Add(new Border
            {
                Background = (Brush)FindResource("GreenSoft"), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 1, 0, 0),
                Child = new TextBlock
                {
                    Text = "推荐", Foreground = (Brush)FindResource("Green"),
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold
                }
            });
        }
        body.Children.Add(titleRow);

        var meta = new TextBlock
        {
            Margin = new Thickness(27, 5, 0, 0), FontSize = 11.5,
            Foreground = (Brush)FindResource("Text3")
        };
        // The loader is always shown, while the other parts appear only when present. For example,
        // the result could be "MC 1.20.1 · Forge · 包版本 2.0 · 1.5 GB".
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(pack.McVersion)) metaParts.Add("MC " + pack.McVersion);
        metaParts.Add(LoaderName(pack.Loader));
        if (!string.IsNullOrWhiteSpace(pack.Version)) metaParts.Add("包版本 " + pack.Version);
        if (pack.SizeBytes > 0) metaParts.Add(FormatSize(pack.SizeBytes));
        meta.Text = string.Join(" · ", metaParts);
        body.Children.Add(meta);

        if (!string.IsNullOrWhiteSpace(pack.ReleaseNotes))
        {
            body.Children.Add(new TextBlock
            {
                Margin = new Thickness(28, 6, 0, 0), FontSize = 11.5,
                Foreground = (Brush)FindResource("Text3"), TextWrapping = TextWrapping.Wrap,
                Text = pack.ReleaseNotes
            });
        }

        RefreshInstallButton(installButton, installed, sameVersion, ready);
        RefreshUseButton(useButton, pack, installed, ready);

        // Each handler captures this card's own controls, so progress is reported into the card
        // that was clicked.
        installButton.Click += async (_, _) => await InstallAsync(pack, installButton, progress, progressMsg);
        useButton.Click += (_, _) => UsePack(pack, installed);

        // The actions column is docked right and added first. The body, as the last child, fills
        // the remaining width.
        var panel = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        panel.Children.Add(actions);
        panel.Children.Add(body);
        border.Child = panel;
        return border;
    }

    /// <summary>
    /// There are four states: not installed, same version and ready, same version but not ready,
    /// and a differing version that offers an update. The button stays enabled in every state, so
    /// clicking an installed pack runs InstallAsync again.
    /// </summary>
    private void RefreshInstallButton(Button button, InstalledInstance? installed, bool sameVersion, bool ready)
    {
        if (installed == null)
        {
            button.Content = "安装";
            button.Background = (Brush)FindResource("Primary");
            button.Foreground = Brushes.White;
            button.IsEnabled = true;
        }
        else if (sameVersion && ready)
        {
            button.Content = "已安装 v" + installed.Version;
            button.Background = (Brush)FindResource("GreenSoft");
            button.Foreground = (Brush)FindResource("Green");
            button.IsEnabled = true;
        }
        else if (sameVersion)
        {
            button.Content = "待装配游戏版本";
            button.Background = (Brush)FindResource("Primary");
            button.Foreground = Brushes.White;
            button.IsEnabled = true;
        }
        else
        {
            button.Content = "更新";
            button.Background = (Brush)FindResource("Primary");
            button.Foreground = Brushes.White;
            button.IsEnabled = true;
        }
    }

    private void RefreshUseButton(Button button, ModpackInfo pack, InstalledInstance? installed, bool ready)
    {
        // The active instance is matched case-insensitively, and its button is disabled. Any other
        // pack's button is enabled only when the pack is installed and ready.
        if (string.Equals(_settings.InstanceId, pack.Id, StringComparison.OrdinalIgnoreCase))
        {
            button.Content = "当前使用";
            button.Foreground = (Brush)FindResource("Green");
            button.IsEnabled = false;
            return;
        }
        button.Content = installed == null ? "装好后使用" : (ready ? "使用此包" : "待装配");
        button.Foreground = (Brush)FindResource("Text2");
        button.IsEnabled = installed != null && ready;
    }

    private void UsePack(ModpackInfo pack, InstalledInstance? installed)
    {
        // Readiness is rechecked at click time because `installed` was captured when the card was
        // built.
        if (installed == null || !_service.IsReady(pack.Id)) return;
        _settings.InstanceId = pack.Id;
        _settings.McVersion = pack.McVersion;
        _settings.Loader = pack.Loader;
        _settings.LoaderVersion = pack.LoaderVersion;
        // A blank VersionId leaves the previous GameVersion in place.
        if (!string.IsNullOrWhiteSpace(installed.VersionId))
            _settings.GameVersion = installed.VersionId;
        // The settings are saved before InstanceChanged fires, so listeners see the persisted
        // choice.
        SettingsStore.Save(_settings);
        NotifyCenter.Show("已切换到整合包 " + pack.Name);
        InstanceChanged?.Invoke();
    }

    /// <summary>
    /// The Progress callback is created on the UI thread here, so it updates this card's bar and
    /// text on that thread.
    /// </summary>
    private async Task InstallAsync(ModpackInfo pack, Button button, ProgressBar progress, TextBlock msg)
    {
        if (_busy) return;
        _busy = true;
        button.IsEnabled = false;
        button.Content = "安装中…";
        progress.Visibility = Visibility.Visible;
        progress.Value = 0;
        msg.Visibility = Visibility.Visible;
        DownloadSelectedButton.IsEnabled = false;
        var p = new Progress<ModpackProgress>(v =>
        {
            progress.Value = v.Percent;
            msg.Text = v.Message;
        });
        try
        {
            await _service.InstallFullAsync(pack, p, CancellationToken.None);
            msg.Text = "整合包与游戏版本已就绪";
            // After installing, the state is queried again so the button label matches the
            // service. The finally block then rebuilds every card anyway.
            var installed = _service.GetInstalled(pack.Id);
            var ready = _service.IsReady(pack.Id);
            RefreshInstallButton(button, installed, installed != null && VersionCompare.Equivalent(installed.Version, pack.Version), ready);
            button.IsEnabled = true;
            NotifyCenter.Show("整合包 " + pack.Name + " 已安装并装配完成，可以点「使用此包」");
        }
        catch (Exception ex)
        {
            // The card shows a retry label and the error, and a warning dialog repeats the
            // message.
            msg.Text = "安装失败：" + ex.Message;
            button.Content = "重试";
            button.IsEnabled = true;
            progress.Visibility = Visibility.Collapsed;
            UiDialog.Warn(Window.GetWindow(this), "整合包安装失败", ex.Message, "知道了");
        }
        finally
        {
            _busy = false;
            // Clearing the signature and rendering rebuilds all cards from service state, which
            // replaces this card's controls.
            _signature = "";
            Render();
        }
    }

    /// <summary>
    /// Batch installs run in list order, not in the order the packs were checked, and they stop at
    /// the confirmation dialog if the user declines.
    /// </summary>
    private async void DownloadSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var targets = _packs.FindAll(pack => _selected.Contains(pack.Id));
        if (targets.Count == 0) return;
        if (!UiDialog.Confirm(Window.GetWindow(this), "下载整合包",
                $"将下载 {targets.Count} 个整合包，下载完成后可分别启动。是否继续？", "开始下载", "取消"))
            return;
        _busy = true;
        DownloadSelectedButton.IsEnabled = false;
        BatchBar.Visibility = Visibility.Visible;
        BatchText.Visibility = Visibility.Visible;
        var errors = new List<string>();
        var index = 0;
        try
        {
            foreach (var pack in targets)
            {
                index++;
                var installed = _service.GetInstalled(pack.Id);
                // Packs that are already current and ready are skipped without moving the bar.
                if (installed != null && VersionCompare.Equivalent(installed.Version, pack.Version) && _service.IsReady(pack.Id))
                {
                    BatchText.Text = pack.Name + " 已安装，跳过";
                    continue;
                }
                BatchText.Text = $"({index}/{targets.Count}) {pack.Name} · 准备下载";
                // Each target gets an equal share of the bar. With 4 targets, the third pack at
                // 50% gives ((3 - 1) * 100 + 50) / 4 = 62.5.
                BatchBar.Value = (index - 1) * 100.0 / targets.Count;
                var p = new Progress<ModpackProgress>(v =>
                {
                    BatchBar.Value = ((index - 1) * 100.0 + v.Percent) / targets.Count;
                    BatchText.Text = $"({index}/{targets.Count}) {pack.Name} · {v.Message}";
                });
                // A failing pack is recorded and the loop moves on to the next one.
                try
                {
                    await _service.InstallFullAsync(pack, p, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    errors.Add(pack.Name + "：" + ex.Message);
                }
            }
            // `_busy` is cleared before rendering so UpdateSelectionUi can judge the button on the
            // real state. The selection is cleared as well, so the rebuilt checkboxes start
            // unchecked.
            _busy = false;
            BatchBar.Value = 100;
            BatchText.Text = errors.Count == 0 ? "所选整合包已安装并装配完成" : $"完成，{errors.Count} 个失败";
            _selected.Clear();
            _signature = "";
            Render();
            if (errors.Count > 0)
                UiDialog.Warn(Window.GetWindow(this), "部分整合包下载失败", string.Join("\n", errors), "知道了");
            else
                NotifyCenter.Show("所选整合包已安装并装配完成");
            // The finished bar stays visible for 1.2 seconds before it is hidden.
            await Task.Delay(1200);
            BatchBar.Visibility = Visibility.Collapsed;
            BatchText.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Reached with _busy still true only when something before the `_busy = false` above
            // threw, for example a dialog or a control update; this restores the page so later
            // installs are not blocked forever.
            if (_busy)
            {
                _busy = false;
                _signature = "";
                try { Render(); } catch { }
            }
            // The batch button is enabled only when nothing is running and something is selected.
            DownloadSelectedButton.IsEnabled = !_busy && _selected.Count > 0;
        }
    }

    private void UpdateSelectionUi()
    {
        // The selection text is hidden when nothing is selected. The button needs both an idle
        // page and a non-empty selection.
        SelectionText.Text = _selected.Count == 0 ? "" : $"已选 {_selected.Count} 个整合包";
        SelectionText.Visibility = _selected.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        DownloadSelectedButton.IsEnabled = !_busy && _selected.Count > 0;
    }

    /// <summary>
    /// Loader ids are matched exactly, with case sensitivity. Unknown ids are shown as given.
    /// </summary>
    private static string LoaderName(string loader) => loader switch
    {
        "vanilla" => "原版",
        "forge" => "Forge",
        "fabric" => "Fabric",
        "quilt" => "Quilt",
        "neoforge" => "NeoForge",
        "purpur" => "Purpur",
        "paper" => "Paper",
        _ => loader
    };

    /// <summary>
    /// Sizes use 1024-based units and the current culture's decimal separator. For example,
    /// 1,572,864 bytes gives "1.5 MB", and anything of 1 GiB or more shows two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
    }
}
