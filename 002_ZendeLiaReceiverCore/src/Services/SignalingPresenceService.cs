using System.Net.WebSockets;
using System.Text;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Holds one WebSocket and raises each complete text message to subscribers from a background
/// receive loop.
/// </summary>
public sealed class SignalingPresenceService : IAsyncDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoopTask;

    public event Action<string>? MessageReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri websocketUri, CancellationToken cancellationToken)
    {
        // Reconnecting always tears down the previous socket and loop first, so at most one loop
        // reads at a time.
        await DisconnectAsync();

        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(websocketUri, cancellationToken);
        // The loop token is linked to the caller's token, so cancelling the connect token also
        // stops receiving.
        _receiveLoopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(_receiveLoopCts.Token), _receiveLoopCts.Token);
    }

    public async Task DisconnectAsync()
    {
        try
        {
            _receiveLoopCts?.Cancel();
            if (_socket is { State: WebSocketState.Open })
            {
                // CancellationToken.None lets the close handshake run even though the loop token
                // was just cancelled.
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Receiver stopped", CancellationToken.None);
            }
        }
        catch
        {
        }
        finally
        {
            _socket?.Dispose();
            _socket = null;
            _receiveLoopCts?.Dispose();
            _receiveLoopCts = null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        if (_socket is null)
        {
            return;
        }

        // Messages longer than 8192 bytes arrive in several frames and are joined until
        // EndOfMessage.
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested && _socket.State == WebSocketState.Open)
        {
            var builder = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends the loop without raising any message, including a
                    // partially built one.
                    return;
                }

                // Decoding each chunk separately can split a multi-byte UTF-8 character that
                // straddles a chunk boundary.
                builder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            while (!result.EndOfMessage);

            if (builder.Length > 0)
            {
                MessageReceived?.Invoke(builder.ToString());
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }
}
