/*
 * Required username and password, the same shape as LoginRequest but a separate type.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class SavedCredentials
{
    public required string Username { get; init; }
    public required string Password { get; init; }
}
