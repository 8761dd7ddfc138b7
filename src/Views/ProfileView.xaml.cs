/*
 * Shows the signed-in account's profile: name and avatar, playtime statistics, a front and back
 * skin preview, and a cape chooser. Bind is the entry point: it reads the saved session, updates
 * the header, decides whether to start a statistics fetch, and then starts the skin and cape loads
 * without awaiting them. Each asynchronous path drops results that arrive after a newer request.
 * Statistics use a generation counter, the skin uses a key plus a cancellation source, and the
 * cape uses the account id and a preview key. The back image is rebuilt from the stored skin back
 * and cape texture by UpdateSkinBack, so whichever load finishes last redraws it. The login and
 * logout buttons persist account settings and then raise AuthChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// Used here only for the player statistics request.
    /// </summary>
    private readonly ApiClient _api = new(ApiClient.DefaultBaseUrl);
    private LauncherSettings _settings = new();
    /// <summary>
    /// Raised after a login or logout has been saved, for subscribers that need to react to the new
    /// account.
    /// </summary>
    public event Action? AuthChanged;
    /// <summary>
    /// Source of the most recent skin load. The token is not passed to the load; it is checked
    /// after the await so that a superseded load discards its result.
    /// </summary>
    private CancellationTokenSource? _skinCts;
    /// <summary>
    /// The sentinel differs from both key forms ApplySkinAsync builds ("" when signed out,
    /// "uuid|url" otherwise), so the first call always runs a full load.
    /// </summary>
    private string _skinKey = "__init__";
    /// <summary>
    /// Holds the account id whose cape list is shown, or "" when signed out. The sentinel makes the
    /// first call run the reset branch even when signed out.
    /// </summary>
    private string _capeKey = "__init__";
    /// <summary>
    /// Account id plus each cape's id and active flag; the combo is rebuilt only when this changes.
    /// </summary>
    private string _capeSignature = "";
    private bool _capeLoaded;
    /// <summary>
    /// True while code itself sets the combo's items or selection, so CapeCombo_SelectionChanged
    /// ignores those changes.
    /// </summary>
    private bool _bindingCape;
    /// <summary>
    /// Blocks further selection changes while a cape switch request is running.
    /// </summary>
    private bool _capeBusy;
    /// <summary>
    /// Key of the latest preview request; an older preview load that finishes later compares
    /// against it and stops.
    /// </summary>
    private string _capePreviewKey = "__init__";
    /// <summary>
    /// Incremented on sign-out, on an account switch and at each fetch start; a fetch whose
    /// captured value no longer matches leaves the UI alone.
    /// </summary>
    private int _statsGeneration;
    private string _statsUser = "";
    private bool _statsLoaded;
    private bool _statsLoading;
    /// <summary>
    /// MinValue means no fetch has started for the current user; otherwise it throttles refreshes
    /// to one per 60 seconds.
    /// </summary>
    private DateTime _statsRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Skin back image without a cape, kept so the cape can be drawn onto it again whenever the
    /// cape texture changes.
    /// </summary>
    private BitmapSource? _skinBackBase;
    private BitmapSource? _capeTexture;

    /// <summary>
    /// Keys are cape names with any trailing " Cape" already removed, matched ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string> CapeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Migrator"] = "迁移者披风",
        ["MineCon 2011"] = "MineCon 2011 披风",
        ["MineCon 2012"] = "MineCon 2012 披风",
        ["MineCon 2013"] = "MineCon 2013 披风",
        ["MineCon 2015"] = "MineCon 2015 披风",
        ["MineCon 2016"] = "MineCon 2016 披风",
        ["Realms"] = "Realms 披风",
        ["Mojang"] = "Mojang 披风",
        ["Crowdin"] = "Crowdin 译者披风",
        ["Translator"] = "译者披风",
        ["Turtle"] = "海龟披风",
        ["Optifine"] = "OptiFine 披风",
        ["Cherry Blossom"] = "樱花披风",
        ["Vanilla"] = "原版披风",
        ["Menace"] = "险恶披风",
        ["Purple Heart"] = "紫心披风",
        ["Home"] = "家园披风",
        ["Pan"] = "潘神披风",
        ["Minecraft Experience"] = "Minecraft 体验披风",
        ["Common"] = "普通披风",
        ["Builder"] = "建造者披风",
        ["15th Anniversary"] = "15 周年披风",
        ["Follower's"] = "追随者披风",
        ["Founder's"] = "创始人披风",
        ["Birthday"] = "生日披风",
        ["Chinese New Year"] = "春节披风",
        ["Twitch"] = "Twitch 披风",
        ["Minecon"] = "MineCon 披风",
        ["Cape"] = "经典披风",
    };

    /// <summary>
    /// Combo item; an empty Id stands for showing no cape.
    /// </summary>
    public sealed class CapeOption
    {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    /// <summary>
    /// Builds the label for a cape name. For example, "Migrator Cape" loses its suffix, becomes
    /// "Migrator" and maps to its table entry, while "Foo cape" becomes "Foo" and falls back to a
    /// generic label followed by "Foo". A null or blank name gets the generic label alone.
    /// </summary>
    private static string CapeDisplayName(string? name)
    {
        var text = (name ?? "").Trim();
        if (string.IsNullOrEmpty(text))
        {
            return "披风";
        }

        foreach (var suffix in new[] { " Cape", " cape" })
        {
            if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Only one suffix is removed, and the remainder is trimmed again so "X  Cape"
                // still yields "X".
                text = text[..^suffix.Length].Trim();
                break;
            }
        }
        return CapeNames.TryGetValue(text, out var translated) ? translated : $"披风 · {text}";
    }

    public ProfileView() => InitializeComponent();

    public void Bind(LauncherConfig cfg, ServerStatus? status, LauncherSettings settings)
    {
        _settings = settings;
        var auth = MicrosoftAuthService.LoadSaved();
        // A saved session with a blank name counts as signed out.
        var signedIn = auth is not null && !string.IsNullOrWhiteSpace(auth.Name);
        var name = signedIn ? auth!.Name : "未登录";
        ProfileName.Text = name;
        // Takes the first character of the name, which is non-empty here because signedIn requires
        // a non-blank name.
        AvatarText.Text = signedIn
            ? name[..1].ToUpperInvariant()
            : "?";
        AccountTypeValue.Text = "Microsoft 正版";
        AccountTypeValue.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        ProfileStatusDot.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.Content = signedIn ? "切换账号" : "登录 Microsoft";
        // FindResource throws if the key is not found in the resource lookup.
        LoginButton.Style = (Style)FindResource(signedIn ? "BtnPlain" : "BtnGhost");
        LoginButton.Foreground = (Brush)FindResource(signedIn ? "Text3" : "Primary");
        LogoutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!signedIn)
        {
            // Bumping the generation makes any fetch still in flight discard its result after
            // sign-out.
            _statsGeneration++;
            _statsUser = "";
            _statsLoaded = false;
            _statsLoading = false;
            _statsRefreshUtc = DateTime.MinValue;
            ShowStatsSignedOut();
            ApiStateDot.Fill = (Brush)FindResource("Orange");
            ApiStateDot.ToolTip = "登录后同步个人统计";
        }
        else
        {
            // On an account switch, the state is reset so the new user's statistics are fetched
            // immediately rather than waiting out the previous throttle.
            if (name != _statsUser)
            {
                _statsGeneration++;
                _statsUser = name;
                _statsLoaded = false;
                _statsLoading = false;
                _statsRefreshUtc = DateTime.MinValue;
            }

            // Shows the loading placeholder only the first time this user is shown, before any
            // fetch has started.
            if (!_statsLoaded && !_statsLoading && _statsRefreshUtc == DateTime.MinValue)
            {
                ShowStatsLoading();
                ApiStateDot.Fill = (Brush)FindResource("Orange");
                ApiStateDot.ToolTip = "正在读取个人统计";
            }
            // UtcNow minus MinValue is huge, so the first fetch always passes. Example: a Bind at
            // t=0 starts a fetch, a Bind at t=30 does nothing, and a Bind at t=65 refetches while
            // the old figures stay visible because _statsLoaded is true.
            if (!_statsLoading && DateTime.UtcNow - _statsRefreshUtc >= TimeSpan.FromSeconds(60))
            {
                _statsLoading = true;
                _statsRefreshUtc = DateTime.UtcNow;
                _statsGeneration++;
                if (!_statsLoaded)
                {
                    ShowStatsLoading();
                }
                // Not awaited. Its continuation touches controls and relies on resuming on the UI
                // thread's synchronization context.
                _ = ApplyPlayerStatsAsync(name, _statsGeneration);
            }
        }
        // Both loads are started unawaited and run concurrently; each one checks its own key for
        // staleness.
        _ = ApplySkinAsync(signedIn ? auth : null, name);
        _ = ApplyCapeAsync(signedIn ? auth : null);
    }

    /// <summary>
    /// Placeholder shown while the first fetch for a user is pending.
    /// </summary>
    private void ShowStatsLoading()
    {
        PlaytimeValue.Inlines.Clear();
        PlaytimeValue.Inlines.Add(new Run("—") { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text3") });
        PlaytimeValue.Inlines.Add(new Run(" 读取中") { FontSize = 12.5, Foreground = (Brush)FindResource("Text3") });
        TodayValue.Text = "—";
        WeekValue.Text = "—";
        FirstJoinValue.Text = "—";
    }

    private void ShowStatsSignedOut()
    {
        PlaytimeValue.Inlines.Clear();
        PlaytimeValue.Inlines.Add(new Run("—") { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text3") });
        PlaytimeValue.Inlines.Add(new Run(" 未登录") { FontSize = 12.5, Foreground = (Brush)FindResource("Text3") });
        TodayValue.Text = "—";
        WeekValue.Text = "—";
        FirstJoinValue.Text = "—";
    }

    /// <summary>
    /// Shown when the service has no record or fails before any data was loaded.
    /// </summary>
    private void ShowStatsNoData()
    {
        PlaytimeValue.Inlines.Clear();
        PlaytimeValue.Inlines.Add(new Run("—") { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text3") });
        PlaytimeValue.Inlines.Add(new Run(" 暂无数据") { FontSize = 12.5, Foreground = (Brush)FindResource("Text3") });
        TodayValue.Text = "暂无";
        WeekValue.Text = "暂无";
        FirstJoinValue.Text = "暂无";
    }

    /// <summary>
    /// Fetches statistics for the name and fills the panel. Only the fetch whose generation is
    /// still current may change state.
    /// </summary>
    private async Task ApplyPlayerStatsAsync(string name, int generation)
    {
        PlayerStats stats;
        try
        {
            stats = await _api.GetPlayerStatsAsync(name);
        }
        catch
        {
            // A failure from a superseded request is ignored entirely, including leaving
            // _statsLoading to the newer request.
            if (generation != _statsGeneration)
            {
                return;
            }
            _statsLoading = false;
            ApiStateDot.Fill = (Brush)FindResource("Orange");
            ApiStateDot.ToolTip = "个人统计接口暂不可用";
            // If earlier figures were loaded they remain on screen; only the status dot shows the
            // failure.
            if (!_statsLoaded)
            {
                ShowStatsNoData();
            }
            return;
        }

        if (generation != _statsGeneration)
        {
            return;
        }
        _statsLoading = false;
        // A missing record clears the loaded flag, so a later successful fetch is needed before
        // figures show again.
        if (!stats.Found)
        {
            _statsLoaded = false;
            ShowStatsNoData();
            ApiStateDot.Fill = (Brush)FindResource("Orange");
            ApiStateDot.ToolTip = "暂无个人记录";
            return;
        }

        // Example: 5430 seconds gives 1 hour and 30 minutes. Under an hour, only the minute part
        // is added.
        var seconds = stats.PlaytimeSeconds;
        PlaytimeValue.Inlines.Clear();
        var hours = seconds / 3600;
        var min = seconds % 3600 / 60;
        if (hours > 0)
        {
            PlaytimeValue.Inlines.Add(new Run(hours.ToString()) { FontSize = 30, FontWeight = FontWeights.SemiBold });
            PlaytimeValue.Inlines.Add(new Run(" 小时 ") { FontSize = 12.5, Foreground = (Brush)FindResource("Text3") });
        }
        PlaytimeValue.Inlines.Add(new Run(min.ToString()) { FontSize = 30, FontWeight = FontWeights.SemiBold });
        PlaytimeValue.Inlines.Add(new Run(" 分钟") { FontSize = 12.5, Foreground = (Brush)FindResource("Text3") });
        TodayValue.Text = ShortDuration(stats.TodaySeconds);
        WeekValue.Text = ShortDuration(stats.WeekSeconds);
        FirstJoinValue.Text = stats.FirstPlayed?.ToString("yyyy-MM-dd") ?? "暂无";
        ApiStateDot.Fill = (Brush)FindResource("StatusDot");
        ApiStateDot.ToolTip = "已同步个人统计";
        _statsLoaded = true;
    }

    /// <summary>
    /// Compact duration text. Examples: 45 seconds shows 1 minute via Math.Max, 3725 gives 1 hour 2
    /// minutes, 7200 gives 2 hours with no minute part, and zero or negative gives 0 minutes.
    /// </summary>
    private static string ShortDuration(long seconds)
    {
        if (seconds <= 0)
        {
            return "0 分钟";
        }
        if (seconds < 3600)
        {
            return $"{Math.Max(1, seconds / 60)} 分钟";
        }
        var hours = seconds / 3600;
        var min = seconds % 3600 / 60;
        return min > 0 ? $"{hours} 小时 {min} 分" : $"{hours} 小时";
    }

    /// <summary>
    /// Loads and shows the avatar and the front and back skin images for the session, or a hint
    /// when there is none.
    /// </summary>
    private async Task ApplySkinAsync(MicrosoftAuthService.AuthSession? auth, string name)
    {
        var key = auth is null ? "" : $"{auth.Uuid}|{auth.SkinUrl}";
        // An unchanged account and skin URL means the current images are kept and repeated Binds
        // do not reload them.
        if (key == _skinKey)
        {
            return;
        }
        _skinKey = key;
        _skinCts?.Cancel();
        var cts = new CancellationTokenSource();
        _skinCts = cts;
        // Also clears _skinBackBase, so a cape loaded meanwhile draws no back image until the new
        // skin arrives.
        ResetSkin(name);

        if (auth is null)
        {
            ShowSkinHint("登录 Microsoft 后可预览皮肤与披风");
            return;
        }
        if (string.IsNullOrWhiteSpace(auth.SkinUrl) || string.IsNullOrWhiteSpace(auth.Uuid))
        {
            ShowSkinHint("该账户没有可用皮肤");
            return;
        }

        // Shows the preview area with its placeholders while the download runs.
        ShowSkinPreview();
        var set = await SkinService.LoadAsync(auth.SkinUrl, auth.Uuid);
        // A newer call has replaced this one during the await, so its result is dropped.
        if (cts.IsCancellationRequested || _skinKey != key)
        {
            return;
        }
        if (set is null)
        {
            ShowSkinHint("皮肤数据暂时无法获取");
            // Resetting the key to its initial value lets the next Bind retry the load instead of
            // treating this account and URL as already shown, and a sign-out still resets.
            _skinKey = "__init__";
            return;
        }

        ShowSkinPreview();
        AvatarImage.Source = set.Avatar;
        AvatarImage.Visibility = Visibility.Visible;
        AvatarText.Visibility = Visibility.Collapsed;
        SkinFrontImage.Source = set.Front;
        SkinFrontImage.Visibility = Visibility.Visible;
        SkinFrontPlaceholder.Visibility = Visibility.Collapsed;
        // The base is stored before composing, so a cape arriving later can be drawn onto it.
        _skinBackBase = set.Back;
        UpdateSkinBack();
    }

    /// <summary>
    /// Shared by the skin and cape paths; draws the cape onto the skin back when both are present.
    /// </summary>
    private void UpdateSkinBack()
    {
        if (_skinBackBase is null)
        {
            SkinBackImage.Source = null;
            SkinBackImage.Visibility = Visibility.Collapsed;
            SkinBackPlaceholder.Visibility = Visibility.Visible;
            return;
        }
        SkinBackImage.Source = _capeTexture is null ? _skinBackBase : SkinService.WearCape(_skinBackBase, _capeTexture);
        SkinBackImage.Visibility = Visibility.Visible;
        SkinBackPlaceholder.Visibility = Visibility.Collapsed;
    }

    private void ShowSkinHint(string text)
    {
        SkinHint.Text = text;
        SkinHint.Visibility = Visibility.Visible;
        SkinPreview.Visibility = Visibility.Collapsed;
    }

    private void ShowSkinPreview()
    {
        SkinHint.Visibility = Visibility.Collapsed;
        SkinPreview.Visibility = Visibility.Visible;
    }

    private void ResetSkin(string name)
    {
        AvatarImage.Source = null;
        AvatarImage.Visibility = Visibility.Collapsed;
        // "未登录" is the name Bind uses for the signed-out case, so it maps to the question-mark
        // avatar.
        AvatarText.Text = string.IsNullOrEmpty(name) || name == "未登录" ? "?" : name[..1].ToUpperInvariant();
        AvatarText.Visibility = Visibility.Visible;
        _skinBackBase = null;
        SkinFrontImage.Source = null;
        SkinFrontImage.Visibility = Visibility.Collapsed;
        SkinFrontPlaceholder.Visibility = Visibility.Visible;
        SkinBackImage.Source = null;
        SkinBackImage.Visibility = Visibility.Collapsed;
        SkinBackPlaceholder.Visibility = Visibility.Visible;
    }

    // —— 披风 ———————————————————————————————————————————

    private async Task ApplyCapeAsync(MicrosoftAuthService.AuthSession? auth)
    {
        // Keyed by account id only, so a skin change alone does not reset the cape state.
        var key = auth?.Uuid ?? "";
        if (key != _capeKey)
        {
            _capeKey = key;
            _capeSignature = "";
            _capeLoaded = false;
            // Guards the handler while the items are cleared, because clearing can raise
            // SelectionChanged.
            _bindingCape = true;
            CapeCombo.ItemsSource = null;
            CapeCombo.IsEnabled = false;
            CapePreview.Source = null;
            CapePreviewBox.Visibility = Visibility.Collapsed;
            _capeTexture = null;
            UpdateSkinBack();
            _bindingCape = false;
        }

        if (auth is null)
        {
            CapePanel.Visibility = Visibility.Collapsed;
            return;
        }
        CapePanel.Visibility = Visibility.Visible;

        if (auth.Capes.Count > 0)
        {
            // Example signature "uuid|a:1,b:0". Activating b elsewhere yields "uuid|a:0,b:1" and
            // triggers a rebuild.
            var signature = auth.Uuid + "|" + string.Join(",", auth.Capes.Select(c => c.Id + ":" + (c.Active ? "1" : "0")));
            if (!_capeLoaded || signature != _capeSignature)
            {
                _capeLoaded = true;
                _capeSignature = signature;
                PopulateCape(auth);
            }
        }
        else
        {
            // The empty list is already shown for this account, so the profile is not requested
            // again on every Bind.
            if (_capeLoaded)
            {
                return;
            }
            try
            {
                // The refreshed session is saved and the combo is built from its cape list
                // afterwards. If the list is still empty, the combo stays disabled with the
                // empty-list tooltip.
                await MicrosoftAuthService.RefreshProfileAsync(auth);
                MicrosoftAuthService.Save(auth);
            }
            catch
            {
                // Left unloaded so the next Bind tries the refresh again.
                _capeLoaded = false;
                CapeCombo.IsEnabled = false;
                CapeCombo.ToolTip = "披风列表暂时无法获取";
                return;
            }
            // The account changed during the await, so this session's capes must not replace the
            // newer state.
            if (_capeKey != key)
            {
                return;
            }
            _capeLoaded = true;
            PopulateCape(auth);
        }
    }

    /// <summary>
    /// Fills the combo with a no-cape entry first and then one entry per cape, selects the active
    /// cape, and starts its preview.
    /// </summary>
    private void PopulateCape(MicrosoftAuthService.AuthSession auth)
    {
        _bindingCape = true;
        var items = new List<CapeOption> { new() { Id = "", DisplayName = "不显示披风" } };
        items.AddRange(auth.Capes.Select(cape => new CapeOption
        {
            Id = cape.Id,
            DisplayName = CapeDisplayName(cape.Name)
        }));
        CapeCombo.DisplayMemberPath = null;
        // SelectedValue maps to CapeOption.Id, so "" selects the no-cape entry when no cape is
        // active.
        CapeCombo.SelectedValuePath = "Id";
        CapeCombo.ItemsSource = items;
        var active = auth.Capes.FirstOrDefault(c => c.Active);
        CapeCombo.SelectedValue = active?.Id ?? "";
        CapeCombo.IsEnabled = auth.Capes.Count > 0;
        CapeCombo.ToolTip = auth.Capes.Count == 0 ? "该账户没有可用披风" : "切换后同步到 Minecraft 账户，进入游戏生效";
        _bindingCape = false;
        // The preview key includes the active cape URL, so an older preview finishing late is
        // ignored.
        _ = LoadCapePreviewAsync(active, auth.Uuid, $"{auth.Uuid}|{active?.Url}");
    }

    // 披风贴图裁剪到背面 (12,1)-(22,17) 区域。
    private static ImageSource? CropCapeBack(BitmapSource? cape)
    {
        // A texture smaller than 22x17 cannot contain the region and is returned whole.
        // Int32Rect(12, 1, 10, 16) covers x 12–21 and y 1–16.
        if (cape is null || cape.PixelWidth < 22 || cape.PixelHeight < 17)
        {
            return cape;
        }
        try
        {
            return new CroppedBitmap(cape, new Int32Rect(12, 1, 10, 16));
        }
        catch
        {
            return cape;
        }
    }

    /// <summary>
    /// Loads the active cape texture. The preview box gets the cropped back, and the full texture
    /// is drawn onto the skin back.
    /// </summary>
    private async Task LoadCapePreviewAsync(MicrosoftAuthService.CapeInfo? cape, string uuid, string key)
    {
        _capePreviewKey = key;
        if (cape is null || string.IsNullOrWhiteSpace(cape.Url))
        {
            CapePreview.Source = null;
            CapePreviewBox.Visibility = Visibility.Collapsed;
            _capeTexture = null;
            UpdateSkinBack();
            return;
        }
        var texture = await SkinService.LoadCapeAsync(cape.Url, uuid);
        // A newer preview request was made during the download.
        if (_capePreviewKey != key)
        {
            return;
        }
        if (texture is null)
        {
            CapePreview.Source = null;
            CapePreviewBox.Visibility = Visibility.Collapsed;
            _capeTexture = null;
            UpdateSkinBack();
            return;
        }
        CapePreview.Source = CropCapeBack(texture);
        CapePreviewBox.Visibility = Visibility.Visible;
        _capeTexture = texture;
        UpdateSkinBack();
    }

    /// <summary>
    /// Sends the chosen cape to the account service. The whole request sits in try/catch because an
    /// exception from an async void handler would reach the dispatcher.
    /// </summary>
    private async void CapeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_bindingCape || _capeBusy)
        {
            return;
        }
        // Compares against the saved session, so events raised when the combo is rebuilt with the
        // already active cape do nothing.
        var auth = MicrosoftAuthService.LoadSaved();
        if (auth is null || !auth.Capes.Any())
        {
            return;
        }
        var selected = CapeCombo.SelectedValue as string ?? "";
        var current = auth.Capes.FirstOrDefault(c => c.Active)?.Id ?? "";
        if (selected == current)
        {
            return;
        }

        _capeBusy = true;
        CapeCombo.IsEnabled = false;
        try
        {
            // An empty id is sent when the no-cape entry is chosen. The returned session is saved
            // and shown.
            var updated = await MicrosoftAuthService.SetCapeAsync(auth, selected);
            MicrosoftAuthService.Save(updated);
            PopulateCape(updated);
            var name = updated.Capes.FirstOrDefault(c => c.Active)?.Name;
            NotifyCenter.Show(string.IsNullOrWhiteSpace(name) ? "已隐藏披风" : $"已切换披风：{CapeDisplayName(name)}");
        }
        catch (Exception ex)
        {
            // Rebuilding from the old session puts the combo back on the previously active cape.
            PopulateCape(auth);
            UiDialog.Warn(Window.GetWindow(this)!, "披风切换失败", ex.Message, "知道了");
        }
        finally
        {
            _capeBusy = false;
            // Re-enables the combo using the session read before the request, since PopulateCape's
            // enabling is overwritten here.
            CapeCombo.IsEnabled = auth.Capes.Count > 0;
        }
    }

    /// <summary>
    /// A null result from the login window leaves settings and the session untouched.
    /// </summary>
    private void Login_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var auth = MicrosoftLoginWindow.Login(owner);
        if (auth is null)
        {
            return;
        }
        // Both the launcher settings and the auth session are written before subscribers are
        // notified.
        var cfg = SettingsStore.Load();
        cfg.AccountType = "msa";
        cfg.AccountName = auth.Name;
        cfg.AccountUuid = auth.Uuid;
        cfg.AccountXuid = auth.Xuid;
        SettingsStore.Save(cfg);
        MicrosoftAuthService.Save(auth);
        NotifyCenter.Show($"已登录 Microsoft 账户：{auth.Name}");
        AuthChanged?.Invoke();
    }

    /// <summary>
    /// Clears the saved session and the account fields. The account type is left as it was, and the
    /// xuid is reset to "0" rather than empty.
    /// </summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        MicrosoftAuthService.Clear();
        var cfg = SettingsStore.Load();
        cfg.AccountName = "";
        cfg.AccountUuid = "";
        cfg.AccountXuid = "0";
        SettingsStore.Save(cfg);
        NotifyCenter.Show("已退出 Microsoft 账户");
        AuthChanged?.Invoke();
    }
}
