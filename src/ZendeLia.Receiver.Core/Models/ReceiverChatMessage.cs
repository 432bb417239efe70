/*
 * A received chat message whose timestamp defaults to the moment the instance is constructed, with
 * an empty peer and content.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class ReceiverChatMessage
{
    public string PeerId { get; init; } = string.Empty;
    public string SenderName { get; init; } = "Sender";
    public string Content { get; init; } = string.Empty;
    public DateTimeOffset ReceivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
