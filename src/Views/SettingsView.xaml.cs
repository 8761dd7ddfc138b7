/*
 * Hosts the launcher's settings page: it fills the controls from a LauncherSettings object, writes
 * user edits back to that object and persists them with SettingsStore. BindSettings must run
 * before most handlers do anything useful, and it wires the control events only once. While it
 * fills the controls, the _binding flag keeps Save and the change handlers from writing
 * half-loaded values. The Java list, the version list and the tools summary are rebuilt from scans
 * on each bind. Changes that affect other parts of the launcher are reported through
 * SettingsChanged, including changes forwarded from the embedded ModpackView.
 */
using GarvoLor.Services;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GarvoLor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The settings object shared with the caller; handlers edit it in place, and most of them do
    /// nothing while it is still null.
    /// </summary>
    private LauncherSettings? _settings;
    /// <summary>
    /// Set after the first BindSettings so later binds do not subscribe the same handlers again,
    /// which would make each toggle save several times.
    /// </summary>
    private bool _bound;
    /// <summary>
    /// True while LoadJava rebuilds the Java list, so selection changes from Clear/Add neither open
    /// the picker nor overwrite JavaPath in Save.
    /// </summary>
    private bool _loadingJava;
    /// <summary>
    /// True while controls are being set from code; Save and the toggle handlers return early so
    /// only real user edits are written.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Guards against the file dialog being reopened by the selection changes that PickJavaPath
    /// itself makes.
    /// </summary>
    private bool _javaPickerOpen;

    /// <summary>
    /// Raised after edits that other views react to, such as version, instance, motion or topmost
    /// changes.
    /// </summary>
    public event Action? SettingsChanged;

    public SettingsView(ModpackService modpacks)
    {
        InitializeComponent();
        var packs = new ModpackView(modpacks);
        // Forwards instance changes made on the download tab so listeners only need to subscribe
        // to this view.
        packs.InstanceChanged += () => SettingsChanged?.Invoke();
        DownloadHost.Content = packs;
        // Only the three listed keys select a sub-panel at load time; any other value, or no
        // variable, leaves the XAML default in place.
        Loaded += (_, _) =>
        {
            var sub = Environment.GetEnvironmentVariable("BRAVELIO_SHOT_SUB");
            if (sub == "download" || sub == "ui" || sub == "tools") SelectSub(sub);
        };
    }

    /// <summary>
    /// Binds this view first, then passes the same settings to the modpack tab, if the host still
    /// holds one.
    /// </summary>
    public void Bind(Models.LauncherConfig cfg, Models.ServerStatus status, LauncherSettings settings)
    {
        BindSettings(settings);
        if (DownloadHost.Content is ModpackView packs) packs.Bind(cfg, status, settings);
    }

    /// <summary>
    /// Sets every control from settings; it can be called again, for example by
    /// ResetDefaults_Click, to reload the controls after the object changed.
    /// </summary>
    public void BindSettings(LauncherSettings settings)
    {
        _settings = settings;
        _binding = true;
        if (!_bound)
        {
            FullscreenToggle.Checked += (_, _) => Save();
            FullscreenToggle.Unchecked += (_, _) => Save();
            AutoConnectToggle.Checked += (_, _) => Save();
            AutoConnectToggle.Unchecked += (_, _) => Save();
            MemoryTrimToggle.Checked += (_, _) => Save();
            MemoryTrimToggle.Unchecked += (_, _) => Save();
            ResCombo.SelectionChanged += (_, _) => Save();
            JavaCombo.SelectionChanged += JavaCombo_SelectionChanged;
            // A user pick of a version drops the selected instance back to "vanilla" before
            // saving; picks made from code while binding are ignored.
            VersionCombo.SelectionChanged += (_, _) =>
            {
                if (_settings == null || _binding) return;
                _settings.InstanceId = "vanilla";
                Save();
                SettingsChanged?.Invoke();
            };
            _bound = true;
            int hwMb = HardwareInfo.TotalPhysicalMb();
            // The slider maximum is physical memory rounded down to a 256 MB step, never below
            // 1024: 16300 MB gives 16300 / 256 = 63, so 63 × 256 = 16128.
            MemRange.Maximum = Math.Max(1024, hwMb / 256 * 256);
        }
        // Rebuilt on each bind, so the Java list reflects the runtimes present now and the saved
        // path.
        LoadJava();
        bool loggedIn = MicrosoftAuthService.LoadSaved() != null;
        // Without a saved Microsoft login, a fixed "not logged in" label is shown in place of the
        // stored account name.
        PlayerNameBox.Text = loggedIn ? _settings.AccountName : "未登录";
        RefreshVersions();
        // Clamped so a saved value above this machine's memory cannot exceed the slider range; the
        // label below still shows the saved figure.
        MemRange.Value = Math.Min(_settings.MemoryMb, MemRange.Maximum);
        MemVal.Text = _settings.MemoryMb + " MB";
        foreach (ComboBoxItem item in ResCombo.Items)
        {
            if (item.Content?.ToString() == _settings.Resolution) { ResCombo.SelectedItem = item; break; }
        }
        // If the saved resolution text matches no item exactly, the first item is shown instead.
        if (ResCombo.SelectedItem == null && ResCombo.Items.Count > 0) ResCombo.SelectedIndex = 0;
        FullscreenToggle.IsChecked = _settings.Fullscreen;
        JvmArgsBox.Text = _settings.JvmArgs;
        AutoConnectToggle.IsChecked = _settings.AutoConnect;
        MemoryTrimToggle.IsChecked = _settings.OptimizeMemoryBeforeLaunch;
        MotionToggle.IsChecked = _settings.ReduceMotion;
        TopmostToggle.IsChecked = _settings.AlwaysOnTop;
        RustCoreToggle.IsChecked = _settings.UseRustCore;
        // The Rust core toggle is kept visible but disabled when the native library is not
        // available, with a tooltip saying why.
        RustCoreToggle.IsEnabled = RustCore.Available;
        RustCoreToggle.ToolTip = RustCore.Available
            ? $"用 Rust 核心并发下载资源（bravelio-core {RustCore.Version}）"
            : "bravelio_core.dll 未加载，仅可使用内置下载器";
        ThemeToggle.IsChecked = ThemeManager.Normalize(_settings.Theme) == ThemeManager.Dark;
        GameDirText.Text = DataPaths.GameRoot;
        LauncherDirText.Text = DataPaths.LauncherRoot;
        LogDirText.Text = DataPaths.Logs;
        DataDirDot.ToolTip = "与 exe 同目录：.minecraft（游戏）/ GarvoLor（启动器）";
        SyncMemoryUi();
        RefreshTools();
        // Cleared last so the handlers fired by the assignments above are all suppressed.
        _binding = false;
    }

    private void JavaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes from code, from a list rebuild or from inside the picker are ignored
        // here.
        if (_settings == null || _binding || _loadingJava || _javaPickerOpen) return;
        // The manual entry is the only item with an empty Tag; choosing it opens the file dialog
        // instead of saving an empty path.
        if (JavaCombo.SelectedItem is ComboBoxItem item && string.IsNullOrEmpty(item.Tag as string)) { PickJavaPath(); return; }
        Save();
    }

    /// <summary>
    /// Lets the user choose a java.exe, checks it, and adds it to the list or selects its existing
    /// entry; a cancel or an invalid file puts back the previous selection.
    /// </summary>
    private void PickJavaPath()
    {
        // Kept so a cancelled or rejected choice can select the earlier runtime again.
        var previous = _settings!.JavaPath;
        _javaPickerOpen = true;
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择 java.exe",
                Filter = "java.exe|java.exe|所有可执行文件|*.exe",
                CheckFileExists = true,
                Multiselect = false,
            };
            var owner = Window.GetWindow(this);
            if (dialog.ShowDialog(owner) != true) { RestoreJavaSelection(previous); return; }
            var path = dialog.FileName;
            int major = JavaScanner.MajorVersion(path);
            // A major version of zero or less means the file's Java version could not be read, so
            // the choice is rejected.
            if (major <= 0)
            {
                UiDialog.Warn(owner, "Java 路径无效", "没有识别出这个文件的 Java 版本，请确认选择的是 bin\\java.exe。", "知道了");
                RestoreJavaSelection(previous);
                return;
            }

            _settings.JavaPath = path;
            _settings.JavaMajor = major;
            var existing = JavaCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
                string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase));
            // A path that is already listed, compared without case, is reused rather than added
            // twice.
            if (existing == null)
            {
                existing = new ComboBoxItem { Content = $"Java {major} · 手动指定", Tag = path };
                // Inserted just before the manual entry, which stays last; Math.Max keeps the
                // index at 0 if the list is empty.
                JavaCombo.Items.Insert(Math.Max(0, JavaCombo.Items.Count - 1), existing);
            }
            // Selecting from code under _binding keeps JavaCombo_SelectionChanged and Save from
            // running for this change.
            _binding = true;
            JavaCombo.SelectedItem = existing;
            _binding = false;
            // Written directly, so the JavaMajor just probed is stored along with the path.
            SettingsStore.Save(_settings);
            RefreshTools();

            // Versions starting with "26." expect Java 25 and all others Java 21; a lower major
            // only warns, and the choice is still kept.
            int required = _settings.McVersion.StartsWith("26.", StringComparison.Ordinal) ? 25 : 21;
            if (major < required)
                UiDialog.Warn(owner, "Java 版本偏低", $"当前选择的 Java {major} 低于该版本建议的 Java {required}，启动时可能仍会提示更换运行时。", "知道了");
        }
        finally
        {
            // Reset in finally so the picker can be opened again even if the dialog or a check
            // throws.
            _javaPickerOpen = false;
        }
    }

    /// <summary>
    /// Selects the item whose Tag matches path without regard to case; a blank path or no match
    /// falls back to the first item.
    /// </summary>
    private void RestoreJavaSelection(string path)
    {
        _binding = true;
        try
        {
            var match = JavaCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
                string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase));
            if (match != null && !string.IsNullOrWhiteSpace(path)) JavaCombo.SelectedItem = match;
            else if (JavaCombo.Items.Count > 0) JavaCombo.SelectedIndex = 0;
        }
        finally
        {
            _binding = false;
        }
    }

    /// <summary>
    /// Rebuilds the Java list from a scan, with the manual entry always last, and then selects the
    /// saved path.
    /// </summary>
    private void LoadJava()
    {
        _loadingJava = true;
        var current = _settings!.JavaPath;
        JavaCombo.Items.Clear();
        // The same rule as in PickJavaPath decides which major version the list is ordered around.
        int required = _settings.McVersion.StartsWith("26.") ? 25 : 21;
        // Runtimes closest to the required major come first and ties go to the newer one: for a
        // required 21 and runtimes 17, 21 and 25, the order is 21, 25, 17.
        foreach (var rt in JavaScanner.Scan().OrderBy(rt => Math.Abs(JavaScanner.MajorFromVersion(rt.Version) - required))
            .ThenByDescending(rt => JavaScanner.MajorFromVersion(rt.Version)).ToList())
        {
            var label = string.IsNullOrWhiteSpace(rt.Version) ? rt.Path : $"Java {rt.Version} · 自动检测";
            // The Tag holds the full path to bin\java.exe, which is the form stored in JavaPath
            // and compared in Save.
            var item = new ComboBoxItem { Content = label, Tag = Path.Combine(rt.Path, "bin", "java.exe") };
            JavaCombo.Items.Add(item);
        }
        JavaCombo.Items.Add(new ComboBoxItem { Content = "手动指定路径…", Tag = "" });
        bool matched = false;
        if (!string.IsNullOrWhiteSpace(current))
        {
            foreach (ComboBoxItem item in JavaCombo.Items)
            {
                // Exact string match here, so a saved path that differs only in case gets its own
                // manual entry below.
                if (item.Tag as string == current) { JavaCombo.SelectedItem = item; matched = true; break; }
            }
            // A path picked by hand that the scan does not find keeps its own entry, as the
            // picker adds it, so the next save does not replace it.
            if (!matched)
            {
                var manual = new ComboBoxItem { Content = $"Java {JavaScanner.MajorVersion(current)} · 手动指定", Tag = current };
                JavaCombo.Items.Insert(JavaCombo.Items.Count - 1, manual);
                JavaCombo.SelectedItem = manual;
                matched = true;
            }
        }
        // With no saved path, this picks the closest detected runtime. If nothing was detected, it
        // picks the manual entry, which opens no dialog here because _loadingJava is set.
        if (!matched) JavaCombo.SelectedIndex = 0;
        _loadingJava = false;
    }

    private void ScanJava_Click(object sender, RoutedEventArgs e)
    {
        LoadJava();
        RefreshTools();
        // Counts the scan itself (cached since LoadJava), so the manual entries are not counted.
        UiDialog.Info(Window.GetWindow(this), "扫描本机", $"已扫描到 {JavaScanner.Scan().Count} 个 Java 运行时。", "好");
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // A failure to start Explorer is ignored; unlike OpenFolder, the directory is not created
        // first.
        try { Process.Start("explorer.exe", DataPaths.GameRoot); } catch { }
    }

    /// <summary>
    /// Updates the memory label and highlights the preset button whose numeric Tag equals MemoryMb;
    /// if no preset matches, none is highlighted.
    /// </summary>
    private void SyncMemoryUi()
    {
        MemVal.Text = _settings!.MemoryMb + " MB";
        foreach (var child in MemSeg.Children)
        {
            // Non-button children and buttons without a Tag are left alone, so the segment can
            // hold other elements.
            if (child is not Button b) continue;
            var tag = b.Tag as string;
            if (tag == null) continue;
            bool on = int.TryParse(tag, out var v) && v == _settings.MemoryMb;
            b.Background = on ? (Brush)FindResource("Primary") : Brushes.Transparent;
            b.Foreground = on ? Brushes.White : (Brush)FindResource("Text2");
            b.BorderBrush = on ? (Brush)FindResource("Primary") : Brushes.Transparent;
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void MemSeg_Click(object sender, RoutedEventArgs e)
    {
        var b = (Button)sender;
        // A Tag that does not parse as an integer leaves MemoryMb unchanged.
        _settings!.MemoryMb = int.TryParse(b.Tag as string, out var v) ? v : _settings.MemoryMb;
        MemRange.Value = _settings.MemoryMb;
        SyncMemoryUi();
        Save();
    }

    private void MemRange_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_settings == null) return;
        // The slider value is rounded to whole megabytes, for example 3071.6 becomes 3072, and
        // each change is saved.
        _settings.MemoryMb = (int)Math.Round(MemRange.Value);
        SyncMemoryUi();
        Save();
    }

    /// <summary>
    /// Every keystroke updates JvmArgs and saves.
    /// </summary>
    private void JvmArgs_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_settings == null) return;
        _settings.JvmArgs = JvmArgsBox.Text;
        Save();
    }

    private void SubNav_Click(object sender, RoutedEventArgs e)
    {
        SelectSub((string)((Button)sender).Tag);
    }

    /// <summary>
    /// Highlights the sub-navigation button whose Tag equals key and shows the one matching panel;
    /// an unknown key hides all four.
    /// </summary>
    private void SelectSub(string key)
    {
        foreach (var b in FindSiblings(NavLaunch))
        {
            bool on = (string)b.Tag == key;
            b.Background = on ? (Brush)FindResource("PrimarySoft") : Brushes.Transparent;
            b.Foreground = on ? (Brush)FindResource("Primary") : (Brush)FindResource("Text2");
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        PanelLaunch.Visibility = key == "launch" ? Visibility.Visible : Visibility.Collapsed;
        PanelDownload.Visibility = key == "download" ? Visibility.Visible : Visibility.Collapsed;
        PanelInterface.Visibility = key == "ui" ? Visibility.Visible : Visibility.Collapsed;
        PanelTools.Visibility = key == "tools" ? Visibility.Visible : Visibility.Collapsed;
        // The interface and tools panels show the tools summary, so it is recomputed when either
        // is opened.
        if (key == "ui" || key == "tools") RefreshTools();
    }

    /// <summary>
    /// Yields every Button in the same Panel as button, including button itself; if its parent is
    /// not a Panel, it yields nothing.
    /// </summary>
    private static IEnumerable<Button> FindSiblings(Button button)
    {
        if (button.Parent is Panel panel) foreach (var child in panel.Children) if (child is Button b) yield return b;
    }

    /// <summary>
    /// Lists installed versions and selects the saved one, adding a placeholder on top when the
    /// saved version is not installed or is blank.
    /// </summary>
    private void RefreshVersions()
    {
        var selected = _settings!.GameVersion;
        // The caller's _binding value is put back at the end, so a call from BindSettings does not
        // clear the flag too early.
        var oldBinding = _binding;
        _binding = true;
        VersionCombo.Items.Clear();
        var installed = GameInstaller.InstalledVersions();
        foreach (var version in installed) VersionCombo.Items.Add(new ComboBoxItem { Content = version, Tag = version });
        if (!installed.Contains(selected, StringComparer.OrdinalIgnoreCase))
        {
            var label = string.IsNullOrWhiteSpace(selected) ? "未选择版本" : selected + "（未安装）";
            // The placeholder's Tag is the saved value, which may be blank; Save skips blank tags,
            // so choosing it never clears GameVersion.
            VersionCombo.Items.Insert(0, new ComboBoxItem { Content = label, Tag = selected });
        }
        foreach (ComboBoxItem item in VersionCombo.Items)
        {
            if (string.Equals(item.Tag as string, selected, StringComparison.OrdinalIgnoreCase))
            {
                VersionCombo.SelectedItem = item;
                break;
            }
        }
        if (VersionCombo.SelectedItem == null && VersionCombo.Items.Count > 0)
            VersionCombo.SelectedIndex = 0;
        VersionHint.Text = installed.Count == 0 ? "尚无本地版本，点右侧安装后可启动" : $"已安装 {installed.Count} 个版本";
        _binding = oldBinding;
    }

    private async void InstallVersion_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // A new install is started with an empty loader version, while repair passes the saved
        // one.
        var window = new InstallWindow(_settings!.McVersion, _settings.Loader, "")
        {
            Owner = owner,
        };
        // Settings change only when the install window reports success.
        if (window.ShowDialog() != true) return;
        _settings.GameVersion = window.InstalledVersion;
        _settings.McVersion = window.McVersion;
        _settings.Loader = window.Loader;
        _settings.LoaderVersion = window.LoaderVersion;
        // A freshly installed version is not tied to a modpack instance, so the instance goes back
        // to "vanilla"; repair keeps the current instance.
        _settings.InstanceId = "vanilla";
        SettingsStore.Save(_settings);
        RefreshVersions();
        SettingsChanged?.Invoke();
    }

    private void RepairGameFiles_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Repair needs a selected game version; with none, the user only gets a notice.
        if (string.IsNullOrWhiteSpace(_settings!.GameVersion))
        {
            UiDialog.Info(owner, "校验游戏文件", "还没有可校验的游戏版本，请先安装整合包或选择版本。", "好");
            return;
        }
        var window = new InstallWindow(_settings.McVersion, _settings.Loader, _settings.LoaderVersion)
        {
            Owner = owner,
        };
        if (window.ShowDialog() != true) return;
        _settings.GameVersion = window.InstalledVersion;
        _settings.McVersion = window.McVersion;
        _settings.Loader = window.Loader;
        _settings.LoaderVersion = window.LoaderVersion;
        SettingsStore.Save(_settings);
        RefreshVersions();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Resets memory, resolution, fullscreen, JVM arguments and auto-connect only; Java, version,
    /// theme and the other toggles keep their values.
    /// </summary>
    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        _settings!.MemoryMb = 2048;
        _settings.Resolution = "1280 × 720";
        _settings.Fullscreen = false;
        _settings.JvmArgs = "";
        _settings.AutoConnect = true;
        // Rebinding under _binding shows the defaults without one save per control; the Save call
        // after it then writes them once.
        BindSettings(_settings);
        Save();
    }

    private void MotionToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null || _binding) return;
        _settings.ReduceMotion = MotionToggle.IsChecked == true;
        Save();
        SettingsChanged?.Invoke();
    }

    private void ThemeToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null || _binding) return;
        var theme = ThemeToggle.IsChecked == true ? ThemeManager.Dark : ThemeManager.Light;
        // Returning when the theme is unchanged avoids asking for a restart again for a value
        // already stored.
        if (ThemeManager.Normalize(_settings.Theme) == theme) return;
        _settings.Theme = theme;
        Save();
        var owner = Window.GetWindow(this);
        if (UiDialog.Confirm(owner, "夜间模式", "主题需要重启启动器才能完整应用，是否立即重启？", "立即重启", "稍后"))
        {
            // If the restart cannot be started, the theme is still saved and the user is told it
            // applies on the next launch.
            if (!ThemeManager.Restart())
                UiDialog.Info(owner, "夜间模式", "主题已保存，下次启动启动器时生效。", "好");
        }
    }

    private void TopmostToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null || _binding) return;
        _settings.AlwaysOnTop = TopmostToggle.IsChecked == true;
        Save();
        SettingsChanged?.Invoke();
    }

    private void RustCoreToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_settings == null || _binding) return;
        _settings.UseRustCore = RustCoreToggle.IsChecked == true;
        Save();
        // The message differs by direction; turning the Rust core on takes effect at the next
        // install.
        NotifyCenter.Show(_settings.UseRustCore ? "Rust 下载器已保存，下次安装时生效" : "已切回内置下载器");
    }

    private void OpenGameFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(DataPaths.GameRoot);

    private void OpenLauncherFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(DataPaths.LauncherRoot);

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(DataPaths.Logs);

    /// <summary>
    /// Creates the folder first so Explorer opens an existing path; any error from either step is
    /// ignored.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try { Directory.CreateDirectory(path); Process.Start("explorer.exe", path); } catch { }
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Uses the label shown in the Java list, not the stored path.
        var selectedJava = JavaCombo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() : "未检测到";
        var text = new System.Text.StringBuilder()
            .AppendLine("晴川启动器 v1.4.0")
            .AppendLine($"玩家名：{_settings!.AccountName}")
            .AppendLine($"游戏版本：{_settings.GameVersion} · {_settings.Loader}")
            .AppendLine($"Java：{selectedJava}")
            .AppendLine($"内存：{_settings.MemoryMb} MB")
            .AppendLine($"游戏目录：{DataPaths.GameRoot}")
            .AppendLine($"启动器目录：{DataPaths.LauncherRoot}")
            .AppendLine($"日志目录：{DataPaths.Logs}")
            .AppendLine($"最近启动：{(string.IsNullOrWhiteSpace(_settings.LastLaunchAt) ? "暂无记录" : _settings.LastLaunchAt)}")
            .ToString();
        try
        {
            Clipboard.SetText(text);
            NotifyCenter.Show("诊断信息已复制到剪贴板");
        }
        catch (Exception ex)
        {
            // A clipboard failure is shown as a warning with the exception message rather than
            // thrown.
            UiDialog.Warn(Window.GetWindow(this), "复制失败", ex.Message, "知道了");
        }
    }

    /// <summary>
    /// Writes the Java label, physical memory and the allocated memory into the tools panel;
    /// physical memory uses the "0.#" format, so 16384 MB shows as 16.
    /// </summary>
    private void RefreshTools()
    {
        if (_settings == null) return;
        var java = JavaCombo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() : "未检测到可用 Java";
        double gb = HardwareInfo.TotalPhysicalMb() / 1024d;
        ToolsSummary.Text =
            $"运行时：{java}\n" +
            $"物理内存：{gb:0.#} GB · 已分配 {_settings.MemoryMb} MB\n" +
            "数据目录：exe 同目录下的 .minecraft 与 GarvoLor";
    }

    /// <summary>
    /// Copies every control's current value back into settings and writes the file; edits made
    /// through each control are saved from here.
    /// </summary>
    private void Save()
    {
        if (_settings == null || _binding) return;   // BindSettings 批量赋值期间不逐项落盘
        // Skipped while the Java list is being rebuilt, so a half-built list cannot replace the
        // saved path.
        if (!_loadingJava && JavaCombo.SelectedItem is ComboBoxItem javaItem)
        {
            var newPath = javaItem.Tag as string ?? "";
            if (!string.Equals(newPath, _settings.JavaPath, StringComparison.OrdinalIgnoreCase))
                _settings.JavaMajor = 0;          // 路径变了就清缓存，下次启动重新探测
            _settings.JavaPath = newPath;
        }
        // Only a non-blank version Tag is written, so the "no version selected" placeholder leaves
        // GameVersion as it was.
        if (VersionCombo.SelectedItem is ComboBoxItem versionItem && versionItem.Tag is string version && !string.IsNullOrWhiteSpace(version))
            _settings.GameVersion = version;
        if (ResCombo.SelectedItem is ComboBoxItem ri) _settings.Resolution = ri.Content?.ToString() ?? "";
        _settings.Fullscreen = FullscreenToggle.IsChecked == true;
        _settings.AutoConnect = AutoConnectToggle.IsChecked == true;
        _settings.OptimizeMemoryBeforeLaunch = MemoryTrimToggle.IsChecked == true;
        _settings.ReduceMotion = MotionToggle.IsChecked == true;
        _settings.AlwaysOnTop = TopmostToggle.IsChecked == true;
        _settings.UseRustCore = RustCoreToggle.IsChecked == true;
        // The theme is always written from the toggle, so a stored theme that is not Dark is saved
        // back as Light.
        _settings.Theme = ThemeToggle.IsChecked == true ? ThemeManager.Dark : ThemeManager.Light;
        // A false result from SettingsStore.Save is reported to the user; the in-memory settings
        // keep the new values either way.
        if (!SettingsStore.Save(_settings))
            NotifyCenter.Show("设置保存失败，请检查启动器目录是否可写");
    }
}
