/*
 * Calls the P2P backend's trusted-senders endpoint for the session's account to list, add and
 * remove entries. Each method builds a request through ApiRequests.Create from the configured P2P
 * base URL, the shared path and the session token. It then sends the request with
 * ApiRequests.SendAsync and reads any JSON reply with ApiRequests.JsonOptions.
 */
using System.Net.Http.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// The signed-in account's trusted senders on the P2P backend.
/// </summary>
public sealed class P2PTrustedSendersService
{
    private const string TrustedSendersPath = "/api/p2p/trusted-senders";
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;

    public P2PTrustedSendersService(HttpClient httpClient, ApiOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<IReadOnlyList<TrustedSenderInfo>> GetTrustedSendersAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        using var request = ApiRequests.Create(HttpMethod.Get, _options.P2PBackendBaseUrl, TrustedSendersPath, session.Token);
        using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
        // A JSON null body gives an empty list, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<List<TrustedSenderInfo>>(ApiRequests.JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>
    /// The lookup is an email or a username; the server resolves it to an account.
    /// </summary>
    public async Task<TrustedSenderInfo> AddTrustedSenderAsync(AuthSession session, string lookup, CancellationToken cancellationToken = default)
    {
        using var request = ApiRequests.Create(HttpMethod.Post, _options.P2PBackendBaseUrl, TrustedSendersPath, session.Token);
        // The body is an object with one property, lookup, whose name is formatted by
        // ApiRequests.JsonOptions.
        request.Content = JsonContent.Create(new { lookup }, options: ApiRequests.JsonOptions);
        using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
        // A JSON null body becomes an InvalidOperationException instead of a null result.
        return await response.Content.ReadFromJsonAsync<TrustedSenderInfo>(ApiRequests.JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The service did not return the trusted sender.");
    }

    public async Task RemoveTrustedSenderAsync(AuthSession session, int id, CancellationToken cancellationToken = default)
    {
        // The id goes into the path, so an id of 7 targets /api/p2p/trusted-senders/7.
        using var request = ApiRequests.Create(HttpMethod.Delete, _options.P2PBackendBaseUrl, $"{TrustedSendersPath}/{id}", session.Token);
        // The response body is not read, and the method ends once SendAsync returns.
        using var response = await ApiRequests.SendAsync(_httpClient, request, cancellationToken);
    }
}
