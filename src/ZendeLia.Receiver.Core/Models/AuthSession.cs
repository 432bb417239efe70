/*
 * A signed-in session: token and username are required, email and expiry are optional, and only
 * license status stays settable.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class AuthSession
{
    public required string Token { get; init; }
    public required string Username { get; init; }
    public string? Email { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string LicenseStatus { get; set; } = "Unknown";
}
