/*
 * Drives the receiver desktop window. InitializeAsync loads saved settings, then restores a
 * session from a stored session or stored credentials, and can start the ReceiverAgent at once.
 * Agent events for status, saved downloads, transfer progress and chat messages are copied into
 * observable properties and collections for binding. The download, progress and chat events are
 * posted to the UI thread first. Commands are gated by the shared IsBusy, IsAuthenticated and
 * IsReceiverOnline flags. While the receiver runs, a one-minute timer revalidates the session and
 * restarts the agent with renewed credentials, and ShutdownAsync detaches every handler and
 * disposes the agent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeLia.Receiver.Core.Models;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly JsonSettingsStore _settingsStore;
    private readonly AuthenticationService _authenticationService;
    private readonly P2PTrustedSendersService _trustedSendersService;
    private readonly WindowsStartupService _startupService;
    private readonly ReceiverAgent _receiverAgent;
    private readonly IntakeReceiverService _intakeReceiverService;
    private readonly DispatcherTimer _sessionRefreshTimer;
    /// <summary>
    /// Maps a normalized full path to the UTC time it was last listed. Keys ignore case, so the
    /// same file reported twice inside ReceivedFileDedupeWindow produces a single ReceivedFiles
    /// row.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentReceivedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A null value means signed out. Login, stored-session load and credential restore replace it;
    /// logout and expiry clear it.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Holds the last loaded or saved settings, which are what the agent is started with.
    /// SaveSettingsCoreAsync replaces the whole instance, keeping only the Intake pairing fields
    /// from the previous one.
    /// </summary>
    private ReceiverAppSettings _settings = new();
    /// <summary>
    /// Guards the async void timer handler so that a slow validation cannot overlap with the next
    /// tick.
    /// </summary>
    private bool _isRefreshingSession;

    /// <summary>
    /// Username and Password feed CanLogin, so every edit re-evaluates LoginCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string password = string.Empty;

    /// <summary>
    /// Holds the raw text bound to the settings form. It is trimmed and persisted only when
    /// settings are saved.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private string downloadDirectory = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private bool startReceiverAfterLogin = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private bool launchAtStartup;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private bool downloadGatewayUploads = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private bool acceptOnlyTrustedSenders = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    private bool keepWindowHidden = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairIntakeReceiverCommand))]
    private string intakePairingToken = string.Empty;

    [ObservableProperty]
    private string intakeReceiverStatus = "Not paired with Intake.";

    /// <summary>
    /// Set by each long-running command for its whole duration, and it disables nearly every other
    /// command. Trusted-sender calls use IsLoadingTrustedSenders instead, and removal uses a
    /// per-item flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendChatMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshTrustedSendersCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddTrustedSenderCommand))]
    [NotifyCanExecuteChangedFor(nameof(PairIntakeReceiverCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendChatMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshTrustedSendersCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddTrustedSenderCommand))]
    private bool isAuthenticated;

    /// <summary>
    /// Starts true so the login form stays hidden until InitializeAsync has finished trying to
    /// restore a session.
    /// </summary>
    [ObservableProperty]
    private bool isCheckingAuthentication = true;

    /// <summary>
    /// 0 is the receiver view, 1 is chat and 2 is settings, matching the Is*ViewVisible properties
    /// and the Open*Command lambdas.
    /// </summary>
    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendChatMessageCommand))]
    private bool isReceiverOnline;

    [ObservableProperty]
    private bool hasActiveLicense;

    [ObservableProperty]
    private string currentUser = "Not signed in";

    [ObservableProperty]
    private string statusTitle = "Receiver offline";

    [ObservableProperty]
    private string statusDetail = "Sign in to start the secure background receiver.";

    [ObservableProperty]
    private string publicIp = "Unknown";

    [ObservableProperty]
    private string lastError = string.Empty;

    /// <summary>
    /// Set true only in InitializeAsync, just before the automatic receiver start. A manual login,
    /// a stop, a logout, an expiry or a license failure clears it.
    /// </summary>
    [ObservableProperty]
    private bool allowAutoHideWhenReceiverOnline;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendChatMessageCommand))]
    private string chatMessageText = string.Empty;

    [ObservableProperty]
    private string chatStatusText = "Start the receiver to chat with the sender.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddTrustedSenderCommand))]
    private string trustedSenderLookup = string.Empty;

    /// <summary>
    /// Kept separate from IsBusy so that loading or adding senders does not lock the rest of the
    /// window, while these two commands cannot run over each other.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshTrustedSendersCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddTrustedSenderCommand))]
    private bool isLoadingTrustedSenders;

    [ObservableProperty]
    private string trustedSendersStatus = "Sign in to manage trusted senders.";
    /// <summary>
    /// Base address for both the update manifest requests and the installer download links.
    /// </summary>
    private const string DownloadsRoot = "https://p2p-downloads.example";

    [ObservableProperty]
    private bool updateAvailable;

    [ObservableProperty]
    private string updateStatus = "";
    /// <summary>
    /// One shared client for update checks. A response slower than 15 seconds throws, and
    /// CheckForUpdatesAsync turns that into its generic failure message.
    /// </summary>
    private static readonly HttpClient UpdateClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Shape of the update manifest JSON. Only LatestVersion is read.
    /// </summary>
    private sealed record DesktopRelease(string LatestVersion);

    /// <summary>
    /// Chat bubble background: light blue for the user's own messages, light grey for the sender's.
    /// </summary>
    public static readonly IValueConverter BoolToBg = new FuncValueConverter<bool, IBrush>(isMine =>
        isMine ? new ImmutableSolidColorBrush(0xFFE3EEFCu) : new ImmutableSolidColorBrush(0xFFF1F3F6u));

    /// <summary>
    /// Example: an informational version of 2.3.1+build.7 is shown as "Version 2.3.1".
    /// </summary>
    public string AppVersion => "Version " + GetDisplayVersion();

    /// <summary>
    /// The RelayCommand attribute generates OpenDownloadFolderCommand. A missing folder is turned
    /// into an IOException, so it is reported through the same catch as a failed launch.
    /// UseShellExecute hands the folder path to the operating system so it opens in the file
    /// manager.
    /// </summary>
    [RelayCommand]
    private void OpenDownloadFolder()
    {
        try
        {
            if (!Directory.Exists(DownloadDirectory))
            {
                throw new IOException("The download folder is unavailable. Connect the drive or choose another folder in Settings.");
            }

            Process.Start(new ProcessStartInfo(DownloadDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    private static string GetDisplayVersion()
    {
        var informationalVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        return (string.IsNullOrWhiteSpace(informationalVersion)
            ? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"
            : informationalVersion).Split('+')[0];
    }

    public ObservableCollection<ReceivedFileItem> ReceivedFiles { get; } = [];

    public ObservableCollection<ActiveTransferItem> ActiveTransfers { get; } = [];

    public ObservableCollection<ChatMessageItem> ChatMessages { get; } = [];

    public ObservableCollection<TrustedSenderItem> TrustedSenders { get; } = [];

    /// <summary>
    /// These counts are not generated observables. ClearReceivedFilesCore, HandleDownloadSaved and
    /// the On*Changed helpers raise their change notifications after each mutation.
    /// </summary>
    public bool HasReceivedFiles => ReceivedFiles.Count > 0;

    public bool HasActiveTransfers => ActiveTransfers.Count > 0;

    public bool HasChatMessages => ChatMessages.Count > 0;

    public bool HasTrustedSenders => TrustedSenders.Count > 0;

    /// <summary>
    /// Hidden while the startup check runs, so a valid saved session never flashes the sign-in
    /// form.
    /// </summary>
    public bool IsLoginVisible => !IsCheckingAuthentication && !IsAuthenticated;

    public bool IsReceiverViewVisible => SelectedTabIndex == 0;

    public bool IsChatViewVisible => SelectedTabIndex == 1;

    public bool IsSettingsViewVisible => SelectedTabIndex == 2;

    /// <summary>
    /// Also false while CurrentUser still holds the "Not signed in" placeholder text.
    /// </summary>
    public bool IsCurrentUserVisible => IsAuthenticated
        && !string.IsNullOrWhiteSpace(CurrentUser)
        && !string.Equals(CurrentUser, "Not signed in", StringComparison.OrdinalIgnoreCase);

    public bool IsWindowsStartupSupported => _startupService.IsSupported;

    public string AutoHideWindowText => OperatingSystem.IsMacOS()
        ? "Minimize window after receiver starts"
        : "Hide window after receiver starts";

    public string CurrentUserLabel => IsCurrentUserVisible ? $"Signed in as {CurrentUser}" : string.Empty;

    /// <summary>
    /// Uses the singular only for exactly one item: 1 gives "1 file", while 0 and 2 give "0 files"
    /// and "2 files". The other count texts follow the same rule.
    /// </summary>
    public string ReceivedFileCountText => ReceivedFiles.Count == 1 ? "1 file" : $"{ReceivedFiles.Count} files";

    public string ActiveTransferCountText => ActiveTransfers.Count == 1 ? "1 active" : $"{ActiveTransfers.Count} active";

    public string ChatMessageCountText => ChatMessages.Count == 1 ? "1 message" : $"{ChatMessages.Count} messages";

    public string TrustedSenderCountText => TrustedSenders.Count == 1 ? "1 sender" : $"{TrustedSenders.Count} senders";

    public IAsyncRelayCommand LoginCommand { get; }

    public IAsyncRelayCommand LogoutCommand { get; }

    public IAsyncRelayCommand StartReceiverCommand { get; }

    public IAsyncRelayCommand StopReceiverCommand { get; }

    public IAsyncRelayCommand SaveSettingsCommand { get; }

    public IRelayCommand ClearReceivedFilesCommand { get; }

    public IAsyncRelayCommand SendChatMessageCommand { get; }

    public IRelayCommand ClearChatCommand { get; }

    public IAsyncRelayCommand RefreshTrustedSendersCommand { get; }

    public IAsyncRelayCommand AddTrustedSenderCommand { get; }

    public IAsyncRelayCommand PairIntakeReceiverCommand { get; }

    public IRelayCommand OpenReceiverCommand { get; }

    public IRelayCommand OpenChatCommand { get; }

    public IRelayCommand OpenSettingsCommand { get; }

    /// <summary>
    /// Wires the agent events and the session timer, then builds commands whose can-execute
    /// predicates read the observable flags above. The NotifyCanExecuteChangedFor attributes
    /// refresh those predicates when the flags change. The timer is created stopped and is started
    /// only after a successful receiver start.
    /// </summary>
    public MainWindowViewModel(
        JsonSettingsStore settingsStore,
        AuthenticationService authenticationService,
        P2PTrustedSendersService trustedSendersService,
        WindowsStartupService startupService,
        ReceiverAgent receiverAgent,
        IntakeReceiverService intakeReceiverService)
    {
        _settingsStore = settingsStore;
        _authenticationService = authenticationService;
        _trustedSendersService = trustedSendersService;
        _startupService = startupService;
        _receiverAgent = receiverAgent;
        _intakeReceiverService = intakeReceiverService;
        _receiverAgent.StatusChanged += HandleStatusChanged;
        _receiverAgent.DownloadSaved += HandleDownloadSaved;
        _receiverAgent.TransferProgressChanged += HandleTransferProgressChanged;
        _receiverAgent.ChatMessageReceived += HandleChatMessageReceived;
        // Only TrustedSenders refreshes its count bindings from CollectionChanged. The other three
        // collections rely on explicit notification calls after each change.
        TrustedSenders.CollectionChanged += (_, _) => OnTrustedSendersChanged();
        // A DispatcherTimer ticks on the UI thread, so the tick handler can touch bound properties
        // directly.
        _sessionRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _sessionRefreshTimer.Tick += HandleSessionRefreshTick;

        LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => IsAuthenticated && !IsBusy);
        StartReceiverCommand = new AsyncRelayCommand(StartReceiverAsync, () => IsAuthenticated && !IsBusy && !IsReceiverOnline);
        StopReceiverCommand = new AsyncRelayCommand(StopReceiverAsync, () => IsAuthenticated && !IsBusy && IsReceiverOnline);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, () => !IsBusy);
        ClearReceivedFilesCommand = new RelayCommand(ClearReceivedFiles, () => HasReceivedFiles);
        SendChatMessageCommand = new AsyncRelayCommand(SendChatMessageAsync, CanSendChatMessage);
        ClearChatCommand = new RelayCommand(ClearChatMessages, () => HasChatMessages);
        RefreshTrustedSendersCommand = new AsyncRelayCommand(LoadTrustedSendersAsync, CanLoadTrustedSenders);
        AddTrustedSenderCommand = new AsyncRelayCommand(AddTrustedSenderAsync, CanAddTrustedSender);
        PairIntakeReceiverCommand = new AsyncRelayCommand(PairIntakeReceiverAsync, CanPairIntakeReceiver);
        // Only switches tabs. OnSelectedTabIndexChanged raises the three visibility properties.
        OpenReceiverCommand = new RelayCommand(() => SelectedTabIndex = 0);
        OpenChatCommand = new RelayCommand(() => SelectedTabIndex = 1);
        OpenSettingsCommand = new RelayCommand(() => SelectedTabIndex = 2);
    }

    /// <summary>
    /// Must run once after construction. In order it loads settings into the form, prefills stored
    /// credentials, then tries the stored session and falls back to a stored-credential login. With
    /// a session it loads trusted senders and, if configured, starts the receiver. Any exception
    /// only sets LastError, and the finally block always reveals the window's main content.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        IsCheckingAuthentication = true;
        LastError = string.Empty;
        StatusTitle = "Checking session";
        StatusDetail = "Looking for a valid saved JALDEVIO session before showing sign-in.";

        try
        {
            _settings = await _settingsStore.LoadAsync();
            DownloadDirectory = _settings.DownloadDirectory;
            StartReceiverAfterLogin = _settings.StartReceiverAfterLogin;
            // When the startup service is supported, its actual registration state wins over the
            // saved flag, so the checkbox reflects the operating system.
            LaunchAtStartup = _startupService.IsSupported ? _startupService.IsEnabled() : _settings.LaunchAtStartup;
            DownloadGatewayUploads = _settings.DownloadGatewayUploads;
            AcceptOnlyTrustedSenders = _settings.AcceptOnlyTrustedSenders;
            KeepWindowHidden = _settings.KeepWindowHidden;
            IntakeReceiverStatus = _settings.IntakeReceiverId.HasValue
                ? $"Paired with Intake as {_settings.IntakeReceiverDisplayName ?? "this receiver"}."
                : "Not paired with Intake.";
            // Runs before the session check, so if both restore attempts fail the sign-in form is
            // already filled in.
            await LoadStoredCredentialsIntoLoginFormAsync();

            _session = await _authenticationService.LoadStoredSessionAsync();
            if (_session is null)
            {
                // Stored credentials are tried only when no stored session could be loaded. On
                // success this call itself sets the authenticated state.
                await TryRestoreSessionWithStoredCredentialsAsync();
            }

            if (_session is null)
            {
                AllowAutoHideWhenReceiverOnline = false;
                StatusTitle = "Sign in required";
                StatusDetail = "Your saved JALDEVIO session expired or is no longer valid. Sign in again to bring the receiver online.";
                return;
            }

            IsAuthenticated = true;
            CurrentUser = _session.Username;
            HasActiveLicense = LicenseEntitlement.IsActive(_session.LicenseStatus);
            // Loads the trusted-sender list before any receiver start. A failure here is reported
            // in TrustedSendersStatus and does not stop sign-in.
            await LoadTrustedSendersAsync();

            // Reads the just-loaded settings rather than the bound property. Both hold the same
            // value at this point.
            if (_settings.StartReceiverAfterLogin)
            {
                AllowAutoHideWhenReceiverOnline = true;
                await StartReceiverAsync();
                return;
            }

            AllowAutoHideWhenReceiverOnline = false;
            StatusTitle = "Signed in";
            StatusDetail = "Receiver is ready to start when you need it.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsCheckingAuthentication = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only updates the bound property. The folder is persisted on the next save or receiver start.
    /// </summary>
    public void SetDownloadDirectory(string directory)
    {
        DownloadDirectory = directory;
    }

    private bool CanLogin()
    {
        return !IsBusy &&
            !string.IsNullOrWhiteSpace(Username) &&
            !string.IsNullOrWhiteSpace(Password);
    }

    private bool CanSendChatMessage()
    {
        return IsAuthenticated && IsReceiverOnline && !IsBusy && !string.IsNullOrWhiteSpace(ChatMessageText);
    }

    private bool CanLoadTrustedSenders()
    {
        return IsAuthenticated && !IsBusy && !IsLoadingTrustedSenders;
    }

    private bool CanAddTrustedSender()
    {
        return IsAuthenticated &&
            !IsBusy &&
            !IsLoadingTrustedSenders &&
            !string.IsNullOrWhiteSpace(TrustedSenderLookup);
    }

    private bool CanPairIntakeReceiver()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(IntakePairingToken);
    }

    /// <summary>
    /// Clears the previous session's files, transfers and chat before showing the new account.
    /// AllowAutoHideWhenReceiverOnline is set false so a manual sign-in keeps the window visible.
    /// The password is cleared only after success, so a failed attempt leaves it in place for
    /// correction.
    /// </summary>
    private async Task LoginAsync()
    {
        IsBusy = true;
        LastError = string.Empty;

        try
        {
            _session = await _authenticationService.LoginAsync(Username, Password);
            ClearSessionTransferState();
            IsAuthenticated = true;
            CurrentUser = _session.Username;
            HasActiveLicense = LicenseEntitlement.IsActive(_session.LicenseStatus);
            await LoadTrustedSendersAsync();
            AllowAutoHideWhenReceiverOnline = false;
            Password = string.Empty;

            // Without an active license the user stays signed in, but the receiver is not started
            // even when StartReceiverAfterLogin is set.
            if (!HasActiveLicense)
            {
                StatusTitle = "License required";
                StatusDetail = "This receiver signs in correctly, but you need an active JALDEVIO license before automatic receiving can stay online.";
                return;
            }

            if (StartReceiverAfterLogin)
            {
                await StartReceiverAsync();
            }
            else
            {
                StatusTitle = "Signed in";
                StatusDetail = "Receiver is ready. Start it when you want this device to accept incoming files.";
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StatusTitle = "Login failed";
            StatusDetail = "We could not sign in with that JALDEVIO account.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stops the agent before signing out, so the receiver never runs without a session. There is
    /// no catch here: an exception surfaces through the command, and the finally block still clears
    /// IsBusy.
    /// </summary>
    private async Task LogoutAsync()
    {
        IsBusy = true;

        try
        {
            await _receiverAgent.StopAsync();
            _sessionRefreshTimer.Stop();
            await _authenticationService.SignOutAsync();
            _session = null;
            AllowAutoHideWhenReceiverOnline = false;
            IsAuthenticated = false;
            IsReceiverOnline = false;
            HasActiveLicense = false;
            CurrentUser = "Not signed in";
            ClearSessionTransferState();
            // Refills the form from stored credentials, so signing back in needs only a click when
            // credentials are still saved.
            await LoadStoredCredentialsIntoLoginFormAsync();
            StatusTitle = "Receiver offline";
            StatusDetail = "Sign in to start the secure background receiver.";
            PublicIp = "Unknown";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does nothing without a session. Otherwise it revalidates, falling back to a
    /// stored-credential login, then checks the license. Next it saves the current form values and
    /// probes the download folder. Only after all of that does it start the agent and the refresh
    /// timer.
    /// </summary>
    private async Task StartReceiverAsync()
    {
        if (_session is null)
        {
            return;
        }

        IsBusy = true;
        LastError = string.Empty;

        try
        {
            if (!await _authenticationService.ValidateSessionAsync(_session))
            {
                if (!await TryRestoreSessionWithStoredCredentialsAsync())
                {
                    SetSignedOutAfterExpiredSession();
                    StatusTitle = "Sign in required";
                    StatusDetail = "Your JALDEVIO session expired and automatic sign-in failed. Sign in again before starting the receiver.";
                    return;
                }
            }

            // The session may have been replaced by the restore above, so the license is read
            // again from whichever session is now current.
            HasActiveLicense = LicenseEntitlement.IsActive(_session.LicenseStatus);

            if (!HasActiveLicense)
            {
                AllowAutoHideWhenReceiverOnline = false;
                StatusTitle = "License required";
                StatusDetail = "This receiver signs in correctly, but you need an active JALDEVIO license before automatic receiving can stay online.";
                return;
            }

            // Persists the on-screen settings first, so the agent starts with what the user sees
            // rather than with stale saved values.
            await SaveSettingsCoreAsync();
            // The folder probe runs on the thread pool to keep the UI responsive. If it throws,
            // the agent is not started and the status shows "Receiver failed".
            await Task.Run(() => DownloadDestinationProbe.Verify(_settings.DownloadDirectory));
            await _receiverAgent.StartAsync(_session, _settings);
            // Reads the agent's status once right after start instead of waiting for a
            // StatusChanged event.
            ApplyStatus(_receiverAgent.Status);
            _sessionRefreshTimer.Start();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StatusTitle = "Receiver failed";
            StatusDetail = $"The app could not bring the receiver online. {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The timer is stopped before the agent, so a tick cannot see an online receiver and try to
    /// restart it during shutdown.
    /// </summary>
    private async Task StopReceiverAsync()
    {
        IsBusy = true;

        try
        {
            _sessionRefreshTimer.Stop();
            await _receiverAgent.StopAsync();
            AllowAutoHideWhenReceiverOnline = false;
            ApplyStatus(_receiverAgent.Status);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveSettingsAsync()
    {
        IsBusy = true;

        try
        {
            await SaveSettingsCoreAsync();
            StatusDetail = "Settings saved. This device will keep using your chosen download location.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StatusDetail = "Settings were not saved.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a fresh settings object from the form, trimming only the download directory, and
    /// carries the Intake pairing fields over from the previous instance. The startup registration
    /// is changed before the file is written, so if SetEnabled throws, nothing is saved to the
    /// store.
    /// </summary>
    private async Task SaveSettingsCoreAsync()
    {
        _settings = new ReceiverAppSettings
        {
            DownloadDirectory = DownloadDirectory.Trim(),
            StartReceiverAfterLogin = StartReceiverAfterLogin,
            LaunchAtStartup = LaunchAtStartup,
            DownloadGatewayUploads = DownloadGatewayUploads,
            AcceptOnlyTrustedSenders = AcceptOnlyTrustedSenders,
            KeepWindowHidden = KeepWindowHidden,
            IntakeReceiverId = _settings.IntakeReceiverId,
            IntakeReceiverDeviceToken = _settings.IntakeReceiverDeviceToken,
            IntakeReceiverDisplayName = _settings.IntakeReceiverDisplayName,
            IntakeReceiverKeyFingerprint = _settings.IntakeReceiverKeyFingerprint
        };
        _startupService.SetEnabled(LaunchAtStartup);
        await _settingsStore.SaveAsync(_settings);
    }

    /// <summary>
    /// Writes the pairing result into the current settings instance, and SaveSettingsCoreAsync then
    /// copies it into the new one. A successful pairing therefore also persists any unsaved form
    /// edits.
    /// </summary>
    private async Task PairIntakeReceiverAsync()
    {
        var token = IntakePairingToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            IntakeReceiverStatus = "Paste the Intake pairing token first.";
            return;
        }

        IsBusy = true;
        LastError = string.Empty;

        try
        {
            var result = await _intakeReceiverService.PairAsync(token);
            _settings.IntakeReceiverId = result.ReceiverId;
            _settings.IntakeReceiverDeviceToken = result.DeviceToken;
            _settings.IntakeReceiverDisplayName = result.DisplayName;
            _settings.IntakeReceiverKeyFingerprint = result.KeyFingerprint;
            await SaveSettingsCoreAsync();

            IntakePairingToken = string.Empty;
            // Only the saved pairing is changed. A running agent keeps the settings it was started
            // with until it is restarted.
            IntakeReceiverStatus = $"Paired with Intake as {result.DisplayName}.";
            StatusDetail = "Intake receiver paired. Start or restart the receiver to report online status.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            IntakeReceiverStatus = "Could not pair with Intake.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sorts senders by username, then email, then a fallback label, ignoring case, and wraps each
    /// one with RemoveTrustedSenderAsync as its remove callback. The list is built before Clear, so
    /// a failed fetch leaves the previous entries on screen.
    /// </summary>
    private async Task LoadTrustedSendersAsync()
    {
        if (_session is null)
        {
            TrustedSendersStatus = "Sign in to manage trusted senders.";
            return;
        }

        IsLoadingTrustedSenders = true;

        try
        {
            var senders = await _trustedSendersService.GetTrustedSendersAsync(_session);
            var items = senders
                .OrderBy(GetTrustedSenderDisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(sender => TrustedSenderItem.FromInfo(sender, RemoveTrustedSenderAsync))
                .ToList();

            TrustedSenders.Clear();
            foreach (var item in items)
            {
                TrustedSenders.Add(item);
            }

            TrustedSendersStatus = TrustedSenders.Count == 0
                ? "No external trusted senders yet."
                : "Trusted senders loaded.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            TrustedSendersStatus = "Could not load trusted senders.";
        }
        finally
        {
            IsLoadingTrustedSenders = false;
        }
    }

    /// <summary>
    /// Called only by AddTrustedSenderCommand. The server result replaces any existing row with the
    /// same Id, so adding a sender that is already listed updates that row instead of creating a
    /// duplicate. The collection is then re-sorted.
    /// </summary>
    private async Task AddTrustedSenderAsync()
    {
        if (_session is null)
        {
            TrustedSendersStatus = "Sign in to manage trusted senders.";
            return;
        }

        var lookup = TrustedSenderLookup.Trim();
        if (string.IsNullOrWhiteSpace(lookup))
        {
            TrustedSendersStatus = "Enter an email or username.";
            return;
        }

        IsLoadingTrustedSenders = true;
        LastError = string.Empty;

        try
        {
            var sender = await _trustedSendersService.AddTrustedSenderAsync(_session, lookup);
            var existingItem = TrustedSenders.FirstOrDefault(item => item.Id == sender.Id);
            if (existingItem is not null)
            {
                TrustedSenders.Remove(existingItem);
            }

            TrustedSenders.Add(TrustedSenderItem.FromInfo(sender, RemoveTrustedSenderAsync));
            // Sorting here uses each item's DisplayName rather than GetTrustedSenderDisplayName,
            // which sorts the initial load.
            SortTrustedSenders();
            TrustedSenderLookup = string.Empty;
            TrustedSendersStatus = "Trusted sender added. Restart the receiver if it was already online.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            TrustedSendersStatus = "Could not add trusted sender.";
        }
        finally
        {
            IsLoadingTrustedSenders = false;
        }
    }

    /// <summary>
    /// Invoked through the callback each item received from TrustedSenderItem.FromInfo. The item's
    /// own IsRemoving flag marks progress, and the row is removed locally only after the server
    /// call succeeds.
    /// </summary>
    private async Task RemoveTrustedSenderAsync(TrustedSenderItem item)
    {
        if (_session is null)
        {
            TrustedSendersStatus = "Sign in to manage trusted senders.";
            return;
        }

        item.IsRemoving = true;
        LastError = string.Empty;

        try
        {
            await _trustedSendersService.RemoveTrustedSenderAsync(_session, item.Id);
            TrustedSenders.Remove(item);
            TrustedSendersStatus = "Trusted sender removed.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            TrustedSendersStatus = "Could not remove trusted sender.";
        }
        finally
        {
            item.IsRemoving = false;
        }
    }

    /// <summary>
    /// Sends the trimmed text and appends it to the local chat only after the agent accepts it. On
    /// failure the typed text stays in the box so it can be resent.
    /// </summary>
    private async Task SendChatMessageAsync()
    {
        var message = ChatMessageText.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        IsBusy = true;
        LastError = string.Empty;

        try
        {
            await _receiverAgent.SendChatMessageAsync(message);
            ChatMessages.Add(ChatMessageItem.Outgoing(CurrentUser, message));
            ChatMessageText = string.Empty;
            ChatStatusText = "Message sent.";
            OnChatMessagesChanged();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            ChatStatusText = "Could not send. Keep the receiver online and wait for the sender connection.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Leaves the form untouched when nothing is stored.
    /// </summary>
    private async Task LoadStoredCredentialsIntoLoginFormAsync()
    {
        var credentials = await _authenticationService.LoadStoredCredentialsAsync();
        if (credentials is null)
        {
            return;
        }

        Username = credentials.Username;
        Password = credentials.Password;
    }

    /// <summary>
    /// Swallows every exception and reports it only as false. On success it sets the session, user
    /// and license state, but it neither loads trusted senders nor starts the receiver.
    /// </summary>
    private async Task<bool> TryRestoreSessionWithStoredCredentialsAsync()
    {
        try
        {
            var session = await _authenticationService.LoginWithStoredCredentialsAsync();
            if (session is null)
            {
                return false;
            }

            _session = session;
            IsAuthenticated = true;
            CurrentUser = session.Username;
            HasActiveLicense = LicenseEntitlement.IsActive(session.LicenseStatus);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets the account-related state to signed out but does not stop the agent. The tick handler
    /// stops it before calling this.
    /// </summary>
    private void SetSignedOutAfterExpiredSession()
    {
        _sessionRefreshTimer.Stop();
        _session = null;
        AllowAutoHideWhenReceiverOnline = false;
        IsAuthenticated = false;
        IsReceiverOnline = false;
        HasActiveLicense = false;
        CurrentUser = "Not signed in";
        ClearSessionTransferState();
    }

    /// <summary>
    /// Runs every minute on the UI thread. It skips the check while a refresh is in flight, while
    /// signed out, while the receiver is offline, or while any transfer is active, so a renewal
    /// never cuts into a transfer. If the session is still valid, only the license flag is updated.
    /// Otherwise it stops the agent, tries a stored-credential login, and restarts with the new
    /// session.
    /// </summary>
    private async void HandleSessionRefreshTick(object? sender, EventArgs e)
    {
        if (_isRefreshingSession || _session is null || !IsAuthenticated || !IsReceiverOnline || HasActiveTransfers)
        {
            return;
        }

        _isRefreshingSession = true;
        try
        {
            if (await _authenticationService.ValidateSessionAsync(_session))
            {
                HasActiveLicense = LicenseEntitlement.IsActive(_session.LicenseStatus);
                return;
            }

            _sessionRefreshTimer.Stop();
            await _receiverAgent.StopAsync();
            // Rechecks the session field even after a reported success, so the restart below never
            // receives a null session.
            if (!await TryRestoreSessionWithStoredCredentialsAsync() || _session is null)
            {
                SetSignedOutAfterExpiredSession();
                StatusTitle = "Sign in required";
                StatusDetail = "The receiver session expired and automatic sign-in failed. Sign in again to continue receiving.";
                return;
            }

            // HasActiveLicense was just set by TryRestoreSessionWithStoredCredentialsAsync from
            // the renewed session.
            if (!HasActiveLicense)
            {
                StatusTitle = "License required";
                StatusDetail = "The renewed account session does not currently have an active JALDEVIO license.";
                return;
            }

            await _receiverAgent.StartAsync(_session, _settings);
            ApplyStatus(_receiverAgent.Status);
            _sessionRefreshTimer.Start();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StatusTitle = "Receiver offline";
            StatusDetail = "The receiver could not renew its session automatically. It will retry when started again.";
        }
        finally
        {
            _isRefreshingSession = false;
        }
    }

    /// <summary>
    /// Stops the timer and detaches all handlers before disposing the agent, so late events cannot
    /// reach this view model during teardown.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _sessionRefreshTimer.Stop();
        _sessionRefreshTimer.Tick -= HandleSessionRefreshTick;
        _receiverAgent.StatusChanged -= HandleStatusChanged;
        _receiverAgent.DownloadSaved -= HandleDownloadSaved;
        _receiverAgent.TransferProgressChanged -= HandleTransferProgressChanged;
        _receiverAgent.ChatMessageReceived -= HandleChatMessageReceived;
        await _receiverAgent.DisposeAsync();
    }

    /// <summary>
    /// Applied directly without posting to the UI thread, unlike the other agent handlers.
    /// </summary>
    private void HandleStatusChanged(ReceiverStatus status)
    {
        ApplyStatus(status);
    }

    /// <summary>
    /// Posts to the UI thread, prunes expired dedupe entries, and then lists the file unless the
    /// same path was seen within the window. Example: a path reported at 0 s and again at 4 s is
    /// listed once. A third report at 12 s finds the entry pruned (12 s is over 10 s) and adds a
    /// new row.
    /// </summary>
    private void HandleDownloadSaved(string filePath)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var normalizedPath = Path.GetFullPath(filePath);
            var now = DateTime.UtcNow;
            var expiredPaths = new List<string>();

            // Expired keys are collected first, because a Dictionary cannot be modified while it
            // is being enumerated.
            foreach (var entry in _recentReceivedFiles)
            {
                if (now - entry.Value > ReceivedFileDedupeWindow)
                {
                    expiredPaths.Add(entry.Key);
                }
            }

            foreach (var expiredPath in expiredPaths)
            {
                _recentReceivedFiles.Remove(expiredPath);
            }

            if (_recentReceivedFiles.TryGetValue(normalizedPath, out var lastSeenUtc) &&
                now - lastSeenUtc <= ReceivedFileDedupeWindow)
            {
                // A duplicate report still removes any matching active transfer row, so the
                // progress list is cleared either way.
                RemoveCompletedActiveTransfer(normalizedPath);
                return;
            }

            RemoveCompletedActiveTransfer(normalizedPath);
            _recentReceivedFiles[normalizedPath] = now;
            // Inserted at index 0 so the newest file appears first.
            ReceivedFiles.Insert(0, ReceivedFileItem.FromPath(normalizedPath));
            OnPropertyChanged(nameof(HasReceivedFiles));
            OnPropertyChanged(nameof(ReceivedFileCountText));
            ClearReceivedFilesCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Matches rows by exact TransferId. A completed or canceled transfer removes its row, an
    /// unknown id inserts a new row at the top, and any other update changes the existing row in
    /// place.
    /// </summary>
    private void HandleTransferProgressChanged(ReceiverTransferProgress progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var existingTransfer = ActiveTransfers.FirstOrDefault(item => string.Equals(
                item.TransferId,
                progress.TransferId,
                StringComparison.Ordinal));

            if (progress.IsCompleted || progress.IsCanceled)
            {
                if (existingTransfer is not null)
                {
                    ActiveTransfers.Remove(existingTransfer);
                    OnActiveTransfersChanged();
                }

                return;
            }

            if (existingTransfer is null)
            {
                ActiveTransfers.Insert(0, ActiveTransferItem.FromProgress(progress, FormatFileSize));
                OnActiveTransfersChanged();
                return;
            }

            // An in-place update leaves the row count unchanged, so no count notification is
            // needed.
            existingTransfer.Apply(progress, FormatFileSize);
        });
    }

    private void HandleChatMessageReceived(ReceiverChatMessage message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ChatMessages.Add(ChatMessageItem.Incoming(message));
            ChatStatusText = $"New message from {message.SenderName}.";
            OnChatMessagesChanged();
        });
    }

    /// <summary>
    /// Compares full paths ignoring case, the same comparer the dedupe map uses. Only the first
    /// matching transfer row is removed.
    /// </summary>
    private void RemoveCompletedActiveTransfer(string normalizedPath)
    {
        var completedTransfer = ActiveTransfers.FirstOrDefault(item => string.Equals(
            Path.GetFullPath(item.FullPath),
            normalizedPath,
            StringComparison.OrdinalIgnoreCase));

        if (completedTransfer is null)
        {
            return;
        }

        ActiveTransfers.Remove(completedTransfer);
        OnActiveTransfersChanged();
    }

    private void ClearReceivedFiles()
    {
        ClearReceivedFilesCore();
    }

    private void ClearChatMessages()
    {
        ChatMessages.Clear();
        ChatStatusText = IsReceiverOnline ? "Chat is ready when a sender is connected to this receiver." : "Start the receiver to chat with the sender.";
        OnChatMessagesChanged();
    }

    /// <summary>
    /// Also clears the dedupe map, so a file saved again right after clearing is listed again
    /// instead of being suppressed for up to 10 seconds.
    /// </summary>
    private void ClearReceivedFilesCore()
    {
        ReceivedFiles.Clear();
        _recentReceivedFiles.Clear();
        OnPropertyChanged(nameof(HasReceivedFiles));
        OnPropertyChanged(nameof(ReceivedFileCountText));
        ClearReceivedFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Drops everything tied to one account's receiving session. It runs on login, logout and
    /// expiry, so data from one account is never shown under another.
    /// </summary>
    private void ClearSessionTransferState()
    {
        ClearReceivedFilesCore();
        ActiveTransfers.Clear();
        OnActiveTransfersChanged();
        ChatMessages.Clear();
        ChatMessageText = string.Empty;
        // Chooses the chat hint from the current online state, the same rule
        // OnIsReceiverOnlineChanged uses.
        ChatStatusText = IsReceiverOnline ? "Chat is ready when a sender is connected to this receiver." : "Start the receiver to chat with the sender.";
        OnChatMessagesChanged();
    }

    private void OnActiveTransfersChanged()
    {
        OnPropertyChanged(nameof(HasActiveTransfers));
        OnPropertyChanged(nameof(ActiveTransferCountText));
    }

    private void OnChatMessagesChanged()
    {
        OnPropertyChanged(nameof(HasChatMessages));
        OnPropertyChanged(nameof(ChatMessageCountText));
        ClearChatCommand.NotifyCanExecuteChanged();
    }

    private void OnTrustedSendersChanged()
    {
        OnPropertyChanged(nameof(HasTrustedSenders));
        OnPropertyChanged(nameof(TrustedSenderCountText));
    }

    /// <summary>
    /// Rebuilds the collection through Clear and Add. Each call raises CollectionChanged, and so
    /// also refreshes the sender count bindings.
    /// </summary>
    private void SortTrustedSenders()
    {
        var sorted = TrustedSenders
            .OrderBy(sender => sender.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TrustedSenders.Clear();
        foreach (var sender in sorted)
        {
            TrustedSenders.Add(sender);
        }
    }

    /// <summary>
    /// Copies the agent's status wholesale, including LastError, so any earlier error text is
    /// replaced by the agent's. A change to IsReceiverOnline also resets ChatStatusText through
    /// OnIsReceiverOnlineChanged.
    /// </summary>
    private void ApplyStatus(ReceiverStatus status)
    {
        IsReceiverOnline = status.IsReceiverOnline;
        HasActiveLicense = status.HasActiveLicense;
        StatusTitle = status.StateText;
        StatusDetail = status.DetailText;
        PublicIp = status.PublicIp;
        LastError = status.LastError;
    }

    /// <summary>
    /// Clamps negative sizes to 0 and divides by 1024 until the value is below 1024 or the unit
    /// reaches TB. Example: 500 gives "500 B" with no decimals, while 1536 gives 1.5 at index 1 and
    /// prints "1.5 KB". Formatting uses the current culture's decimal separator.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
        double size = Math.Max(0, bytes);
        var suffixIndex = 0;

        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return suffixIndex == 0
            ? $"{size:0} {suffixes[suffixIndex]}"
            : $"{size:0.0} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Uses the trimmed username, then the trimmed email, then the literal label when both are
    /// blank or whitespace.
    /// </summary>
    private static string GetTrustedSenderDisplayName(TrustedSenderInfo sender)
    {
        if (!string.IsNullOrWhiteSpace(sender.SenderUsername))
        {
            return sender.SenderUsername.Trim();
        }

        if (!string.IsNullOrWhiteSpace(sender.SenderEmail))
        {
            return sender.SenderEmail.Trim();
        }

        return "Trusted sender";
    }

    /// <summary>
    /// The generated hook runs only when the value actually changes. Every sign-in or sign-out
    /// returns to the receiver tab, and signing out also empties the trusted-sender list and lookup
    /// box.
    /// </summary>
    partial void OnIsAuthenticatedChanged(bool value)
    {
        SelectedTabIndex = 0;
        if (!value)
        {
            TrustedSenders.Clear();
            TrustedSenderLookup = string.Empty;
            TrustedSendersStatus = "Sign in to manage trusted senders.";
        }

        OnPropertyChanged(nameof(IsLoginVisible));
        OnPropertyChanged(nameof(IsCurrentUserVisible));
        OnPropertyChanged(nameof(CurrentUserLabel));
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsReceiverViewVisible));
        OnPropertyChanged(nameof(IsChatViewVisible));
        OnPropertyChanged(nameof(IsSettingsViewVisible));
    }

    partial void OnIsCheckingAuthenticationChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLoginVisible));
    }

    /// <summary>
    /// Replaces whatever chat status was shown, such as "Message sent.", whenever the receiver goes
    /// online or offline.
    /// </summary>
    partial void OnIsReceiverOnlineChanged(bool value)
    {
        ChatStatusText = value ? "Chat is ready when a sender is connected to this receiver." : "Start the receiver to chat with the sender.";
    }

    partial void OnCurrentUserChanged(string value)
    {
        OnPropertyChanged(nameof(IsCurrentUserVisible));
        OnPropertyChanged(nameof(CurrentUserLabel));
    }

    /// <summary>
    /// Two reports of the same path within this span count as one received file.
    /// </summary>
    private static readonly TimeSpan ReceivedFileDedupeWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Windows uses a single platform name whatever the architecture. Any other system maps to a
    /// macOS name by process architecture. CheckForUpdatesAsync returns early on Linux before this
    /// value is used.
    /// </summary>
    private static string UpdatePlatform => OperatingSystem.IsWindows()
        ? "windows"
        : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-x64";

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        UpdateStatus = "Checking for updates...";
        UpdateAvailable = false;
        try
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            {
                UpdateStatus = "Find Linux releases on product-site.example/p2p.";
                return;
            }
            var release = await UpdateClient.GetFromJsonAsync<DesktopRelease>($"{DownloadsRoot}/updates/receiver/{UpdatePlatform}.json");
            // A null manifest or an unparseable version is thrown on purpose, so it reaches the
            // same catch as network errors.
            if (!Version.TryParse(release?.LatestVersion, out var latestVersion))
            {
                throw new InvalidOperationException("Invalid release information.");
            }

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            UpdateAvailable = latestVersion > new Version(currentVersion.Major, currentVersion.Minor, currentVersion.Build);
            UpdateStatus = UpdateAvailable
                ? $"Version {latestVersion} is available."
                : "You have the latest version.";
        }
        catch
        {
            UpdateStatus = "Could not check for updates. Check your connection and try again.";
        }
    }

    /// <summary>
    /// Does nothing until a check has set UpdateAvailable. It opens the platform installer address
    /// through the shell, which normally hands it to the default browser. If launching fails, the
    /// status asks the user to download the update manually.
    /// </summary>
    [RelayCommand]
    private void DownloadUpdate()
    {
        if (!UpdateAvailable) return;
        var installerName = OperatingSystem.IsWindows() ? "setup.exe" : "installer.dmg";
        try
        {
            Process.Start(new ProcessStartInfo($"{DownloadsRoot}/receiver/{UpdatePlatform}/{installerName}") { UseShellExecute = true });
            UpdateStatus = "Download opened. Finish active transfers before installing the update.";
        }
        catch
        {
            UpdateStatus = "Open product-site.example/p2p to download the update.";
        }
    }
}
