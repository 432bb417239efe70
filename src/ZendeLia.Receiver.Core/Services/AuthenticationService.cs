using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Handles login against the live JaldeVio <c>login</c> endpoint and owns the stored token's lifecycle.
/// A 401/403 while validating the stored token clears it so the user signs in again.
/// </summary>
public sealed class AuthenticationService
{
    private static readonly TimeSpan TokenExpirySafetyWindow = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;
    private readonly ProtectedTokenStore _tokenStore;
    private readonly ProtectedCredentialStore _credentialStore;

    public AuthenticationService(HttpClient httpClient, ApiOptions options, ProtectedTokenStore tokenStore, ProtectedCredentialStore credentialStore)
    {
        _httpClient = httpClient;
        _options = options;
        _tokenStore = tokenStore;
        _credentialStore = credentialStore;
    }

    /// <summary>Authenticates with the API. User mistakes surface as InvalidOperationException; network failures propagate as HttpRequestException.</summary>
    public async Task<AuthSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.ApiBaseUrl), "login"))
        {
            // The username is trimmed but the password is sent exactly as typed.
            Content = JsonContent.Create(new LoginRequest { Username = username.Trim(), Password = password })
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken)
                    ?? throw new InvalidOperationException("Login response was empty.");

        if (string.IsNullOrWhiteSpace(login.Token))
        {
            throw new InvalidOperationException("The API did not return a token.");
        }

        var session = CreateSession(login.Token, username);
        // License lookup runs before saving, so a network failure here throws and nothing is
        // stored; a non-success status yields "Unknown" instead.
        session.LicenseStatus = await GetLicenseStatusAsync(session.Token, cancellationToken);

        // Token and credentials are saved only after every check passed; the credentials store the
        // trimmed username.
        await _tokenStore.SaveAsync(session, cancellationToken);
        await _credentialStore.SaveAsync(new SavedCredentials { Username = username.Trim(), Password = password }, cancellationToken);

        return session;
    }

    /// <summary>Restores a previously saved session and verifies it against a cheap authenticated endpoint. Returns null once the user must sign in again.</summary>
    public async Task<AuthSession?> LoadStoredSessionAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _tokenStore.LoadAsync(cancellationToken);
        if (stored is null)
        {
            return null;
        }

        return await ValidateSessionAsync(stored, cancellationToken) ? stored : null;
    }

    public Task<SavedCredentials?> LoadStoredCredentialsAsync(CancellationToken cancellationToken = default)
        => _credentialStore.LoadAsync(cancellationToken);

    /// <summary>Re-runs login using the protected saved credentials so the app can recover access after missing token state.</summary>
    public async Task<AuthSession?> LoginWithStoredCredentialsAsync(CancellationToken cancellationToken = default)
    {
        var credentials = await _credentialStore.LoadAsync(cancellationToken);
        // Missing or blank saved credentials return null rather than attempting a login that would
        // be rejected.
        if (credentials is null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
        {
            return null;
        }

        return await LoginAsync(credentials.Username, credentials.Password, cancellationToken);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Only the token is cleared; saved credentials stay, so LoginWithStoredCredentialsAsync
        // can still sign in afterwards.
        await _tokenStore.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// Validates the stored token against the live API. Only definitive rejections clear the token; transient network or server
    /// failures keep it so the user is not signed out while the API is simply unreachable.
    /// </summary>
    public async Task<bool> ValidateSessionAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        // An expired token is cleared without a network call.
        if (IsExpired(session))
        {
            await _tokenStore.ClearAsync(cancellationToken);
            return false;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_options.ApiBaseUrl), "license"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Only 401 and 403 clear the stored token; any other failure status still returns true
            // and keeps it.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                await _tokenStore.ClearAsync(cancellationToken);
                return false;
            }

            // License status is refreshed and the session re-saved only on success, so other
            // non-rejecting statuses leave the stored copy unchanged.
            if (response.IsSuccessStatusCode)
            {
                session.LicenseStatus = await ReadLicenseStatusAsync(response.Content, cancellationToken);
                await _tokenStore.SaveAsync(session, cancellationToken);
            }

            return true;
        }
        catch (Exception)
        {
            // Treat connectivity or timeout issues as non-fatal so the user can retry once the API is reachable again.
            return true;
        }
    }

    /// <summary>Fetches the account's license status; returns "Unknown" when it cannot be read.</summary>
    public async Task<string> GetLicenseStatusAsync(string token, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_options.ApiBaseUrl), "license"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return "Unknown";
        }

        return await ReadLicenseStatusAsync(response.Content, cancellationToken);
    }

    private sealed class LicenseStatusResponse
    {
        public string? Status { get; set; }
    }

    private static async Task<string> ReadLicenseStatusAsync(HttpContent content, CancellationToken cancellationToken)
    {
        try
        {
            var license = await content.ReadFromJsonAsync<LicenseStatusResponse>(JsonOptions, cancellationToken);
            // Missing, blank or unparsable status all map to "Unknown"; otherwise the trimmed
            // value is returned.
            return string.IsNullOrWhiteSpace(license?.Status) ? "Unknown" : license.Status.Trim();
        }
        catch (JsonException)
        {
            return "Unknown";
        }
    }

    private static AuthSession CreateSession(string token, string fallbackUsername)
    {
        // ReadJwtToken throws on a malformed token, so a bad token from login fails LoginAsync
        // before anything is saved.
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        // The unique_name claim wins over the typed username; the untrimmed input is used only
        // when the claim is absent.
        var username = jwt.Claims.FirstOrDefault(c => c.Type == "unique_name")?.Value ?? fallbackUsername;
        var email = jwt.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
        var exp = jwt.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;

        DateTimeOffset? expiry = null;
        // exp is Unix seconds, e.g. 1700000000 becomes 2023-11-14 22:13:20 UTC; a missing or
        // non-numeric value leaves expiry null.
        if (long.TryParse(exp, out var unix))
        {
            expiry = DateTimeOffset.FromUnixTimeSeconds(unix);
        }

        return new AuthSession
        {
            Token = token,
            Username = username,
            Email = email,
            ExpiresAtUtc = expiry
        };
    }

    private static bool IsExpired(AuthSession session)
    {
        // A token without a readable exp claim is treated as never expiring and is only checked by
        // the server.
        if (session.ExpiresAtUtc is null)
        {
            return false;
        }

        // A token expiring within the next five minutes already counts as expired, so it is never
        // sent when it could lapse mid-request.
        return session.ExpiresAtUtc.Value <= DateTimeOffset.UtcNow.Add(TokenExpirySafetyWindow);
    }
}
