/*
 * Wraps a trusted sender record for a list view, choosing a display name and a detail line from
 * the username and email. Its remove command passes the item itself to a callback supplied at
 * creation, so the owner decides what removal does. The command cannot run while IsRemoving is
 * true, and changing that flag re-queries whether it can execute.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.App.ViewModels;

public partial class TrustedSenderItem : ObservableObject
{
    private readonly Func<TrustedSenderItem, Task> _removeAsync;

    [ObservableProperty]
    private bool isRemoving;

    private TrustedSenderItem(
        TrustedSenderInfo sender,
        Func<TrustedSenderItem, Task> removeAsync)
    {
        Id = sender.Id;
        DisplayName = GetDisplayName(sender);
        Detail = GetDetail(sender);
        _removeAsync = removeAsync;
        // The guard reads IsRemoving, which this class never sets itself, so whoever handles
        // removal controls it.
        RemoveCommand = new AsyncRelayCommand(RemoveAsync, () => !IsRemoving);
    }

    public int Id { get; }
    public string DisplayName { get; }
    public string Detail { get; }
    public IAsyncRelayCommand RemoveCommand { get; }

    public static TrustedSenderItem FromInfo(
        TrustedSenderInfo sender,
        Func<TrustedSenderItem, Task> removeAsync)
    {
        return new TrustedSenderItem(sender, removeAsync);
    }

    partial void OnIsRemovingChanged(bool value)
    {
        // Without this, bound buttons would keep their old enabled state after IsRemoving changes.
        RemoveCommand.NotifyCanExecuteChanged();
    }

    private Task RemoveAsync()
    {
        return _removeAsync(this);
    }

    private static string GetDisplayName(TrustedSenderInfo sender)
    {
        // Username wins over email, both are trimmed, and whitespace-only values count as missing.
        if (!string.IsNullOrWhiteSpace(sender.SenderUsername))
        {
            return sender.SenderUsername.Trim();
        }

        if (!string.IsNullOrWhiteSpace(sender.SenderEmail))
        {
            return sender.SenderEmail.Trim();
        }

        return "Trusted sender";
    }

    private static string GetDetail(TrustedSenderInfo sender)
    {
        // The email becomes the detail only when a username also exists and differs from it
        // ignoring case. For example, the username "x" with the email "X" gives "Allowed account",
        // so the email is not repeated under the name.
        if (!string.IsNullOrWhiteSpace(sender.SenderEmail) &&
            !string.IsNullOrWhiteSpace(sender.SenderUsername) &&
            !string.Equals(
                sender.SenderEmail.Trim(),
                sender.SenderUsername?.Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            return sender.SenderEmail.Trim();
        }

        return "Allowed account";
    }
}
