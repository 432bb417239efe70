// Stand-in for the file service: it is not the real service (see Program.cs). Intake: pairing
// tokens, receiver pairing, encrypted deliveries and the signaling socket a paired receiver keeps.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZendeLia.Receiver.StandIn;

/// <summary>
/// A signed-in account makes a one-time pairing token; a receiver pairs with it and its public key
/// and then uses the device token it gets for its deliveries and its signaling socket. A sender's
/// delivery is encrypted here for the receiver's key, as a sender's browser would do it.
/// </summary>
public static class IntakeEndpoints
{
    private const string WrapInfo = "intake-file-key-wrap-v1";
    private static readonly TimeSpan PairingTokenLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, StandInState state, Func<HttpRequest, string?> signedInUser)
    {
        var intake = new IntakeState();

        PairedReceiver? DeviceOf(string? deviceToken)
        {
            lock (intake)
            {
                return intake.Receivers.Values.FirstOrDefault(receiver => receiver.DeviceToken == deviceToken);
            }
        }

        PairedReceiver? BearerDevice(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? DeviceOf(header["Bearer ".Length..].Trim()) : null;
        }

        // Owner side: a signed-in account asks for a token to paste into its receiver.
        app.MapPost("/api/intake/pairing-tokens", (HttpRequest request, string? displayName) =>
        {
            if (signedInUser(request) is not { } user || state.Find(user) is not { } account)
            {
                return Results.Unauthorized();
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var name = string.IsNullOrWhiteSpace(displayName) ? $"{account.Username}'s desktop receiver" : displayName.Trim();
            lock (intake)
            {
                intake.PairingTokens[token] = new PendingPairing(account.Username, name, DateTimeOffset.UtcNow.Add(PairingTokenLifetime));
            }

            return Results.Json(new { token, displayName = name });
        });

        // Receiver side, no sign-in: the token is used once.
        app.MapPost("/api/intake/receivers/pair", (PairBody body) =>
        {
            if (body.PublicKeyJwk is null || ReadPublicKey(body.PublicKeyJwk) is null)
            {
                return Error(StatusCodes.Status400BadRequest, "The receiver's public key is not a P-256 JWK.");
            }

            if (body.KeyFingerprint != Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(body.PublicKeyJwk))))
            {
                return Error(StatusCodes.Status400BadRequest, "The key fingerprint does not match the public key.");
            }

            lock (intake)
            {
                if (body.PairingToken is null || !intake.PairingTokens.Remove(body.PairingToken.Trim(), out var pending) || pending.ExpiresAtUtc < DateTimeOffset.UtcNow)
                {
                    return Error(StatusCodes.Status400BadRequest, "The pairing token is not valid or was already used.");
                }

                var receiver = new PairedReceiver(Guid.NewGuid(), pending.Owner, pending.DisplayName, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), body.PublicKeyJwk, body.KeyFingerprint);
                intake.Receivers[receiver.Id] = receiver;
                return Results.Json(new { receiverId = receiver.Id, deviceToken = receiver.DeviceToken, displayName = receiver.DisplayName, keyFingerprint = receiver.KeyFingerprint });
            }
        });

        // Owner side: the account's receivers, with their ids for delivering and whether they are online.
        app.MapGet("/api/intake/receivers", (HttpRequest request) =>
        {
            if (signedInUser(request) is not { } user)
            {
                return Results.Unauthorized();
            }

            lock (intake)
            {
                return Results.Json(intake.Receivers.Values
                    .Where(receiver => string.Equals(receiver.Owner, user, StringComparison.OrdinalIgnoreCase))
                    .Select(receiver => new { id = receiver.Id, receiver.DisplayName, receiver.KeyFingerprint, online = receiver.Connections.Count > 0 })
                    .ToList());
            }
        });

        // Sender side: a signed-in account delivers the request body (the plain file) to a receiver.
        app.MapPost("/api/intake/receivers/{receiverId:guid}/deliveries", async (HttpRequest request, Guid receiverId, string fileName) =>
        {
            if (signedInUser(request) is not { } sender)
            {
                return Results.Unauthorized();
            }

            PairedReceiver? receiver;
            lock (intake)
            {
                receiver = intake.Receivers.GetValueOrDefault(receiverId);
            }

            if (receiver is null)
            {
                return Error(StatusCodes.Status404NotFound, "No Intake receiver has that id.");
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var delivery = Seal(receiver, Path.GetFileName(fileName), sender, body.ToArray());
            List<SignalingConnection> connections;
            lock (intake)
            {
                intake.Deliveries.Add(delivery);
                connections = [.. receiver.Connections];
            }

            var message = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "intake-delivery", deliveryId = delivery.Id }));
            foreach (var connection in connections)
            {
                await connection.SendAsync(message);
            }

            return Results.Json(new { id = delivery.Id });
        });

        // Receiver side, with the device token as bearer: pending deliveries, their bytes, taken.
        app.MapGet("/api/intake/receiver/deliveries", (HttpRequest request) =>
        {
            if (BearerDevice(request) is not { } receiver)
            {
                return Results.Unauthorized();
            }

            lock (intake)
            {
                return Results.Json(intake.Deliveries
                    .Where(delivery => delivery.ReceiverId == receiver.Id)
                    .Select(delivery => new { delivery.Id, delivery.FileName, size = delivery.Content.Length, delivery.SenderUsername, delivery.EncryptionMetadata, delivery.WrapMetadata, delivery.WrappedFileKey })
                    .ToList());
            }
        });

        IntakeDelivery? FindDelivery(HttpRequest request, string id)
        {
            var receiver = BearerDevice(request);
            lock (intake)
            {
                return receiver is null ? null : intake.Deliveries.FirstOrDefault(delivery => delivery.Id == id && delivery.ReceiverId == receiver.Id);
            }
        }

        app.MapGet("/api/intake/receiver/deliveries/{id}/content", (HttpRequest request, string id) =>
            FindDelivery(request, id) is { } delivery ? Results.Bytes(delivery.Content, "application/octet-stream") : Results.NotFound());

        app.MapPost("/api/intake/receiver/deliveries/{id}/taken", (HttpRequest request, string id) =>
        {
            var delivery = FindDelivery(request, id);
            lock (intake)
            {
                return delivery is not null && intake.Deliveries.Remove(delivery) ? Results.NoContent() : Results.NotFound();
            }
        });

        // Presence: the receiver keeps this socket open; a short text message announces each delivery.
        app.Map("/signaling", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            if (DeviceOf(context.Request.Query["deviceToken"]) is not { } receiver)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var connection = new SignalingConnection(socket);
            lock (intake)
            {
                receiver.Connections.Add(connection);
            }

            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await connection.CloseAsync();
                    }
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                lock (intake)
                {
                    receiver.Connections.Remove(connection);
                }
            }
        });
    }

    private static IResult Error(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);

    /// <summary>
    /// Ephemeral ECDH P-256 with the receiver's key, HKDF-SHA256 to a key-encryption key, AES key
    /// wrap of a random file key, AES-GCM of the file with the tag appended.
    /// </summary>
    private static IntakeDelivery Seal(PairedReceiver receiver, string fileName, string sender, byte[] file)
    {
        using var receiverKey = ECDiffieHellman.Create(ReadPublicKey(receiver.PublicKeyJwk)!.Value);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var salt = RandomNumberGenerator.GetBytes(16);
        var kek = HKDF.DeriveKey(HashAlgorithmName.SHA256, ephemeral.DeriveRawSecretAgreement(receiverKey.PublicKey), 32, salt, Encoding.UTF8.GetBytes(WrapInfo));
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var encrypted = new byte[file.Length + 16];
        using (var aesGcm = new AesGcm(fileKey, 16))
        {
            aesGcm.Encrypt(iv, file, encrypted.AsSpan(0, file.Length), encrypted.AsSpan(file.Length));
        }

        var point = ephemeral.ExportParameters(false).Q;
        var ephemeralJwk = JsonSerializer.Serialize(new { crv = "P-256", ext = true, key_ops = Array.Empty<string>(), kty = "EC", x = Base64Url(point.X!), y = Base64Url(point.Y!) });
        return new IntakeDelivery(
            Guid.NewGuid().ToString("N"),
            receiver.Id,
            string.IsNullOrWhiteSpace(fileName) ? "intake-delivery.bin" : fileName,
            sender,
            encrypted,
            JsonSerializer.Serialize(new { iv = Convert.ToBase64String(iv) }),
            JsonSerializer.Serialize(new { ephemeralPublicKeyJwk = ephemeralJwk, salt = Convert.ToBase64String(salt), info = WrapInfo }),
            Convert.ToBase64String(WrapKey(kek, fileKey)));
    }

    /// <summary>
    /// RFC 3394 AES key wrap with the default initial value A6A6A6A6A6A6A6A6.
    /// </summary>
    private static byte[] WrapKey(byte[] kek, byte[] key)
    {
        var n = key.Length / 8;
        var a = Enumerable.Repeat((byte)0xA6, 8).ToArray();
        var r = key.Chunk(8).ToArray();
        using var aes = Aes.Create();
        aes.Key = kek;
        var block = new byte[16];
        for (var j = 0; j <= 5; j++)
        {
            for (var i = 1; i <= n; i++)
            {
                a.CopyTo(block, 0);
                r[i - 1].CopyTo(block, 8);
                var output = aes.EncryptEcb(block, PaddingMode.None);
                var t = BinaryPrimitives.ReadUInt64BigEndian(output) ^ (ulong)(n * j + i);
                BinaryPrimitives.WriteUInt64BigEndian(a, t);
                r[i - 1] = output[8..];
            }
        }

        return [.. a, .. r.SelectMany(part => part)];
    }

    private static ECParameters? ReadPublicKey(string publicKeyJwk)
    {
        try
        {
            using var jwk = JsonDocument.Parse(publicKeyJwk);
            var root = jwk.RootElement;
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = FromBase64Url(root.GetProperty("x").GetString()!), Y = FromBase64Url(root.GetProperty("y").GetString()!) }
            };
            if (root.GetProperty("kty").GetString() != "EC" || root.GetProperty("crv").GetString() != "P-256")
            {
                return null;
            }

            parameters.Validate();
            using var check = ECDiffieHellman.Create(parameters);
            return parameters;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException or NullReferenceException)
        {
            return null;
        }
    }

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    private sealed class IntakeState
    {
        public Dictionary<string, PendingPairing> PairingTokens { get; } = new();
        public Dictionary<Guid, PairedReceiver> Receivers { get; } = new();
        public List<IntakeDelivery> Deliveries { get; } = [];
    }

    private sealed record PendingPairing(string Owner, string DisplayName, DateTimeOffset ExpiresAtUtc);

    private sealed record PairedReceiver(Guid Id, string Owner, string DisplayName, string DeviceToken, string PublicKeyJwk, string KeyFingerprint)
    {
        public List<SignalingConnection> Connections { get; } = [];
    }

    private sealed record IntakeDelivery(string Id, Guid ReceiverId, string FileName, string SenderUsername, byte[] Content, string EncryptionMetadata, string WrapMetadata, string WrappedFileKey);

    private sealed record PairBody(string? PairingToken, string? PublicKeyJwk, string? KeyFingerprint);

    /// <summary>
    /// One receiver socket; sends are one at a time, as a WebSocket allows.
    /// </summary>
    private sealed class SignalingConnection(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task SendAsync(byte[] message)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync()
        {
            await _sendLock.WaitAsync();
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
