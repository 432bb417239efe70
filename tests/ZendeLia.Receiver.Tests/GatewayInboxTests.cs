/*
 * Drives the receiver's Gateway inbox service against the local server: other accounts upload
 * files into a user's inbox, the service is started with chosen settings, and each test checks
 * what was saved, which events fired and what the inbox still holds. Uploads and inbox counts go
 * through fresh signed-in clients, while the service under test is built as App builds it, over
 * the trusted-sender service of its own composition.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.Tests;

public class GatewayInboxTests
{
    /// <summary>
    /// Posts the bytes as the body, with recipient and file name in the query, and returns the
    /// upload id; EnsureSuccessStatusCode throws on a refused or unknown account, so such a mistake
    /// fails the test here.
    /// </summary>
    private static async Task<string> UploadAsync(string sender, string recipient, string fileName, byte[] content)
    {
        using var client = await StandIn.SignInAsync(sender);
        using var response = await client.PostAsync($"/api/gateway/uploads?recipient={recipient}&fileName={fileName}", new ByteArrayContent(content));
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Counts the entries in the user's inbox listing, which shows whether the service removed an
    /// upload after handling it.
    /// </summary>
    private static async Task<int> InboxCountAsync(string user)
    {
        using var client = await StandIn.SignInAsync(user);
        return (await client.GetFromJsonAsync<JsonElement>("/api/gateway/inbox")).GetArrayLength();
    }

    private static async Task<(GatewayInboxService Inbox, AuthSession Session, string Downloads)> ComposeAsync(string user)
    {
        var (services, _, downloads) = StandIn.Compose();
        // Signs in with the name followed by "-pass" as the password.
        var session = await services.Authentication.LoginAsync(user, user + "-pass");
        // The same pieces App joins into the receiver agent.
        var inbox = new GatewayInboxService(new HttpClient(), App.App.CreateApiOptions(StandIn.Url), services.TrustedSenders);
        return (inbox, session, downloads);
    }

    [Fact]
    public async Task Upload_IsDownloadedWithProgress_AndTakenFromInbox()
    {
        var (inbox, session, downloads) = await ComposeAsync("bob");
        var saved = new List<string>();
        var progress = new List<ReceiverTransferProgress>();
        inbox.DownloadSaved += saved.Add;
        inbox.TransferProgressChanged += progress.Add;
        // Byte values cycle 0 to 255 over 200,000 bytes, so a dropped, repeated or shifted chunk
        // shows in the content comparison.
        var content = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        await UploadAsync("carol", "bob", "report.bin", content);

        // Trusted-only is switched off because carol is not one of bob's trusted senders.
        await inbox.StartAsync(session, new ReceiverAppSettings { DownloadDirectory = downloads, AcceptOnlyTrustedSenders = false });
        await StandIn.WaitForAsync(() => saved.Count == 1);
        await inbox.StopAsync();

        Assert.Equal(Path.Combine(downloads, "report.bin"), saved[0]);
        Assert.Equal(content, await File.ReadAllBytesAsync(saved[0]));
        Assert.True(progress[^1].IsCompleted);
        // An empty inbox afterwards shows the download also took the upload off the server.
        Assert.Equal(0, await InboxCountAsync("bob"));
    }

    [Fact]
    public async Task TrustedOnly_LeavesUntrustedUploads_AndOffFetchesNothing()
    {
        var (inbox, session, downloads) = await ComposeAsync("alice");
        var saved = new List<string>();
        var diagnostics = new List<string>();
        inbox.DownloadSaved += saved.Add;
        inbox.DiagnosticMessage += diagnostics.Add;
        // The trusted list lives on the server under alice, so adding bob through another
        // composition is seen by the service under test.
        await StandIn.Compose().Services.TrustedSenders.AddTrustedSenderAsync(session, "bob");
        await UploadAsync("carol", "alice", "untrusted.txt", [1, 2, 3]);
        await UploadAsync("bob", "alice", "trusted.txt", [4, 5, 6]);

        // With Gateway downloads off, both uploads must still be waiting after a second.
        await inbox.StartAsync(session, new ReceiverAppSettings { DownloadDirectory = downloads, DownloadGatewayUploads = false });
        await Task.Delay(1000);
        Assert.Equal(2, await InboxCountAsync("alice"));

        // Started again with default settings; the checks below expect these to download and to
        // accept only trusted senders.
        await inbox.StartAsync(session, new ReceiverAppSettings { DownloadDirectory = downloads });
        // Waits for both outcomes: bob's file saved and one diagnostic for carol's.
        await StandIn.WaitForAsync(() => saved.Count == 1 && diagnostics.Count == 1);
        await inbox.StopAsync();

        Assert.Equal("trusted.txt", Path.GetFileName(saved[0]));
        Assert.Contains("not trusted", diagnostics[0]);
        // The untrusted upload stays in the inbox and is never written to disk.
        Assert.Equal(1, await InboxCountAsync("alice"));
        Assert.False(File.Exists(Path.Combine(downloads, "untrusted.txt")));
    }
}
