// Stand-in for the file service: it is not the real service (see Program.cs).
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace ZendeLia.Receiver.StandIn;

/// <summary>
/// An in-memory service for the receiver: it loads accounts from accounts.json and keeps each
/// user's trusted senders and Gateway inbox in dictionaries keyed case-insensitively by username.
/// Sign-in compares the password and returns an HMAC-SHA256 bearer token good for eight hours,
/// signed with a key drawn at random at each start, so tokens from an earlier run stop working.
/// ReadUser checks signature and expiry with no clock skew and yields the unique_name claim or
/// null, and the licence, trusted-sender and Gateway routes refuse a null user. Here the lists and
/// inboxes are changed only under a lock on the shared state.
/// </summary>
public sealed record Account(string Username, string Email, string Password);

public sealed record TrustedSender(int Id, string SenderUsername, string SenderEmail);

public sealed record GatewayUpload(string Id, string FileName, long Size, string SenderUsername, string SenderEmail, byte[] Content);

/// <summary>
/// Everything the stand-in keeps, in memory, for its running life.
/// </summary>
public sealed class StandInState
{
    public required IReadOnlyList<Account> Accounts { get; init; }
    public Dictionary<string, List<TrustedSender>> TrustedSenders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<GatewayUpload>> GatewayInboxes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int NextTrustedSenderId { get; set; } = 1;

    public Account? Find(string lookup) => Accounts.FirstOrDefault(account =>
        string.Equals(account.Username, lookup.Trim(), StringComparison.OrdinalIgnoreCase) ||
        string.Equals(account.Email, lookup.Trim(), StringComparison.OrdinalIgnoreCase));
}

