/*
 * Asks the backend's /api/ip endpoint for the caller's public IP and normalizes the reply, which
 * may be plain text, a JSON string or a JSON object with an ip property.
 */
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

public sealed class PublicIpService
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;

    public PublicIpService(HttpClient httpClient, ApiOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        var backendBase = new Uri(_options.P2PBackendBaseUrl);
        // The leading slash replaces the base path, so a base whose path is /app/ resolves to
        // /api/ip on the same host.
        var endpoint = new Uri(backendBase, "/api/ip");
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
        // A non-success status throws HttpRequestException instead of falling back to "Unknown".
        response.EnsureSuccessStatusCode();

        var raw = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "Unknown";
        }

        // A reply that does not open like JSON is taken as plain text with surrounding quotes
        // stripped, so "abc" becomes abc.
        if (!raw.StartsWith("{", StringComparison.Ordinal) && !raw.StartsWith("[", StringComparison.Ordinal))
        {
            return raw.Trim('"');
        }

        using var document = JsonDocument.Parse(raw);
        return document.RootElement.ValueKind switch
        {
            JsonValueKind.String => document.RootElement.GetString() ?? "Unknown",
            _ when document.RootElement.TryGetProperty("ip", out var ipElement) => ipElement.GetString() ?? "Unknown",
            _ => raw.Trim('"')
        };
    }
}
