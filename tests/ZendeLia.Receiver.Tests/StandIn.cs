using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ZendeLia.Receiver.App;
using ZendeLia.Receiver.Core.Services;
using ZendeLia.Receiver.StandIn;

[assembly: AvaloniaTestApplication(typeof(ZendeLia.Receiver.Tests.StandIn))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeLia.Receiver.Tests;

/// <summary>
/// One stand-in service on a free loopback port for the whole run, and a fresh data folder and
/// download folder for each composition of the app's services.
/// </summary>
public static class StandIn
{
    private static readonly Lazy<string> LazyUrl = new(() =>
    {
        var app = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    public static string Url => LazyUrl.Value;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static (ReceiverServices Services, string DataDirectory, string DownloadDirectory) Compose(string? dataDirectory = null)
    {
        dataDirectory ??= Directory.CreateTempSubdirectory("receiver-data-").FullName;
        var services = App.App.Compose(new AppPaths(dataDirectory), App.App.CreateApiOptions(Url), new HttpClient());
        return (services, dataDirectory, Directory.CreateTempSubdirectory("receiver-downloads-").FullName);
    }
}
