/*
 * One trusted sender, matched by username or email when Gateway uploads are filtered.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class TrustedSenderInfo
{
    public int Id { get; init; }
    public string? SenderUsername { get; init; }
    public string? SenderEmail { get; init; }
}
