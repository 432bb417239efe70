// Stand-in for the file service: it is not the real service (see Program.cs).
namespace ZendeLia.Receiver.StandIn;

/// <summary>
/// Stands in for the P2P sender: a signed-in account queues files and chat messages for another
/// user, and the /desktop-receiver page of that user takes them and feeds them to the receiver as a
/// peer would. The peer id of everything queued is the sender's username; replies go back to it.
/// </summary>
public static class P2PEndpoints
{
    private sealed record Incoming(string Type, string PeerId, string SenderName, string? TransferId = null, string? FileName = null,
        string? RelativePath = null, long FileSize = 0, bool IsFolderTransfer = false, string? Content = null);

    private sealed record Reply(string From, string Content, DateTimeOffset SentAtUtc);

    /// <summary>
    /// Queued items per recipient (in the order sent), the bytes of files handed out but not yet
    /// fetched, and the replies per sender; all guarded by one lock.
    /// </summary>
    private sealed class P2PState
    {
        public Dictionary<string, List<Incoming>> Queues { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (string Recipient, byte[] Content)> Files { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<Reply>> Replies { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void Enqueue(string recipient, Incoming item) =>
            (Queues.TryGetValue(recipient, out var queue) ? queue : Queues[recipient] = []).Add(item);
    }

    public static void Map(WebApplication app, StandInState state, Func<HttpRequest, string?> signedInUser)
    {
        var p2p = new P2PState();
        var pagePath = Path.Combine(app.Environment.WebRootPath, "desktop-receiver.html");
        app.MapGet("/desktop-receiver", () => Results.File(pagePath, "text/html; charset=utf-8"));

        // Sender side: queue the request body as a file for a user; relativePath keeps its folders.
        app.MapPost("/api/p2p/files", async (HttpRequest request, string recipient, string fileName, string? relativePath) =>
        {
            if (signedInUser(request) is not { } sender)
            {
                return Results.Unauthorized();
            }

            if (state.Find(recipient) is not { } target)
            {
                return Results.Json(new { message = $"No account matches '{recipient}'." }, statusCode: StatusCodes.Status404NotFound);
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var path = string.IsNullOrWhiteSpace(relativePath) ? fileName : relativePath;
            var item = new Incoming("file", sender, sender, Guid.NewGuid().ToString("N"), fileName, path, body.Length,
                path.Contains('/') || path.Contains('\\'));
            lock (p2p)
            {
                p2p.Files[item.TransferId!] = (target.Username, body.ToArray());
                p2p.Enqueue(target.Username, item);
            }

            return Results.Json(new { transferId = item.TransferId });
        });

        // Sender side: queue a chat message for a user.
        app.MapPost("/api/p2p/messages", (HttpRequest request, string recipient, MessageBody body) =>
        {
            if (signedInUser(request) is not { } sender)
            {
                return Results.Unauthorized();
            }

            if (state.Find(recipient) is not { } target || string.IsNullOrWhiteSpace(body.Content))
            {
                return Results.Json(new { message = "A known recipient and some content are needed." }, statusCode: StatusCodes.Status400BadRequest);
            }

            lock (p2p)
            {
                p2p.Enqueue(target.Username, new Incoming("chat", sender, sender, Content: body.Content));
            }

            return Results.Json(new { ok = true });
        });

        // Sender side: the chat replies sent back to me.
        app.MapGet("/api/p2p/replies", (HttpRequest request) =>
        {
            if (signedInUser(request) is not { } user)
            {
                return Results.Unauthorized();
            }

            lock (p2p)
            {
                return Results.Json(p2p.Replies.GetValueOrDefault(user, []).ToList());
            }
        });

        // Receiver page: takes everything queued for the signed-in user; a file's bytes follow.
        app.MapGet("/api/p2p/incoming", (HttpRequest request) =>
        {
            if (signedInUser(request) is not { } user)
            {
                return Results.Unauthorized();
            }

            lock (p2p)
            {
                p2p.Queues.Remove(user, out var items);
                return Results.Json(items ?? []);
            }
        });

        app.MapGet("/api/p2p/incoming/{transferId}/content", (HttpRequest request, string transferId) =>
        {
            var user = signedInUser(request);
            lock (p2p)
            {
                return user is not null && p2p.Files.TryGetValue(transferId, out var file) &&
                       string.Equals(file.Recipient, user, StringComparison.OrdinalIgnoreCase) && p2p.Files.Remove(transferId)
                    ? Results.Bytes(file.Content, "application/octet-stream")
                    : Results.NotFound();
            }
        });

        // Receiver page: a chat reply to the peer (the sender's username).
        app.MapPost("/api/p2p/replies", (HttpRequest request, ReplyBody body) =>
        {
            if (signedInUser(request) is not { } user)
            {
                return Results.Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(body.PeerId) || state.Find(body.PeerId) is not { } peer || string.IsNullOrWhiteSpace(body.Content))
            {
                return Results.Json(new { message = "A known peer and some content are needed." }, statusCode: StatusCodes.Status400BadRequest);
            }

            lock (p2p)
            {
                (p2p.Replies.TryGetValue(peer.Username, out var list) ? list : p2p.Replies[peer.Username] = [])
                    .Add(new Reply(user, body.Content, DateTimeOffset.UtcNow));
            }

            return Results.Json(new { ok = true });
        });
    }

    private sealed record MessageBody(string? Content);

    private sealed record ReplyBody(string? PeerId, string? Content);
}
