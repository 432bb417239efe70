/*
 * Tests sign-in through the view model and the authentication service against the StandIn service.
 * It covers failed and successful login, restoring a saved session or stored credentials at start,
 * logout, session validation and the mapping of licence statuses. Each test composes over its own
 * data folder. StartAsync builds a new view model over an existing folder to act like a relaunch
 * that reads session.dat and credentials.dat.
 */
using Avalonia.Headless.XUnit;
using ZendeLia.Receiver.App.ViewModels;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Tests;

public class SignInTests
{
    private static async Task<MainWindowViewModel> StartAsync(string dataDirectory)
    {
        var viewModel = StandIn.Compose(dataDirectory).Services.CreateViewModel();
        await viewModel.InitializeAsync();
        return viewModel;
    }

    [AvaloniaFact]
    public async Task Login_StoresSession_AndShowsLicenseRequired()
    {
        var (services, dataDirectory, _) = StandIn.Compose();
        var viewModel = services.CreateViewModel();
        await viewModel.InitializeAsync();
        viewModel.Username = "alice";
        // Login stays disabled until both username and password are filled.
        Assert.False(viewModel.LoginCommand.CanExecute(null));

        viewModel.Password = "wrong";
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Login failed", viewModel.StatusTitle);
        // The service's 401 is shown in LastError.
        Assert.Contains("401", viewModel.LastError);
        Assert.False(viewModel.IsAuthenticated);

        viewModel.Password = "alice-pass";
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsAuthenticated);
        Assert.Equal("Signed in as alice", viewModel.CurrentUserLabel);
        // The account has no active licence, so a successful login ends at this status.
        Assert.Equal("License required", viewModel.StatusTitle);
        Assert.True(File.Exists(Path.Combine(dataDirectory, "session.dat")));
        Assert.True(File.Exists(Path.Combine(dataDirectory, "credentials.dat")));
    }

    [AvaloniaFact]
    public async Task Start_RestoresSavedSession_ThenStoredCredentials_AndLogoutRefillsForm()
    {
        var (services, dataDirectory, _) = StandIn.Compose();
        // Writes session.dat and credentials.dat for the relaunches below.
        await services.Authentication.LoginAsync("alice", "alice-pass");

        var restored = await StartAsync(dataDirectory);
        Assert.True(restored.IsAuthenticated);
        // Start receiver after login is on by default, and the licence check stops it there.
        Assert.Equal("License required", restored.StatusTitle);
        Assert.False(restored.IsReceiverOnline);

        // Without session.dat, start falls back to credentials.dat and writes a new session.
        File.Delete(Path.Combine(dataDirectory, "session.dat"));
        var fromCredentials = await StartAsync(dataDirectory);
        Assert.True(fromCredentials.IsAuthenticated);
        Assert.True(File.Exists(Path.Combine(dataDirectory, "session.dat")));

        await fromCredentials.LogoutCommand.ExecuteAsync(null);
        Assert.True(fromCredentials.IsLoginVisible);
        // Logout refills the form from the stored credentials and deletes only session.dat, so the
        // next start signs in again.
        Assert.Equal(("alice", "alice-pass"), (fromCredentials.Username, fromCredentials.Password));
        Assert.False(File.Exists(Path.Combine(dataDirectory, "session.dat")));
        Assert.False((await StartAsync(dataDirectory)).IsLoginVisible);
    }

    [Fact]
    public async Task ValidateSession_ClearsStoredSession_WhenExpiredOrRejected()
    {
        var authentication = StandIn.Compose().Services.Authentication;
        var session = await authentication.LoginAsync("alice", "alice-pass");
        Assert.True(await authentication.ValidateSessionAsync(session));
        Assert.Equal("Inactive", session.LicenseStatus);

        // Expiry is four minutes away, still in the future, yet validation refuses it and clears
        // the stored session.
        var expired = new AuthSession { Token = session.Token, Username = "alice", ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(4) };
        Assert.False(await authentication.ValidateSessionAsync(expired));
        Assert.Null(await authentication.LoadStoredSessionAsync());

        session = await authentication.LoginAsync("alice", "alice-pass");
        // An altered token is rejected by the service, which also clears the stored session, and
        // its licence status reads "Unknown".
        var rejected = new AuthSession { Token = session.Token + "x", Username = "alice" };
        Assert.False(await authentication.ValidateSessionAsync(rejected));
        Assert.Null(await authentication.LoadStoredSessionAsync());
        Assert.Equal("Unknown", await authentication.GetLicenseStatusAsync(rejected.Token));
    }

    [Theory]
    [InlineData("active", true)]
    [InlineData("PendingCancellation", true)]
    [InlineData("Inactive", false)]
    [InlineData(null, false)]
    public void LicenseIsActive_OnlyForActiveStatuses(string? status, bool active)
    {
        // Matching ignores case, since "active" counts, and PendingCancellation also counts as
        // active; Inactive and null do not.
        Assert.Equal(active, LicenseEntitlement.IsActive(status));
    }
}