public static class StandInServer
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);

    /// <summary>
    /// Builds the stand-in; the URL comes from --urls (for example http://127.0.0.1:5080).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        var accounts = JsonSerializer.Deserialize<List<Account>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        var state = new StandInState { Accounts = accounts };
        var signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.UseWebSockets();
        app.UseDefaultFiles();
        app.UseStaticFiles();

        string? SignedInUser(HttpRequest request) => ReadUser(request, signingKey);

        app.MapPost("/api/login", (LoginBody body) =>
        {
            var account = state.Find(body.Username ?? string.Empty);
            if (account is null || account.Password != body.Password)
            {
                return Results.Json(new { message = "Wrong username or password." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var token = new JwtSecurityToken(
                claims: [new Claim("unique_name", account.Username), new Claim("email", account.Email)],
                expires: DateTime.UtcNow.Add(TokenLifetime),
                signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
            return Results.Json(new { token = new JwtSecurityTokenHandler().WriteToken(token) });
        });

        // The stand-in sells nothing: every valid token has a licence that is not active.
        app.MapGet("/api/license", (HttpRequest request) => SignedInUser(request) is null
            ? Results.Unauthorized()
            : Results.Json(new { status = "Inactive" }));

        app.MapGet("/api/ip", (HttpContext context) => Results.Json(new { ip = context.Connection.RemoteIpAddress?.ToString() ?? "Unknown" }));

        MapTrustedSenders(app, state, SignedInUser);
        MapGateway(app, state, SignedInUser);
        P2PEndpoints.Map(app, state, SignedInUser);
        IntakeEndpoints.Map(app, state, SignedInUser);
        return app;
    }

    private static string? ReadUser(HttpRequest request, SecurityKey signingKey)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(
                header["Bearer ".Length..].Trim(),
                new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = signingKey,
                    ClockSkew = TimeSpan.Zero
                },
                out _);
            return principal.FindFirst("unique_name")?.Value;
        }
        catch (Exception exception) when (exception is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }

    private static void MapTrustedSenders(WebApplication app, StandInState state, Func<HttpRequest, string?> signedInUser)
    {
        app.MapGet("/api/p2p/trusted-senders", (HttpRequest request) =>
        {
            var user = signedInUser(request);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            lock (state)
            {
                return Results.Json(state.TrustedSenders.GetValueOrDefault(user, []).ToList());
            }
        });

        app.MapPost("/api/p2p/trusted-senders", (HttpRequest request, LookupBody body) =>
        {
            var user = signedInUser(request);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var account = state.Find(body.Lookup ?? string.Empty);
            if (account is null)
            {
                return Results.Json(new { message = $"No account matches '{body.Lookup}'." }, statusCode: StatusCodes.Status404NotFound);
            }

            lock (state)
            {
                var list = state.TrustedSenders.TryGetValue(user, out var existing) ? existing : state.TrustedSenders[user] = [];
                var sender = list.FirstOrDefault(item => item.SenderUsername == account.Username);
                if (sender is null)
                {
                    sender = new TrustedSender(state.NextTrustedSenderId++, account.Username, account.Email);
                    list.Add(sender);
                }

                return Results.Json(sender);
            }
        });

        app.MapDelete("/api/p2p/trusted-senders/{id:int}", (HttpRequest request, int id) =>
        {
            var user = signedInUser(request);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            lock (state)
            {
                var removed = state.TrustedSenders.GetValueOrDefault(user, []).RemoveAll(item => item.Id == id);
                return removed > 0 ? Results.NoContent() : Results.Json(new { message = "That trusted sender does not exist." }, statusCode: StatusCodes.Status404NotFound);
            }
        });
    }

    private static void MapGateway(WebApplication app, StandInState state, Func<HttpRequest, string?> signedInUser)
    {
        // Sender side: a signed-in account uploads the request body to another user's inbox.
        app.MapPost("/api/gateway/uploads", async (HttpRequest request, string recipient, string fileName) =>
        {
            var sender = signedInUser(request) is { } name ? state.Find(name) : null;
            if (sender is null)
            {
                return Results.Unauthorized();
            }

            if (state.Find(recipient) is not { } target)
            {
                return Results.Json(new { message = $"No account matches '{recipient}'." }, statusCode: StatusCodes.Status404NotFound);
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var upload = new GatewayUpload(Guid.NewGuid().ToString("N"), fileName, body.Length, sender.Username, sender.Email, body.ToArray());
            lock (state)
            {
                (state.GatewayInboxes.TryGetValue(target.Username, out var inbox) ? inbox : state.GatewayInboxes[target.Username] = []).Add(upload);
            }

            return Results.Json(new { id = upload.Id });
        });

        app.MapGet("/api/gateway/inbox", (HttpRequest request) =>
        {
            var user = signedInUser(request);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            lock (state)
            {
                return Results.Json(state.GatewayInboxes.GetValueOrDefault(user, [])
                    .Select(upload => new { upload.Id, upload.FileName, upload.Size, upload.SenderUsername, upload.SenderEmail })
                    .ToList());
            }
        });

        app.MapGet("/api/gateway/inbox/{id}/content", (HttpRequest request, string id) =>
            FindUpload(state, signedInUser(request), id) is { } upload
                ? Results.Bytes(upload.Content, "application/octet-stream")
                : Results.NotFound());

        app.MapDelete("/api/gateway/inbox/{id}", (HttpRequest request, string id) =>
        {
            var user = signedInUser(request);
            lock (state)
            {
                return user is not null && state.GatewayInboxes.GetValueOrDefault(user, []).RemoveAll(upload => upload.Id == id) > 0
                    ? Results.NoContent()
                    : Results.NotFound();
            }
        });
    }

    private static GatewayUpload? FindUpload(StandInState state, string? user, string id)
    {
        lock (state)
        {
            return user is null ? null : state.GatewayInboxes.GetValueOrDefault(user, []).FirstOrDefault(upload => upload.Id == id);
        }
    }

    private sealed record LoginBody(string? Username, string? Password);

    private sealed record LookupBody(string? Lookup);
}
