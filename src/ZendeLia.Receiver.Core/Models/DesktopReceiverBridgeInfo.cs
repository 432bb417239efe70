/*
 * Endpoint details: a required base URL and secret, plus alternate base URLs that default to an
 * empty list.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class DesktopReceiverBridgeInfo
{
    public required string BaseUrl { get; init; }
    public IReadOnlyList<string> AlternateBaseUrls { get; init; } = Array.Empty<string>();
    public required string Secret { get; init; }
}
