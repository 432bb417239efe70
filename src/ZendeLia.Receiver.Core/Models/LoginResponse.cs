/*
 * Holds the token from a login reply, which stays empty if none is assigned.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;
}
