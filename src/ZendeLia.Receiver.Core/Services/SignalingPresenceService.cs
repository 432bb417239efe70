/*
 * Holds at most one client WebSocket and turns its incoming traffic into MessageReceived events,
 * each carrying one whole message decoded as UTF-8. ConnectAsync first tears down any earlier
 * connection, then opens a new socket and starts a background receive loop. DisconnectAsync closes
 * the socket, stops the loop and waits for it, then resets all three fields, so the object can
 * connect again afterwards.
 */
using System.Net.WebSockets;
using System.Text;

namespace ZendeLia.Receiver.Core.Services;

public sealed class SignalingPresenceService : IAsyncDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoopTask;

    public event Action<string>? MessageReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri websocketUri, CancellationToken cancellationToken)
    {
        await DisconnectAsync();

        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(websocketUri, cancellationToken);
        // The loop token is linked to the caller's token, so cancelling the token passed to
        // ConnectAsync also stops the loop.
        _receiveLoopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(_receiveLoopCts.Token), _receiveLoopCts.Token);
    }

    public async Task DisconnectAsync()
    {
        try
        {
            // The close handshake runs before the loop token is cancelled: cancelling the pending
            // receive would abort the socket.
            if (_socket is { State: WebSocketState.Open })
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Receiver stopped", CancellationToken.None);
            }

            // Cancellation makes the pending receive throw. That exception, like any close error,
            // is swallowed by the empty catch, and the cleanup in finally still runs.
            _receiveLoopCts?.Cancel();
            // The loop has ended before the socket field is cleared or replaced.
            await (_receiveLoopTask ?? Task.CompletedTask);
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
            _receiveLoopTask = null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        if (_socket is null)
        {
            return;
        }

        // Frames are read in 8192-byte chunks and accumulated, so messages longer than the buffer
        // are still delivered whole.
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested && _socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                // A close frame ends the loop without raising an event. Binary messages are not
                // told apart from text and are decoded as UTF-8 too.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                // The bytes are decoded once the message is whole, so a multi-byte UTF-8 character
                // that straddles a chunk boundary stays intact.
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (message.Length > 0)
            {
                // GetBuffer avoids a copy, and the explicit length limits decoding to the bytes
                // actually written, because the underlying array can be larger. Empty messages are
                // skipped.
                MessageReceived?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }
}
