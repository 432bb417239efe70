using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

// SKELETON: to be written.
public sealed class IntakeReceiverService : IAsyncDisposable
{
    public IntakeReceiverService(HttpClient httpClient, ApiOptions options, ProtectedIntakeKeyStore keyStore, SignalingPresenceService presenceService)
    {
    }

    public event Action<string>? DiagnosticMessage;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;

    public Task<IntakeReceiverPairingResult> PairAsync(string pairingToken, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task StartAsync(ReceiverAppSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    public async ValueTask DisposeAsync() => await StopAsync();
}
