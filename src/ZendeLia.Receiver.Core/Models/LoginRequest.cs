/*
 * Username and password pair that both must be set when created.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class LoginRequest
{
    public required string Username { get; init; }
    public required string Password { get; init; }
}
