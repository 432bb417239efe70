/*
 * Hosts a minimal ASP.NET Core app on the loopback interface, through which a page sends P2P
 * transfers and chat messages that become local files and events. A transfer goes from start,
 * through data (WebSocket frames on /receiver/stream or POST bodies on /receiver/chunk, in any
 * mix), to complete or cancel. Each open transfer keeps its FileStream, byte count and closed flag
 * under its own SemaphoreSlim, while _gate guards the table of open transfers and the set of
 * completed ids. Completing keeps the file and raises DownloadSaved; cancelling, replacing or
 * stopping deletes it.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// The local HTTP bridge the receiver page writes incoming P2P files to: it listens on 127.0.0.1
/// on a free port and saves each transfer under the download folder. Every request but the health
/// check must carry the random secret as the <c>secret</c> query parameter.
/// </summary>
public sealed class LocalDownloadBridgeService : IAsyncDisposable
{
    /// <summary>
    /// 256 KiB is the buffer for both WebSocket receives and chunk-body reads, so one read appends
    /// at most this much.
    /// </summary>
    private const int StreamBufferBytes = 256 * 1024;

    /// <summary>
    /// _gate covers only _transfers and _completedTransferIds; file writes happen outside it, under
    /// each transfer's own Lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Transfer> _transfers = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids completed since the last start; StopAsync clears it, and a new Start with the
    /// same id removes that id.
    /// </summary>
    private readonly HashSet<string> _completedTransferIds = new(StringComparer.Ordinal);
    private WebApplication? _app;
    /// <summary>
    /// Every target path is resolved under this full path.
    /// </summary>
    private string _downloadDirectory = string.Empty;
    private string _secret = string.Empty;

    public event Action<string>? DownloadSaved;
    public event Action<string>? StatusMessage;
    public event Action<string>? DiagnosticMessage;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;
    public event Action<ReceiverChatMessage>? ChatMessageReceived;

    /// <summary>
    /// Starts a fresh bridge (stopping any earlier one) with a new secret; the URLs have no
    /// trailing slash.
    /// </summary>
    public async Task<DesktopReceiverBridgeInfo> StartAsync(string downloadDirectory, CancellationToken cancellationToken = default)
    {
        await StopAsync();

        // GetFullPath resolves a relative folder once against the current directory, so every
        // target sits under one absolute root.
        _downloadDirectory = Path.GetFullPath(downloadDirectory);
        Directory.CreateDirectory(_downloadDirectory);
        // 32 random bytes, written as 64 lowercase hex characters; a new value on every start.
        _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        // Empty Args keep the process's command-line arguments out of the bridge's configuration,
        // and ClearProviders below turns its logging off.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system pick a free port, which is read back after the start.
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        // The app owns the process: the default console lifetime would take over Ctrl+C and
        // SIGTERM and stop only the bridge.
        builder.Services.AddSingleton<IHostLifetime, AppOwnedLifetime>();

        var app = builder.Build();
        app.UseWebSockets();
        // Registered before the endpoints, so every request, WebSocket upgrades included, passes
        // the secret check first.
        app.Use(CheckSecretAsync);
        app.MapGet("/receiver/health", () => Results.Json(new { ok = true }));
        // The simple parameters of this and the other transfer handlers (transferId, fileName,
        // relativePath, fileSize) bind from the query string by name.
        app.MapPost("/receiver/start", Start);
        // Map accepts any method here, because the handler itself checks for and accepts the
        // WebSocket upgrade.
        app.Map("/receiver/stream", ReceiveStreamAsync);
        app.MapPost("/receiver/chunk", AppendChunkAsync);
        app.MapPost("/receiver/complete", CompleteAsync);
        app.MapPost("/receiver/cancel", CancelAsync);
        app.MapPost("/receiver/chat", (ChatBody body) => ReceiveChat(body));

        await app.StartAsync(cancellationToken);
        // _app is set only after a successful start, so a failed StartAsync leaves no server for
        // StopAsync to stop.
        _app = app;

        // With one loopback listener, the first bound address carries the port the system actually
        // chose.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var port = new Uri(address).Port;
        DiagnosticMessage?.Invoke($"Desktop receiver bridge listening on port {port}.");
        return new DesktopReceiverBridgeInfo
        {
            BaseUrl = $"http://127.0.0.1:{port}",
            AlternateBaseUrls = [$"http://localhost:{port}"],
            Secret = _secret
        };
    }

    /// <summary>
    /// Stops listening; transfers still open are dropped with their partial files, so nothing is
    /// left behind as if it had arrived.
    /// </summary>
    public async Task StopAsync()
    {
        // _app is taken and cleared first, so a second StopAsync, for example from DisposeAsync,
        // skips the server stop.
        var app = _app;
        _app = null;
        if (app is not null)
        {
            // In-flight requests get up to five seconds. Stopping triggers ApplicationStopping,
            // which ends any open stream loop.
            await app.StopAsync(TimeSpan.FromSeconds(5));
            await app.DisposeAsync();
        }

        List<Transfer> open;
        // Open transfers are copied out under _gate and dropped outside it, because DropAsync
        // awaits each transfer's lock.
        lock (_gate)
        {
            open = _transfers.Values.ToList();
            _transfers.Clear();
            _completedTransferIds.Clear();
        }

        foreach (var transfer in open)
        {
            await DropAsync(transfer);
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// The secret is what lets a caller in. GET /receiver/health takes none:
    /// BrowserReceiverService.VerifyBridgeAsync calls it without one.
    /// </summary>
    private async Task CheckSecretAsync(HttpContext context, RequestDelegate next)
    {
        // Only a GET on the exact health path is exempt; any other method on that path still needs
        // the secret.
        var isHealth = HttpMethods.IsGet(context.Request.Method) && context.Request.Path == "/receiver/health";
        var given = Encoding.UTF8.GetBytes(context.Request.Query["secret"].ToString());
        // FixedTimeEquals takes the same time wherever the values differ; arrays of different
        // lengths simply compare unequal.
        if (!isHealth && !CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(_secret)))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "Missing or wrong bridge secret." });
            return;
        }

        await next(context);
    }

    /// <summary>
    /// Opens the target file. The relative path's folders are kept (a folder transfer), but "..",
    /// "." and empty segments (any made only of dots and spaces) are dropped so nothing leaves the
    /// download folder; a taken name gets a unique one. Starting an id that is already open drops
    /// the earlier partial file.
    /// </summary>
    private IResult Start(string? transferId, string? fileName, string? relativePath, long? fileSize)
    {
        if (string.IsNullOrWhiteSpace(transferId))
        {
            return Results.Json(new { ok = false, error = "transferId is required." }, statusCode: StatusCodes.Status400BadRequest);
        }

        Transfer transfer;
        Transfer? replaced;
        try
        {
            // Path resolution, folder creation and file opening all run inside _gate, so two
            // starts cannot pick the same unique name at once.
            lock (_gate)
            {
                // A relative path wins over the bare file name when given: "photos/trip/a.jpg"
                // saves a.jpg in the folders photos and trip under the download folder.
                var (directory, name) = ResolveTarget(string.IsNullOrWhiteSpace(relativePath) ? fileName : relativePath);
                Directory.CreateDirectory(directory);
                var fullPath = BrowserReceiverService.CreateUniquePath(directory, name);
                // A missing fileSize becomes 0, which progress readers treat as an unannounced
                // size.
                transfer = new Transfer(transferId, fullPath, fileSize ?? 0,
                    new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None));
                // Remove hands back any transfer already open under this id, so it can be dropped
                // once the lock is left.
                _transfers.Remove(transferId, out replaced);
                _transfers[transferId] = transfer;
                // A restarted id no longer counts as completed, so its next complete is handled
                // normally.
                _completedTransferIds.Remove(transferId);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors become a 500 reply; they occur before the table changes, so
            // it is left as it was.
            DiagnosticMessage?.Invoke($"Desktop receiver bridge could not start {transferId}: {exception.Message}");
            return Results.Json(new { ok = false, error = exception.Message }, statusCode: StatusCodes.Status500InternalServerError);
        }

        if (replaced is not null)
        {
            // The earlier transfer is dropped without waiting; its own lock puts the drop after
            // any write in progress.
            _ = DropAsync(replaced);
        }

        DiagnosticMessage?.Invoke($"Desktop receiver bridge started {transferId}.");
        StatusMessage?.Invoke($"Receiving {Path.GetFileName(transfer.FullPath)}.");
        // The first progress row, at 0 bytes.
        RaiseProgress(transfer);
        return Results.Json(new { ok = true });
    }

    private (string Directory, string Name) ResolveTarget(string? relativePath)
    {
        // Characters the platform forbids in file names become "_" within each segment; on Windows
        // "a:b" becomes "a_b".
        var invalid = Path.GetInvalidFileNameChars();
        var segments = (relativePath ?? string.Empty)
            .Split('/', '\\')
            // Dropped: segments made only of dots and spaces, such as ".." or ".. " (read as ".." on Windows).
            .Where(segment => segment.Trim(' ', '.').Length > 0)
            .Select(segment => new string(segment.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()))
            .ToList();
        // All segments but the last are folders and the last is the name, so "../x/./y.txt" keeps
        // x and y.txt and saves y.txt in folder x. If no segment survives, the name is empty and
        // the folder is the download folder itself.
        var name = segments.Count > 0 ? segments[^1] : string.Empty;
        return (Path.Combine([_downloadDirectory, .. segments.SkipLast(1)]), name);
    }

    /// <summary>
    /// Binary frames are appended as they come; the client closes with "complete" (the POST to
    /// /receiver/complete follows) or "cancel", which drops the transfer.
    /// </summary>
    private async Task ReceiveStreamAsync(HttpContext context, string? transferId)
    {
        // The transfer must already be started: an unknown id gets 404, and a plain HTTP request
        // for a known id gets 400.
        var transfer = Find(transferId);
        if (!context.WebSockets.IsWebSocketRequest || transfer is null)
        {
            context.Response.StatusCode = transfer is null ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // The receive loop ends when the client aborts or the bridge stops.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(
            context.RequestAborted,
            context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        var buffer = new byte[StreamBufferBytes];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, stopping.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Any other close reason closes only the socket, and the file stays open.
                    if (result.CloseStatusDescription == "cancel")
                    {
                        await CancelTransferAsync(transfer);
                    }

                    // The client's own close reason is echoed back.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, CancellationToken.None);
                    return;
                }

                // Each piece is appended as it arrives, but progress is raised only at the end of
                // a WebSocket message, so a 1 MiB message read in four 256 KiB pieces gives one
                // report.
                if (!await AppendAsync(transfer, buffer.AsMemory(0, result.Count), result.EndOfMessage))
                {
                    // A transfer completed or canceled through another route ends the stream with
                    // a policy-violation close.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "transfer-closed", CancellationToken.None);
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            // A dropped socket leaves the transfer open: the page completes or cancels it.
            DiagnosticMessage?.Invoke($"Desktop receiver bridge stream for {transfer.Id} ended: {exception.Message}");
        }
    }

    private async Task<IResult> AppendChunkAsync(HttpRequest request, string? transferId)
    {
        if (Find(transferId) is not { } transfer)
        {
            return Results.Json(new { ok = false, error = "Unknown transfer." }, statusCode: StatusCodes.Status404NotFound);
        }

        // The body is copied in 256 KiB reads straight into the file, with one progress report
        // after the whole body.
        var buffer = new byte[StreamBufferBytes];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            // A cancel or complete that lands mid-body stops the copy with 409; the bytes written
            // before that stay counted.
            if (!await AppendAsync(transfer, buffer.AsMemory(0, read), raiseProgress: false))
            {
                return Results.Json(new { ok = false, error = "The transfer is closed." }, statusCode: StatusCodes.Status409Conflict);
            }
        }

        RaiseProgress(transfer);
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// Saves the file. A repeated complete is answered as ignored.
    /// </summary>
    private async Task<IResult> CompleteAsync(string? transferId)
    {
        Transfer? transfer;
        lock (_gate)
        {
            // Checked under _gate first, so a repeated complete is answered without touching any
            // transfer.
            if (transferId is not null && _completedTransferIds.Contains(transferId))
            {
                return Results.Json(new { ok = true, ignored = true, reason = "already-completed" });
            }

            transfer = transferId is null ? null : _transfers.GetValueOrDefault(transferId);
        }

        if (transfer is null)
        {
            return Results.Json(new { ok = false, error = "Unknown transfer." }, statusCode: StatusCodes.Status404NotFound);
        }

        // Waiting on the lock lets an append in progress finish before the file closes; the
        // IsClosed check then catches a cancel or complete that got there first.
        await transfer.Lock.WaitAsync();
        try
        {
            if (transfer.IsClosed)
            {
                lock (_gate)
                {
                    // A complete that lost the race to another complete is answered as ignored,
                    // and one that lost to a cancel gets 409.
                    return _completedTransferIds.Contains(transfer.Id)
                        ? Results.Json(new { ok = true, ignored = true, reason = "already-completed" })
                        : Results.Json(new { ok = false, error = "The transfer is closed." }, statusCode: StatusCodes.Status409Conflict);
                }
            }

            transfer.IsClosed = true;
            // Disposing flushes and closes the file but keeps it on disk, unlike DropAsync.
            await transfer.File.DisposeAsync();
            Forget(transfer, completed: true);
        }
        finally
        {
            transfer.Lock.Release();
        }

        DiagnosticMessage?.Invoke($"Desktop receiver bridge completed {transfer.Id}.");
        RaiseProgress(transfer, completed: true);
        DownloadSaved?.Invoke(transfer.FullPath);
        return Results.Json(new { ok = true });
    }

    private async Task<IResult> CancelAsync(string? transferId)
    {
        if (Find(transferId) is not { } transfer)
        {
            // An unknown or already closed id is answered as ignored, so repeating a cancel still
            // returns ok.
            return Results.Json(new { ok = true, ignored = true, reason = "not-open" });
        }

        await CancelTransferAsync(transfer);
        return Results.Json(new { ok = true });
    }

    private IResult ReceiveChat(ChatBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Content))
        {
            return Results.Json(new { ok = false, error = "content is required." }, statusCode: StatusCodes.Status400BadRequest);
        }

        // A missing peer id becomes empty and a blank sender name becomes "Sender"; the content is
        // passed through untrimmed.
        ChatMessageReceived?.Invoke(new ReceiverChatMessage
        {
            PeerId = body.PeerId ?? string.Empty,
            SenderName = string.IsNullOrWhiteSpace(body.SenderName) ? "Sender" : body.SenderName,
            Content = body.Content
        });
        return Results.Json(new { ok = true });
    }

    private Transfer? Find(string? transferId)
    {
        lock (_gate)
        {
            return transferId is null ? null : _transfers.GetValueOrDefault(transferId);
        }
    }

    /// <summary>
    /// Takes the transfer off the open list (unless a newer one took its id) and, once saved,
    /// remembers its id so a repeated complete is answered as ignored.
    /// </summary>
    private void Forget(Transfer transfer, bool completed)
    {
        lock (_gate)
        {
            // Compared by reference, so a transfer replaced by a newer Start under the same id
            // leaves the newer entry in place.
            if (_transfers.GetValueOrDefault(transfer.Id) == transfer)
            {
                _transfers.Remove(transfer.Id);
            }

            if (completed)
            {
                _completedTransferIds.Add(transfer.Id);
            }
        }
    }

    /// <summary>
    /// Writes under the transfer's lock; false once the transfer was completed or canceled.
    /// </summary>
    private async Task<bool> AppendAsync(Transfer transfer, ReadOnlyMemory<byte> data, bool raiseProgress)
    {
        await transfer.Lock.WaitAsync();
        try
        {
            if (transfer.IsClosed)
            {
                return false;
            }

            await transfer.File.WriteAsync(data);
            // BytesReceived changes only under Lock; RaiseProgress reads it afterwards, outside
            // the lock.
            transfer.BytesReceived += data.Length;
        }
        finally
        {
            transfer.Lock.Release();
        }

        if (raiseProgress)
        {
            RaiseProgress(transfer);
        }

        return true;
    }

    private async Task CancelTransferAsync(Transfer transfer)
    {
        // Taken off the table first so no new request can find it. StatusMessage follows only when
        // this call did the drop, so a transfer already closed another way reports nothing here.
        Forget(transfer, completed: false);
        if (await DropAsync(transfer))
        {
            StatusMessage?.Invoke($"Transfer of {Path.GetFileName(transfer.FullPath)} was canceled.");
        }
    }

    /// <summary>
    /// Closes the file and deletes it, raising a canceled progress; false when already closed.
    /// </summary>
    private async Task<bool> DropAsync(Transfer transfer)
    {
        await transfer.Lock.WaitAsync();
        try
        {
            if (transfer.IsClosed)
            {
                return false;
            }

            transfer.IsClosed = true;
            await transfer.File.DisposeAsync();
            // Deleted after its stream is disposed; a completed transfer never gets here, because
            // it is already closed.
            File.Delete(transfer.FullPath);
        }
        finally
        {
            transfer.Lock.Release();
        }

        RaiseProgress(transfer, canceled: true);
        return true;
    }

    private void RaiseProgress(Transfer transfer, bool completed = false, bool canceled = false)
    {
        // Built from the transfer's current state; FileName comes from the unique target path, not
        // from the sender's name.
        TransferProgressChanged?.Invoke(new ReceiverTransferProgress
        {
            TransferId = transfer.Id,
            FileName = Path.GetFileName(transfer.FullPath),
            FullPath = transfer.FullPath,
            BytesReceived = transfer.BytesReceived,
            TotalBytes = transfer.TotalBytes,
            IsCompleted = completed,
            IsCanceled = canceled
        });
    }

    /// <summary>
    /// Per-transfer state. Lock, a one-slot semaphore that can be held across awaits, guards File,
    /// BytesReceived and IsClosed.
    /// </summary>
    private sealed class Transfer(string id, string fullPath, long totalBytes, FileStream file)
    {
        public string Id { get; } = id;
        public string FullPath { get; } = fullPath;
        public long TotalBytes { get; } = totalBytes;
        public FileStream File { get; } = file;
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public long BytesReceived { get; set; }
        public bool IsClosed { get; set; }
    }

    /// <summary>
    /// Bound from the JSON body of /receiver/chat, with property names matched regardless of case.
    /// </summary>
    private sealed record ChatBody(string? PeerId, string? SenderName, string? Content);

    /// <summary>
    /// Both methods return at once, so the host waits on nothing at start and the bridge ends only
    /// when StopAsync is called on it.
    /// </summary>
    private sealed class AppOwnedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
