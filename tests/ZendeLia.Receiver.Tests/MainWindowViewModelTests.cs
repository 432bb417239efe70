/*
 * Composes the app's services against the local server, builds the main view model from them, and
 * drives it through its commands and properties, sometimes with the main window shown headlessly.
 * Settings are saved and read back by a second composition over the same data directory; an
 * unwritable settings path checks the error report. Tab commands are checked on both the
 * view-model flags and the panels' IsVisible, and received files come from a real Intake delivery.
 * The update check runs only on Linux.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ZendeLia.Receiver.App.Views;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.Tests;

/// <summary>
/// Settings, received files and tabs, and updates, through the view model composed as the app
/// composes it, against the stand-in.
/// </summary>
public class MainWindowViewModelTests
{
    [AvaloniaFact]
    public async Task Settings_Saved_AreLoadedBackByTheNextStart()
    {
        // Compose returns the services with their data and download folders; the data folder is
        // reused below to read the saved settings back.
        var (services, dataDirectory, downloadDirectory) = StandIn.Compose();
        var viewModel = services.CreateViewModel();
        await viewModel.InitializeAsync();

        // The folder picker hands its choice to SetDownloadDirectory.
        viewModel.SetDownloadDirectory(downloadDirectory);
        viewModel.StartReceiverAfterLogin = false;
        // Set only where the system has no startup registration, which saving would otherwise change.
        var launchAtStartup = !viewModel.IsWindowsStartupSupported;
        viewModel.LaunchAtStartup = launchAtStartup;
        viewModel.DownloadGatewayUploads = false;
        viewModel.AcceptOnlyTrustedSenders = false;
        viewModel.KeepWindowHidden = false;
        await viewModel.SaveSettingsCommand.ExecuteAsync(null);

        Assert.StartsWith("Settings saved.", viewModel.StatusDetail);

        // A new composition over the same data directory reads the settings file the save wrote.
        var reloaded = StandIn.Compose(dataDirectory).Services.CreateViewModel();
        await reloaded.InitializeAsync();

        Assert.Equal(downloadDirectory, reloaded.DownloadDirectory);
        Assert.False(reloaded.StartReceiverAfterLogin);
        Assert.False(reloaded.DownloadGatewayUploads);
        Assert.False(reloaded.AcceptOnlyTrustedSenders);
        Assert.False(reloaded.KeepWindowHidden);
        // Whatever launchAtStartup was set to must come back unchanged.
        Assert.Equal(launchAtStartup, reloaded.LaunchAtStartup);
    }

    [AvaloniaFact]
    public async Task Settings_ThatCannotBeWritten_ShowTheError()
    {
        var (services, dataDirectory, _) = StandIn.Compose();
        var viewModel = services.CreateViewModel();
        await viewModel.InitializeAsync();
        // A folder where the settings file goes makes the write fail.
        Directory.CreateDirectory(new AppPaths(dataDirectory).SettingsFilePath);

        await viewModel.SaveSettingsCommand.ExecuteAsync(null);

        Assert.Equal("Settings were not saved.", viewModel.StatusDetail);
        // The save failure also leaves a non-empty LastError.
        Assert.NotEmpty(viewModel.LastError);
    }

    [AvaloniaFact]
    public async Task Tabs_ShowOnePanelAtATime()
    {
        var viewModel = StandIn.Compose().Services.CreateViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // Showing the window starts the authentication check, so the panels are read only after it
        // ends.
        await StandIn.WaitForAsync(() => !viewModel.IsCheckingAuthentication);
        var receiver = window.FindControl<Control>("ReceiverPanel")!;
        var chat = window.FindControl<Control>("ChatPanel")!;
        var settings = window.FindControl<Control>("SettingsPanel")!;

        Assert.True(receiver.IsVisible);
        // The receiver panel is the one shown at first.
        Assert.False(chat.IsVisible || settings.IsVisible);

        // Each Open command must leave its own flag and panel as the only visible ones.
        viewModel.OpenChatCommand.Execute(null);
        Assert.True(viewModel.IsChatViewVisible);
        Assert.False(viewModel.IsReceiverViewVisible || viewModel.IsSettingsViewVisible);
        Assert.True(chat.IsVisible);
        Assert.False(receiver.IsVisible || settings.IsVisible);

        viewModel.OpenSettingsCommand.Execute(null);
        Assert.True(viewModel.IsSettingsViewVisible);
        Assert.False(viewModel.IsReceiverViewVisible || viewModel.IsChatViewVisible);
        Assert.True(settings.IsVisible);
        Assert.False(receiver.IsVisible || chat.IsVisible);

        viewModel.OpenReceiverCommand.Execute(null);
        Assert.True(viewModel.IsReceiverViewVisible);
        Assert.True(receiver.IsVisible);
        Assert.False(chat.IsVisible || settings.IsVisible);
        // Closes the window so it does not outlive the test.
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReceivedFiles_AreListedAndCounted_AndClearEmptiesThem()
    {
        var (services, _, downloads) = StandIn.Compose();
        // The view model is created before the delivery is saved and lists it although Start
        // receiver never runs, so it takes saves from the shared Intake service.
        var viewModel = services.CreateViewModel();
        using var sender = await StandIn.SignInAsync("carol");
        var settings = await IntakeTests.PairAsync(services.IntakeReceiver, sender, downloads);
        await IntakeTests.DeliverAsync(sender, settings.IntakeReceiverId!.Value, "notes.txt", [1, 2, 3]);

        // The licence keeps Start receiver from running here, so the agent's Intake part is started behind it.
        await services.IntakeReceiver.StartAsync(settings);
        await StandIn.WaitForAsync(() => viewModel.ReceivedFiles.Count == 1);
        await services.IntakeReceiver.StopAsync();

        Assert.Equal(Path.Combine(downloads, "notes.txt"), viewModel.ReceivedFiles[0].FullPath);
        // One 3-byte file gives the count text "1 file" and the size text "3 B".
        Assert.Equal(("1 file", "3 B"), (viewModel.ReceivedFileCountText, viewModel.ReceivedFiles[0].SizeText));
        viewModel.ClearReceivedFilesCommand.Execute(null);
        Assert.Empty(viewModel.ReceivedFiles);
        // Once the list is empty, the clear command can no longer run.
        Assert.False(viewModel.ClearReceivedFilesCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task UpdateCheck_OnLinux_PointsToTheReleasesPage()
    {
        // On other systems the test returns at once and passes without checking anything.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var viewModel = StandIn.Compose().Services.CreateViewModel();
        await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Find Linux releases on product-site.example/p2p.", viewModel.UpdateStatus);
        Assert.False(viewModel.UpdateAvailable);

        // With no update found, Download does nothing.
        viewModel.DownloadUpdateCommand.Execute(null);
        // The status stays the same as after the check.
        Assert.Equal("Find Linux releases on product-site.example/p2p.", viewModel.UpdateStatus);
    }
}
