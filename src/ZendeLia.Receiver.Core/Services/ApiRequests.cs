/*
 * Builds authenticated backend requests and sends them, turning any non-success status into an
 * HttpRequestException. Callers create a request with Create, pass it to SendAsync, and own the
 * response it returns. JsonOptions holds the web-style JSON settings (camelCase names,
 * case-insensitive matching) that the services share.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// The calls the receiver services make to the service's backend: a bearer token on each request,
/// and a failure raised with the server's own message so the UI can show it.
/// </summary>
internal static class ApiRequests
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpRequestMessage Create(HttpMethod method, string baseUrl, string path, string token)
    {
        // A path starting with "/" replaces any path in baseUrl, so only the base's scheme, host
        // and port are kept.
        var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public static async Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so on success the caller gets
        // an unread body to stream and must dispose the response.
        var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            // With no readable message, for example an empty 503 reply, the text becomes "The
            // service answered HTTP 503."
            throw new HttpRequestException(ReadMessage(body) ?? $"The service answered HTTP {(int)response.StatusCode}.", null, response.StatusCode);
        }
    }

    private static string? ReadMessage(string body)
    {
        // A body that is not a JSON object is used whole as the message; a JSON object gives only
        // its "message" property, or null when that is absent or the JSON does not parse.
        if (!body.StartsWith('{'))
        {
            return string.IsNullOrWhiteSpace(body) ? null : body;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
