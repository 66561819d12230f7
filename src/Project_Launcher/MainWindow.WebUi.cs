/*
 * Runs the launcher window whose entire interface is a WebView2 page loaded from a local folder.
 * Start-up loads the remote settings and may hand off to a self-update that stops the process;
 * otherwise it loads servers, news, account state and player counts. The page sends JSON messages
 * that are dispatched by their "type" to window actions. The window sends back a complete "state"
 * snapshot, queued on the dispatcher so that several property changes produce one message. The
 * self-update downloads a single-file zip with resume and retries, checks its size, entry name and
 * file version, stages it, and writes a batch script that swaps the executable after this process
 * exits. The rest handles game-folder changes confirmed by the page, download pause, resume and
 * retry, the rounded borderless window, and a one-minute online poll.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Project_Launcher.Models;
using Project_Launcher.Utils;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Project_Launcher {
    public partial class MainWindow: Window, INotifyPropertyChanged {
    /// <summary>
    /// Builds the window but does no network work; BootstrapAsync must be called afterwards to show
    /// the page and load data.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _useEarlyAccessFiles = LoadUseEarlyAccessFilesPreference();
        // A saved path is used only when the registry value is a non-empty string; otherwise the
        // default folder under APP_PATH is used, and nothing is written back until GamePath
        // changes.
        _gamePath = Registry.GetValue(Config.PROJECT_REGISTRY_KEY, GamePathValueName, null) is string { Length: > 0 } savedPath
            ? savedPath
            : Config.APP_PATH + "\\" + GameDirectoryName;
        // The timer is only created here; BootstrapAsync starts it after the first full online
        // read, so the first tick comes one minute after that read.
        onlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        onlineTimer.Tick += OnlineTimer_Tick;
        // Deferred to Loaded because the visual tree with button templates and the window handle
        // exist by then. Before that, the button search finds nothing and the native region call
        // returns on a zero handle.
        Loaded += (_, _) =>
        {
            InitializeMicroInteractions();
            ApplyRoundedWindowClip();
        };
    }

    /// <summary>
    /// Shows the page, loads api.json, applies a newer launcher if there is one, then the
    /// servers, news, account and online. A failure here ends start-up.
    /// </summary>
    public async Task BootstrapAsync()
    {
        // These values reach the page only once it reports ready; until then SendWebState returns
        // early, and the first full snapshot carries whatever is current at that time.
        IsInitializing = true;
        InitializationText = LauncherStartingText;
        await InitializeWebViewAsync();

        InitializationText = "Загрузка настроек...";
        // Every later step reads Config.api (update URL, servers, news, monitoring). An exception
        // here is not caught, so it leaves BootstrapAsync and start-up goes no further.
        Config.api = await apiService.GetBootstrapConfigAsync(Config.API_URL);
        // When an update was started, shutdown has already been requested. Returning here leaves
        // IsInitializing true, so the page keeps its start screen with the install text.
        if (await TryStartLauncherUpdateAsync())
        {
            return;
        }

        InitializationText = "Загрузка серверов и новостей...";
        // Both requests are started before either is awaited, so they run concurrently. A null
        // result becomes an empty list, so later code can count and index without null checks.
        var serversTask = apiService.GetServersAsync(Config.api.urlServers);
        var newsTask = apiService.GetNewsAsync(Config.api.urlNews);
        serversList = await serversTask ?? new List<Server>();
        newsList = await newsTask ?? new List<News>();
        // Called for its side effect of setting the IsSelected flags from the saved registry
        // index; the returned index is not needed here.
        getSelectedServer();

        InitializationText = "Проверка аккаунта...";
        await InitializeAuthStateAsync();
        // -1 asks for every server. The timer starts only after this read completes.
        await updateOnline(-1);
        onlineTimer.Start();

        // _startupDataReady has no notifying setter. Setting it before IsInitializing means any
        // snapshot caused by that property's change already includes it.
        _startupDataReady = true;
        IsInitializing = false;
    }

    private async Task InitializeWebViewAsync()
    {
        // The browser profile lives beside the log folder, under the launcher's data folder.
        string userDataFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(LauncherLog.StartupLogPath))!, "WebView2");
        // The environment is created once and reused. Browser-exit recovery sets it back to null
        // so that a new control gets a new environment.
        webViewEnvironment ??= await CoreWebView2Environment.CreateAsync(null, userDataFolder);
        await LauncherWebView.EnsureCoreWebView2Async(webViewEnvironment);
        var core = LauncherWebView.CoreWebView2;
        // This method runs again after recovery. The flag keeps handlers from being attached twice
        // to the same core, which would handle every message twice.
        if (!areWebViewEventsAttached)
        {
            core.WebMessageReceived += LauncherWebView_WebMessageReceived;
            core.NavigationCompleted += LauncherWebView_NavigationCompleted;
            core.ProcessFailed += LauncherWebView_ProcessFailed;
            areWebViewEventsAttached = true;
        }

        // Serves the local Web folder under a virtual https host. Deny refuses requests for these
        // files coming from other origins, while the page, loaded from this host itself, can use
        // them.
        core.SetVirtualHostNameToFolderMapping(
            WebUiHostName,
            Path.Combine(Config.APP_PATH, "LauncherBundle", "Web"),
            CoreWebView2HostResourceAccessKind.Deny);
        // Navigate returns before the page loads; readiness is reported later by
        // NavigationCompleted and by the page's "ready" message.
        core.Navigate($"https://{WebUiHostName}/index.html");
    }

    private void LauncherWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Tracks the latest navigation. After a failed load, SendWebState, ShowWebToast and the
        // confirmation prompt all stop posting.
        isWebViewReady = e.IsSuccess;
        if (!e.IsSuccess)
        {
            LauncherLog.Error($"Launcher page failed to load. Status={e.WebErrorStatus}.");
            return;
        }

        // The snapshot is sent both here and on "ready" so whichever comes first fills the page;
        // each snapshot is complete, so a second one repeats the same data.
        SendWebState();
    }

    /// <summary>
    /// A crashed page is reloaded; a lost browser process takes a new control. After three
    /// recoveries the user is told once to restart the launcher.
    /// </summary>
    private async void LauncherWebView_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        LauncherLog.Error($"WebView2 process failed. Kind={e.ProcessFailedKind}; reason={e.Reason}; exitCode={e.ExitCode}.");
        // Only a lost browser process or a dead or hung render process is handled; any other
        // failure kind is logged and ignored.
        bool browserExited = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        bool pageFailed = e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
        // Failures raised while a recovery is still running are ignored, so that recreating or
        // reloading the control cannot start a second recovery on top of it.
        if (isWebViewRecoveryRunning || (!browserExited && !pageFailed))
        {
            return;
        }

        isWebViewRecoveryRunning = true;
        isWebViewReady = false;
        try
        {
            // The counter only grows, so failures one to three are recovered and the fourth in the
            // process lifetime goes to the catch and its dialog.
            if (++webViewRecoveryAttempts > 3)
            {
                throw new InvalidOperationException("WebView2 keeps failing.");
            }

            if (browserExited)
            {
                // A lost browser process leaves the control unusable. A new control is put at the
                // same child index so layout order is kept, and it takes the old background
                // colour.
                var failedView = LauncherWebView;
                int position = RootShell.Children.IndexOf(failedView);
                RootShell.Children.Remove(failedView);
                failedView.Dispose();
                LauncherWebView = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = failedView.DefaultBackgroundColor };
                RootShell.Children.Insert(position, LauncherWebView);
                // Clearing these makes InitializeWebViewAsync create a new environment, attach the
                // handlers to the new core and navigate to index.html again.
                webViewEnvironment = null;
                areWebViewEventsAttached = false;
                await InitializeWebViewAsync();
            }
            else
            {
                // With only the page's process gone, the browser and its handlers survive, so a
                // reload is enough.
                LauncherWebView.CoreWebView2.Reload();
            }
        }
        catch (Exception exception)
        {
            LauncherLog.Error("WebView2 recovery failed.", exception);
            // The dialog is shown at most once per run, however many later recoveries fail.
            if (!hasShownWebViewFailureDialog)
            {
                hasShownWebViewFailureDialog = true;
                MessageBox.Show(
                    "Интерфейс лаунчера перестал отвечать. Перезапустите лаунчер." + Environment.NewLine + "Журнал: " + LauncherLog.StartupLogPath,
                    "MTA X Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            // Cleared in finally so that a later failure can start recovery even if this one
            // threw.
            isWebViewRecoveryRunning = false;
        }
    }

    /// <summary>
    /// Each message from the page names its action in "type"; its fields are read with
    /// GetString and TryGetInt.
    /// </summary>
    private async void LauncherWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The whole dispatch is inside try because this is async void: an escaping exception would
        // reach the dispatcher. A message whose root is not an object makes TryGetProperty throw;
        // that error ends up in the catch below and is shown as a toast.
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            // A missing or non-string "type" reads as an empty string, which matches no case, so
            // the message is ignored.
            switch (GetString(root, "type"))
            {
                // The page's own signal also sets readiness, so a snapshot is sent even if
                // NavigationCompleted arrived first or reported failure.
                case "ready":
                    isWebViewReady = true;
                    SendWebState();
                    break;
                case "navigate":
                    // Index fields must be JSON numbers that fit in an int. A string such as "2"
                    // or a value such as 2.5 fails TryGetInt and the message does nothing.
                    if (TryGetInt(root, "page", out int page))
                    {
                        onNavigationClicked(page);
                    }
                    break;
                case "selectServer":
                    if (TryGetInt(root, "index", out int serverIndex))
                    {
                        SelectServerByIndex(serverIndex);
                        // Selection changes only the server objects, not a notifying property, so
                        // the snapshot is queued explicitly.
                        ScheduleWebStateUpdate();
                    }
                    break;
                case "play":
                    // The handler yields at each await, so other messages can arrive before this
                    // one finishes; the Play, check and launch methods rely on their own state
                    // checks rather than on message order.
                    await PlayFromUiAsync();
                    break;
                case "checkFiles":
                    await CheckFilesFromUiAsync();
                    break;
                case "launchWithoutCheck":
                    LaunchWithoutFileCheckFromUi();
                    break;
                case "openNews":
                    // News bounds are checked here; server bounds are checked inside
                    // SelectServerByIndex.
                    if (TryGetInt(root, "index", out int newsIndex) && newsIndex >= 0 && newsIndex < newsList.Count)
                    {
                        SelectedNews = newsIndex;
                    }
                    break;
                case "closeNews":
                    SelectedNews = -1;
                    break;
                case "openLink":
                    OpenLink(GetString(root, "url"));
                    break;
                case "minimize":
                    WindowState = WindowState.Minimized;
                    break;
                case "maximize":
                    maximize_Click(this, new RoutedEventArgs());
                    break;
                case "close":
                    exit_Click(this, new RoutedEventArgs());
                    break;
                case "drag":
                    BeginNativeWindowDrag();
                    break;
                case "login":
                    AuthLoginOrEmail = GetString(root, "loginOrEmail");
                    // The fields are filled before the awaited call that uses them; missing fields
                    // arrive as empty strings.
                    SetLoginPasswordFromWeb(GetString(root, "password"));
                    await LoginAsync();
                    break;
                case "register":
                    RegisterLogin = GetString(root, "login");
                    RegisterEmail = GetString(root, "email");
                    SetRegisterPasswordsFromWeb(GetString(root, "password"), GetString(root, "passwordRepeat"));
                    await RegisterAsync();
                    break;
                case "confirmEmail":
                    AuthConfirmationCode = GetString(root, "code");
                    await ConfirmEmailAsync();
                    break;
                case "resendCode":
                    await ResendConfirmationCodeAsync();
                    break;
                case "refreshAuth":
                    await RefreshAuthStateAsync();
                    break;
                case "logout":
                    Logout();
                    break;
                case "setUseEarlyAccessFiles":
                    // The value is applied only while the toggle is allowed, and only a literal
                    // JSON true enables it; a missing or other value disables it.
                    if (CanUseEarlyAccessFilesToggle)
                    {
                        UseEarlyAccessFiles = root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.True;
                    }
                    // A snapshot is queued even when the toggle was refused, so that a page which
                    // flipped its switch locally is set back to the real value.
                    ScheduleWebStateUpdate();
                    break;
                case "chooseGamePath":
                    ChooseGamePath();
                    break;
                case "confirmGamePathChange":
                    // Only a literal true confirms the change; anything else, including a missing
                    // field, cancels it.
                    ConfirmGamePathChange(root.TryGetProperty("confirmed", out var confirmed) && confirmed.ValueKind == JsonValueKind.True);
                    break;
            }
        }
        catch (Exception exception)
        {
            // Every action's error is logged and shown to the user as a toast with the exception's
            // message.
            LauncherLog.Error("Web message handling failed.", exception);
            ShowWebToast("Ошибка лаунчера", exception.Message, "error");
        }
    }

    /// <summary>
    /// Only web addresses are opened, in the default browser.
    /// </summary>
    private static void OpenLink(string url)
    {
        // Empty or relative strings fail TryCreate, and any scheme other than http or https is
        // dropped without a message. The normalised AbsoluteUri is what gets passed to the shell.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// The chosen folder waits in _pendingGamePath until the page confirms it.
    /// </summary>
    private void ChooseGamePath()
    {
        // The folder cannot change while a download is running or paused, or while the game is
        // running.
        if (IsDownloading || IsDownloadPaused || isGameStarted)
        {
            ShowWebToast("Папка игры", "Дождитесь окончания загрузки или закройте игру.", "error");
            return;
        }

        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Выберите папку для игры",
            UseDescriptionForTitle = true,
            SelectedPath = GamePath
        };
        // Cancelling, or getting a blank path, leaves both GamePath and any earlier pending choice
        // untouched.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        _pendingGamePath = dialog.SelectedPath;
        // The change is finished by ConfirmGamePathChange when the page answers. If the page is
        // not ready, nothing is asked and the choice just waits.
        ShowWebGamePathConfirmation(GamePath, _pendingGamePath);
    }

    private void ConfirmGamePathChange(bool confirmed)
    {
        // The busy checks are repeated because a download or the game may have started while the
        // page was asking.
        if (confirmed && !string.IsNullOrWhiteSpace(_pendingGamePath) && !IsDownloading && !IsDownloadPaused && !isGameStarted)
        {
            GamePath = _pendingGamePath;
            ShowWebToast("Папка игры", "Папка игры изменена: " + GamePath, "success");
        }

        // Cleared on every answer, so a repeated confirmation with no new choice changes nothing.
        _pendingGamePath = null;
    }

    /// <summary>
    /// Returns true when a newer launcher was staged and its script started; the launcher is
    /// then shutting down. A failed update is logged and the running version goes on.
    /// </summary>
    private async Task<bool> TryStartLauncherUpdateAsync()
    {
        // An assembly without a version compares as 0.0, so any parsable remote version is newer.
        Version runningVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
        if (!Version.TryParse(Config.api.launcherVersion, out Version? availableVersion)
            || availableVersion <= runningVersion
            || string.IsNullOrWhiteSpace(Config.api.urlLauncherUpdate))
        {
            return false;
        }

        try
        {
            LauncherLog.Info($"Launcher update {runningVersion} -> {availableVersion} started.");
            InitializationText = $"Загрузка обновления лаунчера {availableVersion}...";
            Directory.CreateDirectory(Config.DOWNLOADS_PATH);
            string archivePath = Path.Combine(Config.DOWNLOADS_PATH, LauncherUpdateArchiveName);
            string stagingPath = Path.Combine(Config.DOWNLOADS_PATH, LauncherUpdateStagingDirectoryName);
            await DownloadLauncherUpdateAsync(Config.api.urlLauncherUpdate, archivePath);

            // A staging folder left by an earlier attempt is removed first, because the extraction
            // does not overwrite an existing file.
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(stagingPath, recursive: true);
            }

            ExtractLauncherUpdatePayload(archivePath, stagingPath);
            // The extracted file's own version must equal the announced one, so an archive that
            // does not match what the API announced is never installed.
            ValidateLauncherUpdatePayloadVersion(GetLauncherUpdatePayloadPath(stagingPath), availableVersion);
            string scriptPath = CreateLauncherUpdateScript(stagingPath);
            // The archive is removed only after the script exists; a failed delete does not stop
            // the update.
            TryDeleteFile(archivePath);

            // The script waits for this process ID to disappear, so shutdown must follow the
            // start; the hidden cmd window runs it from the downloads folder.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Config.DOWNLOADS_PATH
            });
            LauncherLog.Info("Launcher update script started. Shutting down.");
            InitializationText = "Установка обновления лаунчера...";
            Application.Current.Shutdown();
            // True tells BootstrapAsync to stop, since the application is shutting down.
            return true;
        }
        catch (Exception exception)
        {
            // Any error, whether in download, validation, extraction, script writing or process
            // start, lands here, and start-up goes on with the running version.
            LauncherLog.Error("Launcher update failed. Continuing with the running version.", exception);
            InitializationText = LauncherStartingText;
            return false;
        }
    }

    private async Task DownloadLauncherUpdateAsync(string url, string targetPath)
    {
        // There is no overall timeout because the archive can be large; a stalled connection is
        // ended by ReadWithStallTimeoutAsync on each read instead.
        using var client = CreateStreamingHttpClient(Timeout.InfiniteTimeSpan, 2);
        // Bytes go to a ".part" file, and targetPath appears only after a complete, validated
        // download is moved into place.
        string partPath = targetPath + ".part";
        const int maximumAttempts = 5;
        Exception? lastError = null;

        for (int attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            try
            {
                // A ".part" file left from an earlier attempt or an earlier run is resumed from
                // its length. One already larger than the cap is discarded and the download
                // restarts from zero.
                long existingBytes = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                if (existingBytes > MaxLauncherUpdateArchiveBytes)
                {
                    TryDeleteFile(partPath);
                    existingBytes = 0L;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (existingBytes > 0L)
                {
                    // Requests the bytes from existingBytes to the end, as an open-ended range.
                    request.Headers.Range = new RangeHeaderValue(existingBytes, null);
                }

                using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead);
                // The server cannot serve from this offset, for example because the partial file
                // is already complete or the remote file changed. The partial file is removed so
                // that any next attempt starts from zero.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDeleteFile(partPath);
                    throw new IOException("Сервер отклонил докачку обновления лаунчера.");
                }
                response.EnsureSuccessStatusCode();

                // If the server ignored the range, the partial file is dropped and the body is
                // written from the start through FileMode.Create.
                bool canResume = CanResumeDownload(response, existingBytes);
                if (existingBytes > 0L && !canResume)
                {
                    TryDeleteFile(partPath);
                    existingBytes = 0L;
                }

                // A resumed response's length covers only the rest of the file. For example, 30 MB
                // on disk plus a 70 MB Content-Length gives 100 MB. Without a length, total stays
                // null and only the per-chunk cap applies.
                long? total = response.Content.Headers.ContentLength is { } contentLength
                    ? (canResume ? SaturatingAdd(contentLength, existingBytes) : contentLength)
                    : null;
                // Oversized archives are refused before any byte is read when the server states
                // the size.
                if (total is > MaxLauncherUpdateArchiveBytes)
                {
                    throw new InvalidDataException(
                        "Архив обновления лаунчера превышает допустимый размер 512 МБ.");
                }

                long downloaded = existingBytes;
                var uiStopwatch = Stopwatch.StartNew();

                await using var source = await response.Content.ReadAsStreamAsync();
                await using (var target = new FileStream(
                    partPath,
                    canResume ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    useAsync: true))
                {
                    var buffer = new byte[128 * 1024];
                    while (true)
                    {
                        int read = await ReadWithStallTimeoutAsync(
                            source,
                            buffer,
                            CancellationToken.None);
                        if (read <= 0)
                        {
                            break;
                        }

                        await target.WriteAsync(
                            buffer.AsMemory(0, read),
                            CancellationToken.None);
                        downloaded += read;
                        // Checked after each chunk, so even without a stated length the file can
                        // exceed the cap by at most one buffer before the download stops.
                        if (downloaded > MaxLauncherUpdateArchiveBytes)
                        {
                            throw new InvalidDataException(
                                "Архив обновления лаунчера превышает допустимый размер 512 МБ.");
                        }

                        // The start-screen text changes at most about every 150 ms, so it does not
                        // flood the page with state messages.
                        if (uiStopwatch.ElapsedMilliseconds >= 150L)
                        {
                            InitializationText = total is > 0
                                ? "Загрузка обновления лаунчера: "
                                  + $"{Utils.Utils.FormatFileSize(downloaded, 1)} "
                                  + $"из {Utils.Utils.FormatFileSize(total.Value, 1)}"
                                : $"Загрузка обновления лаунчера: {Utils.Utils.FormatFileSize(downloaded, 1)}";
                            uiStopwatch.Restart();
                        }
                    }
                }

                // A response with no body, and nothing resumed before it, is refused.
                if (downloaded == 0L)
                {
                    throw new InvalidDataException("Сервер вернул пустой файл обновления.");
                }

                // With a known size, the byte count must match exactly. A short transfer throws
                // IOException and, if retried, resumes from what is already in the ".part" file.
                if (total is > 0 && downloaded != total.Value)
                {
                    throw new IOException("Обновление лаунчера загружено не полностью.");
                }

                // Only an invalid archive removes the partial file; other errors keep it so that
                // the next attempt can resume.
                try
                {
                    ValidateLauncherUpdateArchive(partPath);
                }
                catch (InvalidDataException)
                {
                    TryDeleteFile(partPath);
                    throw;
                }

                File.Move(partPath, targetPath, overwrite: true);
                return;
            }
            catch (Exception exception) when (IsRetryableDownloadError(exception) && attempt < maximumAttempts)
            {
                lastError = exception;
                InitializationText = "Соединение прервано. Повторная попытка "
                                     + $"{attempt + 1} из {maximumAttempts}...";
                LauncherLog.Error(
                    $"Launcher update download attempt {attempt} failed; retrying.",
                    exception);
                // The wait before the next attempt depends on the attempt number, through
                // GetDownloadRetryDelay.
                await Task.Delay(GetDownloadRetryDelay(attempt));
            }
        }

        throw new IOException("Не удалось скачать обновление лаунчера после нескольких попыток.", lastError);
    }

    private static string CreateLauncherUpdateScript(string stagingPath)
    {
        // A GUID in "N" format, 32 hex digits, makes every script name unique, so an old script
        // left in the folder cannot collide with a new one.
        string scriptPath = Path.Combine(
            Config.DOWNLOADS_PATH,
            Path.GetFileNameWithoutExtension(LauncherUpdateScriptName)
            + $"-{Guid.NewGuid():N}.cmd");
        // If the process path is unknown, the launcher executable inside APP_PATH is assumed.
        string launcherPath = Environment.ProcessPath ?? Path.Combine(Config.APP_PATH, "MTA X.exe");
        int processId = Process.GetCurrentProcess().Id;
        string rollbackPath = Path.Combine(Config.APP_PATH, LauncherUpdateRollbackName);
        string logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MTA_X",
            "Logs",
            "launcher-update.log");

        // Every path is placed inside set "NAME=value" quotes, where only % still has meaning.
        // Doubling it lets cmd read the value back as written: "D:\Games 100%" is written as
        // "D:\Games 100%%".
        string appDirectory = EscapeBatchValue(Config.APP_PATH);
        string escapedStaging = EscapeBatchValue(stagingPath);
        string escapedLauncher = EscapeBatchValue(launcherPath);
        string escapedRollback = EscapeBatchValue(rollbackPath);
        string escapedLog = EscapeBatchValue(logPath);

        // The script switches to the UTF-8 code page for non-ASCII paths. It prefers the ".update"
        // payload and falls back to the executable name, then polls tasklist once a second for up
        // to 120 checks. After that it renames the current executable to the rollback name, moves
        // the payload into place and starts it. A failed move restores the rollback copy; each
        // failure branch logs a line and exits with its own code from 20 to 23.
        var content = new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("chcp 65001 >nul")
            .AppendLine("setlocal")
            .AppendLine($"set \"PID={processId}\"")
            .AppendLine($"set \"APP={appDirectory}\"")
            .AppendLine($"set \"STAGING={escapedStaging}\"")
            .AppendLine($"set \"EXE={escapedLauncher}\"")
            .AppendLine($"set \"ROLLBACK={escapedRollback}\"")
            .AppendLine($"set \"LOG={escapedLog}\"")
            .AppendLine("set \"PAYLOAD=%STAGING%\\MTA X.update\"")
            .AppendLine("if not exist \"%PAYLOAD%\" set \"PAYLOAD=%STAGING%\\MTA X.exe\"")
            .AppendLine("set /a WAIT_COUNT=0")
            .AppendLine("echo [%date% %time%] Waiting for launcher PID %PID%.>>\"%LOG%\"")
            .AppendLine()
            .AppendLine(":wait_process")
            .AppendLine("tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul")
            .AppendLine("if errorlevel 1 goto apply_update")
            .AppendLine("set /a WAIT_COUNT+=1")
            .AppendLine("if %WAIT_COUNT% GEQ 120 goto wait_failed")
            .AppendLine("timeout /t 1 /nobreak >nul")
            .AppendLine("goto wait_process")
            .AppendLine()
            .AppendLine(":apply_update")
            .AppendLine("if not exist \"%PAYLOAD%\" goto payload_missing")
            .AppendLine("if exist \"%ROLLBACK%\" del /f /q \"%ROLLBACK%\" >nul 2>nul")
            .AppendLine("if exist \"%ROLLBACK%\" goto backup_failed")
            .AppendLine("if exist \"%EXE%\" move /y \"%EXE%\" \"%ROLLBACK%\" >nul 2>nul")
            .AppendLine("if exist \"%EXE%\" goto backup_failed")
            .AppendLine("move /y \"%PAYLOAD%\" \"%EXE%\" >nul 2>nul")
            .AppendLine("if not exist \"%EXE%\" goto install_failed")
            .AppendLine("echo [%date% %time%] Update installed. Starting launcher.>>\"%LOG%\"")
            .AppendLine("start \"\" \"%EXE%\"")
            .AppendLine("rmdir /s /q \"%STAGING%\" >nul 2>nul")
            .AppendLine("del \"%~f0\" >nul 2>nul")
            .AppendLine("exit /b 0")
            .AppendLine()
            .AppendLine(":install_failed")
            .AppendLine("echo [%date% %time%] Failed to move the new launcher. Rolling back.>>\"%LOG%\"")
            .AppendLine("if exist \"%EXE%\" del /f /q \"%EXE%\" >nul 2>nul")
            .AppendLine("if exist \"%ROLLBACK%\" move /y \"%ROLLBACK%\" \"%EXE%\" >nul 2>nul")
            .AppendLine("if exist \"%EXE%\" start \"\" \"%EXE%\"")
            .AppendLine("exit /b 20")
            .AppendLine()
            .AppendLine(":backup_failed")
            .AppendLine("echo [%date% %time%] Failed to create launcher rollback copy.>>\"%LOG%\"")
            .AppendLine("exit /b 21")
            .AppendLine()
            .AppendLine(":payload_missing")
            .AppendLine("echo [%date% %time%] Update payload is missing.>>\"%LOG%\"")
            .AppendLine("exit /b 22")
            .AppendLine()
            .AppendLine(":wait_failed")
            .AppendLine("echo [%date% %time%] Launcher did not exit within 120 seconds.>>\"%LOG%\"")
            .AppendLine("exit /b 23")
            .ToString();

        // Written without a byte order mark, because cmd would read those bytes as part of the
        // first command.
        File.WriteAllText(scriptPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return scriptPath;
    }

    private static string EscapeBatchValue(string value)
    {
        return value.Replace("%", "%%");
    }

    /// <summary>
    /// The archive must be non-empty and no larger than the cap, and it must hold exactly one
    /// entry. That entry must be named, case-insensitively and at the root, either the payload name
    /// or the legacy executable name, and its uncompressed size must also be within the cap.
    /// </summary>
    private static void ValidateLauncherUpdateArchive(string archivePath)
    {
        try
        {
            long archiveBytes = new FileInfo(archivePath).Length;
            if (archiveBytes <= 0L || archiveBytes > MaxLauncherUpdateArchiveBytes)
            {
                throw new InvalidDataException("Архив обновления лаунчера имеет недопустимый размер.");
            }

            using var archive = ZipFile.OpenRead(archivePath);
            if (archive.Entries.Count != 1)
            {
                throw new InvalidDataException(
                    "Архив обновления должен содержать ровно один файл лаунчера.");
            }

            var entry = archive.Entries[0];
            bool validName = string.Equals(
                                 entry.FullName,
                                 LauncherUpdatePayloadName,
                                 StringComparison.OrdinalIgnoreCase)
                             || string.Equals(entry.FullName, "MTA X.exe", StringComparison.OrdinalIgnoreCase);
            if (!validName || entry.Length <= 0L || entry.Length > MaxLauncherUpdateArchiveBytes)
            {
                throw new InvalidDataException(
                    "Архив обновления содержит некорректный исполняемый файл.");
            }
        }
        catch (InvalidDataException)
        {
            // Rule violations, and the InvalidDataException raised by ZipFile on a corrupt
            // archive, pass through unchanged. Any other error is wrapped, so the caller's catch
            // deletes the partial file in every invalid case.
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidDataException(
                "Архив обновления лаунчера поврежден или не является ZIP-файлом.",
                exception);
        }
    }

    private static string ExtractLauncherUpdatePayload(string archivePath, string stagingPath)
    {
        Directory.CreateDirectory(stagingPath);
        using var archive = ZipFile.OpenRead(archivePath);
        // Single relies on ValidateLauncherUpdateArchive having allowed exactly one entry; with
        // any other count it throws.
        var entry = archive.Entries.Single();
        // The output name is always one of two fixed names, never the entry's own path, so the
        // archive cannot choose where its file lands.
        string entryName = string.Equals(entry.FullName, LauncherUpdatePayloadName, StringComparison.OrdinalIgnoreCase)
            ? LauncherUpdatePayloadName
            : "MTA X.exe";
        string payloadPath = Path.Combine(stagingPath, entryName);
        entry.ExtractToFile(payloadPath, overwrite: false);
        return payloadPath;
    }

    private static string GetLauncherUpdatePayloadPath(string stagingPath)
    {
        // The ".update" payload name is looked for first, then the legacy executable name,
        // matching the order the update script uses.
        string preferred = Path.Combine(stagingPath, LauncherUpdatePayloadName);
        if (File.Exists(preferred))
        {
            return preferred;
        }

        string legacy = Path.Combine(stagingPath, "MTA X.exe");
        if (File.Exists(legacy))
        {
            return legacy;
        }

        throw new InvalidDataException("Архив обновления не содержит исполняемый файл лаунчера.");
    }

    private static void ValidateLauncherUpdatePayloadVersion(string payloadPath, Version expectedVersion)
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(payloadPath);
        // Missing version parts (-1) are treated as 0 on both sides. So an announced "1.5", which
        // is 1.5 with undefined build and revision, equals a file version of 1.5.0.0.
        var actualVersion = new Version(
            Math.Max(0, versionInfo.FileMajorPart),
            Math.Max(0, versionInfo.FileMinorPart),
            Math.Max(0, versionInfo.FileBuildPart),
            Math.Max(0, versionInfo.FilePrivatePart));
        var expected = new Version(
            Math.Max(0, expectedVersion.Major),
            Math.Max(0, expectedVersion.Minor),
            Math.Max(0, expectedVersion.Build),
            Math.Max(0, expectedVersion.Revision));
        if (actualVersion != expected)
        {
            throw new InvalidDataException(
                $"Архив обновления содержит версию {actualVersion}; ожидалась {expected}.");
        }
    }

    /// <summary>
    /// Removes the rollback copy left by the update script and a ".delete" leftover. Failures to
    /// delete are ignored.
    /// </summary>
    internal static void CleanupSuccessfulLauncherUpdate()
    {
        TryDeleteFile(Path.Combine(Config.APP_PATH, LauncherUpdateRollbackName));
        TryDeleteFile(Path.Combine(Config.APP_PATH, "MTA X.delete"));
    }

    /// <summary>
    /// Returns the total uncompressed size of all entries, with overflow capped by SaturatingAdd.
    /// An empty archive, or one ZipFile cannot read, throws InvalidDataException carrying the
    /// caller's message.
    /// </summary>
    private static long ValidateZipArchive(string path, string errorMessage)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            if (archive.Entries.Count == 0)
            {
                throw new InvalidDataException(errorMessage);
            }

            long total = 0L;
            foreach (var entry in archive.Entries)
            {
                total = SaturatingAdd(total, Math.Max(0L, entry.Length));
            }

            return total;
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException(errorMessage, exception);
        }
    }
    private async Task CheckFilesFromUiAsync()
    {
        // Ignored during a running download or game. A paused download is allowed and is discarded
        // here, so the check starts afresh.
        if (IsDownloading || isGameStarted)
        {
            return;
        }

        IsDownloadPaused = false;
        IsDownloadRetryAvailable = false;
        _pausedDownloadPlan = null;
        _pausedCompletedBytes = 0L;
        CurrentPage = 0;
        await checkGameUpdates(startAfterUpdate: false);
    }

    private void LaunchWithoutFileCheckFromUi()
    {
        if (IsDownloading || isGameStarted)
        {
            return;
        }

        string? accessToken = AuthSessionStore.GetValidAccessToken();
        // Skipping the file check is refused unless the user is signed in, has Early Access and
        // has a token that the session store still considers valid.
        if (!IsAuthenticated || !HasEarlyAccess || string.IsNullOrWhiteSpace(accessToken))
        {
            ShowWebToast(
                "Доступ запрещён",
                "Запуск без проверки файлов доступен только авторизованным участникам Early Access.",
                "error");
            return;
        }

        // Any paused download is dropped before the game starts.
        IsDownloadPaused = false;
        _pausedDownloadPlan = null;
        _pausedCompletedBytes = 0L;
        LaunchGame();
    }

    /// <summary>
    /// Play has one meaning per state, tested in this order: nothing while the game runs, pause
    /// while downloading, resume when paused, and a fresh check when a retry is offered. Otherwise
    /// it runs a normal check followed by a game start.
    /// </summary>
    private async Task PlayFromUiAsync()
    {
        if (isGameStarted)
        {
            return;
        }

        if (IsDownloading)
        {
            PauseDownload();
            return;
        }

        if (IsDownloadPaused)
        {
            // Resume and retry keep whatever start-after-update choice the interrupted run had,
            // instead of always starting the game.
            bool startAfterUpdate = _resumeStartGameAfterUpdate;
            IsDownloadPaused = false;
            CurrentPage = 0;
            await ResumePausedDownloadAsync(startAfterUpdate);
            return;
        }

        if (IsDownloadRetryAvailable)
        {
            bool startAfterUpdate = _resumeStartGameAfterUpdate;
            IsDownloadRetryAvailable = false;
            CurrentPage = 0;
            await checkGameUpdates(startAfterUpdate);
            return;
        }

        IsDownloadPaused = false;
        IsDownloadRetryAvailable = false;
        _pausedDownloadPlan = null;
        _pausedCompletedBytes = 0L;
        CurrentPage = 0;
        await checkGameUpdates(startAfterUpdate: true);
    }

    private async Task ResumePausedDownloadAsync(bool startAfterUpdate)
    {
        // The saved plan is cleaned: blank paths are dropped and duplicate paths, compared
        // case-insensitively, keep their first entry. A null or empty result falls back to a full
        // file check.
        var pausedPlan = _pausedDownloadPlan?.Where(file => !string.IsNullOrWhiteSpace(file.path)).GroupBy(file => file.path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (pausedPlan is null || pausedPlan.Count == 0)
        {
            await checkGameUpdates(startAfterUpdate);
            return;
        }

        // BeginGameUpdateAsync yields a token only when an update may begin; otherwise this resume
        // does nothing more.
        if (await BeginGameUpdateAsync(startAfterUpdate) is not CancellationToken cancellationToken)
        {
            return;
        }

        IsDownloadPaused = false;
        LogInstall($"Resume paused download. files={pausedPlan.Count}; total={_pausedTotalBytesToDownload}; known={_pausedTotalKnown}");

        try
        {
            // The saved totals and completed bytes are passed in, so the progress bar continues
            // from where the pause stopped instead of from zero.
            await DownloadGameFilesAsync(
                pausedPlan,
                startAfterUpdate,
                cancellationToken,
                _pausedTotalBytesToDownload,
                _pausedTotalKnown,
                true,
                _pausedCompletedBytes);
        }
        catch (Exception exception)
        {
            EndInterruptedGameUpdate(exception, "Resume");
        }
        finally
        {
            // Runs on every path once a token was obtained, including after a failed download.
            gameUpdateLock.Release();
        }
    }

    private void PauseDownload()
    {
        if (!IsDownloading || gameUpdateCancellation is null)
        {
            return;
        }

        // The flag is set before Cancel, so the cancelled download can tell a pause apart from
        // other stops.
        _pauseRequested = true;
        DownloadText = "Пауза загрузки...";
        ConnectionStatusText = "Загрузка будет приостановлена после остановки текущих операций.";
        LogInstall("Pause requested.");
        gameUpdateCancellation.Cancel();
    }

    
    private static bool TryGetInt(JsonElement root, string propertyName, out int value)
    {
        // Zero is returned through out whenever the property is missing, not a number, or outside
        // the int range.
        value = 0;
        return root.TryGetProperty(propertyName, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetInt32(out value);
    }

    private static string GetString(JsonElement root, string propertyName)
    {
        // A missing property, a JSON null or any non-string value reads as an empty string, never
        // null.
        return root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : string.Empty;
    }

    private void SelectServerByIndex(int index)
    {
        // An index outside the list is ignored, with neither the registry nor the flags touched.
        if (index < 0 || index >= serversList.Count)
        {
            return;
        }

        // Saved as the registry "server" value, which getSelectedServer reads back at the next
        // start.
        Registry.SetValue(Config.PROJECT_REGISTRY_KEY, "server", index);

        for (int i = 0; i < serversList.Count; i++)
        {
            serversList[i].IsSelected = i == index;
        }
    }
    /// <summary>
    /// Each page-visible property goes through SetWebProperty, so assigning an equal value raises
    /// no notification.
    /// </summary>
    public bool IsWebUiReady => isWebViewReady;
    public int CurrentPage { get => _currentPage; set => SetWebProperty(ref _currentPage, value); }
    public int SelectedNews { get => _selectedNews; set => SetWebProperty(ref _selectedNews, value); }
    public int TotalOnline { get => _totalOnline; set => SetWebProperty(ref _totalOnline, value); }
    public int PeakOnline { get => _peakOnline; set => SetWebProperty(ref _peakOnline, value); }
    public string StatusText { get => _statusText; set => SetWebProperty(ref _statusText, value); }
    public string ConnectionStatusText { get => _connectionStatusText; set => SetWebProperty(ref _connectionStatusText, value); }
    public bool IsInitializing { get => _isInitializing; set => SetWebProperty(ref _isInitializing, value); }
    public string InitializationText { get => _initializationText; set => SetWebProperty(ref _initializationText, value); }
    public bool IsDownloading { get => _isDownloading; set => SetWebProperty(ref _isDownloading, value); }
    public int DownloadProgress { get => _downloadProgress; set => SetWebProperty(ref _downloadProgress, value); }
    public string DownloadText { get => _downloadText; set => SetWebProperty(ref _downloadText, value); }
    public string DownloadSize { get => _downloadSize; set => SetWebProperty(ref _downloadSize, value); }
    public string DownloadSpeed { get => _downloadSpeed; set => SetWebProperty(ref _downloadSpeed, value); }
    public bool IsDownloadPaused { get => _isDownloadPaused; set => SetWebProperty(ref _isDownloadPaused, value); }
    public bool IsDownloadRetryAvailable { get => _isDownloadRetryAvailable; set => SetWebProperty(ref _isDownloadRetryAvailable, value); }
    public bool IsMaximized { get => _isMaximized; set => SetWebProperty(ref _isMaximized, value); }

    /// <summary>
    /// The game folder is kept in the registry.
    /// </summary>
    public string GamePath
    {
        get => _gamePath;
        set
        {
            // The registry is written only when the value actually changes.
            if (SetWebProperty(ref _gamePath, value))
            {
                Registry.SetValue(Config.PROJECT_REGISTRY_KEY, GamePathValueName, value);
            }
        }
    }

    /// <summary>
    /// Every property that the page shows raises its change, which queues a state update.
    /// </summary>
    private bool SetWebProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Uses the type's default equality, so reassigning the same string or number returns false
        // and notifies no one.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void ScheduleWebStateUpdate()
    {
        // Calls from other threads are re-posted to the UI thread, unless the dispatcher is
        // already shutting down.
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(new Action(ScheduleWebStateUpdate), DispatcherPriority.Background);
            }
            return;
        }

        // At most one send is pending. For example, setting IsDownloading, DownloadText and
        // DownloadProgress in one dispatcher turn queues a single send, which then carries all
        // three values.
        if (!isWebViewReady || LauncherWebView?.CoreWebView2 is null || isWebStateUpdateQueued)
        {
            return;
        }

        isWebStateUpdateQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before sending, so changes made while the snapshot is built
            // queue another one.
            isWebStateUpdateQueued = false;
            SendWebState();
        }, DispatcherPriority.Background);
    }

    private void SendWebState()
    {
        if (!isWebViewReady || LauncherWebView?.CoreWebView2 is null)
        {
            return;
        }

        // The whole state goes out every time, not just the change. Indexes are included so that
        // the page can send them back in selectServer and openNews.
        var state = new
        {
            type = "state",
            currentPage = CurrentPage,
            selectedNews = SelectedNews,
            totalOnline = TotalOnline,
            peakOnline = PeakOnline,
            statusText = StatusText,
            connectionStatusText = ConnectionStatusText,
            isInitializing = IsInitializing,
            initializationText = InitializationText,
            startupDataReady = _startupDataReady,
            isDownloading = IsDownloading,
            hasFileActivity = _hasFileActivity,
            isGameStarted,
            downloadProgress = DownloadProgress,
            downloadText = DownloadText,
            downloadSize = DownloadSize,
            downloadSpeed = DownloadSpeed,
            isDownloadPaused = IsDownloadPaused,
            isDownloadRetryAvailable = IsDownloadRetryAvailable,
            gamePath = GamePath,
            isMaximized = IsMaximized,
            auth = new
            {
                configured = IsAuthApiConfigured,
                authenticated = IsAuthenticated,
                busy = IsAuthBusy,
                statusText = AuthStatusText,
                login = AuthCurrentLogin,
                email = AuthCurrentEmail,
                emailConfirmed = IsEmailConfirmed,
                hasEarlyAccess = HasEarlyAccess,
                useEarlyAccessFiles = UseEarlyAccessFiles,
                showEmailConfirmationSection = ShowEmailConfirmationSection,
                canUseEarlyAccessFilesToggle = CanUseEarlyAccessFilesToggle,
                canResendConfirmationCode = CanResendConfirmationCode,
                resendCodeButtonText = ResendCodeButtonText
            },
            servers = serversList.Select((server, index) => new
            {
                index,
                name = server.name,
                online = server.CurrentOnline,
                maxPlayers = server.MaxPlayers,
                isSelected = server.IsSelected
            }).ToArray(),
            news = newsList.Select((news, index) => new
            {
                index,
                title = news.Title,
                description = news.Description,
                picture = news.Picture,
                date = DateTimeOffset.FromUnixTimeSeconds(news.Timestamp).LocalDateTime.ToString("dd.MM.yyyy"),
                category = news.Category,
                link = news.Link
            }).ToArray()
        };

        LauncherWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(state));
    }

    public void ShowWebToast(string title, string text, string level = "info")
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowWebToast(title, text, level));
            return;
        }

        // The text is always stored in ConnectionStatusText, even when the page is not ready, so
        // it still appears in the next snapshot. An empty title leaves only the text; otherwise it
        // reads "title: text".
        ConnectionStatusText = string.IsNullOrWhiteSpace(title) ? text : $"{title}: {text}";
        if (!isWebViewReady || LauncherWebView?.CoreWebView2 is null)
        {
            return;
        }

        var message = new { type = "toast", title, text, level };
        try
        {
            // A failure while posting the toast is ignored; the status text set above still holds
            // the message.
            LauncherWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception)
        {
        }
    }

    private void ShowWebGamePathConfirmation(string currentPath, string selectedPath)
    {
        // With the page not ready, no prompt is shown and the pending path stays until a later
        // confirmation.
        if (!isWebViewReady || LauncherWebView?.CoreWebView2 is null)
        {
            return;
        }

        var message = new { type = "confirmGamePathChange", currentPath, selectedPath };
        try
        {
            LauncherWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception)
        {
        }
    }
    private void RootShell_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is a fixed rectangle, so it must be rebuilt at every size change.
        ApplyRoundedWindowClip();
    }

    private void ApplyRoundedWindowClip()
    {
        if (RootShell is null)
        {
            ApplyNativeRoundedWindowRegion();
            return;
        }

        // Clips the WPF content to the rounded shape, using the same radius as the native region.
        RootShell.Clip = new RectangleGeometry(
            new Rect(0, 0, RootShell.ActualWidth, RootShell.ActualHeight),
            WindowCornerRadius,
            WindowCornerRadius);
        ApplyNativeRoundedWindowRegion();
    }
    /// <summary>
    /// Windows 11 rounds the borderless window through DWM; older systems get a rounded region
    /// in device pixels.
    /// </summary>
    private void ApplyNativeRoundedWindowRegion()
    {
        nint handle = new WindowInteropHelper(this).Handle;
        // Before the window handle exists, there is nothing to shape.
        if (handle == 0)
        {
            return;
        }

        int cornerPreference = DWMWCP_ROUND;
        // The call's result is ignored. Where DWM rounding is not available, the region below
        // gives the shape instead.
        DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));
        var dpi = VisualTreeHelper.GetDpi(this);
        // Regions use device pixels. For example, a radius of 12 at 150% scaling gives a 36-pixel
        // ellipse.
        int width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        int diameter = (int)Math.Round(WindowCornerRadius * 2 * dpi.DpiScaleX);
        // One pixel is added to width and height because CreateRoundRectRgn leaves out the right
        // and bottom edge. After SetWindowRgn succeeds, the system owns the region handle.
        SetWindowRgn(handle, CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter), true);
    }

    private void BeginNativeWindowDrag()
    {
        // A maximized window is not dragged.
        if (WindowState == WindowState.Maximized || IsMaximized)
        {
            return;
        }

        var source = PresentationSource.FromVisual(this) as HwndSource;
        if (source?.Handle is null || source.Handle == IntPtr.Zero)
        {
            return;
        }

        // Releasing WPF's mouse capture and sending a caption click lets Windows run its own move
        // loop, as if the title bar had been pressed.
        ReleaseCapture();
        SendMessage(source.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }
    private void InitializeMicroInteractions()
    {
        foreach (var button in FindVisualChildren<Button>(this))
        {
            AttachButtonMicroInteraction(button);
        }
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
        where T : DependencyObject
    {
        // Depth-first and lazy: each child is yielded before its own descendants, and only the
        // visual tree built so far is searched.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    private static void AttachButtonMicroInteraction(Button button)
    {
        // The Tag marker keeps a button from being set up twice; it replaces any other Tag the
        // button had.
        if (button.Tag as string == "micro-attached")
        {
            return;
        }

        button.Tag = "micro-attached";
        // Buttons take no keyboard focus, so no focus rectangle is drawn on them.
        button.FocusVisualStyle = null;
        button.Focusable = false;
    }

    private void Card_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // The hovered card is drawn above its neighbours while it is lifted.
            Panel.SetZIndex(element, 10);
            AnimateCard(element, translateY: -5, opacity: 1.0, milliseconds: 170);
        }
    }

    private void Card_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            Panel.SetZIndex(element, 0);
            AnimateCard(element, translateY: 0, opacity: 0.98, milliseconds: 190);
        }
    }

    private static void AnimateCard(FrameworkElement element, double translateY, double opacity, int milliseconds)
    {
        // An existing TranslateTransform is reused; any other RenderTransform is replaced by a new
        // one.
        if (element.RenderTransform is not TranslateTransform translate)
        {
            translate = new TranslateTransform();
            element.RenderTransform = translate;
        }

        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(milliseconds);
        // Only target values are given, so each animation starts from the current animated value,
        // and an interrupted hover continues smoothly instead of jumping.
        translate.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(translateY, duration) { EasingFunction = easing });
        element.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(opacity, duration) { EasingFunction = easing });
    }
    private async void OnlineTimer_Tick(object? sender, EventArgs ea)
    {
        // A tick during a read that is still running returns at once through updateOnline's guard.
        await updateOnline(-1);
    }

    /// <summary>
    /// Marks the server saved by SelectServerByIndex as selected and returns its index; a missing
    /// or stale value selects the first server.
    /// </summary>
    private int getSelectedServer()
    {
        // Only a value stored as an integer counts; any other type gives 0. An out-of-range value,
        // such as 5 with three servers, also gives 0.
        int index = Registry.GetValue(Config.PROJECT_REGISTRY_KEY, "server", 0) is int saved ? saved : 0;
        if (index < 0 || index >= serversList.Count)
        {
            index = 0;
        }

        for (int i = 0; i < serversList.Count; i++)
        {
            serversList[i].IsSelected = i == index;
        }

        return index;
    }

    /// <summary>
    /// Reads the online of one server, or of all with -1. Only one run goes at a time; a run
    /// that hangs is given up after 30 seconds.
    /// </summary>
    private async Task updateOnline(int index)
    {
        // Runs are skipped while one is in progress or when no monitoring URL is set.
        if (isOnlineUpdateRunning || string.IsNullOrWhiteSpace(Config.api?.urlMonitoring))
        {
            return;
        }

        isOnlineUpdateRunning = true;
        onlineUpdateCancellation?.Dispose();
        // Each run gets a new 30-second token, shared by all its requests; the previous run's
        // source is disposed first.
        onlineUpdateCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var cancellationToken = onlineUpdateCancellation.Token;
        int failures = 0;
        try
        {
            // The server list is copied first. An index past the end makes Skip return nothing, so
            // no request is made.
            var servers = index < 0 ? serversList.ToList() : serversList.Skip(index).Take(1).ToList();
            await Task.WhenAll(servers.Select(async server =>
            {
                try
                {
                    // The URL is built from a template: "{ip}" becomes the escaped address and
                    // "{port}" the port number.
                    string url = Config.api.urlMonitoring
                        .Replace("{ip}", Uri.EscapeDataString(server.ip ?? string.Empty))
                        .Replace("{port}", server.port.ToString());
                    var data = (await monitoringClient.GetJsonAsync<GameMonitoringWrap>(url, cancellationToken))?.Response;
                    // A null response sets both counts to 0. A failed request keeps the server's
                    // previous numbers, because the catch does not reset them.
                    server.CurrentOnline = data?.numplayers ?? 0;
                    server.MaxPlayers = data?.maxplayers ?? 0;
                }
                catch (Exception exception)
                {
                    failures++;
                    LauncherLog.Warning($"Online of server {server.name} could not be read: {exception.Message}");
                }
            }));

            updateTotalAndPeakOnline();
            // For example, one failure out of four servers gives "1 из 4". An empty list counts as
            // success.
            StatusText = failures == 0
                ? $"Онлайн обновлён в {DateTime.Now:HH:mm}."
                : $"Не удалось получить онлайн серверов: {failures} из {servers.Count}.";
            ScheduleWebStateUpdate();
        }
        finally
        {
            // Cleared in finally, so an error escaping the loop does not block every later poll.
            isOnlineUpdateRunning = false;
        }
    }

    private void updateTotalAndPeakOnline()
    {
        int newTotalOnline = 0;
        for (int i = 0; i < serversList.Count; i++)
        {
            var server = serversList[i];
            // The total is the sum of the latest count for each server, including values kept from
            // failed reads.
            newTotalOnline += server.CurrentOnline;
        }

        TotalOnline = newTotalOnline;

        // The peak only rises. For example, after 120 and then 90 players it stays at 120.
        if (newTotalOnline > PeakOnline)
        {
            PeakOnline = TotalOnline;
        }
    }
    }
}
