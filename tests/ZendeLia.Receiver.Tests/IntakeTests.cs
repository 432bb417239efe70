/*
 * Tests the Intake path end to end: an account asks the server for a pairing token, the receiver
 * pairs with it, senders post deliveries to the receiver id, and the receiver's Intake service
 * fetches, decrypts and saves them. The device token from pairing is used to list what the server
 * still holds, showing whether deliveries were taken or left. Other tests cover a corrupted
 * download, a rejected pairing token and a stored key that can no longer be unprotected. PairAsync
 * and DeliverAsync are shared with the view-model tests.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.Tests;

public class IntakeTests
{
    /// <summary>
    /// Bounds the wait for a diagnostic so a missing message fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task PairedReceiver_SavesDeliveriesDecrypted()
    {
        var (services, _, downloads) = StandIn.Compose();
        using var sender = await StandIn.SignInAsync("alice");
        var settings = await PairAsync(services.IntakeReceiver, sender, downloads);
        var saved = new List<string>();
        // The list is locked when added to, since the save event may be raised off the test's
        // thread while WaitForAsync polls it.
        services.IntakeReceiver.DownloadSaved += path => { lock (saved) { saved.Add(path); } };

        // One waits before the start, the next is sent while it runs and comes by signaling.
        var first = RandomNumberGenerator.GetBytes(150_000);
        var second = RandomNumberGenerator.GetBytes(70_000);
        await DeliverAsync(sender, settings.IntakeReceiverId!.Value, "waiting.bin", first);
        await services.IntakeReceiver.StartAsync(settings);
        try
        {
            await StandIn.WaitForAsync(() => saved.Count == 1);
            await DeliverAsync(sender, settings.IntakeReceiverId!.Value, "report.pdf", second);
            await StandIn.WaitForAsync(() => saved.Count == 2);
        }
        finally
        {
            await services.IntakeReceiver.StopAsync();
        }

        // The order also shows the waiting delivery was handled before the one sent during the
        // run.
        Assert.Equal([Path.Combine(downloads, "waiting.bin"), Path.Combine(downloads, "report.pdf")], saved);
        Assert.Equal(first, await File.ReadAllBytesAsync(saved[0]));
        Assert.Equal(second, await File.ReadAllBytesAsync(saved[1]));
        // No pending deliveries left shows both were taken off the server after saving.
        Assert.Empty(await PendingAsync(settings));
    }

    [Fact]
    public async Task AlteredDelivery_IsRefusedAndNotSaved()
    {
        var data = Directory.CreateTempSubdirectory("receiver-data-").FullName;
        var downloads = Directory.CreateTempSubdirectory("receiver-downloads-").FullName;
        // Composed directly with an HttpClient wrapped in AlterContent, so every delivery body the
        // receiver downloads arrives with one bit changed.
        var services = App.App.Compose(new AppPaths(data), App.App.CreateApiOptions(StandIn.Url), new HttpClient(new AlterContent()));
        using var sender = await StandIn.SignInAsync("bob");
        var settings = await PairAsync(services.IntakeReceiver, sender, downloads);
        // Continuations run asynchronously so the awaiting test does not resume inside the event
        // handler; TrySetResult keeps only the first message.
        var diagnostic = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        services.IntakeReceiver.DiagnosticMessage += message => diagnostic.TrySetResult(message);
        var saved = 0;
        services.IntakeReceiver.DownloadSaved += _ => saved++;

        await DeliverAsync(sender, settings.IntakeReceiverId!.Value, "altered.bin", RandomNumberGenerator.GetBytes(4096));
        await services.IntakeReceiver.StartAsync(settings);
        var message = await diagnostic.Task.WaitAsync(Wait);
        await services.IntakeReceiver.StopAsync();

        Assert.Contains("failed to decrypt", message);
        Assert.Equal(0, saved);
        Assert.Empty(Directory.GetFiles(downloads));
        // The refused delivery stays pending on the server rather than being taken.
        Assert.Single(await PendingAsync(settings));
    }

    [Fact]
    public async Task Pair_WithBadToken_ThrowsServerMessage()
    {
        var (services, _, _) = StandIn.Compose();

        // The HttpRequestException carries the server's own message text, checked word for word
        // below.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => services.IntakeReceiver.PairAsync("not-a-token"));

        Assert.Equal("The pairing token is not valid or was already used.", error.Message);
    }

    [Fact]
    public async Task Pair_KeepsAStoredKeyThatCannotBeRead()
    {
        var (services, data, downloads) = StandIn.Compose();
        using var owner = await StandIn.SignInAsync("alice");
        await PairAsync(services.IntakeReceiver, owner, downloads);
        var paths = new AppPaths(data);
        // Read before the restart so the test can show pairing again leaves the unreadable file as
        // it was.
        var stored = await File.ReadAllBytesAsync(paths.IntakeKeyFilePath);
        // Without its protection keys the stored pair can't be unprotected.
        Directory.Delete(paths.KeysDirectory, recursive: true);
        // Composing over the same data directory acts as a restart of the app.
        var restarted = StandIn.Compose(data).Services;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PairAsync(restarted.IntakeReceiver, owner, downloads));

        Assert.StartsWith("The stored Intake key could not be read.", error.Message);
        Assert.Equal(stored, await File.ReadAllBytesAsync(paths.IntakeKeyFilePath));
    }

    /// <summary>
    /// The owner requests a pairing token, the receiver pairs with it, and the result's id, device
    /// token, name and key fingerprint are copied into settings ready for StartAsync.
    /// </summary>
    internal static async Task<ReceiverAppSettings> PairAsync(IntakeReceiverService intake, HttpClient owner, string downloads)
    {
        using var response = await owner.PostAsync("/api/intake/pairing-tokens", null);
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        var result = await intake.PairAsync(token);
        return new ReceiverAppSettings
        {
            DownloadDirectory = downloads,
            IntakeReceiverId = result.ReceiverId,
            IntakeReceiverDeviceToken = result.DeviceToken,
            IntakeReceiverDisplayName = result.DisplayName,
            IntakeReceiverKeyFingerprint = result.KeyFingerprint
        };
    }

    /// <summary>
    /// Posts the file's plain bytes as a delivery to the receiver id; a failing status throws.
    /// </summary>
    internal static async Task DeliverAsync(HttpClient sender, Guid receiverId, string fileName, byte[] content)
    {
        using var response = await sender.PostAsync($"/api/intake/receivers/{receiverId}/deliveries?fileName={fileName}", new ByteArrayContent(content));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Lists the receiver's pending deliveries as the paired device, using its device token rather
    /// than a user's sign-in token.
    /// </summary>
    private static async Task<JsonElement[]> PendingAsync(ReceiverAppSettings settings)
    {
        using var device = new HttpClient { BaseAddress = new Uri(StandIn.Url) };
        device.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.IntakeReceiverDeviceToken);
        return await device.GetFromJsonAsync<JsonElement[]>("/api/intake/receiver/deliveries") ?? [];
    }

    /// <summary>
    /// Flips one byte of every delivery's encrypted bytes on the way to the receiver.
    /// </summary>
    private sealed class AlterContent() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only successful downloads of content are altered; pairing and listing calls pass
            // through untouched, so only decryption meets the change.
            if (response.IsSuccessStatusCode && request.RequestUri!.AbsolutePath.EndsWith("/content"))
            {
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                bytes[0] ^= 0x01;
                response.Content = new ByteArrayContent(bytes);
            }

            return response;
        }
    }
}
