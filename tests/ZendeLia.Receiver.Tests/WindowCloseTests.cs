/*
 * Checks that MainWindow hides instead of closing while the app runs, and closes normally only
 * after App.ExitAsync has run.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using ZendeLia.Receiver.App.Views;

namespace ZendeLia.Receiver.Tests;

public class WindowCloseTests
{
    [AvaloniaFact]
    public async Task Closing_IsTurnedIntoHide_UntilExitLetsTheWindowClose()
    {
        var window = new MainWindow();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        window.Close();
        Assert.False(closed);

        await ((App.App)Application.Current!).ExitAsync();
        window.Close();
        Assert.True(closed);
    }
}
