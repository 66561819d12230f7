/*
 * Runs the launcher window's own chrome (maximize, close, drag, news paging) and the game's whole
 * lifecycle: install, update, launch and the return to the launcher after the game exits. An
 * update enters through checkGameUpdates. BeginGameUpdateAsync takes the one-at-a-time lock and a
 * fresh cancellation token. The update installs from a full ZIP when the folder is empty, reads
 * the manifest and hashes local files to find what differs. DownloadGameFilesAsync then fetches
 * those files in up to three passes, each file with its own resumable retries through a .part
 * file. Progress fields, the speed sampler and the paused-plan fields are shared by all these
 * methods, and every early end goes through EndInterruptedGameUpdate, where a pause keeps the
 * remaining plan for a later resume.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.IO;
using System.Net.Http.Json;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Project_Launcher.Utils;
using Project_Launcher.Services;

namespace Project_Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maximizing moves the window to fill SystemParameters.WorkArea, the desktop minus the
        /// taskbar, rather than switching WindowState. Restoring puts back the bounds saved just
        /// before that.
        /// </summary>
        private void maximize_Click(object sender, RoutedEventArgs e)
        {
            if (IsMaximized)
            {
                // Without saved bounds only the flag flips back, and the window keeps its
                // work-area size and position.
                if (hasRestoreWindowBounds)
                {
                    Left = restoreWindowBounds.Left;
                    Top = restoreWindowBounds.Top;
                    Width = restoreWindowBounds.Width;
                    Height = restoreWindowBounds.Height;
                }

                IsMaximized = false;
                // Queued at Loaded priority, which runs after the pending layout and render work,
                // so the clip is computed from the new size and not the old one.
                Dispatcher.BeginInvoke(new Action(ApplyRoundedWindowClip), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // Saved before the bounds change so the restore branch can return to exactly this
                // rectangle.
                restoreWindowBounds = new Rect(Left, Top, Width, Height);
                hasRestoreWindowBounds = true;

                var workArea = SystemParameters.WorkArea;
                Left = workArea.Left;
                Top = workArea.Top;
                Width = workArea.Width;
                Height = workArea.Height;

                IsMaximized = true;
                Dispatcher.BeginInvoke(new Action(ApplyRoundedWindowClip), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Closing has three outcomes: hide while an install runs with no game, minimize while the
        /// game runs, and quit the application only when neither is true.
        /// </summary>
        private void exit_Click(object sender, RoutedEventArgs e)
        {
            // Если мы обновляемся/качаем, а игра НЕ запущена -> Скрыть окно, но НЕ закрывать
            if (IsDownloading && !isGameStarted)
            {
                // Hiding leaves the update task running, so the tray balloon (shown for 3000 ms)
                // tells the user the install has not stopped.
                App.nIcon.ShowBalloonTip(3000, "Информация", "Установка игры продолжается (окно скрыто)...", System.Windows.Forms.ToolTipIcon.Info);
                Hide(); // Прячем окно, фоновый поток будет продолжать работать
            }
            else if (isGameStarted)
            {
                // While the game runs the window is kept reachable from the taskbar, so
                // clearAfterExitGameProcess can bring it back later.
                MinimizeToTaskbar();
            }
            else
            {
                Hide();
                Application.Current.Shutdown();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the primary button is not down, so the drag starts only while
            // the left button is actually pressed.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Finds the clicked article by comparing the button's DataContext with each entry using
        /// ==. If several entries match, the last index wins; if none match, SelectedNews keeps its
        /// old value.
        /// </summary>
        private void newsMore_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < newsList.Count; i++)
            {
                if ((sender as Button).DataContext as News == newsList[i])
                    SelectedNews = i;
            }
        }

        private void newsBack_Click(object sender, RoutedEventArgs e)
        {
            // -1 is outside every list index, so it clears the selection that newsMore_Click set.
            SelectedNews = -1;
        }

        private void onNavigationClicked(int clickedID)
        {
            CurrentPage = clickedID;
        }

        /// <summary>
        /// Starts the game for the selected server and leaves the launcher running. On any failure
        /// before the process exists, the catch block rolls the UI state back and shows a toast.
        /// </summary>
        private void LaunchGame()
        {
            Process gameProcess;
            _hasFileActivity = true;
            try
            {
                int serverId = getSelectedServer();
                // getSelectedServer can return a value outside the list, for example -1, so both
                // bounds are checked before serversList is indexed.
                if (serverId < 0 || serverId >= serversList.Count)
                {
                    throw new InvalidOperationException("Выберите доступный сервер перед запуском игры.");
                }

                // The path is built by string concatenation with a backslash, so GamePath is
                // expected without a trailing separator.
                string gameExePath = GamePath + @"\Multi Theft Auto.exe";
                if (!File.Exists(gameExePath))
                {
                    throw new FileNotFoundException("Исполняемый файл игры не найден. Запустите проверку файлов или переустановку игры.", gameExePath);
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = gameExePath,
                    WorkingDirectory = Path.GetDirectoryName(gameExePath),
                    Arguments = $"mtasa://{serversList[serverId].ip}:{serversList[serverId].port}/launcher/LAUNCHER_KEY_PLACEHOLDER",
                    Verb = "runas",
                    UseShellExecute = true
                };

                // The state is set before Process.Start, so a failing start must undo it. The
                // catch block clears both flags and the texts.
                DownloadText = "Игра запущена...";
                DownloadSize = "Если не отображается окно с игрой, напишите в техническую поддержку.";
                IsDownloading = true;
                isGameStarted = true;

                // With shell execution Process.Start may return null when no new process was
                // created, and that case is turned into an exception.
                gameProcess = Process.Start(startInfo);
                if (gameProcess == null)
                {
                    throw new InvalidOperationException("Не удалось создать процесс игры.");
                }

                // Exited is raised only after EnableRaisingEvents is set.
                gameProcess.EnableRaisingEvents = true;

                // Attach ONE Exited handler to handle cleanup when game closes.
                // Do NOT call WaitForExit() here because we want the launcher to continue running.
                gameProcess.Exited += (sender, e) =>
                {
                    // Exited fires on a thread-pool thread, so the cleanup is marshalled to the UI
                    // dispatcher before any bound property changes.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        int exitCode = 0;
                        // Reading ExitCode can throw, for example when the handle gives no access.
                        // The code then stays 0 and the user sees the plain "closed" text.
                        try { exitCode = gameProcess.ExitCode; } catch { }
                        clearAfterExitGameProcess(exitCode);
                        // Disposed only after ExitCode has been read inside the dispatched
                        // callback.
                        gameProcess.Dispose();
                    }));
                };

                MinimizeToTaskbar();
            }
            catch (Exception ex)
            {
                // Resets both flags so the exit button and the Play flow behave as if no game was
                // ever started.
                IsDownloading = false;
                isGameStarted = false;
                DownloadText = "Не удалось запустить игру.";
                DownloadSize = "";
                DownloadSpeed = "";
                ShowWebToast("Ошибка запуска", ex.Message, "error");
                LauncherLog.Error("Game launch failed.", ex);
            }
        }

        /// <summary>
        /// A hidden window cannot be minimized into the taskbar, so it is shown first. This is the
        /// case after exit_Click hid it during a download.
        /// </summary>
        private void MinimizeToTaskbar()
        {
            ShowInTaskbar = true;
            if (!IsVisible)
            {
                Show();
            }
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Runs on the UI thread through the Exited handler. It returns the launcher to idle and
        /// reports the game's exit code.
        /// </summary>
        private void clearAfterExitGameProcess(int exitCode)
        {
            isGameStarted = false;
            IsDownloading = false;
            // A code of 0 shows the plain closed text; for example, a code of 3 shows the text
            // ending "с кодом 3." and is also logged as a warning.
            DownloadText = exitCode == 0 ? "Игра закрыта." : $"Игра завершилась с кодом {exitCode}.";
            DownloadSize = "";
            DownloadSpeed = "";
            if (exitCode != 0)
            {
                LauncherLog.Warning($"Game process exited with code {exitCode}.");
            }

            // isGameStarted is a plain field, so the page is told about it explicitly.
            ScheduleWebStateUpdate();
            App.BringWindowToFront(this);
        }

        /// <summary>
        /// The one entry for Play and for Check files: installs from the full archive into an
        /// empty folder, then compares the folder with the manifest and downloads what differs.
        /// A pause, a cancel and a failure end it as they end a resumed download.
        /// </summary>
        private async Task checkGameUpdates(bool startAfterUpdate)
        {
            // A null token means another update holds gameUpdateLock. The return comes before the
            // try, so the finally that releases the lock never runs for a lock that was not taken.
            if (await BeginGameUpdateAsync(startAfterUpdate) is not CancellationToken cancellationToken)
            {
                return;
            }

            _hasFileActivity = true;
            IsDownloading = true;
            DownloadProgress = 0;
            DownloadSize = "";
            DownloadSpeed = "";
            DownloadText = "Проверка файлов игры...";
            ConnectionStatusText = "Получение списка файлов...";
            LogInstall($"Game update started. path={GamePath}; startAfterUpdate={startAfterUpdate}");

            try
            {
                // The full archive is used only for a fresh install. Afterwards the manifest check
                // still runs and repairs whatever the archive got wrong or lacked.
                if (ShouldInstallFromFullArchive())
                {
                    await DownloadAndExtractGameArchiveAsync(cancellationToken);
                }

                // The early-access manifest is requested only when the user asked for it and the
                // toggle is allowed.
                var manifest = await apiService.GetFilesManifestAsync(
                    Config.api.urlFiles,
                    UseEarlyAccessFiles && CanUseEarlyAccessFilesToggle,
                    PreferEarlyAccessHeaderName,
                    cancellationToken);
                // The protected-mode flag is compared without regard to case.
                // CreateGameDownloadRequest reads it for every later request to decide whether to
                // attach the bearer token.
                manifestDownloadsRequireAuthorization = string.Equals(
                    manifest.GetHeader(DownloadModeHeaderName), ProtectedDownloadMode, StringComparison.OrdinalIgnoreCase);
                // Without a declared base the files lie beside the manifest.
                string downloadBase = manifest.GetHeader(DownloadBaseHeaderName);
                gameDownloadBaseUri = string.IsNullOrWhiteSpace(downloadBase)
                    ? new Uri(new Uri(Config.api.urlFiles), ".")
                    : new Uri(downloadBase.TrimEnd('/') + "/");
                // A manifest with no value counts as an empty list. No file is then marked
                // changed, and DownloadGameFilesAsync reports that no update is needed.
                List<GameFileData> files = manifest.Value ?? new List<GameFileData>();

                DownloadText = "Проверка файлов игры...";
                ConnectionStatusText = $"Проверка файлов: {files.Count}.";
                List<GameFileData> filesToDownload = await FindChangedFilesAsync(files, cancellationToken);
                LogInstall($"Local check finished. files={files.Count}; changed={filesToDownload.Count}; protected={manifestDownloadsRequireAuthorization}");

                // When startAfterUpdate is set, this call launches the game itself once every file
                // is in place.
                await DownloadGameFilesAsync(filesToDownload, startAfterUpdate, cancellationToken);
                Directory.CreateDirectory(GamePath);
                // The marker, holding the UTC time in round-trip format, is written only when the
                // download finished without throwing. A paused or failed update leaves it
                // unwritten.
                File.WriteAllText(Path.Combine(GamePath, GameRootMarkerName), DateTime.UtcNow.ToString("O"));
            }
            catch (Exception exception)
            {
                // A pause, a cancel and any failure all end here. EndInterruptedGameUpdate tells
                // them apart.
                EndInterruptedGameUpdate(exception, "Game update");
            }
            finally
            {
                // Reached only after the lock was taken in BeginGameUpdateAsync, so each
                // successful WaitAsync is matched by exactly one Release.
                gameUpdateLock.Release();
            }
        }

        /// <summary>
        /// Takes the one-at-a-time lock and a fresh cancellation for a check or a resumed
        /// download; null when one is already running. The caller releases gameUpdateLock.
        /// </summary>
        private async Task<CancellationToken?> BeginGameUpdateAsync(bool startAfterUpdate)
        {
            // A zero timeout makes this a try-lock: it returns false at once instead of queueing a
            // second update behind the first.
            if (!await gameUpdateLock.WaitAsync(0))
            {
                ConnectionStatusText = "Загрузка уже выполняется.";
                return null;
            }

            // The previous source is cancelled and disposed before being replaced, so a token
            // still held from an earlier run reports cancellation rather than pointing at a
            // disposed source.
            gameUpdateCancellation?.Cancel();
            gameUpdateCancellation?.Dispose();
            gameUpdateCancellation = new CancellationTokenSource();
            // Cleared so that a cancellation in this run counts as a plain cancel unless a pause
            // is requested again.
            _pauseRequested = false;
            // Remembered so a later resume knows whether the game should start when the download
            // completes.
            _resumeStartGameAfterUpdate = startAfterUpdate;
            return gameUpdateCancellation.Token;
        }

        /// <summary>
        /// Ends a check or a resumed download that stopped early. A pause keeps the plan so Play
        /// can continue it; a failure offers a retry.
        /// </summary>
        private void EndInterruptedGameUpdate(Exception exception, string operation)
        {
            // TaskCanceledException derives from OperationCanceledException, so request timeouts
            // that reach this point also take the cancel branch. _pauseRequested alone separates a
            // pause from a cancel.
            if (exception is OperationCanceledException)
            {
                if (_pauseRequested)
                {
                    DownloadText = "Загрузка приостановлена.";
                    ConnectionStatusText = "Нажмите \"Продолжить\", чтобы докачать файлы.";
                    // The remaining plan was already stored by DownloadGameFilesAsync's pause
                    // handler before the exception reached here.
                    IsDownloadPaused = true;
                    LogInstall($"{operation} paused.");
                }
                else
                {
                    DownloadText = "Операция отменена.";
                    ConnectionStatusText = "Проверка файлов отменена.";
                    LogInstall($"{operation} cancelled.");
                }
            }
            else
            {
                DownloadText = $"Ошибка: {exception.Message}";
                ConnectionStatusText = $"Ошибка обновления: {exception.Message}";
                // Only real failures offer a retry; a pause or a cancel does not.
                IsDownloadRetryAvailable = true;
                ShowWebToast("Ошибка обновления", exception.Message, "error");
                LogInstall($"{operation} failed: {exception}");
            }

            // Cleared in every branch, so the UI leaves its busy state however the operation
            // ended.
            IsDownloading = false;
        }

        /// <summary>
        /// A file needs downloading when it is missing, has another size or another md5.
        /// </summary>
        private async Task<List<GameFileData>> FindChangedFilesAsync(List<GameFileData> files, CancellationToken cancellationToken)
        {
            // Used as a concurrent set keyed by the manifest entry; the byte values carry nothing.
            var changed = new System.Collections.Concurrent.ConcurrentDictionary<GameFileData, byte>();
            int checkedFiles = 0;
            // Progress<T> posts its callback to the synchronization context that was current when
            // it was created, so reports from parallel workers update the bound properties there.
            IProgress<int> progress = new Progress<int>(done =>
            {
                // For example, 37 of 150 files gives 3700 / 150 = 24 percent. The zero check keeps
                // an empty list from dividing by zero.
                DownloadProgress = files.Count == 0 ? 100 : done * 100 / files.Count;
                DownloadSize = $"Проверено файлов: {done} из {files.Count}";
            });

            // Entries with a blank path are never checked or counted, so the counter stops at the
            // number of non-blank entries and not at files.Count.
            await Parallel.ForEachAsync(
                files.Where(file => !string.IsNullOrWhiteSpace(file.path)),
                new ParallelOptions { MaxDegreeOfParallelism = FileCheckParallelism, CancellationToken = cancellationToken },
                async (file, token) =>
                {
                    string localPath = GetLocalGameFilePath(file.path);
                    long declaredSize = GetDeclaredFileSize(file);
                    // The checks run cheapest first and stop early: a missing file fails at once,
                    // the size is compared only when the manifest declares one, and the full MD5
                    // pass runs only when the size already matches.
                    bool upToDate = File.Exists(localPath)
                        && (declaredSize <= 0 || new FileInfo(localPath).Length == declaredSize)
                        && (!HasManifestHash(file) || await FileHashMatchesAsync(localPath, file.md5, token));
                    if (!upToDate)
                    {
                        changed[file] = 0;
                    }

                    // Interlocked.Increment gives each worker a distinct count. The reports can
                    // still arrive out of order, so the bar may briefly step backwards.
                    progress.Report(Interlocked.Increment(ref checkedFiles));
                });

            // Filtering the original list keeps the manifest's order rather than the order in
            // which the workers finished.
            return files.Where(changed.ContainsKey).ToList();
        }

        /// <summary>
        /// Turns a byte count into the bound progress, size and speed texts. The speed is
        /// recomputed at most every half second from the bytes added since the last sample.
        /// </summary>
        private void UpdateProgress(long downloadedBytes, long totalBytes, int completedFiles = 0, int fileCount = 0)
        {
            DateTime now = DateTime.UtcNow;
            double seconds = (now - _lastSpeedSampleTime).TotalSeconds;
            if (seconds >= 0.5)
            {
                // Negative deltas are clamped to 0, for example when the count passed in falls
                // after a file restarts from zero.
                double sample = Math.Max(0, downloadedBytes - _lastSpeedSampleBytes) / seconds;
                // Smoothing keeps the shown speed from jumping with every chunk.
                _smoothedDownloadSpeedBps = _smoothedDownloadSpeedBps <= 0 ? sample : _smoothedDownloadSpeedBps * 0.7 + sample * 0.3;
                _lastSpeedSampleBytes = downloadedBytes;
                _lastSpeedSampleTime = now;
            }

            // The percent comes from bytes only when the caller knows the total; for example, 250
            // MB of 1000 MB shows 25, clamped to the 0 to 100 range.
            if (_totalKnown && totalBytes > 0)
            {
                DownloadProgress = (int)Math.Clamp(downloadedBytes * 100 / totalBytes, 0, 100);
                DownloadSize = $"{Utils.Utils.FormatFileSize(downloadedBytes)} из {Utils.Utils.FormatFileSize(totalBytes)}";
            }
            else
            {
                // With no known total the file count is the only measure of progress.
                DownloadProgress = fileCount > 0 ? completedFiles * 100 / fileCount : DownloadProgress;
                DownloadSize = Utils.Utils.FormatFileSize(downloadedBytes);
            }

            // The file counter is appended in both branches whenever the caller passes a file
            // count. The archive download passes none, so it never shows one.
            if (fileCount > 0)
            {
                DownloadSize += $" (файлов: {completedFiles} из {fileCount})";
            }

            DownloadSpeed = Utils.Utils.FormatRate(_smoothedDownloadSpeedBps);
        }

        /// <summary>
        /// Adds two longs without wrapping: a sum past either end of the range sticks at
        /// long.MaxValue or long.MinValue.
        /// </summary>
        private static long SaturatingAdd(long left, long right)
        {
            long sum = unchecked(left + right);
            // Overflow gives a sum whose sign differs from both operands.
            if (((left ^ sum) & (right ^ sum)) < 0)
            {
                // With shared signs, left's sign tells which end was passed.
                return left < 0 ? long.MinValue : long.MaxValue;
            }

            return sum;
        }

        /// <summary>
        /// Called from many parallel download workers. The lock serializes appends, so lines from
        /// different files do not interleave.
        /// </summary>
        private static void LogInstall(string message)
        {
            try
            {
                lock (InstallLogSync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(InstallLogPath));
                    // Each line carries local time to the millisecond and ends with a newline.
                    File.AppendAllText(InstallLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // The install log is only a diagnostic aid.
            }
        }

        /// <summary>
        /// A required size of zero or less, meaning the total is unknown, skips the check entirely.
        /// Only the drive that holds GamePath is examined.
        /// </summary>
        private void EnsureEnoughDiskSpace(long requiredBytes, string purpose)
        {
            string root = Path.GetPathRoot(Path.GetFullPath(GamePath));
            if (requiredBytes <= 0 || string.IsNullOrEmpty(root))
            {
                return;
            }

            long available = new DriveInfo(root).AvailableFreeSpace;
            if (available < requiredBytes)
            {
                throw new InvalidOperationException(
                    $"Недостаточно места на диске для {purpose}: нужно {Utils.Utils.FormatFileSize(requiredBytes)}, свободно {Utils.Utils.FormatFileSize(available)}.");
            }
        }

        /// <summary>
        /// Each call builds its own handler sized to the caller's parallelism; the caller disposes
        /// the client. Connections fail after 15 seconds of trying to connect and are replaced
        /// after five minutes in the pool.
        /// </summary>
        private static HttpClient CreateStreamingHttpClient(TimeSpan timeout, int maxConnections)
        {
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                MaxConnectionsPerServer = maxConnections
            };
            var client = new HttpClient(handler) { Timeout = timeout };
            // Every request from these clients carries this User-Agent.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MTA-X-Launcher/1.0");
            return client;
        }

        /// <summary>
        /// Files are addressed relative to the manifest's download base; protected downloads carry
        /// the account's token.
        /// </summary>
        private HttpRequestMessage CreateGameDownloadRequest(HttpMethod method, string remotePath)
        {
            // Backslashes become slashes, empty segments are dropped and each segment is escaped;
            // for example, "mods\a b/c.txt" becomes "mods/a%20b/c.txt". Escaping keeps a '#' or
            // '?' in a file name from being read as URL syntax.
            string relativePath = string.Join("/", remotePath.Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));
            // With no leading slash, the relative path resolves beneath gameDownloadBaseUri
            // instead of at the host's root.
            var request = new HttpRequestMessage(method, new Uri(gameDownloadBaseUri, relativePath));
            // The token is fetched only for protected manifests. A blank or null token sends the
            // request without an Authorization header.
            string accessToken = manifestDownloadsRequireAuthorization ? AuthSessionStore.GetValidAccessToken() : null;
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            }

            return request;
        }

        /// <summary>
        /// Manifest paths use '/'. A path that would leave the game folder is refused.
        /// </summary>
        private string GetLocalGameFilePath(string remotePath)
        {
            // Leading separators are trimmed because Path.Combine returns a rooted second argument
            // unchanged, which would drop the game folder.
            string root = Path.GetFullPath(GamePath);
            string fullPath = Path.GetFullPath(Path.Combine(root, remotePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
            // The prefix ends with a separator, so C:\Game2\x does not pass as inside C:\Game, and
            // a path that resolves to the root itself is refused. For example, "../x.dll" under
            // C:\Game resolves to C:\x.dll and throws.
            if (!fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Путь файла в манифесте выходит за папку игры: " + remotePath);
            }

            return fullPath;
        }

        /// <summary>
        /// Manifests name the size under one of several keys; the first positive one counts.
        /// </summary>
        private static long GetDeclaredFileSize(GameFileData file)
        {
            // The keys are tried in the order size, length, bytes, fileSize. FirstOrDefault gives
            // 0 when none is positive, and callers read 0 as "size unknown".
            return new[] { file.size, file.length, file.bytes, file.fileSize }.FirstOrDefault(size => size > 0);
        }

        /// <summary>
        /// The manifest size is preferred; otherwise the size of the file now on disk is used, or 0
        /// when the file is absent. Pause accounting and finished-file progress use this.
        /// </summary>
        private long GetDownloadedFileSize(GameFileData file)
        {
            long declaredSize = GetDeclaredFileSize(file);
            if (declaredSize > 0)
            {
                return declaredSize;
            }

            string localPath = GetLocalGameFilePath(file.path);
            return File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
        }

        /// <summary>
        /// A blank md5 or the value "no" means the manifest asks for no hash check.
        /// </summary>
        private static bool HasManifestHash(GameFileData file)
        {
            // "no" is matched without regard to case, so "NO" also turns the hash check off.
            return !string.IsNullOrWhiteSpace(file.md5) && !string.Equals(file.md5, "no", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<bool> FileHashMatchesAsync(string path, string expectedMd5, CancellationToken cancellationToken)
        {
            // Opened for asynchronous reads with a 128 KiB buffer. FileShare.Read lets other
            // readers open the file while it is hashed.
            await using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
            byte[] hash = await MD5.HashDataAsync(stream, cancellationToken);
            // Convert.ToHexString returns uppercase hex, so the comparison ignores case, and the
            // manifest value is trimmed of surrounding whitespace first.
            return string.Equals(Convert.ToHexString(hash), expectedMd5.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The total is known only when every file declares its size; otherwise 0.
        /// </summary>
        private static long CalculateTotalSizeFromManifest(List<GameFileData> files)
        {
            // Returns 0 as soon as any file lacks a size; for example, sizes 10, 20 and unknown
            // give 0, not 30.
            long total = 0;
            foreach (GameFileData file in files)
            {
                long size = GetDeclaredFileSize(file);
                if (size <= 0)
                {
                    return 0;
                }

                total = SaturatingAdd(total, size);
            }

            return total;
        }

        /// <summary>
        /// Asks the server for the sizes the manifest lacks. Gives 0 when any size stays unknown
        /// or the probe fails, so the download goes on with an unknown total.
        /// </summary>
        private async Task<long> TryCalculateTotalSizeQuickly(List<GameFileData> files, CancellationToken cancellationToken)
        {
            // Sizes the manifest lacks are asked for with HEAD requests, and the Content-Length of
            // each answer is used.
            long total = 0;
            int unknownSizes = 0;
            try
            {
                using HttpClient client = CreateStreamingHttpClient(TimeSpan.FromSeconds(15), SizeProbeParallelism);
                await Parallel.ForEachAsync(
                    files,
                    new ParallelOptions { MaxDegreeOfParallelism = SizeProbeParallelism, CancellationToken = cancellationToken },
                    async (file, token) =>
                    {
                        long size = GetDeclaredFileSize(file);
                        if (size <= 0)
                        {
                            using HttpRequestMessage request = CreateGameDownloadRequest(HttpMethod.Head, file.path);
                            using HttpResponseMessage response = await client.SendAsync(request, token);
                            // A failed status or a missing Content-Length leaves the size at 0, so
                            // the file counts as unknown.
                            size = response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
                        }

                        if (size > 0)
                        {
                            // Interlocked keeps the running total correct while several probes
                            // finish at once.
                            Interlocked.Add(ref total, size);
                        }
                        else
                        {
                            Interlocked.Increment(ref unknownSizes);
                        }
                    });
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Other failures are only logged. When cancellation was requested, the filter lets
                // the exception pass, so a pause or cancel still stops the update.
                LogInstall("Size probe failed: " + ex.Message);
                return 0;
            }

            // One unknown size voids the whole sum; for example, 99 sized files and 1 unknown give
            // 0, and the download then runs with progress counted by files.
            return unknownSizes == 0 ? total : 0;
        }

        /// <summary>
        /// A file that failed for network or disk reasons gets another pass; anything else ends
        /// the update.
        /// </summary>
        private static bool IsRetryableFileError(Exception ex)
        {
            // Beyond the network and disk errors of IsRetryableDownloadError, an access failure
            // also sends the file to another pass with one worker.
            return IsRetryableDownloadError(ex) || ex is UnauthorizedAccessException;
        }

        /// <summary>
        /// Once files have landed in the game folder, its path is saved, so the launcher finds the
        /// game after a restart even when the default folder was never chosen. Never throws: the
        /// files are in place whatever happens here.
        /// </summary>
        private void TryPersistLauncherConfigIfPresent(IEnumerable<string> downloadedPaths)
        {
            try
            {
                // Any stops at the first path found on disk. A path that leaves the game folder
                // throws inside the lambda, and the catch below absorbs it.
                if (downloadedPaths.Any(path => File.Exists(GetLocalGameFilePath(path))))
                {
                    // Records GamePath in the registry under the project key.
                    Microsoft.Win32.Registry.SetValue(Config.PROJECT_REGISTRY_KEY, GamePathValueName, GamePath);
                }
            }
            catch (Exception ex)
            {
                LogInstall("Launcher config could not be saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Never throws. A file that cannot be deleted now, usually because it is locked, is
        /// handed to Windows to delete at the next restart.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            // File.Delete does not throw for a missing file, so the fallback runs only when a file
            // exists but cannot be removed.
            try
            {
                File.Delete(path);
            }
            catch (Exception deleteError)
            {
                try
                {
                    // MoveFileEx with a null destination and the delay-until-reboot flag asks
                    // Windows to delete the file at the next restart. A warning is logged only
                    // when that request also fails.
                    if (File.Exists(path) && !MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                    {
                        LauncherLog.Warning($"File could not be deleted: {path}. {deleteError.Message}");
                    }
                }
                catch
                {
                    // Nothing more can be done about this file.
                }
            }
        }

        /// <summary>
        /// A full install needs an archive URL, no game executable, and a game folder that is
        /// missing or holds nothing except mtax_full_install* entries. A folder holding only a
        /// leftover mtax_full_install.zip.part therefore counts as empty, and the archive download
        /// resumes from it.
        /// </summary>
        private bool ShouldInstallFromFullArchive()
        {
            if (string.IsNullOrWhiteSpace(Config.api?.urlGameArchive))
            {
                return false;
            }

            if (File.Exists(Path.Combine(GamePath, "Multi Theft Auto.exe")))
            {
                return false;
            }

            if (!Directory.Exists(GamePath))
            {
                return true;
            }

            return !Directory.EnumerateFileSystemEntries(GamePath)
                .Any(path => !Path.GetFileName(path).StartsWith("mtax_full_install", StringComparison.OrdinalIgnoreCase));
        }

        private async Task DownloadAndExtractGameArchiveAsync(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(GamePath);

            string archiveUrl = Config.api.urlGameArchive;
            // The test looks at the URL's ending, so a URL with a query string after ".zip" is
            // rejected as well.
            if (!archiveUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Полная установка поддерживает ZIP-архив. Проверьте urlGameArchive в api.json.");
            }

            // Both files carry the mtax_full_install prefix, so an interrupted run still counts as
            // an empty folder and is resumed instead of being skipped.
            string archivePath = Path.Combine(GamePath, "mtax_full_install.zip");
            string partPath = archivePath + ".part";

            DownloadText = "Загрузка полной версии игры...";
            ConnectionStatusText = "Скачивание архива игры...";
            DownloadProgress = 0;
            DownloadSize = "";
            DownloadSpeed = "";
            // The speed sampler starts fresh so the first sample does not count bytes from an
            // earlier download.
            _lastSpeedSampleBytes = 0;
            _lastSpeedSampleTime = DateTime.UtcNow;
            _downloadStartedAt = DateTime.UtcNow;
            _smoothedDownloadSpeedBps = 0;

            // No overall timeout is set, because a large archive can take far longer than any
            // fixed limit. Stalls are caught per read by ReadWithStallTimeoutAsync.
            using (HttpClient client = CreateStreamingHttpClient(Timeout.InfiniteTimeSpan, 2))
            {
                long downloaded = 0;
                long totalBytes = 0;

                // Each attempt resumes from the .part left by the one before. The last failing
                // attempt's exception escapes, because the catch filter requires attempts to
                // remain.
                for (int attempt = 1; attempt <= DownloadAttemptLimit; attempt++)
                {
                    try
                    {
                        await WaitForNetworkIfNeededAsync(cancellationToken);

                        // Any bytes already in the .part file set the resume offset for this
                        // attempt.
                        long existingBytes = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, archiveUrl))
                        {
                            if (existingBytes > 0)
                            {
                                // Asks for the bytes from existingBytes to the end, for example
                                // "bytes=1048576-".
                                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
                            }

                            using (HttpResponseMessage response = await client.SendAsync(
                                request,
                                HttpCompletionOption.ResponseHeadersRead,
                                cancellationToken))
                            {
                                // A 416 answer means the server will not serve that offset. The
                                // partial file is deleted and an IOException is thrown, which is
                                // retryable, so the next attempt starts from zero.
                                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    TryDeleteFile(partPath);
                                    throw new IOException("Сервер отклонил докачку архива.");
                                }

                                response.EnsureSuccessStatusCode();

                                // A server that ignores Range answers 200 with the whole file.
                                // Resuming is then impossible, so the .part is dropped and
                                // rewritten with FileMode.Create.
                                bool canResume = CanResumeDownload(response, existingBytes);
                                if (existingBytes > 0 && !canResume)
                                {
                                    TryDeleteFile(partPath);
                                    existingBytes = 0;
                                }

                                // The Content-Length of a 206 answer covers only the remaining
                                // bytes; for example, 300 MB on disk plus 700 MB remaining gives a
                                // total of 1000 MB.
                                totalBytes = response.Content.Headers.ContentLength ?? 0;
                                if (canResume)
                                {
                                    totalBytes = SaturatingAdd(totalBytes, existingBytes);
                                }
                                _totalKnown = totalBytes > 0;
                                // The check uses the whole archive size rather than only the
                                // remaining bytes.
                                EnsureEnoughDiskSpace(totalBytes, "загрузки полной версии игры");
                                downloaded = existingBytes;
                                LogInstall($"Full archive download attempt {attempt}. existing={existingBytes}; total={totalBytes}; url={archiveUrl}");

                                await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
                                await using (FileStream target = new FileStream(partPath, canResume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                                {
                                    byte[] buffer = new byte[131072];
                                    DateTime lastUi = DateTime.UtcNow;
                                    int read;

                                    // Reads until the stream ends. A read that stalls throws
                                    // instead of returning.
                                    while ((read = await ReadWithStallTimeoutAsync(source, buffer, cancellationToken)) > 0)
                                    {
                                        await target.WriteAsync(buffer, 0, read, cancellationToken);
                                        downloaded += read;

                                        DateTime now = DateTime.UtcNow;
                                        // Progress on screen is refreshed at most every 150 ms;
                                        // the final update after the loop always runs.
                                        if ((now - lastUi).TotalMilliseconds >= 150)
                                        {
                                            UpdateProgress(downloaded, totalBytes);
                                            lastUi = now;
                                        }
                                    }
                                }

                                UpdateProgress(downloaded, totalBytes);
                                // A stream that ended early throws a retryable IOException. The
                                // .part is kept, so the next attempt resumes where this one
                                // stopped.
                                if (totalBytes > 0 && downloaded != totalBytes)
                                {
                                    throw new IOException("Архив игры загружен не полностью.");
                                }

                                try
                                {
                                    // ValidateZipArchive returns a byte count that is then checked
                                    // against free space before extraction. A file that is not a
                                    // valid ZIP is deleted so the retry downloads it from scratch,
                                    // since InvalidDataException is retryable.
                                    long archiveEntryBytes = ValidateZipArchive(partPath, "Архив игры поврежден или не является ZIP-файлом.");
                                    EnsureEnoughDiskSpace(archiveEntryBytes, "распаковки полной версии игры");
                                    // Leaves the attempt loop only after the archive is complete
                                    // and valid.
                                    break;
                                }
                                catch (InvalidDataException)
                                {
                                    TryDeleteFile(partPath);
                                    throw;
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (IsRetryableDownloadError(ex) && attempt < DownloadAttemptLimit && !cancellationToken.IsCancellationRequested)
                    {
                        // Shown only when another attempt remains. The wait for the network and
                        // the back-off both honour cancellation, so a pause still ends the update
                        // here.
                        DownloadText = $"Соединение прервано. Повторная попытка {attempt + 1} из {DownloadAttemptLimit}...";
                        ConnectionStatusText = "Докачка архива продолжится автоматически.";
                        LogInstall($"Retry full archive. attempt={attempt + 1}; error={ex.Message}");
                        await WaitForNetworkIfNeededAsync(cancellationToken);
                        await Task.Delay(GetDownloadRetryDelay(attempt), cancellationToken);
                    }
                }

                // Guards the rename against a .part file that is not there.
                if (!File.Exists(partPath))
                {
                    throw new IOException("Архив игры не был загружен.");
                }

                // Overwrites any earlier mtax_full_install.zip.
                File.Move(partPath, archivePath, true);
                DownloadText = "Распаковка игры...";
                ConnectionStatusText = "Распаковка архива игры...";
                // Extraction reports no progress of its own, so the bar is parked at 99 until it
                // finishes.
                DownloadProgress = 99;
                // Existing files are overwritten. If extraction throws, the archive is not
                // deleted.
                ZipFile.ExtractToDirectory(archivePath, GamePath, true);
                TryDeleteFile(archivePath);
                LogInstall("Full archive extracted.");
            }
        }
        /// <summary>
        /// Downloads a list of files in up to three passes and optionally launches the game
        /// afterwards. A resume passes the stored total, whether it was known, skipSizeProbe and
        /// the bytes already done, so progress continues from where the pause left it.
        /// </summary>
        private async Task DownloadGameFilesAsync(IEnumerable<GameFileData> filesToDownload, bool startGameAfterUpdate, CancellationToken cancellationToken, long? knownTotalBytesToDownload = null, bool? knownTotalKnown = null, bool skipSizeProbe = false, long initialCompletedBytes = 0)
        {
            // Duplicate paths are merged without regard to case, with the first entry kept, so two
            // workers never write the same .part file.
            List<GameFileData> fileList = filesToDownload
                .Where(file => !string.IsNullOrWhiteSpace(file.path))
                .GroupBy(file => file.path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // Records each path once its file is in place, so a pause can compute the files still
            // to do.
            var completedPaths = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            long totalBytesToDownload = knownTotalBytesToDownload ?? 0;

            try
            {
                // Nothing to fetch: the update ends at once and the game starts when that was
                // requested.
                if (fileList.Count == 0)
                {
                    DownloadText = "Обновление не требуется.";
                    IsDownloading = false;
                    if (startGameAfterUpdate) LaunchGame();
                    return;
                }

                DownloadText = "Подготовка к загрузке архива...";
                ConnectionStatusText = "Подготовка обновления...";
                IsDownloading = true;
                DownloadProgress = 0;
                DownloadSpeed = "";
                DownloadSize = "";
                _lastSpeedSampleBytes = 0;
                _lastSpeedSampleTime = DateTime.UtcNow;
                _downloadStartedAt = DateTime.UtcNow;
                _smoothedDownloadSpeedBps = 0;

                // A resume skips the size calculation and keeps the total it was given.
                if (!skipSizeProbe)
                {
                    DownloadText = "Расчет размера загрузки...";
                    ConnectionStatusText = "Оценка размера обновления...";
                    totalBytesToDownload = CalculateTotalSizeFromManifest(fileList);
                    if (totalBytesToDownload <= 0)
                    {
                        // Runs HEAD requests only when the manifest could not give a full total.
                        totalBytesToDownload = await TryCalculateTotalSizeQuickly(fileList, cancellationToken);
                    }
                }

                // A resume keeps the stored answer to whether the total was known; otherwise a
                // positive total counts as known.
                _totalKnown = knownTotalKnown ?? totalBytesToDownload > 0;
                // The full plan is stored before any file starts. A successful run clears it, and
                // a pause replaces it with only the unfinished files.
                _pausedDownloadPlan = fileList;
                _pausedTotalBytesToDownload = totalBytesToDownload;
                _pausedCompletedBytes = initialCompletedBytes;
                _pausedTotalKnown = _totalKnown;
                EnsureEnoughDiskSpace(totalBytesToDownload, "загрузки файлов игры");
                DownloadText = "Загрузка обновления...";
                ConnectionStatusText = "Загрузка файлов обновления...";
                // One client serves every pass and worker. The finally below disposes it.
                HttpClient client = CreateStreamingHttpClient(Timeout.InfiniteTimeSpan, GameFileDownloadMaxParallelism);
                try
                {
                    // Asks the server for unencoded bodies, so the bytes written, the Range
                    // offsets and the manifest sizes all count the same bytes.
                    client.DefaultRequestHeaders.AcceptEncoding.Clear();
                    client.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));
                    // Holds the latest byte count for each file that has started, keyed by path
                    // without regard to case.
                    var progressByFile = new System.Collections.Concurrent.ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    DateTime lastProgressUi = DateTime.UtcNow;
                    int completedFiles = 0;

                    // Progress is the sum of the latest byte count per started file (a finished
                    // one at its full size), plus the bytes done before a resume. UI updates are
                    // throttled to every 750 ms, except when the sum reaches the total.
                    void ReportFileProgress(string fileName, long downloadedBytes)
                    {
                        // Called for every chunk by every worker, so the sum is rebuilt each time;
                        // for example, 50 MB done before a resume plus files at 3 MB and 7 MB
                        // gives 60 MB. With an unknown total of 0 the second test is always true,
                        // so every report refreshes the screen.
                        progressByFile[fileName] = downloadedBytes;
                        long currentBytes = initialCompletedBytes;
                        foreach (long value in progressByFile.Values)
                        {
                            currentBytes = SaturatingAdd(currentBytes, Math.Max(0, value));
                        }

                        DateTime now = DateTime.UtcNow;
                        if ((now - lastProgressUi).TotalMilliseconds >= 750 || currentBytes >= totalBytesToDownload)
                        {
                            UpdateProgress(currentBytes, totalBytesToDownload, completedFiles, fileList.Count);
                            lastProgressUi = now;
                        }
                    }

                    LogInstall($"Per-file download started. files={fileList.Count}; total={totalBytesToDownload}");
                    // After each pass this holds only the files that failed with a retryable
                    // error.
                    List<GameFileData> remainingFiles = fileList;

                    // At most three passes; a pass starts only while failed files remain.
                    for (int pass = 1; pass <= 3 && remainingFiles.Count > 0; pass++)
                    {
                        // Later passes use a single worker for the files that already failed once.
                        int parallelism = DetermineDownloadParallelism(remainingFiles.Count, pass);
                        if (pass > 1)
                        {
                            DownloadText = $"Повтор загрузки проблемных файлов ({remainingFiles.Count})...";
                            ConnectionStatusText = $"Повторная попытка {pass - 1}: {remainingFiles.Count} файлов.";
                            LogInstall($"Failed queue pass {pass}: {remainingFiles.Count} files; parallelism={parallelism}.");
                            await WaitForNetworkIfNeededAsync(cancellationToken);
                            // The pause before a repeat pass grows with the pass: 1200 ms before
                            // pass 2 and 1800 ms before pass 3.
                            await Task.Delay(TimeSpan.FromMilliseconds(600 * pass), cancellationToken);
                        }
                        else
                        {
                            LogInstall($"Download pass {pass}: {remainingFiles.Count} files; parallelism={parallelism}.");
                        }

                        var failedFiles = new System.Collections.Concurrent.ConcurrentBag<GameFileData>();
                        // The gate allows `parallelism` downloads at once, and a new gate is made
                        // for each pass.
                        using var downloadGate = new SemaphoreSlim(parallelism, parallelism);

                        async Task DownloadOneFileAsync(GameFileData file)
                        {
                            // A cancellation throws here, before the try, so no Release is made
                            // for a slot that was never taken.
                            await downloadGate.WaitAsync(cancellationToken);
                            try
                            {
                                await DownloadFileWithRetryAsync(client, file, ReportFileProgress, cancellationToken);
                                // Marked complete only after DownloadFileWithRetryAsync has moved
                                // the verified file into place.
                                completedPaths[file.path] = 0;

                                // A finished file keeps its full size in the running sum, so the
                                // bar only grows and ends at the total.
                                progressByFile[file.path] = GetDownloadedFileSize(file);

                                // The completion count and the byte sum are sent to the screen at
                                // once, without the 750 ms throttle.
                                int doneFiles = Interlocked.Increment(ref completedFiles);
                                long completedBytes = initialCompletedBytes;
                                foreach (KeyValuePair<string, long> entry in progressByFile)
                                {
                                    completedBytes = SaturatingAdd(completedBytes, Math.Max(0, entry.Value));
                                }

                                UpdateProgress(completedBytes, totalBytesToDownload, doneFiles, fileList.Count);
                                lastProgressUi = DateTime.UtcNow;
                            }
                            catch (Exception ex) when (IsRetryableFileError(ex) && !cancellationToken.IsCancellationRequested)
                            {
                                // Only retryable errors outside a cancellation send a file to the
                                // next pass. Anything else, such as a path that leaves the game
                                // folder or a pause, escapes through Task.WhenAll and ends the
                                // update.
                                failedFiles.Add(file);
                                LogInstall($"File queued for repeat. file={file.path}; error={ex.Message}");
                            }
                            finally
                            {
                                downloadGate.Release();
                            }
                        }

                        // Every file's task starts at once, and the gate limits how many are
                        // downloading. Task.WhenAll waits for all of them before deciding what to
                        // repeat.
                        await Task.WhenAll(remainingFiles.Select(DownloadOneFileAsync));

                        // A file added more than once is retried only once in the next pass.
                        remainingFiles = failedFiles
                            .GroupBy(file => file.path, StringComparer.OrdinalIgnoreCase)
                            .Select(group => group.First())
                            .ToList();
                    }

                    // Files still failing after the third pass end the update with an IOException
                    // that points to the install log.
                    if (remainingFiles.Count > 0)
                    {
                        throw new IOException($"Не удалось скачать {remainingFiles.Count} файлов после повторных попыток. Подробности в {InstallLogPath}.");
                    }

                    // Runs only after every file succeeded; the path is saved when at least one
                    // downloaded file is on disk.
                    TryPersistLauncherConfigIfPresent(fileList.Select(file => file.path));
                    LogInstall("Per-file download completed.");
                    DownloadText = "Загрузка завершена!";
                    ConnectionStatusText = "Обновление установлено.";
                    DownloadProgress = 100;
                    IsDownloading = false;
                    IsDownloadRetryAvailable = false;
                    // A finished download clears the paused plan, so the next Play starts with a
                    // fresh check.
                    _pausedDownloadPlan = null;
                    _pausedTotalBytesToDownload = 0;
                    _pausedCompletedBytes = 0;
                    _pausedTotalKnown = false;

                    if (startGameAfterUpdate) LaunchGame();
                }
                finally
                {
                    client?.Dispose();
                }

            }
            catch (OperationCanceledException) when (_pauseRequested)
            {
                // Runs only when the cancellation was a pause. Unfinished files stay in the plan,
                // and their .part files remain on disk for a Range resume; for example, 100 files
                // with 40 done leave 60.
                _pausedDownloadPlan = fileList.Where(file => !completedPaths.ContainsKey(file.path)).ToList();
                _pausedTotalBytesToDownload = totalBytesToDownload;
                // Bytes of finished files are counted with GetDownloadedFileSize, so the resumed
                // bar starts where this one stopped.
                long completedBytes = fileList
                    .Where(file => completedPaths.ContainsKey(file.path))
                    .Select(GetDownloadedFileSize)
                    .Aggregate(0L, SaturatingAdd);
                // Added to the bytes carried into this run, so repeated pauses keep adding up.
                _pausedCompletedBytes = SaturatingAdd(initialCompletedBytes, completedBytes);
                _pausedTotalKnown = _totalKnown;
                LogInstall($"Download paused. remaining={_pausedDownloadPlan.Count}; completed={completedPaths.Count}; completedBytes={_pausedCompletedBytes}; total={totalBytesToDownload}; known={_totalKnown}");
                // Rethrown so EndInterruptedGameUpdate shows the paused state and the lock is
                // released by the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Every other error, a plain cancel included, sets the error text and rethrows.
                // EndInterruptedGameUpdate then replaces the text for a cancel.
                DownloadText = "Ошибка: " + ex.Message;
                ConnectionStatusText = "Ошибка обновления: " + ex.Message;
                IsDownloading = false;
                LogInstall("DownloadGameFilesAsync failed: " + ex);
                throw;
            }
        }

        
        /// <summary>
        /// Downloads one file through fullPath + ".part", resuming by Range between attempts. The
        /// target path is replaced only after the size and MD5 checks pass.
        /// </summary>
        private async Task DownloadFileWithRetryAsync(HttpClient client, GameFileData file, Action<string, long> reportFileProgress, CancellationToken cancellationToken)
        {
            string remotePath = file.path;
            Exception lastError = null;

            for (int attempt = 1; attempt <= DownloadAttemptLimit; attempt++)
            {
                // A manifest path that leaves the game folder throws InvalidOperationException
                // here, which is not retryable and ends the whole update.
                string fullPath = GetLocalGameFilePath(remotePath);
                string tempPath = fullPath + ".part";

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WaitForNetworkIfNeededAsync(cancellationToken);
                    // Creates any missing subfolders of the target path.
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                    long existingBytes = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;

                    using (HttpRequestMessage request = CreateGameDownloadRequest(HttpMethod.Get, remotePath))
                    {
                        if (existingBytes > 0)
                        {
                            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
                        }

                        using (HttpResponseMessage response = await client.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellationToken))
                        {
                            // As with the archive, a refused range deletes the partial file so the
                            // next attempt starts from zero.
                            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                TryDeleteFile(tempPath);
                                throw new IOException("Сервер отклонил докачку файла.");
                            }

                            response.EnsureSuccessStatusCode();

                            // A 200 answer to a Range request, or a mismatched Content-Range,
                            // restarts the file in FileMode.Create.
                            bool canResume = CanResumeDownload(response, existingBytes);
                            if (existingBytes > 0 && !canResume)
                            {
                                TryDeleteFile(tempPath);
                                existingBytes = 0;
                            }

                            // Progress starts at the bytes already on disk, so a resumed file does
                            // not seem to start again from zero.
                            long attemptBytesDownloaded = existingBytes;
                            reportFileProgress(remotePath, attemptBytesDownloaded);

                            await using (Stream contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                            await using (FileStream fileStream = new FileStream(tempPath, canResume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                            {
                                byte[] buffer = new byte[131072];
                                int bytesRead;

                                while ((bytesRead = await ReadWithStallTimeoutAsync(contentStream, buffer, cancellationToken)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                                    attemptBytesDownloaded += bytesRead;
                                    reportFileProgress(remotePath, attemptBytesDownloaded);
                                }
                            }

                            reportFileProgress(remotePath, attemptBytesDownloaded);

                            long expectedSize = GetDeclaredFileSize(file);
                            // A short .part is kept so the next attempt resumes from its end. A
                            // long one is deleted, because appending can never shrink it; for
                            // example, expecting 1000 bytes, 600 is kept and 1200 is deleted.
                            if (expectedSize > 0 && attemptBytesDownloaded != expectedSize)
                            {
                                if (attemptBytesDownloaded > expectedSize)
                                {
                                    TryDeleteFile(tempPath);
                                }

                                throw new IOException($"Файл {remotePath} загружен не полностью: {attemptBytesDownloaded} из {expectedSize} байт.");
                            }

                            // The hash is checked on the .part file before the move. A mismatch
                            // deletes it and throws InvalidDataException, which is retryable, so
                            // the next attempt downloads it fresh.
                            if (HasManifestHash(file) &&
                                !await FileHashMatchesAsync(tempPath, file.md5, cancellationToken))
                            {
                                TryDeleteFile(tempPath);
                                throw new InvalidDataException("Контрольная сумма файла " + remotePath + " не совпадает с манифестом.");
                            }

                            // The verified file replaces any existing copy at the target path.
                            File.Move(tempPath, fullPath, true);
                            return;
                        }
                    }
                }
                catch (Exception ex) when (IsRetryableDownloadError(ex) && attempt < DownloadAttemptLimit && !cancellationToken.IsCancellationRequested)
                {
                    // Kept as the inner exception in case every attempt ends up failing.
                    lastError = ex;
                    ConnectionStatusText = $"Соединение прервано. Повторная попытка {attempt + 1} из {DownloadAttemptLimit}...";
                    LogInstall($"Retry file {remotePath}. attempt={attempt + 1}; error={ex.Message}");
                    await WaitForNetworkIfNeededAsync(cancellationToken);
                    await Task.Delay(GetDownloadRetryDelay(attempt), cancellationToken);
                }
            }

            throw new IOException("Не удалось скачать файл " + remotePath + " после нескольких попыток.", lastError);
        }

        /// <summary>
        /// The first pass scales with the list size; for example, 250 files use
        /// GameFileDownloadMaxParallelism, 50 use GameFileDownloadParallelism and 10 use 2. Every
        /// repeat pass uses 1.
        /// </summary>
        private static int DetermineDownloadParallelism(int fileCount, int pass)
        {
            if (pass > 1) return 1;
            if (fileCount >= 200) return GameFileDownloadMaxParallelism;
            if (fileCount >= 40) return GameFileDownloadParallelism;
            return 2;
        }

        /// <summary>
        /// Waits for Windows to report a network, checking five times two seconds apart. It then
        /// returns without error either way, and only a cancellation makes it throw.
        /// </summary>
        private async Task WaitForNetworkIfNeededAsync(CancellationToken cancellationToken)
        {
            if (Utils.Utils.CheckNetworkConnection())
            {
                return;
            }

            DownloadText = "Ожидание сети...";
            ConnectionStatusText = "Соединение потеряно. Загрузка продолжится автоматически.";
            LogInstall("Network unavailable. Waiting.");

            for (int check = 0; check < 5; check++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                if (Utils.Utils.CheckNetworkConnection())
                {
                    ConnectionStatusText = "Соединение восстановлено. Продолжаем загрузку...";
                    LogInstall("Network restored.");
                    return;
                }
            }

            // The request is tried anyway after about ten seconds, since Windows' view of the
            // network can lag the real connection.
            ConnectionStatusText = "Windows не видит сеть. Пробуем подключиться напрямую...";
            LogInstall("Windows network indicator is still offline; attempting HTTP request anyway.");
        }

        /// <summary>
        /// Exponential back-off capped at 12 s: attempt 1 waits 750 ms, attempt 2 1500 ms, attempt
        /// 3 3000 ms, attempt 5 and later 12000 ms. Random jitter of 150 to 649 ms is added.
        /// </summary>
        private static TimeSpan GetDownloadRetryDelay(int attempt)
        {
            double delayMs = Math.Min(
                12000,
                750 * Math.Pow(2, Math.Max(0, attempt - 1)));

            return TimeSpan.FromMilliseconds(delayMs + Random.Shared.Next(150, 650));
        }

        /// <summary>
        /// TaskCanceledException is also what HttpClient throws on its timeout, so it counts as
        /// retryable. Callers exclude real cancellations by checking their token in the catch
        /// filter.
        /// </summary>
        private static bool IsRetryableDownloadError(Exception ex)
        {
            return ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is IOException
                || ex is InvalidDataException;
        }

        /// <summary>
        /// Resuming needs a 206 answer whose Content-Range starts exactly at the bytes already on
        /// disk; for example, with 4096 bytes present, a range starting at 0 forces a restart.
        /// </summary>
        private static bool CanResumeDownload(HttpResponseMessage response, long existingBytes)
        {
            if (existingBytes <= 0 || response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                return false;
            }

            var contentRange = response.Content.Headers.ContentRange;
            return contentRange != null && contentRange.From == existingBytes && (!contentRange.To.HasValue || contentRange.To.Value >= existingBytes);
        }

        /// <summary>
        /// Races each read against DownloadReadStallTimeout, so a connection that stays open but
        /// sends nothing fails instead of hanging forever.
        /// </summary>
        private static async Task<int> ReadWithStallTimeoutAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            using CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var readTask = stream.ReadAsync(buffer.AsMemory(0, buffer.Length), readCts.Token).AsTask();
            Task timeoutTask = Task.Delay(DownloadReadStallTimeout, cancellationToken);

            Task completed = await Task.WhenAny(readTask, timeoutTask);
            if (completed == readTask)
            {
                return await readTask;
            }

            // Cancels the pending read, which may still hold the buffer, before the method throws.
            readCts.Cancel();
            // Checked before the stall IOException so a pause or cancel surfaces as
            // OperationCanceledException. The pause handler in DownloadGameFilesAsync only catches
            // that type.
            cancellationToken.ThrowIfCancellationRequested();
            // An IOException is retryable, so the caller's next attempt resumes from the .part
            // written so far.
            throw new IOException($"Загрузка не получает данные дольше {DownloadReadStallTimeout.TotalSeconds:0} секунд.");
        }
    }
}
