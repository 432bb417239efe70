using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

// SKELETON: to be written.
public sealed class LocalDownloadBridgeService : IAsyncDisposable
{
    public event Action<string>? DownloadSaved;
    public event Action<string>? StatusMessage;
    public event Action<string>? DiagnosticMessage;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;
    public event Action<ReceiverChatMessage>? ChatMessageReceived;

    public Task<DesktopReceiverBridgeInfo> StartAsync(string downloadDirectory, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task StopAsync() => Task.CompletedTask;

    public async ValueTask DisposeAsync() => await StopAsync();
}
