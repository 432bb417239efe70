using Avalonia.Controls;

namespace ZendeLia.Receiver.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the compiled XAML, so named controls and bindings exist only after this call.
        InitializeComponent();
    }
}
