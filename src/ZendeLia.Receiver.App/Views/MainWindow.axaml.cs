/*
 * Code-behind for the main window. It assigns the item views for the two file lists, and on the
 * first open it subscribes to view-model changes, runs initialization, and focuses the login box.
 * Whenever the view model's settings and online state all allow it, the window is hidden. Closing
 * is cancelled while the app forbids it: macOS exits the app and other platforms hide the window.
 * The folder picker passes its choice to the view model.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZendeLia.Receiver.App.ViewModels;
using System.ComponentModel;

namespace ZendeLia.Receiver.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after a matching view model is found, so a later open cannot subscribe the handler
    /// or run initialization a second time.
    /// </summary>
    private bool _initialized;

    public MainWindow()
    {
        InitializeComponent();
        // The two file lists use the item views built in MainWindow.ItemTemplates.cs.
        ActiveTransfersList.ItemTemplate = new FuncDataTemplate<ActiveTransferItem>((_, _) => BuildActiveTransferItem());
        ReceivedFilesList.ItemTemplate = new FuncDataTemplate<ReceivedFileItem>((_, _) => BuildReceivedFileItem());
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Without the expected view model, the flag stays false, so a later open can still run
        // setup.
        if (_initialized || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        _initialized = true;
        // Subscribed before InitializeAsync, so flag changes made during initialization already
        // trigger the hide check.
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        await viewModel.InitializeAsync();
        if (viewModel.IsLoginVisible)
        {
            UsernameTextBox.Focus();
        }

        HideIfConfigured(viewModel);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (Application.Current is App { CanCloseMainWindow: false } app)
        {
            e.Cancel = true;
            if (App.IsMacOS)
            {
                // The exit task is discarded, so the close handler returns without waiting for it.
                _ = app.ExitAsync();
            }
            else
            {
                app.HideMainWindow();
            }

            return;
        }

        base.OnClosing(e);
    }

    private async void SelectFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a download folder for JALDEVIO Receiver",
            AllowMultiple = false
        });
        // An empty result, such as a cancelled picker, yields null and leaves the directory
        // unchanged.
        var folder = folders.FirstOrDefault();
        if (folder != null)
        {
            // LocalPath turns the picked URI into a file-system path.
            viewModel.SetDownloadDirectory(folder.Path.LocalPath);
        }
    }

    private async void ExitApp_Click(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is App app)
        {
            await app.ExitAsync();
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (e.PropertyName is nameof(MainWindowViewModel.IsReceiverOnline)
            or nameof(MainWindowViewModel.KeepWindowHidden)
            or nameof(MainWindowViewModel.AllowAutoHideWhenReceiverOnline))
        {
            HideIfConfigured(viewModel);
        }
    }

    private void HideIfConfigured(MainWindowViewModel viewModel)
    {
        // All three flags must be true. For example, if the receiver is online but auto-hide is
        // not allowed, the window stays visible.
        if (!viewModel.KeepWindowHidden ||
            !viewModel.AllowAutoHideWhenReceiverOnline ||
            !viewModel.IsReceiverOnline)
        {
            return;
        }

        (Application.Current as App)?.HideMainWindow();
    }
}
