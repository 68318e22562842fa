/*
 * Runs the launcher's main window. On load it looks for the game folder. If none is found, the
 * window switches to an install page that downloads the packs listed in the server manifest.
 * Otherwise it fills the settings form from the game's config files, fetches the server config and
 * checks the game files against the manifest before Play is enabled. The flags _busy,
 * _installMode, _filesReady and _updatesUnavailable together decide whether Play is enabled,
 * through SetBusy and RefreshPlayButton, and the single _cts lets Cancel or closing stop whichever
 * long job owns it. Pressing Play writes the form into the exe, kload.cfg, network.cfg,
 * lodmixer.dat, fonts and icons, then checks and switches the roster address before starting the
 * game.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using BrideNex.Core;

namespace BrideNex;

public partial class MainWindow
{
    /// <summary>
    /// Loaded once when the window is built. Every handler changes this same object and calls Save
    /// itself when the change must persist.
    /// </summary>
    private readonly LocalSettings _settings = LocalSettings.Load();
    /// <summary>
    /// One client is shared by config, manifest, install, self-update, registration, news-image and
    /// roster requests. The five-minute timeout applies to every request sent through it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Shared with every UpdateService created here. ApplyExePatches drops the exe's entry after
    /// writing to it, and the cache is saved on close and before a self-update restart.
    /// </summary>
    private readonly HashCache _cache = HashCache.Default();
    /// <summary>
    /// Keeps the full log text. Log rebuilds TxtLog from it on every line, so lines written while
    /// TxtLog is still null are not lost.
    /// </summary>
    private readonly StringBuilder _log = new();

    /// <summary>
    /// Null until a folder is detected, picked or installed. Many methods below dereference it with
    /// ! and must only run after one of those has happened.
    /// </summary>
    private GamePaths? _game;
    /// <summary>
    /// Server config.json. It stays null when the fetch fails, and RunUpdateAsync then returns at
    /// once without touching files.
    /// </summary>
    private RemoteConfig? _config;
    /// <summary>
    /// Built for the current game root by AttachGame and BtnPickPath_Click. Install mode and the
    /// config fetch use short-lived instances rooted at the temp folder instead.
    /// </summary>
    private UpdateService? _updater;
    /// <summary>
    /// Each list backs one combo box or list on the settings page. An empty list hides that card.
    /// </summary>
    private List<KloadModule> _modules = [];
    private List<CommentaryPack> _commentary = [];
    private List<GameFont> _fonts = [];
    private List<IconSet> _icons = [];
    /// <summary>
    /// Receives the shared client in the constructor. Its Parallelism is set again before every
    /// install run.
    /// </summary>
    private Installer _installer;
    private Manifest? _manifest;          // манифест на руках — в нём размер игры
    /// <summary>
    /// Cancellation for the running install or update. BtnCancel and OnClosing cancel it; the
    /// method that created it disposes and clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Changed only through SetBusy. While true, Play, update checks, installs and commentary
    /// switching all refuse to start.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true only after the form has been filled from the game's files. OnClosing writes
    /// settings back only then, so an unfilled form never overwrites game config.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// While true, Play means install, the normal pages are hidden, and UpdateInstallUi rather than
    /// RefreshPlayButton owns the button state.
    /// </summary>
    private bool _installMode;
    private string? _installDir;          // куда ставить (режим установки)
    private bool _selfUpdating;           // лаунчер прощается — перезапускается обновлённым
    private string? _installerExeToRemove; // одноразовый установщик, который удалим при выходе
    private bool _manualRes;              // ручной ввод всех четырёх размеров вместо списка
    private const int ResMin = 320, ResMax = 7680;   // крайние допустимые значения
    private bool _commentaryReady;
    private LodMixer.State? _lod;         // что в lodmixer.dat сейчас
    private LodPreset _custom;            // строка «своя настройка» — есть только когда файл чужой
    private bool _cameraReady;            // exe найден и камерой можно управлять
    private bool _filesReady;             // манифест сверен, файлы игры в порядке
    private bool _updatesUnavailable;     // манифест так и не получен — играем офлайн

    // Последняя сетевая ошибка — самое внутреннее сообщение, показывается на странице установки
    private string? _netError;

    // Объявление: текст и, если сервер её дал, картинка
    private bool _newsHasText = true;           // полоса с текстом сейчас на экране
    private bool _newsImagePending;             // ждём ответ от сервера — картинка или её отсутствие

    /// <summary>
    /// Only wires controls and events here; file and network work waits for OnLoaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Every request sent through the shared client carries the launcher version in its
        // User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BrideNex/" + AppConfig.Version);
        // The installer is created after the header is added, so its requests through this client
        // carry it too.
        _installer = new Installer(_http);

        TxtVersion.Text = "v" + AppConfig.Version;
        // The handler ignores calls before the window is loaded, so selection changes raised
        // during startup do not switch pages.
        Tabs.SelectionChanged += Tabs_SelectionChanged;
        Loaded += OnLoaded;
        Closing += OnClosing;

        // Страница длинная — колесо листает её всю, как сайт, а не за один щелчок строки
        PageSettings.AddHandler(PreviewMouseWheelEvent, new System.Windows.Input.MouseWheelEventHandler(PageSettings_PreviewMouseWheel), true);
    }

    /// <summary>
    /// Async startup: it sets up the account form and roster choice, then either enters install
    /// mode or loads the local state. The remote config and a mandatory quick file check follow.
    /// The order matters because most steps read _game and _updater.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Log("BrideNex " + AppConfig.Version);
        Log("config.json: " + AppConfig.ConfigUrl);
        // Only logs which rendering mode is in use; the switch itself happens elsewhere.
        if (App.IsWine() || AppConfig.ForceSoftwareRender)
            Log("Программная отрисовка окна" + (App.IsWine() ? " (запуск под Wine)" : " (launcher.ini)"));

        FillAccount();

        // A stored roster id of "superliga" selects the second entry; any other value, including
        // null, selects the first.
        CmbRoster.SelectedIndex = _settings.RosterId == "superliga" ? 1 : 0;
        // Detect gets the saved path. A null result means no usable game was found, so the window
        // becomes an installer and skips the rest of the startup.
        _game = GamePaths.Detect(_settings.GamePath);
        if (_game is null)
        {
            EnterInstallMode();
            // The config comes first because the install page needs its manifest and pack
            // addresses.
            await LoadRemoteConfigAsync();
            await PrepareInstallAsync();
            return;
        }
        // Must run before the calls below: they read _game, and CleanupLegacyTrash uses the
        // _updater that AttachGame creates.
        AttachGame(_game);

        LoadLocalCfg();
        LoadExePatchState();
        EnsureOptionFile();
        _updater.CleanupLegacyTrash();

        // From here on, closing the window writes the form back into the game files.
        _uiReady = true;

        // The saved state is copied before the handlers are attached, so copying it raises no
        // change handlers.
        ChkCloseOnLaunch.IsChecked = _settings.CloseOnLaunch;
        ChkCloseOnLaunch.Checked += (_, _) => _settings.CloseOnLaunch = true;
        ChkCloseOnLaunch.Unchecked += (_, _) => _settings.CloseOnLaunch = false;
        CmbServer.SelectionChanged += (_, _) => UpdateServerHint();

        // At this point _filesReady and _updatesUnavailable are both false, so Play stays off
        // until the check below passes or the server turns out to be unreachable.
        RefreshPlayButton();

        // The check is quick (no full rehash), silent when clean, and cannot be cancelled, because
        // RunUpdateAsync hides Cancel when mandatory is set.
        await LoadRemoteConfigAsync();
        if (_config is not null)
            await RunUpdateAsync(deep: false, silentWhenClean: true, mandatory: true);

        RefreshPlayButton();
    }

    // Играть можно, когда файлы точно в порядке, либо когда выяснилось, что их не с кем сверить
    private bool CanPlay => _installMode || _filesReady || _updatesUnavailable;

    /// <summary>
    /// In install mode the button means Install and UpdateInstallUi decides its state, so this
    /// leaves it untouched.
    /// </summary>
    private void RefreshPlayButton()
    {
        if (_installMode) return;
        BtnPlay.IsEnabled = !_busy && CanPlay;
    }

    /// <summary>
    /// Makes the folder current, stores it in settings and replaces the UpdateService, so later
    /// checks and updates target this root.
    /// </summary>
    private void AttachGame(GamePaths game)
    {
        _game = game;
        _settings.GamePath = game.Root;
        _settings.Save();
        TxtGamePath.Text = game.Root;
        _updater = new UpdateService(game, _http, _cache);
        Log("Папка игры: " + game.Root);
    }

    /// <summary>
    /// Returns true only for a folder that passes LooksValid. It replaces _game but leaves
    /// settings, UI and the updater for the caller to refresh.
    /// </summary>
    private bool PickGameFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Выберите папку с WE9LEK.exe" };
        if (dlg.ShowDialog(this) != true) return false;

        var picked = new GamePaths(dlg.FolderName);
        if (!picked.LooksValid)
        {
            MessageBox.Show("В этой папке нет WE9LEK.exe и/или kitserver.", "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        _game = picked;
        return true;
    }

    // -------------------------------------------------------------- режим установки

    private void EnterInstallMode()
    {
        // All normal pages and the tabs are hidden. Play is relabelled as install and stays
        // disabled until UpdateInstallUi has checked the target folder.
        _installMode = true;
        Tabs.Visibility = Visibility.Collapsed;
        PageGame.Visibility = Visibility.Collapsed;
        PageAccount.Visibility = Visibility.Collapsed;
        PageSettings.Visibility = Visibility.Collapsed;
        PageLog.Visibility = Visibility.Collapsed;
        PageInstall.Visibility = Visibility.Visible;

        TxtPlay.Text = "УСТАНОВИТЬ";
        BtnPlay.IsEnabled = false;

        // A saved path is reused as the target only when it holds an unfinished install, so
        // resuming goes back to the same folder. Otherwise PrepareInstallAsync picks the folder.
        _installDir = _settings.GamePath;
        if (string.IsNullOrWhiteSpace(_installDir) || !Installer.HasUnfinishedInstall(_installDir))
            _installDir = null;
        TxtInstallDir.Text = _installDir ?? "(определяется…)";
        Log("Игра не найдена — режим установки.");
    }

    /// <summary>
    /// _installMode is cleared before RefreshPlayButton, which would otherwise return without doing
    /// anything.
    /// </summary>
    private void LeaveInstallMode()
    {
        _installMode = false;
        Tabs.Visibility = Visibility.Visible;
        PageInstall.Visibility = Visibility.Collapsed;
        PageGame.Visibility = Visibility.Visible;
        TxtPlay.Text = "ИГРАТЬ";
        RefreshPlayButton();
    }

    /// <summary>
    /// Loads the config if it is missing, picks the target folder, then fetches the manifest. Every
    /// exit path ends in UpdateInstallUi, which sets the page text and the button.
    /// </summary>
    private async Task PrepareInstallAsync()
    {
        if (_config is null) await LoadRemoteConfigAsync();
        if (_config is null)
        {
            SetStatus("Нет связи с сервером", "Без него установить игру не получится.");
            _manifest = null;
            UpdateInstallUi();
            return;
        }
        // The server's default folder wins. Without one, Installer.SuggestInstallDir chooses from
        // a fixed byte count.
        if (string.IsNullOrWhiteSpace(_installDir))
            _installDir = string.IsNullOrWhiteSpace(_config.DefaultInstallDir)
                ? Installer.SuggestInstallDir(18253611008L)
                : _config.DefaultInstallDir;
        TxtInstallDir.Text = _installDir;

        try
        {
            // A negative value makes the progress bar indeterminate while the manifest downloads.
            SetProgress("Загрузка списка файлов…", -1);
            _manifest = await FetchManifestWithoutGameAsync();
            _netError = null;
            SetProgress(" ", 0);
        }
        catch (Exception ex)
        {
            Log("Манифест не получен: " + ex);
            // The innermost message is kept so UpdateInstallUi can print it under the connection
            // warning.
            _netError = Innermost(ex);
            _manifest = null;
            UpdateInstallUi();
            return;
        }
        UpdateInstallUi();
    }

    /// <summary>
    /// No game folder exists yet, so a short-lived UpdateService rooted at the temp folder is used
    /// only for its manifest download. Callers check that _config is not null first.
    /// </summary>
    private Task<Manifest> FetchManifestWithoutGameAsync()
    {
        return new UpdateService(new GamePaths(Path.GetTempPath()), _http, _cache)
            .FetchManifestAsync(_config!.ManifestUrl, CancellationToken.None);
    }

    // Сколько скачивать сразу — из config.json сервера; запасной вариант — 8
    private int InstallParallelism() =>
        _config is { InstallParallelism: > 0 } ? _config.InstallParallelism : 8;

    /// <summary>
    /// Sets the install page in a fixed order: no manifest, then no install section, then sizes and
    /// free space. An unfinished install comes next, and any folder problem last. Each failure case
    /// disables Play.
    /// </summary>
    private void UpdateInstallUi()
    {
        if (_manifest is null)
        {
            TxtInstallSize.Text = "Не удалось получить список файлов игры.";
            TxtInstallWarn.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            TxtInstallWarn.Text = "Нет связи с сервером обновлений. Проверьте интернет, VPN, антивирус и брандмауэр, "
                + "затем нажмите «ОБЗОР» — лаунчер попробует ещё раз."
                + (string.IsNullOrWhiteSpace(_netError)
                    ? ""
                    : Environment.NewLine + Environment.NewLine + _netError);
            TxtInstallWarn.Visibility = Visibility.Visible;
            BtnPlay.IsEnabled = false;
            return;
        }

        var install = _manifest.Install;
        if (install is null || install.Packs.Count == 0)
        {
            TxtInstallSize.Text = "На сервере нет снимка для установки.";
            TxtInstallWarn.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            TxtInstallWarn.Text = "Свяжитесь с администратором: в манифесте отсутствует раздел install.";
            TxtInstallWarn.Visibility = Visibility.Visible;
            BtnPlay.IsEnabled = false;
            return;
        }

        // The required space depends on the download parallelism. If the free-space query throws,
        // free becomes -1, and the space check and the "free" text are both skipped.
        long need = Installer.RequiredSpace(install, InstallParallelism());
        long free;
        try { free = Installer.FreeSpace(_installDir!); }
        catch { free = -1; }

        TxtInstallSize.Text =
            $"Игра: {UpdateService.Human(install.UnpackedBytes)} ({install.FileCount:N0} файлов).   " +
            $"Скачать: {UpdateService.Human(install.Packs.Sum(p => p.S))}.   " +
            $"Нужно на диске: {UpdateService.Human(need)}" +
            (free >= 0 ? $",   свободно: {UpdateService.Human(free)}" : "");

        // Folder validation runs first; the space shortage is reported only when the folder itself
        // is acceptable. Advice is shown only when no problem was found.
        string? problem = Installer.ValidateTarget(_installDir!);
        if (problem is null && free >= 0 && free < need)
            problem = "На диске не хватает места.";
        string? note = problem is null ? Installer.Advise(_installDir!) : null;
        TxtInstallNote.Text = note ?? "";
        TxtInstallNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;

        // An unfinished install overrides any problem found above: the button is enabled and
        // relabelled to continue, even if the space check failed.
        if (Installer.HasUnfinishedInstall(_installDir!))
        {
            TxtInstallWarn.Foreground = (System.Windows.Media.Brush)FindResource("TextMuted");
            TxtInstallWarn.Text = "Найдена прерванная установка — она будет продолжена.";
            TxtInstallWarn.Visibility = Visibility.Visible;
            TxtPlay.Text = "ПРОДОЛЖИТЬ";
            BtnPlay.IsEnabled = true;
            return;
        }

        TxtInstallWarn.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        TxtInstallWarn.Text = problem ?? "";
        TxtInstallWarn.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        BtnPlay.IsEnabled = problem is null;
    }

    /// <summary>
    /// If no manifest is loaded yet, picking a folder retries the whole config and manifest fetch.
    /// This is how the warning's browse hint retries the connection.
    /// </summary>
    private async void BtnPickInstallDir_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Куда установить игру" };
        if (!string.IsNullOrWhiteSpace(_installDir) && Directory.Exists(_installDir))
            dlg.InitialDirectory = _installDir;
        if (dlg.ShowDialog(this) != true) return;

        _installDir = dlg.FolderName;
        TxtInstallDir.Text = _installDir;
        if (_manifest is null)
            await PrepareInstallAsync();
        else
            UpdateInstallUi();
    }

    /// <summary>
    /// Downloads and unpacks the packs, attaches the new folder, and copies the launcher into it
    /// with a desktop shortcut. It then fills the form and runs a deep file check. A cancel or an
    /// error leaves the window in install mode.
    /// </summary>
    private async Task RunInstallAsync()
    {
        var install = _manifest?.Install;
        // Does nothing without an install section or while another job is busy.
        if (install is null || _busy) return;

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var progress = new Progress<ProgressInfo>(p => SetProgress(p.Text, p.Value));

        try
        {
            SetStatus("Установка игры", _installDir!);
            Log($"Установка в {_installDir}: паков {install.Packs.Count}, " +
                $"{UpdateService.Human(install.Packs.Sum(p => p.S))} к загрузке");

            // Read again on every run, so the value from the latest server config is used.
            _installer.Parallelism = InstallParallelism();
            await _installer.InstallAsync(_installDir!, install, _config!.PacksBaseUrl, progress, _cts.Token);

            var game = new GamePaths(_installDir!);
            // An unpack that finishes without the game exe is treated as an error, so the window
            // does not leave install mode.
            if (!game.LooksValid)
                throw new IOException("после распаковки в папке нет WE9LEK.exe — снимок собран неверно");

            AttachGame(game);
            Log("Установка завершена.");

            // Свою копию кладём в папку игры, запись «BrideNex» — на рабочий стол
            string? copy = Installer.CopySelfInto(_installDir!);
            // When copying fails, CopySelfInto returns null and neither the shortcut nor the later
            // removal happens.
            if (copy is not null)
            {
                Installer.CreateDesktopShortcut(copy, "BrideNex");

                // Скачанный установщик больше не нужен. Удалить сразу нельзя — процесс ещё запущен и держит файл.
                var src = Environment.ProcessPath;
                // The running file is scheduled for removal only when it is neither the new copy
                // nor inside the game root. Paths are compared case-insensitively, so
                // C:\Game\x.exe and c:\game\X.EXE count as the same.
                if (!string.IsNullOrEmpty(src)
                    && !string.Equals(src, copy, StringComparison.OrdinalIgnoreCase)
                    && !_game!.IsInsideRoot(src))
                {
                    _installerExeToRemove = src;
                    Log("Скачанный файл лаунчера будет удалён при выходе: " + src);
                }
            }

            // Fills the form the same way OnLoaded does for an existing game. FillServers can run
            // here because the config is already loaded.
            LoadLocalCfg();
            LoadExePatchState();
            FillServers();
            // Closing the window will now write the form back into the freshly installed files.
            _uiReady = true;
            LeaveInstallMode();

            // Дальше — обычная проверка файлов по манифесту
            SetStatus("Игра установлена", "Проверяем файлы…");
            SetProgress(" ", 0);
            // The first check after install is deep, so the freshly unpacked files are fully
            // hashed against the manifest. The install's busy flag is lowered first, or the check
            // would return at once and leave Play off.
            SetBusy(false);
            await RunUpdateAsync(deep: true, silentWhenClean: true, mandatory: true);

            // Placed after the deep check, so the option file is added to folders the manifest
            // check has already processed.
            EnsureOptionFile();
            SetStatus("Игра установлена",
                _installerExeToRemove is not null
                    ? "Запускайте её ярлыком «BrideNex» на рабочем столе. Скачанный файл лаунчера больше не нужен — он удалится при закрытии."
                    : "Запускайте её ярлыком «BrideNex» на рабочем столе.");
            // Without a saved account, the window opens the account tab (index 1) with the login
            // field focused.
            if (!HasAccount)
            {
                Tabs.SelectedIndex = 1;
                TxtAccLogin.Focus();
            }
        }
        catch (OperationCanceledException)
        {
            // The status text tells the user the downloaded data is kept; a later run continues
            // through HasUnfinishedInstall.
            Log("Установка прервана.");
            SetStatus("Установка прервана", "Скачанное сохранено — можно продолжить позже.");
            SetProgress(" ", 0);
        }
        catch (Exception ex)
        {
            Log("Ошибка установки: " + ex);
            SetStatus("Ошибка установки", ex.Message);
            SetProgress(" ", 0);
            MessageBox.Show("Не удалось установить игру:\n\n" + ex.Message, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // If the window is still in install mode after a cancel or failure, the page is
            // rebuilt, so an interrupted install shows the continue label.
            SetBusy(false);
            _cts?.Dispose();
            _cts = null;
            if (_installMode) UpdateInstallUi();
        }
    }

    private void LoadLocalCfg()
    {
        // список дисплея + текущее из kload.cfg, которое могло стоять выше того, что осталось в списке
        var list = DisplayModes.Enumerate();
        // The current size comes from kload.cfg, or from the desktop mode when kload.cfg has none.
        // It is added when the display list lacks it, so the combo can select it.
        Resolution current = ReadKloadResolution() ?? DisplayModes.Current();
        if (!list.Contains(current)) list.Add(current);
        // Sorted by width, then height: 1280x1024 comes before 1920x1080, which comes before
        // 1920x1200.
        list.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height));

        CmbResolution.ItemsSource = list;
        CmbResolution.SelectedItem = list.FirstOrDefault(m => m.Equals(current));
        FillManualResolution(current);

        FillFonts();
        FillIcons();
        FillCommentary();
        FillModules();
        FillLod();

        // Until FillServers replaces it with the server list, the combo holds a single entry for
        // the host found in network.cfg.
        string? host = ReadNetworkServer();
        if (!string.IsNullOrEmpty(host))
        {
            CmbServer.ItemsSource = new List<ServerEntry> { new() { Id = "local", Name = host, Host = host, Stun = ReadNetworkStun() } };
            CmbServer.SelectedIndex = 0;
        }
    }

    // -------------------------------------------------------------- разрешение вручную

    private void FillManualResolution(Resolution shown)
    {
        // The screen size falls back to the shown value, and the internal size falls back to the
        // screen size. With screen 1920x1080 and internal 1280x720, manual mode turns on even if
        // it was never saved, so the combo cannot overwrite the internal size.
        var dx = ReadKloadResolution() ?? shown;
        var applied = ReadKloadInternal() ?? dx;
        TxtDxWidth.Text = dx.Width.ToString();
        TxtDxHeight.Text = dx.Height.ToString();
        TxtIntWidth.Text = applied.Width.ToString();
        TxtIntHeight.Text = applied.Height.ToString();
        SetManualResolution(_settings.ManualResolution || !dx.Equals(applied));
    }

    /// <summary>
    /// The combo is disabled and dimmed while manual mode is on. ApplyGameSettings reads _manualRes
    /// to choose which source to write.
    /// </summary>
    private void SetManualResolution(bool on)
    {
        _manualRes = on;
        PanelManualRes.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        CmbResolution.IsEnabled = !on;
        CmbResolution.Opacity = on ? 0.45 : 1.0;
        TxtResolutionHint.Text = on
            ? "Все четыре строки пишутся в kload.cfg как есть. internal.resolution может быть меньше экранного — игра отрисует кадр в нём и растянет."
            : "kitserver\\kload.cfg — dx.fullscreen.* и internal.resolution.*";
    }

    // Кнопка переключает режим. В ручном режиме поля предзаполняются текущим разрешением —
    // чтобы правка шла поверх, а не с нуля
    private void BtnManualRes_Click(object sender, RoutedEventArgs e)
    {
        // Leaving manual mode reselects kload.cfg's screen size in the combo. The four fields keep
        // their text but are no longer used.
        if (_manualRes)
        {
            SetManualResolution(false);
            var shown = ReadKloadResolution() ?? DisplayModes.Current();
            CmbResolution.SelectedItem = CmbResolution.ItemsSource is List<Resolution> l
                ? l.FirstOrDefault(m => m.Equals(shown)) : null;
            return;
        }

        // Entering manual mode prefills all four fields from the combo selection. If nothing is
        // selected, the fields keep their previous text.
        if (CmbResolution.SelectedItem is Resolution chosen)
        {
            TxtDxWidth.Text = chosen.Width.ToString();
            TxtDxHeight.Text = chosen.Height.ToString();
            TxtIntWidth.Text = chosen.Width.ToString();
            TxtIntHeight.Text = chosen.Height.ToString();
        }
        SetManualResolution(true);
        TxtDxWidth.Focus();
        TxtDxWidth.SelectAll();
    }

    // internal.resolution.* из kload.cfg — отдельно от dx.fullscreen, они не обязаны совпадать
    private Resolution? ReadKloadInternal()
    {
        // Any read error yields null without logging. A size is returned only when both values
        // parse and are positive.
        try
        {
            if (!File.Exists(_game!.KloadCfg)) return null;
            var cfg = CfgFile.Load(_game.KloadCfg);
            if (int.TryParse(cfg.GetActive("internal.resolution.width"), out int w)
                && int.TryParse(cfg.GetActive("internal.resolution.height"), out int h)
                && w > 0 && h > 0)
                return new Resolution(w, h);
        }
        catch { }
        return null;
    }

    // Четыре поля ручного ввода; каждое — целое от ResMin до ResMax
    private bool TryReadManualResolution(out int dxW, out int dxH, out int inW, out int inH)
    {
        // The outputs are zeroed first, so a failed read returns zeros.
        dxW = dxH = inW = inH = 0;
        var boxes = new[]
        {
            (TxtDxWidth, "dx.fullscreen.width"),
            (TxtDxHeight, "dx.fullscreen.height"),
            (TxtIntWidth, "internal.resolution.width"),
            (TxtIntHeight, "internal.resolution.height"),
        };
        var values = new int[boxes.Length];
        // Boxes are checked in order, and the first bad one stops the loop and gets focus. For
        // example "300" fails because it is below 320, and "1920 " passes after trimming.
        for (int i = 0; i < boxes.Length; i++)
        {
            string raw = (boxes[i].Item1.Text ?? "").Trim();
            if (!int.TryParse(raw, out int v) || v < ResMin || v > ResMax)
            {
                MessageBox.Show($"{boxes[i].Item2}: «{raw}» не подходит.\n\nНужно целое число от {ResMin} до {ResMax}.",
                    "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
                boxes[i].Item1.Focus();
                boxes[i].Item1.SelectAll();
                return false;
            }
            values[i] = v;
        }
        dxW = values[0]; dxH = values[1]; inW = values[2]; inH = values[3];
        return true;
    }

    // Модули kload.cfg; скрытые в список не попадают
    private void FillModules()
    {
        // The path may be null when no game is attached. Hidden modules are filtered out here, so
        // they are never listed and never switched by ApplyModules.
        _modules = KloadModules.Read(_game?.KloadCfg).FindAll(m => !m.Hidden);
        if (_modules.Count == 0)
        {
            CardModules.Visibility = Visibility.Collapsed;
            return;
        }
        CardModules.Visibility = Visibility.Visible;
        ListModules.ItemsSource = _modules;
        // The hint adds the count of disabled modules only when that count is above zero.
        int off = _modules.FindAll(m => !m.Enabled).Count;
        TxtModulesHint.Text = off == 0
            ? "kitserver\\kload.cfg — строки DLL.*"
            : $"kitserver\\kload.cfg — строки DLL.*, сейчас выключено: {off}";
    }

    private void FillLod()
    {
        // A null state hides the card, and ApplyLod then does nothing.
        _lod = LodMixer.Read(_game?.LodmixerDat);
        if (_lod is null) { CardLod.Visibility = Visibility.Collapsed; return; }
        CardLod.Visibility = Visibility.Visible;

        var items = new List<LodPreset>(LodMixer.Presets);
        // When the file matches no preset, a "custom" row without levels is inserted at the top
        // and selected. ApplyLod treats that row as "leave the levels alone".
        if (_lod.Preset is null)
            items.Insert(0, _custom = new LodPreset { Name = "Своя настройка", Hint = "Уровни выставлены вручную через lodcfg.exe — лаунчер их не меняет.", Levels = null });

        CmbLod.ItemsSource = items;
        CmbLod.SelectedItem = _lod.Preset ?? _custom;
        ChkCrowd.IsChecked = _lod.CrowdOnAllCameras;
        UpdateLodHint();
    }

    /// <summary>
    /// The hint comes from the selected preset and falls back to the file name when there is no
    /// selection or no hint.
    /// </summary>
    private void UpdateLodHint() =>
        TxtLodHint.Text = (CmbLod.SelectedItem as LodPreset)?.Hint ?? "kitserver\\lodmixer.dat";

    private void CmbLod_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateLodHint();

    private void FillCommentary()
    {
        // Cleared while the list and selection are set in code, so the selection handler ignores
        // these programmatic changes.
        _commentaryReady = false;
        _commentary = Commentary.List(_game);
        if (_commentary.Count == 0) { CardCommentary.Visibility = Visibility.Collapsed; return; }

        CardCommentary.Visibility = Visibility.Visible;
        CmbCommentary.ItemsSource = _commentary;
        // What is installed on disk comes first, then the saved choice. A match is by Id, ignoring
        // case. No match leaves the selection empty and shows the "unknown archive" hint.
        string? current = Commentary.Current(_game, _commentary) ?? _settings.Commentary;
        CmbCommentary.SelectedItem = _commentary.FirstOrDefault(p => string.Equals(p.Id, current, StringComparison.OrdinalIgnoreCase));
        TxtCommentaryHint.Text = CmbCommentary.SelectedItem is null
            ? "В dat\\K_SOUND.AFS лежит незнакомый архив — выберите комплект, чтобы заменить его."
            : "Заменяет dat\\K_SOUND.AFS целиком — переключение занимает несколько секунд.";
        _commentaryReady = true;
    }

    /// <summary>
    /// Switching replaces the whole sound archive. The guard skips programmatic changes, busy
    /// periods and packs already in place.
    /// </summary>
    private async void CmbCommentary_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_commentaryReady || _busy) return;
        if (CmbCommentary.SelectedItem is not CommentaryPack pack) return;
        if (Commentary.AlreadyApplied(_game, pack, _commentary)) return;

        _commentaryReady = false;
        SetBusy(true);
        SetStatus("Меняем комментаторов", pack.Name + ", " + UpdateService.Human(pack.Size));
        try
        {
            // The fraction is shown as a whole percentage, e.g. 0.42 appears as about 42 %, and it
            // also drives the bar.
            var progress = new Progress<double>(p => SetProgress($"{pack.Name} — {p:P0}", p));
            await Commentary.ApplyAsync(_game!, pack, progress, CancellationToken.None);
            _settings.Commentary = pack.Id;
            _settings.Save();
            Log("Комментаторы: " + pack.Name);
            SetStatus("Комментаторы заменены", pack.Name);
        }
        catch (Exception ex)
        {
            Log("Не удалось сменить комментаторов: " + ex.Message);
            SetStatus("Комментаторы не сменились", ex.Message);
            MessageBox.Show("Не удалось заменить комментаторов: " + ex.Message, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetProgress(" ", 0);
            SetBusy(false);
            // Rebuilding the list after success or failure reflects what is actually on disk and
            // switches the handler back on.
            FillCommentary();
        }
    }

    private void FillFonts()
    {
        _fonts = GameFonts.List(_game);
        if (_fonts.Count == 0)
        {
            CardFont.Visibility = Visibility.Collapsed;
            return;
        }

        CardFont.Visibility = Visibility.Visible;
        CmbFont.ItemsSource = _fonts;
        string? current = GameFonts.Current(_game, _fonts) ?? _settings.Font;
        // Unlike commentary, the selection never stays empty: with no match, the first font is
        // selected.
        CmbFont.SelectedItem = _fonts.FirstOrDefault(f => string.Equals(f.Name, current, StringComparison.OrdinalIgnoreCase)) ?? _fonts[0];
    }

    private void CmbFont_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        ShowFontPreview(CmbFont.SelectedItem as GameFont);

    private void ShowFontPreview(GameFont? font) => ShowPreview(ImgFontPreview, BoxFontPreview, font?.PreviewPath, "шрифта");

    /// <summary>
    /// Loads a preview picture, or hides its frame when the path is missing. OnLoad caching reads
    /// the whole file during EndInit, so the file is not held open. Freeze makes the bitmap
    /// read-only, and a decode error only hides the frame and logs.
    /// </summary>
    private void ShowPreview(System.Windows.Controls.Image image, System.Windows.Controls.Border box, string? path, string what)
    {
        if (path is null || !File.Exists(path))
        {
            image.Source = null;
            box.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            bmp.Freeze();
            image.Source = bmp;
            box.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            image.Source = null;
            box.Visibility = Visibility.Collapsed;
            Log("Не удалось показать превью " + what + ": " + ex.Message);
        }
    }

    private void FillIcons()
    {
        _icons = GameIcons.List(_game);
        if (_icons.Count == 0)
        {
            CardIcons.Visibility = Visibility.Collapsed;
            return;
        }

        CardIcons.Visibility = Visibility.Visible;
        CmbIcons.ItemsSource = _icons;
        // Detection on disk comes first, then the saved id. The combo falls back to the first set,
        // but the hint still warns when neither matched, and Play would then apply that first set.
        var current = GameIcons.Current(_game, _icons) ?? _icons.FirstOrDefault(s => string.Equals(s.Id, _settings.Icons, StringComparison.OrdinalIgnoreCase));
        CmbIcons.SelectedItem = current ?? _icons[0];
        TxtIconsHint.Text = current is null
            ? "В kitserver\\dat\\k_text.afs лежит незнакомый набор — выберите свой, чтобы заменить его."
            : "Подменяется через afs2fs — kitserver\\dat\\k_text.afs\\icons_00000.txs";
    }

    private void CmbIcons_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        ShowPreview(ImgIconsPreview, BoxIconsPreview, (CmbIcons.SelectedItem as IconSet)?.PreviewPath, "иконок");

    // Стартовый option-файл: ставится, если игре его не хватает
    private void EnsureOptionFile()
    {
        // Logs the files that were installed, or the reason for skipping. When neither applies, it
        // stays silent.
        var result = OptionFile.Ensure(_game!, null);
        if (result.Installed)
        {
            Log("Установлен стартовый option-файл: " + string.Join(", ", result.Targets));
            return;
        }

        if (result.Skipped is not null)
            Log("Option-файл не ставим — " + result.Skipped);
    }

    // -------------------------------------------------- камера и стадион WE9LEK.exe

    private void LoadExePatchState()
    {
        // Cleared first, so the slider changes made while its range and value are set do not reach
        // the settings. It becomes true again only for a recognised exe.
        _cameraReady = false;
        var state = ExePatch.Detect(_game!.Exe);
        // An unknown build disables the whole camera card, and ApplyExePatches then does nothing.
        if (!state.Known)
        {
            CardCamera.IsEnabled = false;
            TxtCameraHint.Text = "Эта сборка WE9LEK.exe не опознана, менять камеру нельзя: " + state.Problem;
            Log("Правки exe недоступны: " + state.Problem);
            return;
        }

        CardCamera.IsEnabled = true;
        SldZoom.Minimum = ExePatch.ZoomMin;
        SldZoom.Maximum = ExePatch.ZoomMax;

        // Сохранённое значение — поверх найденного в exe
        int zoom = state.Zoom;
        // A saved zoom is used only inside ZoomMin..ZoomMax; otherwise the value found in the exe
        // is shown.
        if (_settings.CameraZoom is int saved && saved is >= ExePatch.ZoomMin and <= ExePatch.ZoomMax)
            zoom = saved;
        SldZoom.Value = zoom;
        TxtZoom.Text = zoom.ToString();
        // A null saved flag falls back to the state found in the exe.
        ChkClipping.IsChecked = _settings.StadiumClipping ?? state.ClippingFixed;
        ChkRoof.IsChecked = _settings.StadiumRoof ?? state.RoofAdded;
        _cameraReady = true;

        Log($"WE9LEK.exe: камера {state.Zoom}, отсечение стадиона {(state.ClippingFixed ? "исправлено" : "штатное")}, " +
            $"крыша {(state.RoofAdded ? "есть" : "нет")}");

        // Настройки сервера идут наследством под выбор игрока, а не поверх него
        ApplyConfigDefaults();
    }

    /// <summary>
    /// TxtZoom is checked for null because the slider can raise this while the XAML is still
    /// loading. The value is stored only once the camera is ready.
    /// </summary>
    private void SldZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtZoom is not null) TxtZoom.Text = ((int)e.NewValue).ToString();
        if (_cameraReady) _settings.CameraZoom = (int)e.NewValue;
    }

    private void BtnZoomStep_Click(object sender, RoutedEventArgs e)
    {
        // The step comes from the button's Tag. From 100, a Tag of "-5" gives 95, and the result
        // is clamped to the slider range.
        if (sender is not System.Windows.Controls.Button b || !int.TryParse(b.Tag as string, out int step)) return;
        SldZoom.Value = Math.Clamp(SldZoom.Value + step, SldZoom.Minimum, SldZoom.Maximum);
    }

    // quiet — без окон с ошибкой, только запись в журнал
    private void ApplyExePatches(bool quiet = false)
    {
        // The settings are stored even when Apply reports no change. The exe's hash-cache entry is
        // dropped only when the file was written, so its old hash is not reused.
        if (_game is null || !_cameraReady) return;
        try
        {
            int zoom = (int)SldZoom.Value;
            bool clip = ChkClipping.IsChecked == true, roof = ChkRoof.IsChecked == true;
            if (ExePatch.Apply(_game.Exe, zoom, clip, roof))
            {
                Log($"WE9LEK.exe пропатчен: камера {zoom}, отсечение {(clip ? "вкл" : "выкл")}, " +
                    $"крыша {(roof ? "вкл" : "выкл")}");
                _cache.Forget("WE9LEK.exe");
            }
            _settings.CameraZoom = zoom;
            _settings.StadiumClipping = clip;
            _settings.StadiumRoof = roof;
        }
        catch (IOException ex)
        {
            // With quiet set, failures go only to the log, which is what closing the window and
            // the post-update step rely on.
            Log("Не удалось записать в WE9LEK.exe: " + ex.Message);
            if (!quiet)
                MessageBox.Show(
                    "Не удалось изменить WE9LEK.exe — возможно, игра уже запущена.\n\n" + ex.Message,
                    "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Log("Правка exe не удалась: " + ex.Message);
            if (!quiet) MessageBox.Show(ex.Message, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Разрешение игры — строки dx.fullscreen.* в kitserver\kload.cfg
    private Resolution? ReadKloadResolution()
    {
        // Same rules as the internal-size reader, but errors are logged here.
        try
        {
            if (!File.Exists(_game!.KloadCfg)) return null;
            var cfg = CfgFile.Load(_game.KloadCfg);
            if (int.TryParse(cfg.GetActive("dx.fullscreen.width"), out int w)
                && int.TryParse(cfg.GetActive("dx.fullscreen.height"), out int h)
                && w > 0 && h > 0)
                return new Resolution(w, h);
        }
        catch (Exception ex) { Log("kload.cfg: " + ex.Message); }
        return null;
    }

    private string? ReadNetworkServer()
    {
        // Returns the active network.server value, or null when the file is missing or unreadable.
        try { return File.Exists(_game!.NetworkCfg) ? CfgFile.Load(_game.NetworkCfg).GetActive("network.server") : null; }
        catch (Exception ex) { Log("network.cfg: " + ex.Message); return null; }
    }

    private string? ReadNetworkStun()
    {
        try { return File.Exists(_game!.NetworkCfg) ? CfgFile.Load(_game.NetworkCfg).GetActive("network.stun-server") : null; }
        catch { return null; }
    }

    // Самое внутреннее сообщение исключения — обычно оно и объясняет сетевую ошибку
    private static string Innermost(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        // For an exception that wraps others, the deepest exception's message is returned.
        return ex.Message;
    }


    /// <summary>
    /// Uses the current updater when there is one, otherwise a temp-rooted instance. On success the
    /// offline flag is cleared and news, servers, camera default and account are refreshed before
    /// the launcher version check. On failure the launcher switches to offline mode, which enables
    /// Play.
    /// </summary>
    private async Task LoadRemoteConfigAsync()
    {
        SetProgress("Связь с сервером…", -1);
        try
        {
            var service = _updater ?? new UpdateService(new GamePaths(Path.GetTempPath()), _http, _cache);
            _config = await service.FetchConfigAsync(AppConfig.ConfigUrl, CancellationToken.None);
            _updatesUnavailable = false;
            _netError = null;
            Log("config.json получен, серверов в списке: " + (_config.Servers?.Count ?? 0));

            // Set before the text is laid out, so the "no announcements" text is not shown while a
            // picture is still loading.
            _newsImagePending = !string.IsNullOrWhiteSpace(_config.NewsImage);
            SetNewsText(_config.News);
            // Started without awaiting; the loader updates the layout itself when it finishes or
            // fails.
            _ = LoadNewsImageAsync(_config.NewsImage);
            if (_game is not null) FillServers();
            ApplyConfigDefaults();
            FillAccount();
            // A newer launcher version can end this call by shutting the application down.
            await CheckLauncherVersionAsync();
            SetProgress(" ", 0);
        }
        catch (Exception ex)
        {
            Log("Не удалось получить config.json: " + ex);
            _netError = Innermost(ex);
            SetNewsText("Нет связи с сервером обновлений.");
            SetStatus("Работаем офлайн", "Обновления недоступны, но игру запустить можно.");
            SetProgress(" ", 0);
            _updatesUnavailable = true;
            RefreshPlayButton();
        }
    }

    // Текст объявления; пустой — полоса с текстом скрывается
    private void SetNewsText(string? text)
    {
        // Whitespace-only text counts as none, and LayOutNews then decides what the strip shows.
        _newsHasText = !string.IsNullOrWhiteSpace(text);
        TxtNews.Text = _newsHasText ? text! : "";
        NewsTextBox.Visibility = _newsHasText ? Visibility.Visible : Visibility.Collapsed;
        LayOutNews();
    }

    // Вызывается и после смены текста, и после смены картинки
    private void LayOutNews()
    {
        // Text and image: the picture goes to the side box beside the text. Image only: it is
        // centred and the text box is hidden. Neither: the text box shows "no announcements",
        // unless a picture is still expected.
        bool hasImage = ImgNewsCenter.Source is not null;
        bool wantText = _newsHasText;

        bool centerImage = hasImage && !wantText;

        ImgNewsCenter.Visibility = centerImage ? Visibility.Visible : Visibility.Collapsed;
        NewsImageBox.Visibility = hasImage && wantText ? Visibility.Visible : Visibility.Collapsed;
        NewsTextBox.Visibility = centerImage ? Visibility.Collapsed : Visibility.Visible;

        // Пока ждём картинку — «Объявлений нет.» не показываем
        if (!wantText) TxtNews.Text = hasImage || _newsImagePending ? "" : "Объявлений нет.";

        // The hand cursor and tooltip appear on both picture areas only when a usable link exists.
        string? link = NewsLinkOrNull();
        foreach (var v in new System.Windows.FrameworkElement[] { ImgNewsCenter, NewsImageBox })
        {
            v.Cursor = link is null ? null : System.Windows.Input.Cursors.Hand;
            v.ToolTip = link is null ? null : "Открыть в браузере: " + link;
        }
    }

    // Ссылка идёт в браузер по нажатию — только обычные адреса, без file: и прочего
    private string? NewsLinkOrNull()
    {
        // Only an absolute http or https address is accepted. A relative path, a file: URI or any
        // other scheme gives null, so clicking does nothing.
        string? link = _config?.NewsLink?.Trim();
        if (string.IsNullOrEmpty(link)) return null;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return null;
        return uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp ? uri.AbsoluteUri : null;
    }

    private void NewsImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        string? link = NewsLinkOrNull();
        if (link is null) return;
        try
        {
            // Shell execution hands the address to the system's default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = link, UseShellExecute = true });
            Log("Открыта ссылка объявления: " + link);
        }
        catch (Exception ex)
        {
            Log("Не удалось открыть ссылку объявления: " + ex.Message);
        }
    }

    // Картинка объявления по адресу из config.json
    private async Task LoadNewsImageAsync(string? url)
    {
        // An empty address clears the picture and the pending flag, so the text layout applies at
        // once.
        if (string.IsNullOrWhiteSpace(url))
        {
            // Картинки нет — остаётся текст
            ImgNewsCenter.Source = null;
            _newsImagePending = false;
            LayOutNews();
            return;
        }
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            byte[] bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(true);

            // BitmapCacheOption.OnLoad — картинка декодируется сразу, поток после этого не нужен
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.EndInit();
            bmp.Freeze();

            // The same frozen bitmap fills the side box as a brush and the centred image.
            NewsImageBox.Background = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            ImgNewsCenter.Source = bmp;
            _newsImagePending = false;
            LayOutNews();
        }
        catch (Exception ex)
        {
            Log("Картинку объявления загрузить не вышло: " + ex.Message);
            ImgNewsCenter.Source = null;
            _newsImagePending = false;
            LayOutNews();
        }
    }

    private void FillServers()
    {
        // Copies the server list so the config's own list is not changed. The host currently in
        // network.cfg is appended as a custom entry when no listed server has it, compared
        // case-insensitively.
        var servers = new List<ServerEntry>(_config!.Servers ?? []);

        string? currentHost = ReadNetworkServer();
        if (!string.IsNullOrEmpty(currentHost) && !servers.Any(s => string.Equals(s.Host, currentHost, StringComparison.OrdinalIgnoreCase)))
            servers.Add(new ServerEntry { Id = "custom", Name = "Свой адрес (" + currentHost + ")", Host = currentHost, Stun = ReadNetworkStun() });

        // With no servers at all, the combo keeps what LoadLocalCfg put there.
        if (servers.Count == 0) return;

        CmbServer.ItemsSource = servers;
        // Selection order: saved id, then the server's default id, then the host now in
        // network.cfg, then the first entry.
        var pick = servers.FirstOrDefault(s => s.Id == _settings.ServerId)
            ?? servers.FirstOrDefault(s => s.Id == _config?.DefaultServerId)
            ?? servers.FirstOrDefault(s => string.Equals(s.Host, currentHost, StringComparison.OrdinalIgnoreCase))
            ?? servers[0];
        CmbServer.SelectedItem = pick;
        UpdateServerHint();
    }

    // Дальность камеры с сервера — только если игрок свою ещё не задавал
    private void ApplyConfigDefaults()
    {
        // Called both after the exe is read and after the config arrives, since either can finish
        // last. It acts only when both are present and the player has no saved zoom.
        if (_config is null || !_cameraReady) return;

        if (_settings.CameraZoom is not null) return;
        int zoom = _config.DefaultCameraZoom;
        if (zoom is < ExePatch.ZoomMin or > ExePatch.ZoomMax) return;
        // When this changes the slider, the ValueChanged handler stores the value as the saved
        // zoom, so later calls leave it alone.
        SldZoom.Value = zoom;
        Log($"Дальность камеры взята из настроек сервера: {zoom}");
    }

    private void UpdateServerHint()
    {
        // The STUN part is added only when the entry has one.
        if (CmbServer.SelectedItem is ServerEntry s)
            TxtServerHint.Text = "Адрес: " + s.Host + (string.IsNullOrWhiteSpace(s.Stun) ? "" : "   •   STUN: " + s.Stun);
    }

    /// <summary>
    /// Runs only when the config names a newer version. On success it sets _selfUpdating and saves
    /// settings and cache itself, because OnClosing then skips its own saving. On failure it warns
    /// and the current version keeps running.
    /// </summary>
    private async Task CheckLauncherVersionAsync()
    {
        var info = _config?.Launcher;
        if (info is null || !SelfUpdate.IsNewer(info.Version, AppConfig.Version)) return;

        Log($"Доступна версия {info.Version} (у вас {AppConfig.Version}) — обновляемся.");
        try
        {
            SetBusy(true);
            BtnCancel.Visibility = Visibility.Collapsed;
            SetStatus("Обновление лаунчера", $"Версия {info.Version} вместо {AppConfig.Version}. Лаунчер перезапустится сам.");
            SetProgress("Обновление лаунчера…", -1);

            var progress = new Progress<ProgressInfo>(p => SetProgress(p.Text, p.Value));
            await SelfUpdate.DownloadAndRestartAsync(_http, info, progress, CancellationToken.None);

            Log("Новая версия скачана, перезапуск.");
            _selfUpdating = true;
            SetBusy(false);
            _settings.Save();
            _cache.Save();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log("Самообновление не удалось: " + ex.Message);
            MessageBox.Show("Не удалось обновить лаунчер:\n\n" + ex.Message +
                "\n\nПродолжаем работать в версии " + AppConfig.Version + ".",
                "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
            SetProgress(" ", 0);
        }
    }

    /// <summary>
    /// Fetches the manifest, builds a plan of downloads and deletions, and applies it. Outcome
    /// flags: _filesReady on success, _updatesUnavailable when there are no addresses or the server
    /// cannot be reached; otherwise both stay as they are.
    /// </summary>
    private async Task RunUpdateAsync(bool deep, bool silentWhenClean, bool mandatory = false)
    {
        // Returns silently while busy or without a config, which is why the install lowers its
        // busy flag before calling this.
        if (_busy || _config is null) return;
        if (string.IsNullOrWhiteSpace(_config.ManifestUrl) || string.IsNullOrWhiteSpace(_config.BaseUrl))
        {
            Log("В config.json не заданы manifestUrl / baseUrl — обновления пропущены.");
            _updatesUnavailable = true;
            RefreshPlayButton();
            return;
        }

        // Stays false after a cancel or failure, so Play remains off until a later check passes or
        // the server proves unreachable.
        _filesReady = false;
        SetBusy(true);
        // Runs after SetBusy, which has just made Cancel visible.
        if (mandatory) BtnCancel.Visibility = Visibility.Collapsed;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var progress = new Progress<ProgressInfo>(p => SetProgress(p.Text, p.Value));

        try
        {
            SetStatus("Проверка обновлений", null);
            SetProgress("Загрузка списка файлов…", -1);
            var manifest = await _updater!.FetchManifestAsync(_config.ManifestUrl, ct);
            Log($"Манифест {manifest.Version}: файлов {manifest.Files?.Count ?? 0}");

            // Building the plan, including deep hashing, runs on the thread pool. Progress was
            // created on the UI thread, so its reports come back there.
            var plan = await Task.Run(() => _updater.BuildPlan(manifest, deep, progress, ct), ct);
            Log($"К загрузке: {plan.DownloadCount} ({UpdateService.Human(plan.TotalDownloadBytes)}), " +
                $"к удалению: {plan.DeleteCount}");
            // At most 200 plan lines are logged: with 250 items, 200 lines are written plus "… and
            // 50 more".
            foreach (var it in plan.Items.Take(200))
                Log($"  {(it.Action == PlanAction.Download ? "+" : "-")} {it.RelPath}  [{it.Reason}]");
            if (plan.Items.Count > 200) Log($"  … и ещё {plan.Items.Count - 200}");

            if (plan.IsEmpty)
            {
                // A clean plan still records the manifest version and marks the files as ready.
                _settings.LastManifestVersion = manifest.Version;
                _settings.Save();
                _filesReady = true;
                SetStatus("Файлы игры в порядке", "Версия данных: " + (manifest.Version ?? "—"));
                SetProgress(" ", 0);
                if (!silentWhenClean)
                    MessageBox.Show("Обновлений нет, все файлы на месте.", "BrideNex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetStatus("Обновление файлов игры", $"{plan.DownloadCount} файлов, {UpdateService.Human(plan.TotalDownloadBytes)}");
            await _updater.ApplyAsync(plan, _config.BaseUrl, progress, ct);

            _settings.LastManifestVersion = manifest.Version;
            _settings.Save();
            // After files change on disk, the exe patches are written again quietly and the font
            // and commentary lists are re-read.
            ApplyExePatches(quiet: true);
            FillFonts();
            FillCommentary();
            _filesReady = true;
            Log("Обновление завершено.");
            SetStatus("Обновление завершено", "Версия данных: " + (manifest.Version ?? "—"));
            SetProgress(" ", 0);
        }
        catch (OperationCanceledException)
        {
            // Neither flag changes here, so Play stays off after a cancel until a later check
            // passes.
            Log("Обновление отменено пользователем.");
            SetStatus("Обновление отменено", "Файлы игры неполные — нажмите «Проверить обновления», чтобы играть.");
            SetProgress(" ", 0);
        }
        catch (UpdateFailedException ex)
        {
            // Only the first 50 failures are logged.
            foreach (var f in ex.Failures.Take(50)) Log("  ! " + f);
            SetProgress(" ", 0);

            // Антивирус — частая и очень неочевидная для игрока причина: повторная проверка
            // ничего не даёт, пока он держит файлы.
            if (ex.AntivirusBlocked.Count > 0)
            {
                SetStatus("Антивирус заблокировал файлы игры", "Добавьте папку игры в исключения антивируса и нажмите «Проверить обновления».");
                ShowAntivirusHelp(ex.AntivirusBlocked);
                return;
            }
            SetStatus("Не все файлы обновились", $"Ошибок: {ex.Failures.Count}. Попробуйте нажать «Проверить обновления» ещё раз.");
        }
        catch (HttpRequestException ex)
        {
            // An unreachable server switches to offline mode, which enables Play.
            Log("Сервер обновлений недоступен: " + ex.Message);
            SetStatus("Работаем офлайн", "Обновления недоступны, но игру запустить можно.");
            SetProgress(" ", 0);
            _updatesUnavailable = true;
        }
        catch (Exception ex)
        {
            Log("Ошибка обновления: " + ex);
            SetStatus("Ошибка обновления", ex.Message);
            SetProgress(" ", 0);
        }
        finally
        {
            // Runs on every path, including the early return for a clean plan.
            SetBusy(false);
            RefreshPlayButton();
            _cts?.Dispose();
            _cts = null;
        }
    }

    // Подсказка, как добавить папку игры в исключения антивируса
    private void ShowAntivirusHelp(List<string> blocked)
    {
        // Lists at most five blocked paths, one per line, followed by the game folder to exclude.
        var sample = string.Join("\n", blocked.Take(5).Select(f => "  • " + f));
        MessageBox.Show(
            "Антивирус не дал записать файлы игры:\n\n" + sample + "\n\n" +
            "Это модули kitserver: они встраиваются в игру, и антивирусы иногда ошибочно принимают их за вирус.\n\n" +
            "Добавьте папку игры в исключения антивируса:\n" + _game!.Root + "\n\n" +
            "Защитник Windows: Безопасность Windows → Защита от вирусов и угроз → Управление настройками → Исключения → " +
            "Добавить или удалить исключения → Добавить исключение → Папка.\n\n" +
            "Другой антивирус (Касперский, ESET, Avast и т. п.) — в его настройках исключений.\n\n" +
            "Затем нажмите «Проверить обновления» — файлы скачаются заново.",
            "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ---------------------------------------------------------------- аккаунт на сервере
    //
    // Форма регистрации: логин, пароль и серийный ключ сервера; лаунчер отправляет её на адрес регистрации.

    private string RegisterUrl =>
        !string.IsNullOrWhiteSpace(_config?.RegisterUrl) ? _config!.RegisterUrl.Trim() : "https://accounts.example/register";

    /// <summary>
    /// Uses the server's serial when the config gives one, otherwise a built-in constant.
    /// </summary>
    private string ServerSerial =>
        !string.IsNullOrWhiteSpace(_config?.ServerSerial) ? _config!.ServerSerial! : "SERVER-SERIAL-PLACEHOLDER";

    /// <summary>
    /// A missing or unreadable stored secret yields null, which counts as having no account.
    /// </summary>
    private string? SavedPassword => ServerAccount.Unprotect(_settings.AccountSecret);
    private bool HasAccount => !string.IsNullOrEmpty(_settings.AccountLogin) && SavedPassword is not null;

    /// <summary>
    /// Shows one of two states. Without a login or a readable password, the registration card
    /// appears with a sample combined password. Otherwise the combined game password is shown and
    /// can be copied.
    /// </summary>
    private void FillAccount()
    {
        TxtAccSerial.Text = "Серийный ключ сервера: " + ServerAccount.NormalizeSerial(ServerSerial) + "   •   " + RegisterUrl;

        string? login = _settings.AccountLogin;
        string? pass = SavedPassword;
        if (string.IsNullOrEmpty(login) || pass is null)
        {
            CardRegister.Visibility = Visibility.Visible;
            PanelAccActions.Visibility = Visibility.Collapsed;
            TxtAccTitle.Text = "Аккаунт ещё не заведён";
            TxtGamePassword.Text = "логин-пароль";
            TxtGamePassword.Foreground = (System.Windows.Media.Brush)FindResource("TextMuted");
            BtnCopyGamePassword.IsEnabled = false;
            TxtAccExample.Text = "Например, логин ivan и пароль 12345 — в игре вводится ivan-12345.";
            // When only the password is lost, the saved login is put back into an empty login
            // field.
            if (!string.IsNullOrEmpty(login) && string.IsNullOrEmpty(TxtAccLogin.Text))
                TxtAccLogin.Text = login;
            return;
        }

        CardRegister.Visibility = Visibility.Collapsed;
        PanelAccActions.Visibility = Visibility.Visible;
        TxtAccTitle.Text = "Аккаунт: " + login;
        TxtGamePassword.Text = ServerAccount.GamePassword(login, pass);
        TxtGamePassword.Foreground = (System.Windows.Media.Brush)FindResource("Accent");
        BtnCopyGamePassword.IsEnabled = true;
        TxtAccExample.Text = "Логин, дефис, пароль — без пробелов. Строка хранится только на этом компьютере.";
    }

    /// <summary>
    /// Reads whichever of the two password inputs is visible, masked or plain.
    /// </summary>
    private string AccPasswordInput =>
        PwdAccPassword.Visibility == Visibility.Visible ? PwdAccPassword.Password : TxtAccPassword.Text;

    private bool ReadAccountForm(out string login, out string password)
    {
        // The login is trimmed and the password is taken as typed. The first validation error is
        // shown, and focus goes to the field at fault.
        login = (TxtAccLogin.Text ?? "").Trim();
        password = AccPasswordInput ?? "";

        string? problem = ServerAccount.ValidateLogin(login) ?? ServerAccount.ValidatePassword(password);
        // Called with null on success, which also clears an earlier error.
        ShowAccountError(problem);
        if (problem is not null)
        {
            if (ServerAccount.ValidateLogin(login) is not null) TxtAccLogin.Focus();
            else if (PwdAccPassword.Visibility == Visibility.Visible) PwdAccPassword.Focus();
            else TxtAccPassword.Focus();
            return false;
        }
        return true;
    }

    private void ShowAccountError(string? text, bool error = true)
    {
        TxtAccError.Text = text ?? "";
        TxtAccError.Foreground = (System.Windows.Media.Brush)FindResource(error ? "Danger" : "TextMuted");
        TxtAccError.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The password is stored only in the form returned by Protect. Both inputs are cleared, and
    /// the form switches to the saved-account view.
    /// </summary>
    private void SaveAccount(string login, string password)
    {
        _settings.AccountLogin = login;
        _settings.AccountSecret = ServerAccount.Protect(password);
        _settings.Save();
        PwdAccPassword.Clear();
        TxtAccPassword.Clear();
        ShowAccountError(null);
        FillAccount();
    }

    /// <summary>
    /// Sends the form to the registration address and saves the account locally only on Success.
    /// Both account buttons stay disabled during the request.
    /// </summary>
    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadAccountForm(out string login, out string password)) return;

        BtnRegister.IsEnabled = false;
        BtnHaveAccount.IsEnabled = false;
        BtnRegister.Content = "РЕГИСТРИРУЕМ…";
        ShowAccountError("Отправляем регистрацию на сервер…", error: false);
        try
        {
            var outcome = await ServerAccount.RegisterAsync(_http, RegisterUrl, ServerSerial, login, password, CancellationToken.None);
            Log($"Регистрация «{login}» на {RegisterUrl}: {outcome}");
            switch (outcome)
            {
                case RegisterOutcome.Success:
                    SaveAccount(login, password);
                    // The status shows the combined pattern with a phrase in place of the real
                    // password.
                    SetStatus("Аккаунт создан", "В онлайне вводите в поле PASSWORD: " + ServerAccount.GamePassword(login, "ваш пароль"));
                    break;
                case RegisterOutcome.Taken:
                    ShowAccountError($"Логин «{login}» уже занят. Если он ваш — нажмите «У меня уже есть аккаунт».");
                    TxtAccLogin.Focus();
                    TxtAccLogin.SelectAll();
                    break;
                case RegisterOutcome.Forbidden:
                    ShowAccountError("Регистрация с вашего адреса недоступна. Свяжитесь с администратором.");
                    break;
                case RegisterOutcome.Timeout:
                    // After a timeout the account may exist, so the message points to the button
                    // that saves without registering.
                    ShowAccountError("Сервер не ответил вовремя. Возможно, аккаунт всё же создан: попробуйте войти в игре, а потом нажмите «У меня уже есть аккаунт».");
                    break;
                default:
                    ShowAccountError("Сервер не подтвердил регистрацию. Попробуйте позже или зарегистрируйтесь на " + RegisterUrl + ".");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("Регистрация не удалась: " + ex);
            // A network failure shows the deepest exception message.
            ShowAccountError("Нет связи с сервером регистрации: " + Innermost(ex));
        }
        finally
        {
            BtnRegister.IsEnabled = true;
            BtnHaveAccount.IsEnabled = true;
            BtnRegister.Content = "ЗАРЕГИСТРИРОВАТЬСЯ";
        }
    }

    // Уже известный аккаунт: сверять нечего, сохраняем без похода на сервер
    private void BtnHaveAccount_Click(object sender, RoutedEventArgs e)
    {
        // Saves the login and password without contacting the server.
        if (!ReadAccountForm(out string login, out string password)) return;
        SaveAccount(login, password);
        Log("Аккаунт «" + login + "» сохранён без регистрации (уже был на сервере).");
    }

    private void BtnOtherAccount_Click(object sender, RoutedEventArgs e)
    {
        // Only the secret is dropped, so FillAccount puts the old login back in the form for
        // editing.
        _settings.AccountSecret = null;
        _settings.Save();
        FillAccount();
        TxtAccLogin.Focus();
        TxtAccLogin.SelectAll();
    }

    private void BtnShowPassword_Click(object sender, RoutedEventArgs e)
    {
        // The text is copied across when switching between the masked and the plain input, so
        // nothing typed is lost.
        bool show = PwdAccPassword.Visibility == Visibility.Visible;
        if (show)
        {
            TxtAccPassword.Text = PwdAccPassword.Password;
            PwdAccPassword.Visibility = Visibility.Collapsed;
            TxtAccPassword.Visibility = Visibility.Visible;
        }
        else
        {
            PwdAccPassword.Password = TxtAccPassword.Text;
            TxtAccPassword.Visibility = Visibility.Collapsed;
            PwdAccPassword.Visibility = Visibility.Visible;
        }
        BtnShowPassword.Content = show ? "СКРЫТЬ" : "ПОКАЗАТЬ";
    }

    private void AccountField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        // Enter submits registration only when the button is enabled, so a second request is not
        // sent while one is running.
        if (BtnRegister.IsEnabled) BtnRegister_Click(sender, e);
    }

    private void BtnCopyGamePassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(TxtGamePassword.Text);
            BtnCopyGamePassword.Content = "СКОПИРОВАНО";
            // The label is reset after 1.4 s. The continuation runs off the UI thread, hence
            // Dispatcher.Invoke.
            _ = System.Threading.Tasks.Task.Delay(1400).ContinueWith(_ => Dispatcher.Invoke(() => BtnCopyGamePassword.Content = "СКОПИРОВАТЬ"));
        }
        catch (Exception ex) { Log("Не удалось скопировать в буфер: " + ex.Message); }
    }

    // --------------------------------------------------------------------- игра

    // Строки конфига, которые задаёт сервер: ключи заменяются или дописываются, ключи из списка на удаление убираются
    private void ApplyManagedKeys(string path, Dictionary<string, string>? keys, List<string>? remove, string label)
    {
        // Keys the launcher itself sets are logged as skipped even when nothing else changes.
        // Applied and removed keys are logged only when the file changed.
        var result = ManagedKeys.Apply(path, keys, remove);

        // Ключи, которые задаёт сам лаунчер, сервер не двигает
        foreach (var k in result.Skipped)
            Log(label + ": ключ " + k + " задаётся лаунчером, значение с сервера пропущено");
        if (!result.Changed) return;
        if (result.Applied.Count > 0)
            Log(label + ": обновлены строки — " + string.Join(", ", result.Applied));
        if (result.Removed.Count > 0)
            Log(label + ": убраны строки — " + string.Join(", ", result.Removed));
    }

    // Выключенные модули — по форме; если модулей на форме нет — из сохранённых настроек
    private List<string> DisabledModuleNames()
    {
        // When modules are listed, the checkboxes decide; otherwise the saved list is used, so
        // disabled modules stay disabled while the card is hidden.
        if (_modules is not { Count: > 0 }) return _settings.DisabledModules ?? [];
        var result = new List<string>();
        foreach (var m in _modules) if (!m.Enabled) result.Add(m.Dll);
        return result;
    }

    // Строки сервера не должны снова включить то, что игрок выключил
    private static Dictionary<string, string>? WithoutDisabled(Dictionary<string, string>? keys, List<string> disabled)
    {
        // Returns a copy without the server keys whose value names a disabled DLL. A value naming
        // foo.dll is dropped when the disabled list holds FOO.DLL. With nothing to filter, the
        // original dictionary is returned.
        if (keys is not { Count: > 0 } || disabled.Count == 0) return keys;
        var result = new Dictionary<string, string>(keys);
        foreach (var kv in keys)
            if (IsDisabledValue(kv.Value, disabled)) result.Remove(kv.Key);
        return result;
    }

    private static List<string>? WithoutDisabled(List<string>? remove, Dictionary<string, string>? keys, List<string> disabled)
    {
        // A key stays on the removal list unless the server also sets that same key to a disabled
        // DLL; only then is it left out.
        if (remove is not { Count: > 0 } || disabled.Count == 0) return remove;
        var result = new List<string>();
        foreach (var key in remove)
        {
            string? value = null;
            keys?.TryGetValue(key, out value);
            if (value is null || !IsDisabledValue(value, disabled)) result.Add(key);
        }
        return result;
    }

    private static bool IsDisabledValue(string value, List<string> disabled)
    {
        // A value that names no DLL is never treated as disabled.
        string? dll = KloadModules.DllName(value);
        return dll is not null && disabled.Exists(d => string.Equals(d, dll, StringComparison.OrdinalIgnoreCase));
    }

    // Включает и выключает строки модулей в kload.cfg по флажкам на форме
    private void ApplyModules(List<string> disabled)
    {
        // Does nothing without listed modules or without kload.cfg. A backup is made once, and the
        // file is saved only when a module line actually changed.
        if (_modules is not { Count: > 0 } || !File.Exists(_game!.KloadCfg)) return;

        var cfg = CfgFile.Load(_game.KloadCfg);
        cfg.BackupOnce(".launcher.bak");
        foreach (var m in _modules)
            cfg.SetEnabled(m.Key, m.Enabled);
        if (cfg.Dirty)
        {
            cfg.Save();
            Log("kload.cfg: модули — " + (disabled.Count == 0 ? "включены все" : "выключены " + string.Join(", ", disabled)));
        }
        // The disabled list is stored even when the file did not change.
        _settings.DisabledModules = disabled;
    }

    private void ApplyLod()
    {
        if (_lod is null) return;
        var preset = CmbLod.SelectedItem as LodPreset;
        // The custom row has no levels, so it is passed as null and Apply can change only the
        // crowd flag.
        if (preset?.Levels is null) preset = null;      // «своя настройка» не трогает файл
        if (LodMixer.Apply(_game!.LodmixerDat, _lod, preset, ChkCrowd.IsChecked == true))
            Log("lodmixer.dat: детализация — " + (preset?.Name ?? "без изменений") +
                ", зрители на всех камерах — " + (ChkCrowd.IsChecked == true ? "да" : "нет"));
    }

    // true — настройки записаны в файлы игры; false — нет.
    // quiet — ошибки правки exe только в журнал, без окна.
    private bool ApplyGameSettings(bool quiet = false)
    {
        // Returns false when input is invalid or writing fails; steps that already ran keep what
        // they wrote. The exe patch goes first and handles its own errors. The server-managed keys
        // are written before the module switches, so the checkboxes have the final word on module
        // lines.
        ApplyExePatches(quiet);
        try
        {
            // выключенные модули — до правок kload.cfg
            var disabled = DisabledModuleNames();

            // The disabled list is taken before kload.cfg is touched, and the server's kload keys
            // and removals are filtered against it.
            ApplyManagedKeys(_game!.NetworkCfg, _config?.NetworkKeys, _config?.NetworkRemove, "network.cfg");
            ApplyManagedKeys(_game.KloadCfg, WithoutDisabled(_config?.KloadKeys, disabled),
                WithoutDisabled(_config?.KloadRemove, _config?.KloadKeys, disabled), "kload.cfg");
            ApplyModules(disabled);
            ApplyLod();

            if (CmbServer.SelectedItem is ServerEntry server && File.Exists(_game.NetworkCfg))
            {
                var cfg = CfgFile.Load(_game.NetworkCfg);
                cfg.BackupOnce(".launcher.bak");
                // Writes the chosen host, and the STUN address only when the entry has one. The
                // server id is saved even when the file did not change.
                cfg.SetValue("network.server", server.Host, true, true);
                if (!string.IsNullOrWhiteSpace(server.Stun))
                    cfg.SetValue("network.stun-server", server.Stun, true, true);
                if (cfg.Dirty) { cfg.Save(); Log("network.cfg: сервер = " + server.Host); }
                _settings.ServerId = server.Id;
            }

            if (_manualRes && File.Exists(_game.KloadCfg))
            {
                // An invalid manual size stops here with false, which also stops Play.
                if (!TryReadManualResolution(out int dxW, out int dxH, out int inW, out int inH))
                    return false;

                var cfg = CfgFile.Load(_game.KloadCfg);
                cfg.BackupOnce(".launcher.bak");
                cfg.SetValue("dx.fullscreen.width", dxW.ToString());
                cfg.SetValue("dx.fullscreen.height", dxH.ToString());
                cfg.SetValue("internal.resolution.width", inW.ToString());
                cfg.SetValue("internal.resolution.height", inH.ToString());
                if (cfg.Dirty) { cfg.Save(); Log($"kload.cfg: вручную — экран {dxW}x{dxH}, внутреннее {inW}x{inH}"); }
                _settings.Width = dxW; _settings.Height = dxH;
                _settings.InternalWidth = inW; _settings.InternalHeight = inH;
            }
            else if (!_manualRes && CmbResolution.SelectedItem is Resolution res)
            {
                // Combo mode writes the chosen size to both the screen and internal keys, so the
                // two always match.
                if (File.Exists(_game.KloadCfg))
                {
                    var cfg = CfgFile.Load(_game.KloadCfg);
                    cfg.BackupOnce(".launcher.bak");
                    cfg.SetValue("dx.fullscreen.width", res.Width.ToString());
                    cfg.SetValue("dx.fullscreen.height", res.Height.ToString());
                    cfg.SetValue("internal.resolution.width", res.Width.ToString());
                    cfg.SetValue("internal.resolution.height", res.Height.ToString());
                    if (cfg.Dirty) { cfg.Save(); Log($"kload.cfg: разрешение = {res.Width}x{res.Height}"); }
                    _settings.Width = res.Width; _settings.Height = res.Height;
                    _settings.InternalWidth = res.Width; _settings.InternalHeight = res.Height;
                }
            }
            // The mode is saved even when kload.cfg is missing.
            _settings.ManualResolution = _manualRes;

            // Only the roster choice is saved here; ApplyRosterAsync changes the address in
            // network.cfg.
            _settings.RosterId = CmbRoster.SelectedIndex == 1 ? "superliga" : "main";

            if (CmbFont.SelectedItem is GameFont font)
            {
                if (GameFonts.Apply(_game, font)) Log("Шрифт игры: " + font.Name);
                _settings.Font = font.Name;
            }

            if (CmbIcons.SelectedItem is IconSet icons)
            {
                if (GameIcons.Apply(_game, icons)) Log("Иконки позиций: " + icons.Name);
                _settings.Icons = icons.Id;
            }

            _settings.Save();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Raised when the game folder is not writable for this process; the message suggests
            // moving the game or running elevated.
            MessageBox.Show(
                "Нет прав на запись в папку игры.\n\nПеренесите игру из Program Files или запустите лаунчер от имени администратора.",
                "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось сохранить настройки игры: " + ex.Message, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    // Колесо отдаём прокрутке всей страницы, а не полю под курсором
    private void PageSettings_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // One wheel notch usually reports a Delta of 120, which scrolls the page by 90 units. The
        // event is marked handled so inner controls do not scroll too.
        PageSettings.ScrollToVerticalOffset(PageSettings.VerticalOffset - e.Delta * 3.0 / 4);
        e.Handled = true;
    }
    // ------------------------------------------------------------------- окно

    private void Nav_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click toggles maximize. DragMove is called only while the left button is still
        // pressed, because WPF throws otherwise.
        if (e.ClickCount == 2) ToggleMaximize();
        else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnMaximize_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Tabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Tab indexes map to pages: 0 game, 1 account, 2 settings, 3 log.
        PageGame.Visibility = Tabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageAccount.Visibility = Tabs.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = Tabs.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        PageLog.Visibility = Tabs.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------- действия

    private async void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        // In install mode the button runs the install. Otherwise the form is written, the roster
        // is switched, the option file is ensured, and the exe is started. Any failed step stops
        // the launch.
        if (_busy) return;

        if (_installMode)
        {
            await RunInstallAsync();
            return;
        }

        if (!ApplyGameSettings()) return;

        // Busy during the roster download, so other actions are blocked; the finally block clears
        // it even if the roster step throws.
        SetBusy(true);
        bool ok;
        try { ok = await ApplyRosterAsync(); }
        finally { SetBusy(false); }
        if (!ok) return;

        EnsureOptionFile();

        if (!File.Exists(_game!.Exe))
        {
            MessageBox.Show("Не найден " + _game.Exe, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // The game is started from its own folder as the working directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _game.Exe, WorkingDirectory = _game.Root, UseShellExecute = true });
            Log("Запуск игры.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось запустить игру: " + ex.Message, "BrideNex", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (_settings.CloseOnLaunch)
        {
            // The window waits briefly after starting the game before closing.
            await Task.Delay(600);
            Close();
        }
        else SetStatus("Игра запущена", null);
    }

    /// <summary>Переключает адрес обновления ростера в network.cfg. Перед этим проверяет,
    /// что архив ростера по новому адресу скачивается и в нём есть db_28.bin.</summary>
    private async Task<bool> ApplyRosterAsync()
    {
        // The roster base address is chosen by the combo index; the second entry selects the
        // alternative address.
        var wanted = CmbRoster.SelectedIndex == 1 ? "http://roster.example/u21/updates/" : "http://roster.example/updates/";
        try
        {
            if (!File.Exists(_game!.NetworkCfg))
                throw new IOException("Не найден network.cfg.");

            var cfg = CfgFile.Load(_game.NetworkCfg);
            // If the address is already set, ignoring a trailing slash and case, nothing is
            // downloaded.
            if (string.Equals(cfg.GetActive("network.roster.update.baseurl")?.TrimEnd('/'),
                wanted.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return true;

            // Refused while a game process is running.
            if (System.Diagnostics.Process.GetProcessesByName("WE9LEK").Length > 0)
                throw new IOException("Сначала закройте игру, затем переключите ростер.");

            // Only headers are read first, so a declared size over 32 MiB is rejected before the
            // body downloads.
            using var response = await _http.GetAsync(wanted + "we9le/db.zip", HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is > 32L * 1024 * 1024)
                throw new IOException("Архив ростера слишком большой.");

            using var input = await response.Content.ReadAsStreamAsync();
            using var data = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            // The limit is also enforced while reading, for servers that send no length: a chunk
            // that would pass 33,554,432 bytes throws.
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                if (data.Length + read > 32L * 1024 * 1024)
                    throw new IOException("Архив ростера слишком большой.");
                data.Write(buffer, 0, read);
            }
            data.Position = 0;
            using (var zip = new System.IO.Compression.ZipArchive(data, System.IO.Compression.ZipArchiveMode.Read, true))
            {
                // The archive must contain db_28.bin at its root, matched ignoring case.
                if (!zip.Entries.Any(x => string.Equals(x.FullName, "db_28.bin", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("В архиве нет db_28.bin для WE9LE.");
            }
            // The etag file stored for the roster archive is deleted before the address changes.
            string etag = Path.Combine(_game.GdbDir, "network", "we9le", "db.zip.etag");
            if (File.Exists(etag)) File.Delete(etag);
            cfg.BackupOnce(".launcher.bak");
            cfg.SetValue("network.roster.update.baseurl", wanted, true);
            cfg.SetValue("network.roster.update", "1");
            if (cfg.Dirty) cfg.Save();
            Log("Ростер: " + (CmbRoster.SelectedIndex == 1 ? "Суперлига" : "основной"));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure stops the launch and shows the reason.
            MessageBox.Show(
                "Не удалось переключить ростер. Игра не запущена.\n\n" + ex.Message,
                "BrideNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private async void BtnCheck_Click(object sender, RoutedEventArgs e)
    {
        // A config that failed at startup is fetched again. The check runs quick and reports a
        // clean result in a message box.
        if (_config is null) await LoadRemoteConfigAsync();
        await RunUpdateAsync(deep: false, silentWhenClean: false);
    }

    private async void BtnVerify_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation, then runs the deep check, which hashes every file again.
        if (MessageBox.Show("Полная проверка пересчитает контрольные суммы всех файлов игры (~15 ГБ).\n" +
                            "Это может занять несколько минут. Продолжить?", "BrideNex",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (_config is null) await LoadRemoteConfigAsync();
        await RunUpdateAsync(deep: true, silentWhenClean: false);
    }

    /// <summary>
    /// Cancels whichever install or update currently owns _cts.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void BtnPickPath_Click(object sender, RoutedEventArgs e)
    {
        // При пустом результате прежняя папка и настройки остаются нетронутыми
        if (!PickGameFolder()) return;

        // Does the same as AttachGame inline, then re-reads the form from the new folder and
        // rebuilds the server list when the config is present.
        _settings.GamePath = _game!.Root;
        _settings.Save();
        TxtGamePath.Text = _game.Root;
        _updater = new UpdateService(_game, _http, _cache);
        LoadLocalCfg();
        LoadExePatchState();
        if (_config is not null) FillServers();
        Log("Папка игры изменена: " + _game.Root);
    }

    /// <summary>
    /// A self-update exit skips everything. While busy, closing asks first and then cancels the
    /// running job. The form is written back quietly, the hash cache is saved, and removal of the
    /// downloaded launcher is scheduled.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_selfUpdating) return;

        if (_busy)
        {
            if (MessageBox.Show("Идёт обновление. Прервать и выйти?", "BrideNex",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _cts?.Cancel();
        }

        // Quiet mode only sends exe errors to the log; other write errors still show a message
        // box.
        if (_uiReady) ApplyGameSettings(true);
        _cache.Save();

        if (_installerExeToRemove is not null)
            Installer.ScheduleSelfRemoval(_installerExeToRemove);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // CanPlay is true in install mode, so the install path calls UpdateInstallUi afterwards to
        // set the real state.
        BtnPlay.IsEnabled = !busy && CanPlay;
        BtnCheck.IsEnabled = !busy;
        BtnVerify.IsEnabled = !busy;
        BtnPickPath.IsEnabled = !busy;
        BtnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetStatus(string text, string? hint)
    {
        TxtStatus.Text = text;
        TxtStatusHint.Text = hint ?? "";
    }

    private void SetProgress(string text, double value)
    {
        // Empty text is replaced by a space. A negative value makes the bar indeterminate and
        // leaves Value unchanged; otherwise the value is clamped to 0..1, so 1.3 becomes 1.
        TxtProgress.Text = string.IsNullOrEmpty(text) ? " " : text;
        if (value < 0)
        {
            Bar.IsIndeterminate = true;
            return;
        }
        Bar.IsIndeterminate = false;
        Bar.Value = Math.Max(0, Math.Min(1, value));
    }

    private void Log(string line)
    {
        // Each line is stamped with local time as HH:mm:ss.
        _log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        if (TxtLog is not null)
        {
            TxtLog.Text = _log.ToString();
            LogScroll?.ScrollToEnd();
        }
    }
}
