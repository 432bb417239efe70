/*
 * Coordinates three receiving services behind one status object. The constructor subscribes to
 * their events, start and stop drive the services in a fixed order, and each event either updates
 * Status or is re-raised to this class's own subscribers. Every change to Status goes through
 * Update, which mutates the single shared ReceiverStatus, stamps the time and raises
 * StatusChanged. DisposeAsync detaches the handlers before disposing the services.
 */
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

public sealed class ReceiverAgent : IAsyncDisposable
{
    private readonly PublicIpService _publicIpService;
    private readonly BrowserReceiverService _browserReceiverService;
    private readonly GatewayInboxService _gatewayInboxService;
    private readonly IntakeReceiverService _intakeReceiverService;

    /// <summary>
    /// There is one instance for the agent's lifetime. StatusChanged passes this same object, so
    /// subscribers see later changes unless they copy it.
    /// </summary>
    public ReceiverStatus Status { get; } = new();

    public event Action<ReceiverStatus>? StatusChanged;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;
    public event Action<ReceiverChatMessage>? ChatMessageReceived;

    public ReceiverAgent(
        PublicIpService publicIpService,
        BrowserReceiverService browserReceiverService,
        GatewayInboxService gatewayInboxService,
        IntakeReceiverService intakeReceiverService)
    {
        _publicIpService = publicIpService;
        _browserReceiverService = browserReceiverService;
        _gatewayInboxService = gatewayInboxService;
        _intakeReceiverService = intakeReceiverService;

        // All three services report into the same OnStatusMessage and OnDownloadSaved handlers;
        // chat comes only from the browser service.
        _browserReceiverService.StatusMessage += OnStatusMessage;
        _browserReceiverService.DownloadSaved += OnDownloadSaved;
        _browserReceiverService.TransferProgressChanged += OnTransferProgressChanged;
        _browserReceiverService.ChatMessageReceived += OnChatMessageReceived;
        _gatewayInboxService.DiagnosticMessage += OnStatusMessage;
        _gatewayInboxService.DownloadSaved += OnDownloadSaved;
        _gatewayInboxService.TransferProgressChanged += OnTransferProgressChanged;
        _intakeReceiverService.DiagnosticMessage += OnStatusMessage;
        _intakeReceiverService.DownloadSaved += OnDownloadSaved;
        _intakeReceiverService.TransferProgressChanged += OnTransferProgressChanged;
    }

    public async Task StartAsync(
        AuthSession session,
        ReceiverAppSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Creating the download folder first means an invalid path throws before any status change
        // or service start.
        Directory.CreateDirectory(settings.DownloadDirectory);

        Update(status =>
        {
            status.IsAuthenticated = true;
            status.HasActiveLicense = LicenseEntitlement.IsActive(session.LicenseStatus);
            status.CurrentUserName = session.Username;
            status.DownloadDirectory = settings.DownloadDirectory;
            status.StateText = "Starting";
            status.DetailText = "Preparing secure background receiver.";
            status.LastError = string.Empty;
        });

        // An exception here, or from any later start call, propagates and leaves Status at
        // whatever the last Update set, such as Starting or Connecting.
        var ip = await _publicIpService.GetAsync(cancellationToken);
        Update(status =>
        {
            status.PublicIp = ip;
            status.StateText = "Connecting";
            status.DetailText = "Opening the secure desktop receiver engine.";
        });

        // The services start one after another. If the gateway start throws, the browser service
        // is already running and is not stopped here.
        await _browserReceiverService.StartAsync(session, settings, cancellationToken);
        await _gatewayInboxService.StartAsync(session, settings, cancellationToken);
        await _intakeReceiverService.StartAsync(settings, cancellationToken);
        Update(status =>
        {
            status.IsReceiverOnline = true;
            status.StateText = "Ready";
            // Intake takes precedence: when IntakeReceiverId is set, the text names all three
            // sources whatever DownloadGatewayUploads says.
            status.DetailText = settings.IntakeReceiverId.HasValue
                ? "Receiver is online and watching P2P transfers, Gateway uploads, and Intake deliveries."
                : settings.DownloadGatewayUploads
                ? "Receiver is online and watching P2P transfers plus Gateway uploads."
                : "Receiver is online and waiting for incoming P2P transfers.";
        });
    }

    public async Task StopAsync()
    {
        // The browser service is stopped last, after gateway and intake. An exception from any
        // stop skips the remaining stops and the status update.
        await _gatewayInboxService.StopAsync();
        await _intakeReceiverService.StopAsync();
        await _browserReceiverService.StopAsync();
        Update(status =>
        {
            status.IsReceiverOnline = false;
            status.StateText = "Stopped";
            status.DetailText = "Receiver is offline.";
        });
    }

    public Task SendChatMessageAsync(string content, CancellationToken cancellationToken = default)
    {
        return _browserReceiverService.SendChatMessageAsync(content, cancellationToken);
    }

