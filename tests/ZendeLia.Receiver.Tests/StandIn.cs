/*
 * Hosts one StandInServer in process for the test run and composes the app's services against it.
 * The server starts on the first read of Url, bound to loopback port 0 so the OS picks a free
 * port, and the real address is read back from the server's features. The assembly attributes make
 * this class the Avalonia test application and turn off parallel tests, so tests sharing the one
 * server and headless app run one at a time.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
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
    /// <summary>
    /// Lazy starts the server once, and the factory is synchronous, so it blocks on StartAsync; the
    /// server is never stopped.
    /// </summary>
    private static readonly Lazy<string> LazyUrl = new(() =>
    {
        var app = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        // The first bound address carries the port the OS chose.
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    public static string Url => LazyUrl.Value;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A client of the stand-in signed in as the given account, as a sender would be.
    /// </summary>
    public static async Task<HttpClient> SignInAsync(string username)
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        using var response = await client.PostAsJsonAsync("/api/login", new { username, password = username + "-pass" });
        // Passwords follow the username plus "-pass" rule, and the returned token is set as the
        // Bearer header for every later request.
        var token = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task WaitForAsync(Func<bool> condition, int seconds = 30)
    {
        // The condition is checked before each 100 ms wait, so one already true returns at once;
        // otherwise the test fails once the limit is reached.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < seconds * 1000, "Timed out waiting.");
            await Task.Delay(100);
        }
    }

    public static (ReceiverServices Services, string DataDirectory, string DownloadDirectory) Compose(string? dataDirectory = null)
    {
        // Passing an existing data folder lets a test relaunch over stored files; the download
        // folder is always new.
        dataDirectory ??= Directory.CreateTempSubdirectory("receiver-data-").FullName;
        var services = App.App.Compose(new AppPaths(dataDirectory), App.App.CreateApiOptions(Url), new HttpClient());
        return (services, dataDirectory, Directory.CreateTempSubdirectory("receiver-downloads-").FullName);
    }
}
