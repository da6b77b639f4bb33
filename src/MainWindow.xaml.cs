/*
 * Drives the launcher's single window. It loads saved settings, fetches a server feed and merges
 * it with servers the user saved locally, then probes each server over UDP and launches the
 * selected game through Steam. Settings live in one LauncherSettings object, and every edit saves
 * it through ConfigStore before RebuildList recomputes the visible rows. Window_Loaded detects the
 * Steam install and then runs LoadFromApiAsync. That method replaces the feed's servers and games,
 * repopulates the game selector, checks for a signed update, rebuilds the list and refreshes
 * statuses. ShowPage switches between the three pages that share the window.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalmeRix.Services;
using Microsoft.Win32;

namespace TalmeRix;

public partial class MainWindow : Window
{
    private readonly ConfigStore _store = new();
    private readonly ObservableCollection<ServerViewModel> _servers = [];
    private readonly ServerFeedClient _feedClient;
    private LauncherSettings? _settings;
    /// <summary>
    /// Placeholder until DetectInstallation replaces it when the window loads.
    /// </summary>
    private SteamInstallation _steam = new("", "", false, false);
    private readonly SecureUpdater _updater = new();
    /// <summary>
    /// _refreshRunning and _refreshAgain merge overlapping status refreshes; see
    /// RefreshStatusesAsync.
    /// </summary>
    private bool _refreshRunning;
    private bool _refreshAgain;
    /// <summary>
    /// Release offered by the last update check; it is cleared at the start of every feed load.
    /// </summary>
    private SignedRelease? _newRelease;
    /// <summary>
    /// Servers and games from the latest feed. _apiGames is never left empty, because the
    /// constructor and LoadFromApiAsync both fall back to one default GameEntry.
    /// </summary>
    private List<ServerEntry> _apiServers = [];
    private List<GameEntry> _apiGames = [];
    /// <summary>
    /// True while PopulateGames resets the selector, so the SelectionChanged event this raises is
    /// ignored.
    /// </summary>
    private bool _populatingGames;


    public MainWindow()
    {
        InitializeComponent();
        // Settings are loaded before PopulateGames runs, because it dereferences _settings to read
        // SelectedGameId.
        _settings = _store.Load();
        // Only a blank URL is replaced here. An empty URL saved later from the settings page stays
        // empty until the next start.
        if (string.IsNullOrWhiteSpace(_settings.ApiUrl))
            _settings.ApiUrl = AppDefaults.ApiUrl;
        _feedClient = new ServerFeedClient(_store);
        ServerItems.ItemsSource = _servers;
        ApiInput.Text = _settings.ApiUrl;
        // Seeds one default game so the selector and SelectedGameId have a value before the feed
        // arrives.
        _apiGames.Add(new GameEntry());
        PopulateGames();
        // Shows the locally saved servers at once; feed servers join them after LoadFromApiAsync.
        RebuildList();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        DetectInstallation();
        // Detection runs first so the install page reflects the machine while the feed is still
        // loading.
        await LoadFromApiAsync();
    }

    /// <summary>
    /// Any key other than the three page names collapses all pages and gives every tab the ghost
    /// style, while still showing the servers title.
    /// </summary>
    private void ShowPage(string which)
    {
        ServersPage.Visibility = which == "servers" ? Visibility.Visible : Visibility.Collapsed;
        InstallPage.Visibility = which == "install" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = which == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ServersTab.Style = (Style)FindResource(which == "servers" ? "ActionButton" : "GhostButton");
        InstallTab.Style = (Style)FindResource(which == "install" ? "ActionButton" : "GhostButton");
        SettingsTab.Style = (Style)FindResource(which == "settings" ? "ActionButton" : "GhostButton");
        PageTitle.Text = which switch { "install" => "نصب و مدیریت CS2", "settings" => "تنظیمات لانچر", _ => "سرورهای کانتر استرایک ۲" };
        PageSubtitle.Text = which switch { "install" => "مسیر نصب رسمی؛ بدون دریافت رمز عبور Steam", "settings" => "زیرساخت داخل ایران و ذخیره آفلاین اطلاعات", _ => "اتصال به سرورهای ایرانی از طریق Steam" };
    }

    /// <summary>
    /// Falls back to "cs2" when nothing is selected, so filtering and launching always have a game
    /// id.
    /// </summary>
    private string SelectedGameId =>
        (GameSelector.SelectedItem as GameEntry)?.Id ?? "cs2";

    private void ServersTab_Click(object sender, RoutedEventArgs e) => ShowPage("servers");
    private void InstallTab_Click(object sender, RoutedEventArgs e) => ShowPage("install");
    private void SettingsTab_Click(object sender, RoutedEventArgs e) => ShowPage("settings");

    private void DetectInstallation()
    {
        // The saved steam.exe path, if any, is passed to the locator as a hint.
        _steam = SteamLocator.Detect(_settings?.SteamExePath);
        SteamStatusText.Text = _steam.SteamFound ? "✓ Steam نصب شده است" : "✕ نصب Steam شناسایی نشد";
        GameStatusText.Text = _steam.Cs2Found ? "✓ CS2 نصب شده و فایل اجرایی آن پیدا شد" : "! نصب کامل CS2 شناسایی نشد";
        GamePathText.Text = _steam.Cs2Found ? _steam.GamePath : "برای نصب CS2 به صفحه رسمی Steam مراجعه کنید.";
        InstallSummary.Text = _steam.Cs2Found ? "CS2 آماده اجرا" : _steam.SteamFound ? "Steam آماده؛ CS2 یافت نشد" : "Steam یافت نشد";
    }

    private void Detect_Click(object sender, RoutedEventArgs e) { DetectInstallation(); Notify("وضعیت نصب دوباره بررسی شد."); }

    private void BrowseSteam_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "فایل steam.exe را انتخاب کنید", Filter = "Steam (steam.exe)|steam.exe" };
        if (dialog.ShowDialog() == true && _settings is not null)
        {
            _settings.SteamExePath = dialog.FileName;
            _store.Save(_settings);
            DetectInstallation();
        }
    }

    private void PopulateGames()
    {
        _populatingGames = true;
        try
        {
            // Clearing ItemsSource first makes the combo box re-read the list even when the same
            // list instance is assigned again.
            GameSelector.ItemsSource = null;
            GameSelector.ItemsSource = _apiGames;
            // Restores the saved game when the new list still contains it; otherwise selects the
            // first entry.
            GameSelector.SelectedItem = _apiGames.FirstOrDefault(g => g.Id == _settings!.SelectedGameId) ?? _apiGames.FirstOrDefault();
        }
        finally
        {
            _populatingGames = false;
        }
    }

    private void GameSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised by PopulateGames, so a list reload neither saves
        // settings nor starts a refresh.
        if (_populatingGames) return;
        if (_settings is null || GameSelector.SelectedItem is not GameEntry game) return;
        _settings.SelectedGameId = game.Id;
        _store.Save(_settings);
        RebuildList();
        // Fire-and-forget; RefreshStatusesAsync merges this call with any refresh already running.
        _ = RefreshStatusesAsync();
    }

    private void RebuildList()
    {
        _servers.Clear();
        // Endpoints compare case-insensitively, so one host:port string appears only once however
        // its letters are cased.
        var knownEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (entry, origin) in (_settings?.LocalServers ?? []).Select(x => (x, "سرور ذخیره‌شده روی این کامپیوتر"))
            .Concat(_apiServers.Select(x => (x, "فهرست API داخلی"))))
        {
            // Entries for other games and entries that fail validation are skipped in both
            // sources.
            if (entry.GameId != SelectedGameId) continue;
            if (!ServerValidation.IsValid(entry)) continue;
            if (knownEndpoints.Add($"{entry.Address}:{entry.Port}"))
                _servers.Add(new ServerViewModel(entry, origin));
        }
        NoServersMessage.Visibility = _servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadFromApiAsync()
    {
        FeedSource.Text = "در حال دریافت فهرست سرورها...";
        // The returned source text is shown only at the end, after the list is rebuilt.
        var (feed, source) = await _feedClient.FetchAsync(_settings!.ApiUrl);
        _apiServers = feed.Servers;
        AnnouncementItems.ItemsSource = feed.Announcements;
        AnnouncementsPanel.Visibility = feed.Announcements.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A feed with no games falls back to one default GameEntry so the selector is never empty.
        _apiGames = feed.Games.Count > 0 ? feed.Games : [new GameEntry()];
        PopulateGames();
        // Clearing the offer and hiding the panel first means a failed check leaves no stale
        // release offered.
        _newRelease = null;
        UpdatePanel.Visibility = Visibility.Collapsed;
        // Only the listed exception types from the update check become a notice; after one, the
        // feed source, server list and statuses still load.
        try
        {
            _newRelease = await _updater.CheckAsync();
            if (_newRelease is not null) { UpdateText.Text = $"نسخه جدید {_newRelease.Version} آماده دریافت امن است."; UpdatePanel.Visibility = Visibility.Visible; }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or System.Security.Cryptography.CryptographicException or InvalidOperationException or FormatException or ArgumentException) { Notify("بررسی آپدیت ناموفق بود؛ هیچ فایل اجرایی نامعتبر دانلود نخواهد شد."); }
        FeedSource.Text = source;
        RebuildList();
        await RefreshStatusesAsync();
    }

    private async Task RefreshStatusesAsync()
    {
        // A call while a refresh runs asks for one more pass, so a list rebuilt meanwhile still
        // gets its statuses.
        if (_refreshRunning) { _refreshAgain = true; return; }
        _refreshRunning = true;
        try
        {
            // All servers are probed at the same time. A null result means no UDP reply and sets
            // players, map and ping to dashes.
            await Task.WhenAll(_servers.Select(async item =>
            {
                item.Status = "در حال بررسی UDP...";
                var result = await A2SQuery.TryReadAsync(item.Entry.Address, item.Entry.Port);
                if (result is null) { item.Status = "بدون پاسخ UDP (نامشخص)"; item.Players = item.Map = item.Ping = "—"; }
                else { item.Status = "پاسخ از سرور دریافت شد"; item.Players = $"{result.Players}/{result.MaxPlayers}"; item.Map = result.Map; item.Ping = $"{result.PingMs} ms"; }
            }));
            Notify("بررسی وضعیت سرورها پایان یافت. پاسخ UDP به‌معنی تضمین ورود به Steam نیست.");
        }
        finally { _refreshRunning = false; }
        // Runs once more if a call arrived meanwhile; several such calls collapse into this single
        // pass.
        if (_refreshAgain) { _refreshAgain = false; await RefreshStatusesAsync(); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadFromApiAsync();

    private void AddServer_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        // Only the port is parsed here; all other checks are left to ServerValidation.IsValid
        // below.
        if (!int.TryParse(ServerPortInput.Text.Trim(), out var port))
        {
            MessageBox.Show("پورت باید عدد معتبر باشد.", "اعتبارسنجی", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var entry = new ServerEntry
        {
            Name = ServerNameInput.Text.Trim(),
            Address = ServerIpInput.Text.Trim(),
            Port = port,
            Region = "ایران / انتخاب کاربر",
            Mode = "Competitive",
            GameId = SelectedGameId
        };
        if (!ServerValidation.IsValid(entry))
        {
            MessageBox.Show("نام و IPv4 را بررسی کنید. مثال: 192.168.1.20 و پورت 27015", "اعتبارسنجی", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Duplicates are matched on exact address and port, while RebuildList compares endpoints
        // ignoring case.
        if (_settings.LocalServers.Any(x => x.Address == entry.Address && x.Port == entry.Port))
        {
            Notify("این سرور قبلاً ثبت شده است.");
            return;
        }
        // Saved before rebuilding, so the new server persists even when the feed is unreachable.
        _settings.LocalServers.Add(entry);
        _store.Save(_settings);
        RebuildList();
        // Only the address field is cleared; the name and port stay for the next entry.
        ServerIpInput.Clear();
        Notify("سرور در فهرست محلی ذخیره شد؛ حتی بدون API قابل مشاهده خواهد بود.");
    }

    private void DeleteLocal_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ServerViewModel item } || _settings is null) return;
        // Rows from the feed carry the API origin label and cannot be removed locally.
        if (item.Origin == "فهرست API داخلی") { Notify("این سرور از API آمده است. برای حذف دائمی، فهرست سمت سرور را ویرایش کنید."); return; }
        // Removes every local entry sharing this address and port, not just the clicked one.
        _settings.LocalServers.RemoveAll(x => x.Address == item.Entry.Address && x.Port == item.Entry.Port);
        _store.Save(_settings);
        RebuildList();
        Notify("سرور محلی حذف شد.");
    }

    private void CopyIP_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ServerViewModel item })
        {
            Clipboard.SetText($"connect {item.Entry.Address}:{item.Entry.Port}");
            Notify("دستور connect در کلیپ‌بورد کپی شد؛ می‌توانید در Console بازی استفاده کنید.");
        }
    }

    private void Join_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ServerViewModel item }) return;
        if (!ServerValidation.IsValid(item.Entry)) return;
        // Re-detects first so that an install or uninstall since the last check is seen.
        DetectInstallation();
        // Unknown game ids fall back to a default GameEntry.
        var game = _apiGames.FirstOrDefault(g => g.Id == SelectedGameId) ?? new GameEntry();
        // Game files are required only for the "cs2" id; other games need only Steam.
        if (!_steam.SteamFound || (game.Id == "cs2" && !_steam.Cs2Found))
        {
            ShowPage("install");
            MessageBox.Show("ابتدا Steam و CS2 را از مسیر رسمی نصب کنید. این لانچر بدون فایل‌های اصلی بازی قابل اتصال نیست.", "نصب بازی", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var start = new ProcessStartInfo(_steam.SteamExe) { UseShellExecute = false };
            start.ArgumentList.Add("-applaunch");
            start.ArgumentList.Add(game.SteamAppId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (game.LaunchMode == "cs2_direct") { start.ArgumentList.Add("+connect"); start.ArgumentList.Add($"{item.Entry.Address}:{item.Entry.Port}"); }
            Process.Start(start);
            // The endpoint is copied in both modes, giving a manual fallback when the game is not
            // told to connect.
            Clipboard.SetText($"{item.Entry.Address}:{item.Entry.Port}");
            Notify(game.LaunchMode == "cs2_direct" ? "فرمان اتصال CS2 ارسال شد." : "بازی از Steam اجرا شد؛ اتصال مستقیم برای این بازی هنوز پشتیبانی نمی‌شود. IP سرور کپی شد.");
        }
        catch (Exception ex) { MessageBox.Show("امکان اجرای Steam وجود ندارد: " + ex.Message, "خطای اجرای بازی", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void InstallCS2_Click(object sender, RoutedEventArgs e)
    {
        // Without Steam, the store page opens instead of the install URI.
        if (!_steam.SteamFound) { OpenOfficialLink("https://store.steampowered.com/about/"); return; }
        var game = _apiGames.FirstOrDefault(g => g.Id == SelectedGameId) ?? new GameEntry();
        OpenOfficialLink($"steam://install/{game.SteamAppId}");
        Notify("صفحه نصب CS2 در Steam باز می‌شود. دریافت فایل‌ها از شبکه Steam انجام می‌شود.");
    }

    private async void OpenUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_newRelease is null) return;
        // Copied to a local because a feed reload during the awaits resets _newRelease to null.
        var release = _newRelease;
        var answer = MessageBox.Show($"نسخه {release.Version} دریافت و پس از بررسی امضا و SHA-256 نصب شود؟", "آپدیت امن لانچر", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            UpdateText.Text = "در حال دریافت فایل نصب امضاشده...";
            var progress = new Progress<int>(p => UpdateText.Text = $"دانلود نسخه {release.Version}: {p}%");
            // Progress reports reach the UI thread, since the Progress object was created on it in
            // this handler.
            var file = await _updater.DownloadVerifiedAsync(release, progress);
            UpdateText.Text = "هش فایل و امضای نسخه تأیید شد. در حال اجرای نصب‌کننده...";
            SecureUpdater.StartInstaller(file, release);
            // The window closes only after the installer has started; any failure before that
            // keeps it open and shows the error.
            Close();
        }
        catch (Exception ex) { UpdateText.Text = "نصب لغو شد؛ فایل آپدیت تأیید نشده یا ارتباط قطع شده است."; MessageBox.Show(ex.Message, "خطا در به‌روزرسانی", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void InstallSteam_Click(object sender, RoutedEventArgs e) => OpenOfficialLink("https://store.steampowered.com/about/");

    private static void OpenOfficialLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        var url = ApiInput.Text.Trim();
        // An empty URL skips validation and is saved as it is.
        if (url.Length > 0 && !ServerValidation.IsSafeApiUri(url)) { MessageBox.Show("برای API عمومی فقط HTTPS مجاز است. برای توسعه، localhost روی HTTP مجاز است.", "آدرس نامعتبر", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _settings.ApiUrl = url;
        _store.Save(_settings);
        ShowPage("servers");
        // Reloads from the new URL right away.
        await LoadFromApiAsync();
    }

    /// <summary>
    /// Notices replace one another in a single status line.
    /// </summary>
    private void Notify(string message) => StatusLine.Text = message;
}
