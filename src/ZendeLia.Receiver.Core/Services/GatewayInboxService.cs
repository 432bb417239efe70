/*
 * Runs one background polling loop per start. Every five seconds the loop lists the account's
 * inbox, saves each eligible upload through DownloadFiles and then deletes it from the inbox.
 * StartAsync stops any earlier loop first and launches WatchAsync under its own cancellation
 * source; StopAsync cancels the loop and waits for it. Progress events pass straight through from
 * DownloadFiles, and a failed round becomes a diagnostic message instead of ending the loop.
 */
using System.Net.Http.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// While the receiver runs, watches the signed-in account's Gateway inbox and downloads each upload
/// into the download folder, then marks it taken. With trusted-only on, uploads from anyone outside
/// the trusted senders read at start stay in the inbox.
/// </summary>
public sealed class GatewayInboxService : IAsyncDisposable
{
    private const string InboxPath = "/api/gateway/inbox";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;
    private readonly P2PTrustedSendersService _trustedSendersService;
    /// <summary>
    /// _watchCts and _watchTask are set together by StartAsync and cleared together by StopAsync; a
    /// null _watchCts means no loop is running.
    /// </summary>
    private CancellationTokenSource? _watchCts;
    private Task? _watchTask;

    public GatewayInboxService(HttpClient httpClient, ApiOptions options, P2PTrustedSendersService trustedSendersService)
    {
        _httpClient = httpClient;
        _options = options;
        _trustedSendersService = trustedSendersService;
    }

    public event Action<string>? DiagnosticMessage;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;

    public async Task StartAsync(AuthSession session, ReceiverAppSettings settings, CancellationToken cancellationToken = default)
    {
        // Stopping first means repeated starts never leave two loops polling, and a start with
        // Gateway downloads turned off leaves none running.
        await StopAsync();
        if (!settings.DownloadGatewayUploads)
        {
            return;
        }

        // null accepts every upload, while a list accepts only matching senders, so an empty list
        // accepts none. If the fetch throws, StartAsync throws with no loop running.
        var trustedSenders = settings.AcceptOnlyTrustedSenders
            ? await _trustedSendersService.GetTrustedSendersAsync(session, cancellationToken)
            : null;
        _watchCts = new CancellationTokenSource();
        var token = _watchCts.Token;
        // The loop runs on its own token, not the caller's, so it outlives StartAsync and ends
        // only through StopAsync.
        _watchTask = Task.Run(() => WatchAsync(session, settings.DownloadDirectory, trustedSenders, token), token);
    }

    public async Task StopAsync()
    {
        if (_watchCts is null)
        {
            return;
        }

        _watchCts.Cancel();
        try
        {
            // Awaiting lets a download in progress unwind, with DownloadFiles deleting its partial
            // file, before the source is disposed; the cancellation it ends with is swallowed.
            await (_watchTask ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
        }

        _watchCts.Dispose();
        _watchCts = null;
        _watchTask = null;
    }

    private async Task WatchAsync(AuthSession session, string downloadDirectory, IReadOnlyList<TrustedSenderInfo>? trustedSenders, CancellationToken cancellationToken)
    {
        // Each untrusted upload is reported once, not on every check.
        var reportedUntrusted = new HashSet<string>();
        while (!cancellationToken.IsCancellationRequested)
        {
            // The filter below lets cancellation from StopAsync escape and end the loop. Any other
            // failure, including one while downloading a single upload, is reported and skips the
            // rest of that round until the next poll.
            try
            {
                using var request = ApiRequests.Create(HttpMethod.Get, _options.P2PBackendBaseUrl, InboxPath, session.Token);
                using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
                // A null body counts as an empty inbox.
                var uploads = await response.Content.ReadFromJsonAsync<List<GatewayUpload>>(ApiRequests.JsonOptions, cancellationToken) ?? [];
                foreach (var upload in uploads)
                {
                    if (trustedSenders is not null && !IsTrusted(upload, trustedSenders))
                    {
                        // reportedUntrusted lives only as long as this loop, so after a restart
                        // the waiting uploads are reported again.
                        if (reportedUntrusted.Add(upload.Id))
                        {
                            DiagnosticMessage?.Invoke($"Gateway upload {upload.FileName} from {upload.SenderUsername} waits in the inbox: the sender is not trusted.");
                        }

                        continue;
                    }

                    await DownloadAsync(session, upload, downloadDirectory, cancellationToken);
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                DiagnosticMessage?.Invoke($"Gateway inbox check failed: {exception.Message}");
            }

            // The wait follows every round, successful or not, so a failing server is asked once
            // per five seconds; the delay also throws on cancellation, ending the loop.
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    private async Task DownloadAsync(AuthSession session, GatewayUpload upload, string downloadDirectory, CancellationToken cancellationToken)
    {
        // Escaping keeps an id that contains "/" or "?" inside one path segment.
        var uploadPath = $"{InboxPath}/{Uri.EscapeDataString(upload.Id)}";
        string savedPath;
        using (var request = ApiRequests.Create(HttpMethod.Get, _options.P2PBackendBaseUrl, $"{uploadPath}/content", session.Token))
        using (var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken))
        await using (var content = await response.Content.ReadAsStreamAsync(cancellationToken))
        {
            // The "gateway-" prefix keeps these progress rows apart from the "intake-" ones, and
            // the size the upload announces becomes the total.
            savedPath = await DownloadFiles.SaveAsync(content, downloadDirectory, upload.FileName, $"gateway-{upload.Id}", upload.Size, TransferProgressChanged, cancellationToken);
        }

        // Deletion follows the save, so an upload whose download fails stays in the inbox and is
        // tried again on the next poll.
        using (var request = ApiRequests.Create(HttpMethod.Delete, _options.P2PBackendBaseUrl, uploadPath, session.Token))
        using (await ApiRequests.SendAsync(_httpClient, request, cancellationToken))
        {
        }

        // Raised only after both the save and the delete succeeded.
        DownloadSaved?.Invoke(savedPath);
    }

    /// <summary>
    /// An upload is trusted when its username or its email matches any one trusted sender.
    /// </summary>
    private static bool IsTrusted(GatewayUpload upload, IReadOnlyList<TrustedSenderInfo> trustedSenders)
    {
        return trustedSenders.Any(sender =>
            Matches(sender.SenderUsername, upload.SenderUsername) || Matches(sender.SenderEmail, upload.SenderEmail));
    }

    private static bool Matches(string? trusted, string? actual)
    {
        // Both sides are trimmed and case is ignored; a blank trusted value never matches, so a
        // missing username on both sides does not count as a match.
        return !string.IsNullOrWhiteSpace(trusted)
            && string.Equals(trusted.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// One inbox entry as read with the web JSON options; the FileName default applies when the
    /// entry has no fileName property.
    /// </summary>
    private sealed class GatewayUpload
    {
        public string Id { get; set; } = string.Empty;
        public string FileName { get; set; } = "gateway-upload.bin";
        public long Size { get; set; }
        public string? SenderUsername { get; set; }
        public string? SenderEmail { get; set; }
    }
}
