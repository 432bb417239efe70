/*
 * Builds the receiver's services once at desktop start-up and hands them to the main window's view
 * model. It also hides and restores the window, and runs the explicit exit. CreateApiOptions turns
 * an optional root URL from the environment into service endpoints. Compose builds every service
 * over one shared HttpClient and AppPaths, and CreateViewModel passes them all to
 * MainWindowViewModel. The tray and menu handlers lead to ShowMainWindow and ExitAsync, and
 * ExitAsync stops the view model before asking the lifetime to shut down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZendeLia.Receiver.App.ViewModels;
using ZendeLia.Receiver.App.Views;
using ZendeLia.Receiver.Core.Models;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.App;

/// <summary>
/// The services the receiver runs on, joined as the app joins them; one IntakeReceiverService is
/// shared by the agent and the view model.
/// </summary>
public sealed record ReceiverServices(
    JsonSettingsStore SettingsStore,
    AuthenticationService Authentication,
    P2PTrustedSendersService TrustedSenders,
    WindowsStartupService StartupService,
    ReceiverAgent Agent,
    IntakeReceiverService IntakeReceiver)
{
    /// <summary>
    /// Builds a new view model over the same service instances on each call; start-up calls it
    /// once.
    /// </summary>
    public MainWindowViewModel CreateViewModel()
    {
        return new MainWindowViewModel(SettingsStore, Authentication, TrustedSenders, StartupService, Agent, IntakeReceiver);
    }
}

public partial class App : Application
{
    /// <summary>
    /// Points the API, frontend, backend and signaling URLs at another server, such as the
    /// stand-in on this machine; unset, the defaults stay.
    /// </summary>
    public const string ServiceUrlVariable = "ZENDELIA_SERVICE_URL";

    private MainWindow? _mainWindow;
    private MainWindowViewModel? _viewModel;

    public static bool IsMacOS => OperatingSystem.IsMacOS();

    /// <summary>
    /// Stays false until ExitAsync sets it, before the receiver stops; only App can change it.
    /// </summary>
    public bool CanCloseMainWindow { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The environment variable is read once per launch, and this one HttpClient is shared
            // by every service Compose builds.
            var services = Compose(new AppPaths(), CreateApiOptions(Environment.GetEnvironmentVariable(ServiceUrlVariable)), new HttpClient());
            _viewModel = services.CreateViewModel();
            _mainWindow = new MainWindow { DataContext = _viewModel };
            // Only the classic desktop lifetime gets services and a window; under any other
            // lifetime both fields stay null and the window methods return early.
            desktop.MainWindow = _mainWindow;
        }

        base.OnFrameworkInitializationCompleted();
    }

    public static ApiOptions CreateApiOptions(string? serviceUrl)
    {
        if (string.IsNullOrWhiteSpace(serviceUrl))
        {
            return new ApiOptions();
        }

        // Trailing slashes are removed, so a root with or without them yields the same URLs: root
        // + "/api/", the root itself for both P2P URLs, and root + "/signaling".
        var root = serviceUrl.Trim().TrimEnd('/');
        // The socket scheme follows the root: https becomes wss, and anything else, http included,
        // becomes ws, with host, port and path kept.
        var signaling = new UriBuilder(root + "/signaling") { Scheme = root.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws" };
        return new ApiOptions
        {
            ApiBaseUrl = root + "/api/",
            P2PFrontendUrl = root,
            P2PBackendBaseUrl = root,
            SignalingWebSocketUrl = signaling.Uri.ToString()
        };
    }

    /// <summary>
    /// Each dependency is built before the services that take it: the trusted-senders service goes
    /// into the Gateway inbox, and the same HttpClient, options and AppPaths reach every service
    /// that uses them.
    /// </summary>
    public static ReceiverServices Compose(AppPaths paths, ApiOptions options, HttpClient httpClient)
    {
        var authentication = new AuthenticationService(httpClient, options, new ProtectedTokenStore(paths), new ProtectedCredentialStore(paths));
        var trustedSenders = new P2PTrustedSendersService(httpClient, options);
        var intakeReceiver = new IntakeReceiverService(httpClient, options, new ProtectedIntakeKeyStore(paths), new SignalingPresenceService());
        var agent = new ReceiverAgent(
            new PublicIpService(httpClient, options),
            new BrowserReceiverService(options, new LocalDownloadBridgeService()),
            new GatewayInboxService(httpClient, options, trustedSenders),
            intakeReceiver);
        return new ReceiverServices(new JsonSettingsStore(paths), authentication, trustedSenders, new WindowsStartupService(), agent, intakeReceiver);
    }

    /// <summary>
    /// Lets the window close, stops the receiver, then ends the app.
    /// </summary>
    public async Task ExitAsync()
    {
        CanCloseMainWindow = true;
        // Under a non-desktop lifetime there is no view model to stop and the cast below yields
        // null, so only the flag changes.
        if (_viewModel is not null)
        {
            await _viewModel.ShutdownAsync();
        }

        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>
    /// macOS keeps the window in the Dock, minimized; elsewhere it hides and the tray icon brings it
    /// back.
    /// </summary>
    public void HideMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        if (IsMacOS)
        {
            _mainWindow.WindowState = WindowState.Minimized;
            return;
        }

        _mainWindow.Hide();
    }

    /// <summary>
    /// Show alone would leave a minimized window minimized; setting Normal undoes the macOS hide,
    /// and Activate brings the window to the front.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void TrayIcon_Clicked(object? sender, EventArgs e) => ShowMainWindow();

    private void Open_Click(object? sender, EventArgs e) => ShowMainWindow();

    private async void Exit_Click(object? sender, EventArgs e) => await ExitAsync();
}
