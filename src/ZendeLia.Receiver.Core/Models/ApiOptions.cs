/*
 * Holds the API, peer-to-peer and signaling endpoints, with defaults that init-only setters can
 * replace when the object is created.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class ApiOptions
{
    /// <summary>
    /// Trailing slashes are trimmed first, so a frontend URL ending in '/' doesn't produce a double
    /// slash before the path.
    /// </summary>
    public string DesktopReceiverUrl => $"{P2PFrontendUrl.TrimEnd('/')}/desktop-receiver";

    public string ApiBaseUrl { get; init; } = "https://api.filedrop.example/api/";
    public string P2PFrontendUrl { get; init; } = "https://p2p.filedrop.example";
    public string P2PBackendBaseUrl { get; init; } = "https://api.filedrop.example";
    public string SignalingWebSocketUrl { get; init; } = "wss://signal.filedrop.example/signaling";
}
