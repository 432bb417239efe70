/*
 * Registers this machine's public key with the backend through PairAsync. Each StartAsync with
 * paired settings then opens a signaling connection under the device token and runs a background
 * loop that fetches, decrypts, saves and acknowledges pending deliveries. Signaling messages only
 * nudge that loop through a one-slot channel, and the loop does all the HTTP work, one check for
 * each item it reads. StopAsync closes signaling, cancels and awaits the loop, and drops the
 * channel. PairAsync goes through the key store's EnsureAsync, while StartAsync only calls
 * LoadAsync.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Pairs this machine as an Intake receiver and, while the receiver runs, reports presence on the
/// signaling socket and saves each Intake delivery, decrypted with the stored key pair. Pending
/// deliveries are taken at start and again whenever a signaling message arrives. A delivery that
/// does not decrypt is not saved and not marked taken: it stays pending at the service, and it is
/// reported once and then skipped until the receiver starts again.
/// </summary>
public sealed class IntakeReceiverService : IAsyncDisposable
{
    private const string PairPath = "/api/intake/receivers/pair";
    private const string DeliveriesPath = "/api/intake/receiver/deliveries";

    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;
    private readonly ProtectedIntakeKeyStore _keyStore;
    private readonly SignalingPresenceService _presenceService;
    /// <summary>
    /// _checkRequests, _watchCts and _watchTask are set by StartAsync and cleared together by
    /// StopAsync; a null channel means no loop is listening.
    /// </summary>
    private Channel<bool>? _checkRequests;
    private CancellationTokenSource? _watchCts;
    private Task? _watchTask;

    public IntakeReceiverService(HttpClient httpClient, ApiOptions options, ProtectedIntakeKeyStore keyStore, SignalingPresenceService presenceService)
    {
        _httpClient = httpClient;
        _options = options;
        _keyStore = keyStore;
        _presenceService = presenceService;
        // Subscribed once for the service's whole life rather than on each start; DisposeAsync
        // unsubscribes.
        _presenceService.MessageReceived += OnSignalingMessage;
    }

    public event Action<string>? DiagnosticMessage;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;

    /// <summary>
    /// Sends the one-time pairing token with this machine's public key; needs no sign-in. The
    /// result carries the fingerprint of the key this machine holds.
    /// </summary>
    public async Task<IntakeReceiverPairingResult> PairAsync(string pairingToken, CancellationToken cancellationToken = default)
    {
        var keyPair = await _keyStore.EnsureAsync(cancellationToken);
        // No bearer header is sent: the one-time pairing token in the body is the only credential,
        // so ApiRequests.Create is not used.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.P2PBackendBaseUrl), PairPath))
        {
            Content = JsonContent.Create(
                new { pairingToken, publicKeyJwk = keyPair.PublicKeyJwk, keyFingerprint = keyPair.KeyFingerprint },
                options: ApiRequests.JsonOptions)
        };
        using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
        var paired = await response.Content.ReadFromJsonAsync<IntakeReceiverPairingResult>(ApiRequests.JsonOptions, cancellationToken);
        // A missing body, an empty receiver id or a blank device token all count as a failed
        // pairing.
        if (paired is null || paired.ReceiverId == Guid.Empty || string.IsNullOrWhiteSpace(paired.DeviceToken))
        {
            throw new InvalidOperationException("The service did not return an Intake receiver.");
        }

        // A new result is built so the fingerprint is always the local key's, whatever the service
        // echoed, and a blank display name reads "this receiver".
        return new IntakeReceiverPairingResult
        {
            ReceiverId = paired.ReceiverId,
            DeviceToken = paired.DeviceToken,
            DisplayName = string.IsNullOrWhiteSpace(paired.DisplayName) ? "this receiver" : paired.DisplayName,
            KeyFingerprint = keyPair.KeyFingerprint
        };
    }

    /// <summary>
    /// Does nothing while unpaired. A signaling connection that fails is reported, and the
    /// deliveries already pending are still taken.
    /// </summary>
    public async Task StartAsync(ReceiverAppSettings settings, CancellationToken cancellationToken = default)
    {
        await StopAsync();
        var deviceToken = settings.IntakeReceiverDeviceToken;
        // A missing id or a blank device token counts as unpaired; any earlier loop has already
        // been stopped by this point.
        if (!settings.IntakeReceiverId.HasValue || string.IsNullOrWhiteSpace(deviceToken))
        {
            return;
        }

        // Loaded, never created: a new key could not decrypt anything sent to the paired one.
        var keyPair = await _keyStore.LoadAsync(cancellationToken);
        // A stored fingerprint that differs from the loaded key's means the key here is not the
        // paired one; a blank stored fingerprint skips the check.
        if (keyPair is null ||
            (!string.IsNullOrWhiteSpace(settings.IntakeReceiverKeyFingerprint) && settings.IntakeReceiverKeyFingerprint != keyPair.KeyFingerprint))
        {
            DiagnosticMessage?.Invoke("Intake receiver start failed: the paired key is not on this machine. Pair with Intake again.");
            return;
        }

        // One waiting request is enough: messages arriving during a check ask for one more check.
        _checkRequests = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
        // The first check is queued up front, so pending deliveries are fetched as soon as the
        // loop starts, before any signaling message arrives.
        _checkRequests.Writer.TryWrite(true);
        _watchCts = new CancellationTokenSource();
        var token = _watchCts.Token;
        try
        {
            // Only cancellation escapes the catch below. In that case StartAsync throws with
            // _watchCts already set, so a later StopAsync still disposes it.
            await _presenceService.ConnectAsync(SignalingUri(deviceToken), token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            DiagnosticMessage?.Invoke($"Intake signaling connection failed: {exception.Message}");
        }

        // The reader is copied to a local so the loop keeps its own channel after StopAsync clears
        // the field.
        var checkRequests = _checkRequests.Reader;
        _watchTask = Task.Run(() => WatchAsync(checkRequests, deviceToken, settings.DownloadDirectory, keyPair, token), token);
    }

    public async Task StopAsync()
    {
        if (_watchCts is null)
        {
            return;
        }

        // The signaling socket closes before the watch token is cancelled: that token is linked
        // into the pending receive, and cancelling it would abort the socket.
        await _presenceService.DisconnectAsync();
        _watchCts.Cancel();
        try
        {
            // Cancelling ends ReadAllAsync and any HTTP call in flight. Awaiting lets
            // DownloadFiles delete a partial file before StopAsync returns.
            await (_watchTask ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
        }

        _watchCts.Dispose();
        _watchCts = null;
        _watchTask = null;
        // With the field null, OnSignalingMessage writes nowhere, so messages after a stop start
        // no check.
        _checkRequests = null;
    }

    private void OnSignalingMessage(string message)
    {
        // A write to a full channel is dropped, so three messages arriving during one check cause
        // just one further check.
        _checkRequests?.Writer.TryWrite(true);
    }

    private Uri SignalingUri(string deviceToken)
    {
        var builder = new UriBuilder(_options.SignalingWebSocketUrl);
        var query = $"deviceToken={Uri.EscapeDataString(deviceToken)}";
        // A query already on the configured URL is kept and the escaped token appended, so "?v=1"
        // becomes "v=1&deviceToken=…". UriBuilder.Query includes its leading "?", hence the
        // TrimStart.
        builder.Query = string.IsNullOrEmpty(builder.Query) ? query : $"{builder.Query.TrimStart('?')}&{query}";
        return builder.Uri;
    }

    private async Task WatchAsync(ChannelReader<bool> checkRequests, string deviceToken, string downloadDirectory, IntakeReceiverKeyPair keyPair, CancellationToken cancellationToken)
    {
        // refused is shared with TakeAsync, which adds to it; the filter below then skips those
        // ids in every later check of this loop.
        var refused = new HashSet<string>();
        // Each item read means one check, and its bool value is unused; cancellation ends the
        // enumeration by throwing OperationCanceledException.
        await foreach (var _ in checkRequests.ReadAllAsync(cancellationToken))
        {
            // Any failure other than cancellation, including one while downloading or
            // acknowledging a single delivery, is reported and ends that check. The remaining
            // deliveries wait for the next signaling message, as nothing polls on a timer.
            try
            {
                // Authenticated with the device token from pairing, not a user session token.
                using var request = ApiRequests.Create(HttpMethod.Get, _options.P2PBackendBaseUrl, DeliveriesPath, deviceToken);
                using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
                var deliveries = await response.Content.ReadFromJsonAsync<List<IntakeDelivery>>(ApiRequests.JsonOptions, cancellationToken) ?? [];
                foreach (var delivery in deliveries.Where(delivery => !refused.Contains(delivery.Id)))
                {
                    await TakeAsync(delivery, deviceToken, downloadDirectory, keyPair, refused, cancellationToken);
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                DiagnosticMessage?.Invoke($"Intake delivery check failed: {exception.Message}");
            }
        }
    }

    private async Task TakeAsync(IntakeDelivery delivery, string deviceToken, string downloadDirectory, IntakeReceiverKeyPair keyPair, HashSet<string> refused, CancellationToken cancellationToken)
    {
        var deliveryPath = $"{DeliveriesPath}/{Uri.EscapeDataString(delivery.Id)}";
        byte[] encryptedBytes;
        using (var request = ApiRequests.Create(HttpMethod.Get, _options.P2PBackendBaseUrl, $"{deliveryPath}/content", deviceToken))
        using (var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken))
        {
            // The whole encrypted body is buffered, since Decrypt takes the complete ciphertext as
            // one byte array.
            encryptedBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        byte[] fileBytes;
        try
        {
            fileBytes = IntakeReceiverCrypto.Decrypt(encryptedBytes, delivery.EncryptionMetadata, delivery.WrapMetadata, delivery.WrappedFileKey, keyPair);
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidOperationException or FormatException or JsonException)
        {
            // Only these exception types mark a delivery as refused; any other error from Decrypt
            // reaches WatchAsync and is reported as a failed check.
            refused.Add(delivery.Id);
            DiagnosticMessage?.Invoke($"Intake delivery {delivery.FileName} was not saved: it failed to decrypt ({exception.Message}). It stays pending at the service.");
            return;
        }

        string savedPath;
        using (var content = new MemoryStream(fileBytes, writable: false))
        {
            // The file is already whole in memory, so the progress total is exact; the "intake-"
            // prefix keeps these rows apart from the Gateway ones.
            savedPath = await DownloadFiles.SaveAsync(content, downloadDirectory, delivery.FileName, $"intake-{delivery.Id}", fileBytes.Length, TransferProgressChanged, cancellationToken);
        }

        // A delivery is marked taken only after it is saved, so a save failure leaves it pending
        // for a later check.
        using (var request = ApiRequests.Create(HttpMethod.Post, _options.P2PBackendBaseUrl, $"{deliveryPath}/taken", deviceToken))
        using (await ApiRequests.SendAsync(_httpClient, request, cancellationToken))
        {
        }

        // Raised only after both the save and the taken POST succeeded.
        DownloadSaved?.Invoke(savedPath);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed before stopping, so no signaling message reaches this instance once it is
        // disposed.
        _presenceService.MessageReceived -= OnSignalingMessage;
        await StopAsync();
    }

    /// <summary>
    /// One pending delivery as the service lists it; the three metadata strings go unchanged to
    /// IntakeReceiverCrypto.Decrypt.
    /// </summary>
    private sealed class IntakeDelivery
    {
        public string Id { get; set; } = string.Empty;
        public string FileName { get; set; } = "intake-delivery.bin";
        public string EncryptionMetadata { get; set; } = string.Empty;
        public string WrapMetadata { get; set; } = string.Empty;
        public string WrappedFileKey { get; set; } = string.Empty;
    }
}
