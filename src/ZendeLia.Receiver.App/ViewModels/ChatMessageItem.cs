/*
 * Builds immutable chat rows for display. Incoming converts the message's UTC receive time to
 * local hour:minute, while Outgoing stamps the current local time and marks the row as the user's
 * own.
 */
using System;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.App.ViewModels;

public sealed class ChatMessageItem
{
    public required string Author { get; init; }
    public required string Content { get; init; }
    public required string TimestampText { get; init; }
    public bool IsMine { get; init; }

    /// <summary>
    /// Own messages show "You" whatever Author holds.
    /// </summary>
    public string SenderLabel => IsMine ? "You" : Author;

    public static ChatMessageItem Incoming(ReceiverChatMessage message)
    {
        // A blank sender name is shown as "Sender".
        return new ChatMessageItem
        {
            Author = string.IsNullOrWhiteSpace(message.SenderName) ? "Sender" : message.SenderName,
            Content = message.Content,
            TimestampText = message.ReceivedAtUtc.ToLocalTime().ToString("HH:mm"),
            IsMine = false
        };
    }

    public static ChatMessageItem Outgoing(string currentUser, string content)
    {
        return new ChatMessageItem
        {
            Author = string.IsNullOrWhiteSpace(currentUser) ? "You" : currentUser,
            Content = content,
            TimestampText = DateTime.Now.ToString("HH:mm"),
            IsMine = true
        };
    }
}
