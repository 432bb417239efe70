/*
 * Holds what the pairing call returns, with empty defaults for any field the response leaves out.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class IntakeReceiverPairingResult
{
    public Guid ReceiverId { get; init; }
    public string DeviceToken { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string KeyFingerprint { get; init; } = string.Empty;
}
