/*
 * Holds the main window's account sign-in state and exposes it to bindings through
 * INotifyPropertyChanged. Every property change also schedules a web UI state update. The login,
 * register, confirm-email, resend-code and logout actions check EnsureAuthApiConfigured first,
 * then call the auth server through PostAuthAsync or RefreshAuthStateAsync. Those two methods set
 * IsAuthBusy for the length of the call and report the outcome through SetAuthStatus. The
 * confirmation-code resend cooldown is a UTC deadline that a one-second DispatcherTimer keeps
 * refreshing in the UI. The early-access file preference is kept in the registry. The class also
 * declares constants, fields and native imports for window shaping, game downloads and launcher
 * updates.
 */
using Microsoft.Win32;
using Project_Launcher.Models;
using Project_Launcher.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;

namespace Project_Launcher
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Used when a register or resend reply has no positive ResendCooldownSeconds; 180 seconds
        /// first shows as "3:00" on the resend button.
        /// </summary>
        private const int DefaultResendCooldownSeconds = 180;
        /// <summary>
        /// Name of the value under Config.PROJECT_REGISTRY_KEY that stores the early-access
        /// preference as the integer 1 or 0.
        /// </summary>
        private const string UseEarlyAccessFilesValueName = "use_early_access_files";
        private bool _isAuthApiConfigured;
        private bool _isAuthenticated;
        private bool _isAuthBusy;
        private bool _hasLoginPassword;
        private bool _hasRegisterPassword;
        private bool _hasRegisterPasswordRepeat;
        /// <summary>
        /// Chooses the status banner's background, border and title. Any level other than Success
        /// or Error falls back to the Info look.
        /// </summary>
        private AuthStatusLevel _authStatusLevel = AuthStatusLevel.Info;
        private bool _isEmailConfirmed;
        private bool _hasEarlyAccess;
        /// <summary>
        /// Makes InitializeResendCooldownTimer run its setup once, so the Tick handler is never
        /// attached twice and never fires twice per second.
        /// </summary>
        private bool isResendCooldownTimerInitialized;
        /// <summary>
        /// UTC moment when resending becomes allowed again. Null means there is no cooldown, and a
        /// moment already in the past counts as inactive.
        /// </summary>
        private DateTime? resendAvailableAtUtc;

        private const int FileCheckParallelism = 4;
        private const string PreferEarlyAccessHeaderName = "X-Launcher-Prefer-Early-Access";
        private const string DownloadModeHeaderName = "X-Launcher-Download-Mode";
        private const string DownloadBaseHeaderName = "X-Launcher-Download-Base";
        private const string ProtectedDownloadMode = "protected";
        private const int WindowCornerRadius = 8;
        /// <summary>
        /// Standard Win32 values for a left-button press in the non-client area and for the caption
        /// hit-test code.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 161;
        private const int HTCAPTION = 2;
        /// <summary>
        /// Standard DWM attribute and value that ask Windows for rounded window corners.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        private const int DownloadAttemptLimit = 5;
        private const int GameFileDownloadParallelism = 3;
        private const int GameFileDownloadMaxParallelism = 4;
        private const int SizeProbeParallelism = 12;
        private const string LauncherUpdateArchiveName = "launcher_update.zip";
        private const string LauncherUpdateStagingDirectoryName = "launcher_update_staging";
        private const string LauncherUpdateScriptName = "apply_launcher_update.cmd";
        private const string LauncherUpdatePayloadName = "MTA X.update";
        private const string LauncherUpdateRollbackName = "MTA X.rollback";
        private const string InstallLogName = "launcher-install.log";
        private const string LauncherStartingText = "Запуск лаунчера...";
        private const string GameRootMarkerName = ".mtax-game-root";
        private const string GameDirectoryName = "GAME X";
        /// <summary>
        /// 536870912 bytes is 512 MiB.
        /// </summary>
        private const long MaxLauncherUpdateArchiveBytes = 536870912L;
        private DispatcherTimer onlineTimer;
        private CancellationTokenSource onlineUpdateCancellation;
        private CancellationTokenSource gameUpdateCancellation;
        private bool isOnlineUpdateRunning;
        private bool manifestDownloadsRequireAuthorization;
        private bool isWebViewReady;
        private bool isWebStateUpdateQueued;
        private bool areWebViewEventsAttached;
        private bool isWebViewRecoveryRunning;
        private bool hasShownWebViewFailureDialog;
        private int webViewRecoveryAttempts;
        private CoreWebView2Environment webViewEnvironment;
        private bool _pauseRequested;
        private bool _resumeStartGameAfterUpdate;
        private bool _isDownloadPaused;
        private bool _isDownloadRetryAvailable;
        private string _pendingGamePath;
        private List<GameFileData> _pausedDownloadPlan;
        private long _pausedTotalBytesToDownload;
        private long _pausedCompletedBytes;
        private bool _pausedTotalKnown;
        private bool _startupDataReady;
        private Rect restoreWindowBounds;
        private bool hasRestoreWindowBounds;
        private int _currentPage;
        private int _peakOnline;
        private bool isGameStarted;
        private bool _isDownloading;
        private int _downloadProgress;
        private long _lastSpeedSampleBytes;
        private double _smoothedDownloadSpeedBps;
        private bool _hasFileActivity;
        private bool _isMaximized;
        /// <summary>
        /// Standard MoveFileEx flag: the move is recorded and only carried out on the next system
        /// restart.
        /// </summary>
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
        private const string GamePathValueName = "game_path";
        private const string WebUiHostName = "launcher.ui";
        private static readonly TimeSpan DownloadReadStallTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Puts the install log in the same directory as LauncherLog.StartupLogPath. The
        /// null-forgiving operator assumes that path has a directory part.
        /// </summary>
        private static readonly string InstallLogPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(LauncherLog.StartupLogPath)!, InstallLogName);
        private static readonly object InstallLogSync = new();
        /// <summary>
        /// One shared client for all account calls, so pooled connections and the limits set in
        /// CreateAuthHttpClient apply to every request.
        /// </summary>
        private static readonly HttpClient AuthHttpClient = CreateAuthHttpClient();
        /// <summary>
        /// Web defaults read camelCase JSON property names case-insensitively into the reply
        /// models.
        /// </summary>
        private static readonly JsonSerializerOptions AuthJsonOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// The three background and border brush pairs below are picked by AuthStatusBackground and
        /// AuthStatusBorderBrush according to _authStatusLevel.
        /// </summary>
        private static readonly Brush AuthInfoBackgroundBrush = new SolidColorBrush(Color.FromRgb(0x1B, 0x26, 0x38));
        private static readonly Brush AuthInfoBorderBrush = new SolidColorBrush(Color.FromRgb(0x3B, 0x5B, 0x8C));
        private static readonly Brush AuthSuccessBackgroundBrush = new SolidColorBrush(Color.FromRgb(0x17, 0x2E, 0x22));
        private static readonly Brush AuthSuccessBorderBrush = new SolidColorBrush(Color.FromRgb(0x2F, 0x8A, 0x57));
        private static readonly Brush AuthErrorBackgroundBrush = new SolidColorBrush(Color.FromRgb(0x35, 0x1A, 0x1D));
        private static readonly Brush AuthErrorBorderBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0x3A, 0x44));
        /// <summary>
        /// One-second timer used only to refresh the resend countdown text. It is configured in
        /// InitializeResendCooldownTimer.
        /// </summary>
        private readonly DispatcherTimer resendCooldownTimer = new();
        /// <summary>
        /// Starts with one free slot, so at most one holder at a time can pass a wait on it.
        /// </summary>
        private readonly SemaphoreSlim gameUpdateLock = new(1, 1);
        private readonly Project_Launcher.Services.LauncherApiService apiService = new();
        private readonly Project_Launcher.Services.LauncherApiClient monitoringClient = new(TimeSpan.FromSeconds(10));
        private List<Server> serversList = new();
        private List<News> newsList = new();
        private string _authStatusText = string.Empty;
        /// <summary>
        /// Name shown while signed out. ApplyGuestState resets to this same text.
        /// </summary>
        private string _authCurrentLogin = "Гость";
        private string _authCurrentEmail = "-";
        private string _authLoginOrEmail = string.Empty;
        private string _registerLogin = string.Empty;
        private string _registerEmail = string.Empty;
        private string _authConfirmationEmail = string.Empty;
        private string _authConfirmationCode = string.Empty;
        private string _authDebugConfirmationCode = string.Empty;
        private bool _useEarlyAccessFiles;
        /// <summary>
        /// Plain text of the password fields, filled from the web UI or the password boxes. The
        /// Clear*Form methods empty them after a call.
        /// </summary>
        private string loginPassword = string.Empty;
        private string registerPassword = string.Empty;
        private string registerPasswordRepeat = string.Empty;
        private int _selectedNews = -1;
        private int _totalOnline;
        private string _statusText = string.Empty;
        private string _connectionStatusText = string.Empty;
        private bool _isInitializing = true;
        private string _initializationText = LauncherStartingText;
        private string _downloadText = string.Empty;
        private string _downloadSize = string.Empty;
        private string _downloadSpeed = string.Empty;
        private string _gamePath;
        private Uri gameDownloadBaseUri;
        private bool _totalKnown;
        private DateTime _lastSpeedSampleTime;
        private DateTime _downloadStartedAt;

        [DllImport("gdi32.dll")]
        private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool redraw);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Each notification reaches both the WPF bindings and the web UI, so any setter that goes
        /// through here keeps the two views in step.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            ScheduleWebStateUpdate();
        }

        /// <summary>
        /// Setting this raises every computed property that reads it. A new property derived from
        /// it must be added to this list, or its bindings keep the old value.
        /// </summary>
        public bool IsAuthApiConfigured
        {
            get => _isAuthApiConfigured;
            set
            {
                if (_isAuthApiConfigured != value)
                {
                    _isAuthApiConfigured = value;
                    OnPropertyChanged(nameof(IsAuthApiConfigured));
                    OnPropertyChanged(nameof(ShowAuthForms));
                    OnPropertyChanged(nameof(ShowAuthProfile));
                    OnPropertyChanged(nameof(ShowEarlyAccessFilesToggle));
                    OnPropertyChanged(nameof(CanUseEarlyAccessFilesToggle));
                    OnPropertyChanged(nameof(ShowEmailConfirmationSection));
                    OnPropertyChanged(nameof(HasPendingEmailConfirmation));
                    OnPropertyChanged(nameof(ShowRegisterConfirmationCodeInput));
                    OnPropertyChanged(nameof(ShowRegisterResendCodeButton));
                    OnPropertyChanged(nameof(RegisterPrimaryButtonText));
                    NotifyResendCooldownStateChanged();
                }
            }
        }

        /// <summary>
        /// Signing in or out flips which panel shows: forms or profile. The early-access toggle's
        /// visibility and enabled state follow it.
        /// </summary>
        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            set
            {
                if (_isAuthenticated != value)
                {
                    _isAuthenticated = value;
                    OnPropertyChanged(nameof(IsAuthenticated));
                    OnPropertyChanged(nameof(ShowAuthForms));
                    OnPropertyChanged(nameof(ShowAuthProfile));
                    OnPropertyChanged(nameof(ShowEarlyAccessFilesToggle));
                    OnPropertyChanged(nameof(CanUseEarlyAccessFilesToggle));
                }
            }
        }

        /// <summary>
        /// CanResendConfirmationCode is re-raised because the resend button must be disabled while
        /// any account call is running.
        /// </summary>
        public bool IsAuthBusy
        {
            get => _isAuthBusy;
            set
            {
                if (_isAuthBusy != value)
                {
                    _isAuthBusy = value;
                    OnPropertyChanged(nameof(IsAuthBusy));
                    OnPropertyChanged(nameof(CanResendConfirmationCode));
                    ScheduleWebStateUpdate();
                }
            }
        }

        /// <summary>
        /// The HasXxxPassword flags exist only to hide or show a placeholder over a password box. A
        /// whitespace-only password counts as empty.
        /// </summary>
        public bool HasLoginPassword
        {
            get => _hasLoginPassword;
            set
            {
                if (_hasLoginPassword != value)
                {
                    _hasLoginPassword = value;
                    OnPropertyChanged(nameof(HasLoginPassword));
                    OnPropertyChanged(nameof(ShowLoginPasswordPlaceholder));
                }
            }
        }

        public bool HasRegisterPassword
        {
            get => _hasRegisterPassword;
            set
            {
                if (_hasRegisterPassword != value)
                {
                    _hasRegisterPassword = value;
                    OnPropertyChanged(nameof(HasRegisterPassword));
                    OnPropertyChanged(nameof(ShowRegisterPasswordPlaceholder));
                }
            }
        }

        public bool HasRegisterPasswordRepeat
        {
            get => _hasRegisterPasswordRepeat;
            set
            {
                if (_hasRegisterPasswordRepeat != value)
                {
                    _hasRegisterPasswordRepeat = value;
                    OnPropertyChanged(nameof(HasRegisterPasswordRepeat));
                    OnPropertyChanged(nameof(ShowRegisterPasswordRepeatPlaceholder));
                }
            }
        }

        /// <summary>
        /// Setting the same text again raises nothing. SetAuthStatus still replays the banner
        /// animation in that case.
        /// </summary>
        public string AuthStatusText
        {
            get => _authStatusText;
            set
            {
                if (_authStatusText != value)
                {
                    _authStatusText = value;
                    OnPropertyChanged(nameof(AuthStatusText));
                    ScheduleWebStateUpdate();
                }
            }
        }

        /// <summary>
        /// Computed from _authStatusLevel. SetAuthStatus raises this and the two members below
        /// whenever the level changes.
        /// </summary>
        public Brush AuthStatusBackground => _authStatusLevel switch
        {
            AuthStatusLevel.Success => AuthSuccessBackgroundBrush,
            AuthStatusLevel.Error => AuthErrorBackgroundBrush,
            _ => AuthInfoBackgroundBrush
        };

        public Brush AuthStatusBorderBrush => _authStatusLevel switch
        {
            AuthStatusLevel.Success => AuthSuccessBorderBrush,
            AuthStatusLevel.Error => AuthErrorBorderBrush,
            _ => AuthInfoBorderBrush
        };

        public string AuthStatusTitle => _authStatusLevel switch
        {
            AuthStatusLevel.Success => "Успешно",
            AuthStatusLevel.Error => "Ошибка",
            _ => "Информация"
        };

        public string AuthCurrentLogin
        {
            get => _authCurrentLogin;
            set
            {
                if (_authCurrentLogin != value)
                {
                    _authCurrentLogin = value;
                    OnPropertyChanged(nameof(AuthCurrentLogin));
                    OnPropertyChanged(nameof(AuthCurrentLoginText));
                }
            }
        }

        public string AuthCurrentEmail
        {
            get => _authCurrentEmail;
            set
            {
                if (_authCurrentEmail != value)
                {
                    _authCurrentEmail = value;
                    OnPropertyChanged(nameof(AuthCurrentEmail));
                    OnPropertyChanged(nameof(AuthCurrentEmailText));
                }
            }
        }

        /// <summary>
        /// The confirmation section, the register button's text and the resend state all depend on
        /// this flag, so each of them is re-raised here.
        /// </summary>
        public bool IsEmailConfirmed
        {
            get => _isEmailConfirmed;
            set
            {
                if (_isEmailConfirmed != value)
                {
                    _isEmailConfirmed = value;
                    OnPropertyChanged(nameof(IsEmailConfirmed));
                    OnPropertyChanged(nameof(AuthEmailConfirmedText));
                    OnPropertyChanged(nameof(AuthEmailConfirmedLabel));
                    OnPropertyChanged(nameof(ShowEmailConfirmationSection));
                    OnPropertyChanged(nameof(HasPendingEmailConfirmation));
                    OnPropertyChanged(nameof(ShowRegisterConfirmationCodeInput));
                    OnPropertyChanged(nameof(ShowRegisterResendCodeButton));
                    OnPropertyChanged(nameof(RegisterPrimaryButtonText));
                    NotifyResendCooldownStateChanged();
                }
            }
        }

        /// <summary>
        /// Affects both the profile labels and whether the early-access toggle can be used.
        /// </summary>
        public bool HasEarlyAccess
        {
            get => _hasEarlyAccess;
            set
            {
                if (_hasEarlyAccess != value)
                {
                    _hasEarlyAccess = value;
                    OnPropertyChanged(nameof(HasEarlyAccess));
                    OnPropertyChanged(nameof(AuthEarlyAccessText));
                    OnPropertyChanged(nameof(AuthEarlyAccessLabel));
                    OnPropertyChanged(nameof(ShowEarlyAccessFilesToggle));
                    OnPropertyChanged(nameof(CanUseEarlyAccessFilesToggle));
                }
            }
        }

        /// <summary>
        /// Each real change is written to the registry before the change is announced. Setting the
        /// same value does not touch the registry.
        /// </summary>
        public bool UseEarlyAccessFiles
        {
            get => _useEarlyAccessFiles;
            set
            {
                if (_useEarlyAccessFiles != value)
                {
                    _useEarlyAccessFiles = value;
                    SaveUseEarlyAccessFilesPreference(value);
                    OnPropertyChanged(nameof(UseEarlyAccessFiles));
                }
            }
        }

        public string AuthLoginOrEmail
        {
            get => _authLoginOrEmail;
            set
            {
                if (_authLoginOrEmail != value)
                {
                    _authLoginOrEmail = value;
                    OnPropertyChanged(nameof(AuthLoginOrEmail));
                }
            }
        }

        public string RegisterLogin
        {
            get => _registerLogin;
            set
            {
                if (_registerLogin != value)
                {
                    _registerLogin = value;
                    OnPropertyChanged(nameof(RegisterLogin));
                }
            }
        }

        public string RegisterEmail
        {
            get => _registerEmail;
            set
            {
                if (_registerEmail != value)
                {
                    _registerEmail = value;
                    OnPropertyChanged(nameof(RegisterEmail));
                }
            }
        }

        /// <summary>
        /// Clearing the address also stops the resend cooldown, because no confirmation is pending
        /// anymore. Setting a non-blank address only refreshes the cooldown text, so a running
        /// countdown carries on.
        /// </summary>
        public string AuthConfirmationEmail
        {
            get => _authConfirmationEmail;
            set
            {
                if (_authConfirmationEmail != value)
                {
                    _authConfirmationEmail = value;
                    OnPropertyChanged(nameof(AuthConfirmationEmail));
                    OnPropertyChanged(nameof(ShowEmailConfirmationSection));
                    OnPropertyChanged(nameof(HasPendingEmailConfirmation));
                    OnPropertyChanged(nameof(ShowRegisterConfirmationCodeInput));
                    OnPropertyChanged(nameof(ShowRegisterResendCodeButton));
                    OnPropertyChanged(nameof(RegisterPrimaryButtonText));

                    if (string.IsNullOrWhiteSpace(_authConfirmationEmail))
                    {
                        StopResendCooldown();
                    }
                    else
                    {
                        NotifyResendCooldownStateChanged();
                    }
                }
            }
        }

        public string AuthConfirmationCode
        {
            get => _authConfirmationCode;
            set
            {
                if (_authConfirmationCode != value)
                {
                    _authConfirmationCode = value;
                    OnPropertyChanged(nameof(AuthConfirmationCode));
                }
            }
        }

        /// <summary>
        /// Filled from the reply's DebugCode and shown only while it is non-blank.
        /// </summary>
        public string AuthDebugConfirmationCode
        {
            get => _authDebugConfirmationCode;
            set
            {
                if (_authDebugConfirmationCode != value)
                {
                    _authDebugConfirmationCode = value;
                    OnPropertyChanged(nameof(AuthDebugConfirmationCode));
                    OnPropertyChanged(nameof(AuthDebugConfirmationCodeText));
                    OnPropertyChanged(nameof(ShowDebugConfirmationCode));
                }
            }
        }

        /// <summary>
        /// Label strings shown on the profile panel.
        /// </summary>
        public string AuthEmailConfirmedText => IsEmailConfirmed ? "Подтверждена" : "Не подтверждена";
        public string AuthEarlyAccessText => HasEarlyAccess ? "Включён (Media)" : "Отсутсвует";
        public string AuthCurrentLoginText => $"Логин: {AuthCurrentLogin}";
        public string AuthCurrentEmailText => $"Почта: {AuthCurrentEmail}";
        public string AuthEmailConfirmedLabel => $"Почта: {AuthEmailConfirmedText}";
        public string AuthEarlyAccessLabel => $"Режим тестера: {AuthEarlyAccessText}";
        public string AuthDebugConfirmationCodeText => $"Stub-код: {AuthDebugConfirmationCode}";

        /// <summary>
        /// These two are never true together. While the auth API is not configured, both are false
        /// and no account UI shows.
        /// </summary>
        public bool ShowAuthForms => IsAuthApiConfigured && !IsAuthenticated;

        public bool ShowAuthProfile => IsAuthApiConfigured && IsAuthenticated;

        public bool ShowEarlyAccessFilesToggle => ShowAuthProfile;

        /// <summary>
        /// The toggle is shown to every signed-in user but can be switched only when the profile
        /// has early access.
        /// </summary>
        public bool CanUseEarlyAccessFilesToggle => ShowAuthProfile && HasEarlyAccess;

        /// <summary>
        /// HasPendingEmailConfirmation below uses the same condition. The confirmation input and
        /// the resend button both follow it.
        /// </summary>
        public bool ShowEmailConfirmationSection => IsAuthApiConfigured && !IsEmailConfirmed && !string.IsNullOrWhiteSpace(AuthConfirmationEmail);

        public bool ShowDebugConfirmationCode => !string.IsNullOrWhiteSpace(AuthDebugConfirmationCode);

        public bool ShowLoginPasswordPlaceholder => !HasLoginPassword;

        public bool ShowRegisterPasswordPlaceholder => !HasRegisterPassword;

        public bool ShowRegisterPasswordRepeatPlaceholder => !HasRegisterPasswordRepeat;
        public bool HasPendingEmailConfirmation => IsAuthApiConfigured && !IsEmailConfirmed && !string.IsNullOrWhiteSpace(AuthConfirmationEmail);
        public bool ShowRegisterConfirmationCodeInput => HasPendingEmailConfirmation;
        public bool ShowRegisterResendCodeButton => HasPendingEmailConfirmation;
        /// <summary>
        /// Computed against the clock on every read. Nothing raises it when time passes, so the
        /// timer tick re-raises it each second.
        /// </summary>
        public bool IsResendCooldownActive => resendAvailableAtUtc.HasValue && resendAvailableAtUtc.Value > DateTime.UtcNow;
        /// <summary>
        /// Example: a 180-second cooldown started by a register reply keeps this false for three
        /// minutes, and also while any account call is running.
        /// </summary>
        public bool CanResendConfirmationCode => ShowRegisterResendCodeButton && !IsAuthBusy && !IsResendCooldownActive;
        public string ResendCodeButtonText => IsResendCooldownActive
            ? $"Выслать код снова через {FormatResendCooldownRemaining()}"
            : "Выслать код снова";
        /// <summary>
        /// The register form's main button turns into the confirm button once an address is waiting
        /// for its code.
        /// </summary>
        public string RegisterPrimaryButtonText => HasPendingEmailConfirmation
            ? "Подтвердить почту"
            : "Создать аккаунт";

        /// <summary>
        /// Used by the web UI. The password box is updated too, when it exists, so both views hold
        /// the same password.
        /// </summary>
        private void SetLoginPasswordFromWeb(string value)
        {
            loginPassword = value;
            HasLoginPassword = !string.IsNullOrWhiteSpace(loginPassword);
            if (loginPasswordBox is not null)
            {
                loginPasswordBox.Password = value;
            }
        }

        /// <summary>
        /// Both fields are stored before the flags are set, so RegisterAsync can compare them as
        /// they are.
        /// </summary>
        private void SetRegisterPasswordsFromWeb(string password, string passwordRepeat)
        {
            registerPassword = password;
            registerPasswordRepeat = passwordRepeat;
            HasRegisterPassword = !string.IsNullOrWhiteSpace(registerPassword);
            HasRegisterPasswordRepeat = !string.IsNullOrWhiteSpace(registerPasswordRepeat);

            if (registerPasswordBox is not null)
            {
                registerPasswordBox.Password = password;
            }

            if (registerPasswordRepeatBox is not null)
            {
                registerPasswordRepeatBox.Password = passwordRepeat;
            }
        }

        /// <summary>
        /// Accepts the integer written by SaveUseEarlyAccessFilesPreference, whose text is "1" or
        /// "0", and also "True" or "False" text. A missing key gives null, and that or any read
        /// error gives false. Example: a stored 0 reads as "0", fails bool parsing, is not "1", and
        /// gives false.
        /// </summary>
        private static bool LoadUseEarlyAccessFilesPreference()
        {
            try
            {
                var value = Registry.GetValue(Config.PROJECT_REGISTRY_KEY, UseEarlyAccessFilesValueName, 0)?.ToString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                if (bool.TryParse(value, out var parsed))
                {
                    return parsed;
                }

                return value == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writing an int stores a DWORD. Failures are swallowed, so the toggle still changes even
        /// if the value is not saved.
        /// </summary>
        private static void SaveUseEarlyAccessFilesPreference(bool value)
        {
            try
            {
                Registry.SetValue(Config.PROJECT_REGISTRY_KEY, UseEarlyAccessFilesValueName, value ? 1 : 0);
            }
            catch
            {
                // Ignore registry errors without interrupting the UI flow.
            }
        }

        /// <summary>
        /// Safe to call more than once. Both StartResendCooldown and InitializeAuthStateAsync call
        /// it, so it does not matter which runs first.
        /// </summary>
        private void InitializeResendCooldownTimer()
        {
            if (isResendCooldownTimerInitialized)
            {
                return;
            }

            resendCooldownTimer.Interval = TimeSpan.FromSeconds(1);
            resendCooldownTimer.Tick += ResendCooldownTimer_Tick;
            isResendCooldownTimerInitialized = true;
        }

        /// <summary>
        /// Once the deadline passes, the first tick clears the deadline and stops the timer. Until
        /// then, each tick only refreshes the countdown text.
        /// </summary>
        private void ResendCooldownTimer_Tick(object? sender, EventArgs e)
        {
            if (!IsResendCooldownActive)
            {
                StopResendCooldown();
                return;
            }

            NotifyResendCooldownStateChanged();
        }

        /// <summary>
        /// A value below 1 becomes 1 second; for example, a server value of 0 reaches here as the
        /// 180-second default, but a direct call with -5 gives 1. Starting again replaces the
        /// earlier deadline.
        /// </summary>
        private void StartResendCooldown(int seconds)
        {
            InitializeResendCooldownTimer();

            var normalizedSeconds = Math.Max(1, seconds);
            resendAvailableAtUtc = DateTime.UtcNow.AddSeconds(normalizedSeconds);
            resendCooldownTimer.Start();
            NotifyResendCooldownStateChanged();
        }

        /// <summary>
        /// Clears the deadline as well, so IsResendCooldownActive turns false at once and does not
        /// wait for the clock.
        /// </summary>
        private void StopResendCooldown()
        {
            resendAvailableAtUtc = null;
            resendCooldownTimer.Stop();
            NotifyResendCooldownStateChanged();
        }

        private void NotifyResendCooldownStateChanged()
        {
            OnPropertyChanged(nameof(IsResendCooldownActive));
            OnPropertyChanged(nameof(CanResendConfirmationCode));
            OnPropertyChanged(nameof(ResendCodeButtonText));
        }

        /// <summary>
        /// Rounds the remaining time up, so the text reaches "0:00" only after the cooldown ends.
        /// Example: 59.2 s becomes 60, shown as "1:00". 61 s shows as "1:01". A missing or past
        /// deadline gives "0:00".
        /// </summary>
        private string FormatResendCooldownRemaining()
        {
            if (!resendAvailableAtUtc.HasValue)
            {
                return "0:00";
            }

            var remaining = resendAvailableAtUtc.Value - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return "0:00";
            }

            var totalSeconds = (int)Math.Ceiling(remaining.TotalSeconds);
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return $"{minutes}:{seconds:00}";
        }

        /// <summary>
        /// Three outcomes: no auth URL shows an error, no stored valid token leaves the guest
        /// prompt, and a valid token is checked against the server without a success message.
        /// </summary>
        private async Task InitializeAuthStateAsync()
        {
            InitializeResendCooldownTimer();
            IsAuthApiConfigured = !string.IsNullOrWhiteSpace(Config.api?.urlAuthApi);

            if (!IsAuthApiConfigured)
            {
                SetAuthStatus("Сервер авторизации пока не настроен в api.json.", AuthStatusLevel.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(AuthSessionStore.GetValidAccessToken()))
            {
                AuthStatusText = "Вы можете войти в аккаунт и связать вашу учетную запись.";
                return;
            }

            await RefreshAuthStateAsync(showSuccessMessage: false);
        }

        /// <summary>
        /// PostAuthAsync has already set the error status when it returns null, so that case
        /// returns without a message of its own.
        /// </summary>
        private async Task LoginAsync()
        {
            if (!EnsureAuthApiConfigured())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(AuthLoginOrEmail) || !HasLoginPassword)
            {
                SetAuthStatus("Введите логин или почту и пароль.", AuthStatusLevel.Error);
                return;
            }

            var token = await PostAuthAsync<AuthTokenResponse>("login", new { login = AuthLoginOrEmail.Trim(), password = loginPassword });
            if (token is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(token.AccessToken))
            {
                SetAuthStatus("Сервер авторизации не выдал токен доступа.", AuthStatusLevel.Error);
                return;
            }

            // ExpiresAt is read as Unix seconds. The token is saved before the profile request,
            // because CreateAuthorizedRequest reads it from the store.
            AuthSessionStore.Save(token.AccessToken, DateTimeOffset.FromUnixTimeSeconds(token.ExpiresAt));
            // Only the password is cleared. AuthLoginOrEmail stays, so ApplyAuthorizedState can
            // use it as the login when the profile has none.
            ClearLoginForm();
            await RefreshAuthStateAsync(showSuccessMessage: false);
        }

        /// <summary>
        /// Checks run in order: configuration and busy state, required fields, then the password
        /// match. Only after all of them is a request sent.
        /// </summary>
        private async Task RegisterAsync()
        {
            if (!EnsureAuthApiConfigured())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(RegisterLogin) || string.IsNullOrWhiteSpace(RegisterEmail) || !HasRegisterPassword)
            {
                SetAuthStatus("Заполните логин, почту и пароль.", AuthStatusLevel.Error);
                return;
            }

            if (registerPassword != registerPasswordRepeat)
            {
                SetAuthStatus("Пароли не совпадают.", AuthStatusLevel.Error);
                return;
            }

            var reply = await PostAuthAsync<AuthCodeResponse>("register",
                new { login = RegisterLogin.Trim(), email = RegisterEmail.Trim(), password = registerPassword });
            if (reply is null)
            {
                return;
            }

            // The address the server reports wins. Otherwise the typed address is used, and it
            // becomes the one waiting for confirmation.
            AuthConfirmationEmail = string.IsNullOrWhiteSpace(reply.Email) ? RegisterEmail.Trim() : reply.Email;
            AuthDebugConfirmationCode = reply.DebugCode ?? string.Empty;
            StartResendCooldown(reply.ResendCooldownSeconds > 0 ? reply.ResendCooldownSeconds : DefaultResendCooldownSeconds);
            // Keeps the login and address fields filled and clears only the passwords.
            ClearRegisterForm(clearIdentityFields: false);
            SetAuthStatus($"Аккаунт создан. Введите код из письма, отправленного на {AuthConfirmationEmail}.", AuthStatusLevel.Success);
        }

        /// <summary>
        /// The code is trimmed before both the blank check and the request, so a code pasted with
        /// spaces still works.
        /// </summary>
        private async Task ConfirmEmailAsync()
        {
            if (!EnsureAuthApiConfigured())
            {
                return;
            }

            var code = AuthConfirmationCode?.Trim();
            if (string.IsNullOrWhiteSpace(AuthConfirmationEmail) || string.IsNullOrWhiteSpace(code))
            {
                SetAuthStatus("Введите код подтверждения из письма.", AuthStatusLevel.Error);
                return;
            }

            // A null reply means the error status is already shown. Any non-null reply, even an
            // empty body, counts as confirmed.
            if (await PostAuthAsync<AuthCodeResponse>("confirm-email", new { email = AuthConfirmationEmail, code }) is null)
            {
                return;
            }

            ClearConfirmationForm(clearEmail: true);
            // When signed in, the profile is reloaded so IsEmailConfirmed and early access come
            // from the server.
            if (IsAuthenticated)
            {
                await RefreshAuthStateAsync();
                return;
            }

            SetAuthStatus("Почта подтверждена. Теперь войдите в аккаунт.", AuthStatusLevel.Success);
        }

        /// <summary>
        /// Returns without a message while the button would be disabled: no pending address, busy,
        /// or cooldown running.
        /// </summary>
        private async Task ResendConfirmationCodeAsync()
        {
            if (!CanResendConfirmationCode || !EnsureAuthApiConfigured())
            {
                return;
            }

            var reply = await PostAuthAsync<AuthCodeResponse>("resend-code", new { email = AuthConfirmationEmail });
            if (reply is null)
            {
                return;
            }

            AuthDebugConfirmationCode = reply.DebugCode ?? string.Empty;
            StartResendCooldown(reply.ResendCooldownSeconds > 0 ? reply.ResendCooldownSeconds : DefaultResendCooldownSeconds);
            SetAuthStatus($"Новый код отправлен на {AuthConfirmationEmail}.", AuthStatusLevel.Success);
        }

        /// <summary>
        /// Ignored while an account call is running. The stored session and password are cleared
        /// before the guest state is applied.
        /// </summary>
        private void Logout()
        {
            if (IsAuthBusy)
            {
                return;
            }

            AuthSessionStore.Clear();
            ClearLoginForm();
            ApplyGuestState("Вы вышли из аккаунта.");
        }

        /// <summary>
        /// Sends one account call with a JSON body. A refusal or a connection failure is shown as
        /// the status and gives null; an empty reply body gives an empty object.
        /// </summary>
        private async Task<T?> PostAuthAsync<T>(string relativePath, object body) where T : class, new()
        {
            // Set before the request and reset in finally on every path. While it is set,
            // EnsureAuthApiConfigured refuses further actions.
            IsAuthBusy = true;
            try
            {
                // The stored token is attached whenever it is valid, so register and confirm calls
                // also carry it while signed in.
                using var request = CreateAuthorizedRequest(HttpMethod.Post, BuildAuthUrl(relativePath));
                request.Content = JsonContent.Create(body);
                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    SetAuthStatus(await ReadApiErrorAsync(response), AuthStatusLevel.Error);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // An empty body and a JSON null both give a new T. A body that does not match T
                // throws and is reported in the catch below.
                return string.IsNullOrWhiteSpace(content) ? new T() : JsonSerializer.Deserialize<T>(content, AuthJsonOptions) ?? new T();
            }
            catch (Exception ex)
            {
                SetAuthStatus($"Не удалось связаться с сервером авторизации: {ex.Message}", AuthStatusLevel.Error);
                return null;
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// A missing or expired token sets the guest state without a request. A 401 clears the
        /// session. Any other failure only shows an error and leaves the current sign-in state as
        /// it is.
        /// </summary>
        private async Task RefreshAuthStateAsync(bool showSuccessMessage = true)
        {
            if (!EnsureAuthApiConfigured())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(AuthSessionStore.GetValidAccessToken()))
            {
                ApplyGuestState("Вы можете войти в аккаунт и связать вашу учетную запись.");
                return;
            }

            // Set only after the early checks, because EnsureAuthApiConfigured would return false
            // if busy were already set.
            IsAuthBusy = true;

            try
            {
                using var request = CreateAuthorizedRequest(HttpMethod.Get, BuildAuthUrl("me"));
                using var response = await AuthHttpClient.SendAsync(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthSessionStore.Clear();
                    ApplyGuestState("Сессия истекла. Войдите заново.");
                    return;
                }

                // Any non-success status other than 401 throws here and is shown by the catch as a
                // connection error.
                response.EnsureSuccessStatusCode();
                var profile = await response.Content.ReadFromJsonAsync<AuthUserProfile>();

                if (profile is null)
                {
                    ApplyGuestState("Не удалось получить данные аккаунта.");
                    return;
                }

                ApplyAuthorizedState(profile, showSuccessMessage ? "Данные аккаунта обновлены." : "Аккаунт подключён.");
            }
            catch (Exception ex)
            {
                SetAuthStatus($"Не удалось связаться с сервером авторизации: {ex.Message}", AuthStatusLevel.Error);
            }
            finally
            {
                IsAuthBusy = false;
            }
        }

        /// <summary>
        /// Login and address fall back to the typed values when the profile leaves them blank. The
        /// address is also copied into AuthConfirmationEmail, so an unconfirmed account shows its
        /// confirmation section.
        /// </summary>
        private void ApplyAuthorizedState(AuthUserProfile profile, string statusText)
        {
            var login = string.IsNullOrWhiteSpace(profile.Login) ? AuthLoginOrEmail : profile.Login;
            var email = string.IsNullOrWhiteSpace(profile.Email) ? AuthConfirmationEmail : profile.Email;

            // Stopped first. Setting AuthConfirmationEmail below to a non-blank value only
            // refreshes the cooldown and would not clear it.
            StopResendCooldown();
            IsAuthenticated = true;
            AuthCurrentLogin = login;
            AuthCurrentEmail = email;
            IsEmailConfirmed = profile.EmailConfirmed;
            // Early access counts only for a confirmed address, even if the server reports it for
            // an unconfirmed one.
            HasEarlyAccess = profile.EarlyAccess && profile.EmailConfirmed;
            AuthConfirmationEmail = email;
            var combinedMessage = string.IsNullOrWhiteSpace(login)
                ? statusText
                : $"{statusText} Логин: {login}.";
            SetAuthStatus(combinedMessage, AuthStatusLevel.Success);
        }

        /// <summary>
        /// Used for sign-out, an expired session and a failed profile read. It always ends with an
        /// Info status.
        /// </summary>
        private void ApplyGuestState(string statusText)
        {
            IsAuthenticated = false;
            // The guest state keeps an unconfirmed address and the cooldown, so a pending e-mail
            // confirmation stays visible after sign-out or session expiry. A confirmed address is
            // dropped, so the confirmation section does not come back for a confirmed account.
            AuthCurrentLogin = "Гость";
            AuthCurrentEmail = "-";
            // Must run before IsEmailConfirmed is reset below, because it reads the value the
            // signed-in profile set.
            if (IsEmailConfirmed)
            {
                AuthConfirmationEmail = string.Empty;
            }

            IsEmailConfirmed = false;
            HasEarlyAccess = false;
            SetAuthStatus(statusText, AuthStatusLevel.Info);
        }

        /// <summary>
        /// The level is stored before raising the brush and title properties, so those getters
        /// return the new level's look.
        /// </summary>
        private void SetAuthStatus(string message, AuthStatusLevel level)
        {
            _authStatusLevel = level;
            OnPropertyChanged(nameof(AuthStatusBackground));
            OnPropertyChanged(nameof(AuthStatusBorderBrush));
            OnPropertyChanged(nameof(AuthStatusTitle));
            AuthStatusText = message;
            AnimateAuthStatusBanner();
        }

        /// <summary>
        /// Each call cancels running animations by passing null, then replays them. A repeated
        /// message still visibly flashes the banner.
        /// </summary>
        private void AnimateAuthStatusBanner()
        {
            if (authStatusBanner is null)
            {
                return;
            }

            // A render transform of any other type is replaced, so the slide always has a
            // TranslateTransform to animate.
            if (authStatusBanner.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                authStatusBanner.RenderTransform = transform;
            }

            var duration = TimeSpan.FromMilliseconds(180);
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            authStatusBanner.BeginAnimation(UIElement.OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);

            // Fades from 0.6 to full opacity and slides down from 6 pixels above, both over 180 ms
            // with an ease-out curve.
            var opacityAnimation = new DoubleAnimation(0.6, 1, duration)
            {
                EasingFunction = easing
            };

            var translateAnimation = new DoubleAnimation(-6, 0, duration)
            {
                EasingFunction = easing
            };

            authStatusBanner.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
            transform.BeginAnimation(TranslateTransform.YProperty, translateAnimation);
        }

        /// <summary>
        /// Reads the config on every call, so a URL that appears or disappears later takes effect.
        /// A busy state returns false without changing the status text.
        /// </summary>
        private bool EnsureAuthApiConfigured()
        {
            if (IsAuthBusy)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(Config.api?.urlAuthApi))
            {
                IsAuthApiConfigured = false;
                SetAuthStatus("Сервер авторизации пока не настроен в api.json.", AuthStatusLevel.Error);
                return false;
            }

            IsAuthApiConfigured = true;
            return true;
        }

        /// <summary>
        /// Empties both the stored password and the password box, so the web UI and the window do
        /// not disagree.
        /// </summary>
        private void ClearLoginForm()
        {
            loginPassword = string.Empty;
            HasLoginPassword = false;

            if (loginPasswordBox is not null)
            {
                loginPasswordBox.Password = string.Empty;
            }
        }

        /// <summary>
        /// Register passes false to keep the login and address for the confirmation step.
        /// </summary>
        private void ClearRegisterForm(bool clearIdentityFields)
        {
            if (clearIdentityFields)
            {
                RegisterLogin = string.Empty;
                RegisterEmail = string.Empty;
            }

            registerPassword = string.Empty;
            registerPasswordRepeat = string.Empty;
            HasRegisterPassword = false;
            HasRegisterPasswordRepeat = false;

            if (registerPasswordBox is not null)
            {
                registerPasswordBox.Password = string.Empty;
            }

            if (registerPasswordRepeatBox is not null)
            {
                registerPasswordRepeatBox.Password = string.Empty;
            }
        }

        /// <summary>
        /// Only true removes the pending address and its cooldown. The code fields are always
        /// emptied, including the text box.
        /// </summary>
        private void ClearConfirmationForm(bool clearEmail)
        {
            if (clearEmail)
            {
                StopResendCooldown();
                AuthConfirmationEmail = string.Empty;
            }

            AuthConfirmationCode = string.Empty;
            AuthDebugConfirmationCode = string.Empty;

            if (confirmCodeBox is not null)
            {
                confirmCodeBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Limits: 8 s to connect, 20 s per request overall, at most 4 connections per server, and
        /// replies of at most 2 MiB. Connections are renewed after 5 minutes, or after 2 idle
        /// minutes.
        /// </summary>
        private static HttpClient CreateAuthHttpClient()
        {
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
                    | DecompressionMethods.Deflate
                    | DecompressionMethods.Brotli,
                ConnectTimeout = TimeSpan.FromSeconds(8),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 4
            };

            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20),
                MaxResponseContentBufferSize = 2 * 1024 * 1024
            };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// The bearer header is added only when the store gives a non-blank valid token. Without
        /// one, the request goes out anonymously.
        /// </summary>
        private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var accessToken = AuthSessionStore.GetValidAccessToken();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            return request;
        }

        /// <summary>
        /// The base always ends in one slash and the path never starts with one, so the path is
        /// appended. Example: base path /api/auth with "login" gives /api/auth/login. Without the
        /// slash it would become /api/login, and "/login" would resolve to the host root. Callers
        /// reach here only after EnsureAuthApiConfigured has seen a URL.
        /// </summary>
        private string BuildAuthUrl(string relativePath)
        {
            var baseUri = new Uri(Config.api.urlAuthApi.TrimEnd('/') + "/");
            return new Uri(baseUri, relativePath.TrimStart('/')).ToString();
        }

        /// <summary>
        /// Picks the message in this order: a string "message" property, then the first string
        /// inside any array under an "errors" object. Otherwise the raw body is used if it is 300
        /// characters or fewer, else "Ошибка сервера: " with the status code. Example:
        /// {"errors":{"email":["taken"]}} gives "taken".
        /// </summary>
        private async Task<string> ReadApiErrorAsync(HttpResponseMessage response)
        {
            var fallback = $"Ошибка сервера: {(int)response.StatusCode}";
            var content = await response.Content.ReadAsStringAsync();

            if (string.IsNullOrWhiteSpace(content))
            {
                return fallback;
            }

            try
            {
                using var document = JsonDocument.Parse(content);

                if (document.RootElement.TryGetProperty("message", out var messageElement) &&
                    messageElement.ValueKind == JsonValueKind.String)
                {
                    return messageElement.GetString() ?? fallback;
                }

                if (document.RootElement.TryGetProperty("errors", out var errorsElement) &&
                    errorsElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in errorsElement.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in property.Value.EnumerateArray())
                            {
                                if (item.ValueKind == JsonValueKind.String)
                                {
                                    return item.GetString() ?? fallback;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // The response was not JSON; handle it as plain text below.
            }

            // JSON that lacks both fields also ends up here, and is shown as raw text when short
            // enough.
            return content.Length > 300 ? fallback : content;
        }
    }
}
