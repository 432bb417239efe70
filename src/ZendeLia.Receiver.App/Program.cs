using Avalonia;
using Avalonia.Controls;

namespace ZendeLia.Receiver.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Closing the window only hides it, so the app ends only through Exit.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}
