/*
 * Tests the TrustedSenders list in the view model: adding by email or username, a failed lookup,
 * removal, refresh and the count text. It also checks how TrustedSenderItem picks its display name
 * and detail.
 */
using Avalonia.Headless.XUnit;
using ZendeLia.Receiver.App.ViewModels;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Tests;

public class TrustedSendersTests
{
    [AvaloniaFact]
    public async Task TrustedSenders_AddByEmailOrUsername_RemoveAndRefresh()
    {
        var viewModel = StandIn.Compose().Services.CreateViewModel();
        await viewModel.InitializeAsync();
        (viewModel.Username, viewModel.Password) = ("carol", "carol-pass");
        await viewModel.LoginCommand.ExecuteAsync(null);

        // The last lookup matches no account; its failure sets the status and LastError while the
        // two earlier adds stay.
        foreach (var lookup in new[] { "bob@example.test", "alice", "nobody" })
        {
            viewModel.TrustedSenderLookup = lookup;
            await viewModel.AddTrustedSenderCommand.ExecuteAsync(null);
        }

        Assert.Equal("Could not add trusted sender.", viewModel.TrustedSendersStatus);
        Assert.Equal("No account matches 'nobody'.", viewModel.LastError);
        // The list is not in the order the accounts were added.
        Assert.Equal(["alice", "bob"], viewModel.TrustedSenders.Select(item => item.DisplayName));
        Assert.Equal("bob@example.test", viewModel.TrustedSenders[1].Detail);

        await viewModel.TrustedSenders[0].RemoveCommand.ExecuteAsync(null);
        // Refreshing reloads from the service, showing that the removal reached it.
        await viewModel.RefreshTrustedSendersCommand.ExecuteAsync(null);
        Assert.Equal(["bob"], viewModel.TrustedSenders.Select(item => item.DisplayName));
        // The count uses the singular for one.
        Assert.Equal("1 sender", viewModel.TrustedSenderCountText);
    }

    [Theory]
    [InlineData("bob", "bob@example.test", "bob", "bob@example.test")]
    [InlineData("bob@example.test", "BOB@example.test ", "bob@example.test", "Allowed account")]
    [InlineData(" ", "bob@example.test", "bob@example.test", "Allowed account")]
    [InlineData(null, null, "Trusted sender", "Allowed account")]
    public void TrustedSenderItem_NeverShowsTheSameTextTwice(string? username, string? email, string displayName, string detail)
    {
        // The remove callback does nothing because it is never invoked here.
        var item = TrustedSenderItem.FromInfo(new TrustedSenderInfo { Id = 1, SenderUsername = username, SenderEmail = email }, _ => Task.CompletedTask);
        Assert.Equal((displayName, detail), (item.DisplayName, item.Detail));
    }
}
