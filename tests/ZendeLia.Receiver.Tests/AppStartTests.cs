/*
 * Shows the main window headlessly over a view model composed afresh and checks that, once the
 * authentication check ends, the sign-in form is visible with its "Sign in required" title.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ZendeLia.Receiver.App.Views;

namespace ZendeLia.Receiver.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public async Task Start_WithNoSavedSession_ShowsSignIn()
    {
        var viewModel = StandIn.Compose().Services.CreateViewModel();
        var window = new MainWindow { DataContext = viewModel };
        // Opening the window runs the start, as in the app.
        window.Show();
        await StandIn.WaitForAsync(() => !viewModel.IsCheckingAuthentication);

        Assert.True(viewModel.IsLoginVisible);
        Assert.Equal("Sign in required", viewModel.StatusTitle);
        Assert.True(window.FindControl<TextBox>("UsernameTextBox")!.IsEffectivelyVisible);
    }
}