    private void OnStatusMessage(string message)
    {
        // Messages that match any of these substrings are dropped entirely: they change neither
        // DetailText nor LastError.
        var isSilentRestartNoise = message.Contains("User-Initiated Abort", StringComparison.OrdinalIgnoreCase) ||
                                   message.Contains("Close called", StringComparison.OrdinalIgnoreCase) ||
                                   message.Contains("RTCErrorEvent", StringComparison.OrdinalIgnoreCase);

        // Matching is a case-insensitive substring search. Because && binds tighter than ||, the
        // two "Failed to load resource"/"status of 401" checks form one pair, and so do the final
        // /receiver/start and net::ERR_FAILED checks. Every other term drops a message on its own,
        // for example any text containing "Failed to fetch".
        var isExpectedLocalWarmupNoise = message.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
                                         message.Contains("Permission was denied for this request to access", StringComparison.OrdinalIgnoreCase) ||
                                         message.Contains("Access to fetch at 'http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
                                         message.Contains("ICE server request failed", StringComparison.OrdinalIgnoreCase) ||
                                         message.Contains("continuing with built-in STUN servers", StringComparison.OrdinalIgnoreCase) ||
                                         message.Contains("Could not load ICE servers", StringComparison.OrdinalIgnoreCase) ||
                                         (message.Contains("Failed to load resource", StringComparison.OrdinalIgnoreCase) &&
                                          message.Contains("status of 401", StringComparison.OrdinalIgnoreCase)) ||
                                          message.Contains("falling back to buffered mode", StringComparison.OrdinalIgnoreCase) ||
                                          message.Contains("Bridge start failed", StringComparison.OrdinalIgnoreCase) ||
                                          message.Contains("Failed to fetch", StringComparison.OrdinalIgnoreCase) ||
                                          message.Contains("Failed to load resource: net::ERR_FAILED", StringComparison.OrdinalIgnoreCase) ||
                                          message.Contains("/receiver/start", StringComparison.OrdinalIgnoreCase) &&
                                          message.Contains("net::ERR_FAILED", StringComparison.OrdinalIgnoreCase);

        if (isSilentRestartNoise || isExpectedLocalWarmupNoise)
        {
            return;
        }

        Update(status =>
        {
            status.DetailText = message;
            // Every message that survives becomes DetailText. Only one containing failed, error or
            // "HTTP " is also kept as LastError: "Upload HTTP 500" sets both, while "Connected"
            // replaces DetailText and leaves the previous LastError in place.
            if (!string.IsNullOrWhiteSpace(message) &&
                (message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("HTTP ", StringComparison.OrdinalIgnoreCase)))
            {
                status.LastError = message;
            }
        });
    }

    private void OnDownloadSaved(string filePath)
    {
        // Subscribers hear of the file before the status update. The message names the download
        // folder recorded by StartAsync, not the file's own directory, so C:\in\a.zip reports
        // "Saved a.zip to" that folder.
        DownloadSaved?.Invoke(filePath);
        Update(status =>
        {
            status.DetailText = $"Saved {Path.GetFileName(filePath)} to {status.DownloadDirectory}.";
            status.LastError = string.Empty;
        });
    }

    private void OnTransferProgressChanged(ReceiverTransferProgress progress)
    {
        // Progress and chat are passed through unchanged and never touch Status.
        TransferProgressChanged?.Invoke(progress);
    }

    private void OnChatMessageReceived(ReceiverChatMessage message)
    {
        ChatMessageReceived?.Invoke(message);
    }

    private void Update(Action<ReceiverStatus> apply)
    {
        apply(Status);
        // The timestamp is set after apply, so it covers every change apply made. Subscribers run
        // synchronously before Update returns.
        Status.UpdatedAtUtc = DateTimeOffset.UtcNow;
        StatusChanged?.Invoke(Status);
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so events raised while the services shut down no longer
        // update Status or reach this agent's subscribers.
        _browserReceiverService.StatusMessage -= OnStatusMessage;
        _browserReceiverService.DownloadSaved -= OnDownloadSaved;
        _browserReceiverService.TransferProgressChanged -= OnTransferProgressChanged;
        _browserReceiverService.ChatMessageReceived -= OnChatMessageReceived;
        _gatewayInboxService.DiagnosticMessage -= OnStatusMessage;
        _gatewayInboxService.DownloadSaved -= OnDownloadSaved;
        _gatewayInboxService.TransferProgressChanged -= OnTransferProgressChanged;
        _intakeReceiverService.DiagnosticMessage -= OnStatusMessage;
        _intakeReceiverService.DownloadSaved -= OnDownloadSaved;
        _intakeReceiverService.TransferProgressChanged -= OnTransferProgressChanged;
        // Services are disposed in the same order StopAsync uses, and Status is not updated here.
        await _gatewayInboxService.DisposeAsync();
        await _intakeReceiverService.DisposeAsync();
        await _browserReceiverService.DisposeAsync();
    }
}
