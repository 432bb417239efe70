/*
 * Runs the receiver end to end against the StandIn service, then tests the local download bridge
 * on its own. In the first test the agent signs in and starts, saves files that a second account
 * queues for it, and carries chat both ways. The other two tests each start a
 * LocalDownloadBridgeService on a new temp folder and take its base URL and secret from StartAsync
 * before any request is sent. Those tests cover refusal without the secret, path cleaning, name
 * clashes, repeated completes and cancel. QueueFileAsync posts raw bytes to the service's p2p
 * endpoint for the first test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Playwright;
using ZendeLia.Receiver.Core.Models;
using ZendeLia.Receiver.Core.Services;

namespace ZendeLia.Receiver.Tests;

public class ReceiverBridgeTests
{
    /// <summary>
    /// Shared by the bridge tests, which always pass absolute URLs, so it needs no BaseAddress or
    /// auth header.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Start and stop, P2P files and chat through the app's own services, the headless browser and
    /// the stand-in page: the licence check of the view model is left out, as the agent sits behind
    /// it.
    /// </summary>
    [Fact]
    public async Task Receiver_SavesQueuedFilesAndCarriesChat_BothWays()
    {
        // Compose gives fresh data and download folders; the data folder is not needed here.
        var (services, _, downloads) = StandIn.Compose();
        var agent = services.Agent;
        var saved = new ConcurrentQueue<string>();
        var progress = new ConcurrentQueue<ReceiverTransferProgress>();
        var chat = new ConcurrentQueue<ReceiverChatMessage>();
        // Handlers are attached before StartAsync so no early event is lost, and the queues are
        // concurrent so WaitForAsync can read them while events are added.
        agent.DownloadSaved += saved.Enqueue;
        agent.TransferProgressChanged += progress.Enqueue;
        agent.ChatMessageReceived += chat.Enqueue;

        var session = await services.Authentication.LoginAsync("alice", "alice-pass");
        await agent.StartAsync(session, new ReceiverAppSettings { DownloadDirectory = downloads, DownloadGatewayUploads = false });
        try
        {
            Assert.True(agent.Status.IsReceiverOnline);
            Assert.Equal("Ready", agent.Status.StateText);
            // The service is reached over loopback, so the reported public address is the loopback
            // one.
            Assert.Equal("127.0.0.1", agent.Status.PublicIp);

            using var bob = await StandIn.SignInAsync("bob");
            // At 300,000 random bytes, the file is large enough that at least one partial progress
            // report is expected, and the random content makes any lost or reordered chunk fail
            // the byte comparison.
            var report = new byte[300_000];
            Random.Shared.NextBytes(report);
            var plan = "# Plan\nstep one\n"u8.ToArray();
            await QueueFileAsync(bob, "report.bin", null, report);
            await QueueFileAsync(bob, "plan.md", "project/notes/plan.md", plan);
            // An empty file must still be saved and reported complete with zero bytes.
            await QueueFileAsync(bob, "empty.txt", null, []);
            (await bob.PostAsJsonAsync("/api/p2p/messages?recipient=alice", new { content = "Hello Alice" })).EnsureSuccessStatusCode();

            // Polls every 100 ms, up to the default 30 seconds, until all three saves and at least
            // one chat message have arrived.
            await StandIn.WaitForAsync(() => saved.Count == 3 && !chat.IsEmpty);

            var reportPath = Path.Combine(downloads, "report.bin");
            var planPath = Path.Combine(downloads, "project", "notes", "plan.md");
            var emptyPath = Path.Combine(downloads, "empty.txt");
            // Saves arrive in queue order, and the relative path of the second file becomes nested
            // folders under the download folder.
            Assert.Equal(new[] { reportPath, planPath, emptyPath }, saved);
            Assert.Equal(report, await File.ReadAllBytesAsync(reportPath));
            Assert.Equal(plan, await File.ReadAllBytesAsync(planPath));
            Assert.Empty(await File.ReadAllBytesAsync(emptyPath));
            // At least one report for the large file must be mid-transfer, above zero and below
            // its full length.
            Assert.Contains(progress, p => p.FullPath == reportPath && !p.IsCompleted && p.BytesReceived is > 0 and < 300_000);
            // Every file also needs a completed report whose byte count equals its length, 0 for
            // the empty file.
            foreach (var (path, length) in new[] { (reportPath, report.Length), (planPath, plan.Length), (emptyPath, 0) })
            {
                Assert.Contains(progress, p => p.FullPath == path && p.IsCompleted && p.BytesReceived == length);
            }

            var message = Assert.Single(chat);
            // Both the peer id and the sender name are the sending account's username.
            Assert.Equal(("bob", "bob", "Hello Alice"), (message.PeerId, message.SenderName, message.Content));

            // The reply carries only text, and the test reads it back from the sending account's
            // replies list.
            await agent.SendChatMessageAsync("Thanks, Bob");
            var replies = await bob.GetFromJsonAsync<JsonElement>("/api/p2p/replies");
            Assert.Contains(replies.EnumerateArray(), reply =>
                reply.GetProperty("from").GetString() == "alice" && reply.GetProperty("content").GetString() == "Thanks, Bob");

            // A document of another origin in the receiver's browser gets neither the token nor the bridge secret.
            var browser = typeof(ReceiverAgent).GetField("_browserReceiverService", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(agent);
            // Reaches the Playwright context through the private fields _browserReceiverService
            // and _context; renaming either breaks this test at run time, not at compile time.
            var context = (IBrowserContext)typeof(BrowserReceiverService).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(browser)!;
            var otherOrigin = await context.NewPageAsync();
            await otherOrigin.GotoAsync(new UriBuilder(StandIn.Url) { Host = "localhost", Path = "/api/ip" }.Uri.ToString());
            // Null only when both keys are missing for that origin.
            Assert.Null(await otherOrigin.EvaluateAsync<string?>("localStorage.getItem('authToken') ?? localStorage.getItem('desktopReceiverBridgeSecret')"));
        }
        finally
        {
            // Stopping in finally shuts the agent and its browser down even when an assertion
            // fails.
            await agent.StopAsync();
        }

        Assert.False(agent.Status.IsReceiverOnline);
    }

    [Fact]
    public async Task Bridge_RefusesRequestsWithoutItsSecret()
    {
        // A new temp folder, so its emptiness at the end shows that no refused request wrote
        // anything.
        var downloads = Directory.CreateTempSubdirectory("bridge-").FullName;
        await using var bridge = new LocalDownloadBridgeService();
        var info = await bridge.StartAsync(downloads);
        Assert.Matches(@"^http://127\.0\.0\.1:\d+$", info.BaseUrl);
        // The only alternate URL is the same address with localhost as its host.
        Assert.Equal(new[] { info.BaseUrl.Replace("127.0.0.1", "localhost") }, info.AlternateBaseUrls);

        // The health endpoint answers without any secret.
        using var health = await Http.GetAsync($"{info.BaseUrl}/receiver/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);

        // No secret, a wrong one, and the right one plus one extra character: a prefix match is
        // not enough, and start and chat must both answer 401 each time.
        foreach (var query in new[] { "", "secret=wrong&", $"secret={info.Secret}x&" })
        {
            using var start = await Http.PostAsync($"{info.BaseUrl}/receiver/start?{query}transferId=t1&fileName=a.txt", null);
            using var chat = await Http.PostAsJsonAsync($"{info.BaseUrl}/receiver/chat?{query}", new { peerId = "p", content = "hi" });
            Assert.Equal(HttpStatusCode.Unauthorized, start.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, chat.StatusCode);
        }

        Assert.Empty(Directory.EnumerateFileSystemEntries(downloads));
    }

    [Fact]
    public async Task Bridge_KeepsFilesInsideTheFolder_UniquelyNamed_AndDropsCanceledOnes()
    {
        var downloads = Directory.CreateTempSubdirectory("bridge-").FullName;
        // A file already present under the same name forces a clash.
        await File.WriteAllTextAsync(Path.Combine(downloads, "a.txt"), "already here");
        await using var bridge = new LocalDownloadBridgeService();
        var saved = new ConcurrentQueue<string>();
        var progress = new ConcurrentQueue<ReceiverTransferProgress>();
        bridge.DownloadSaved += saved.Enqueue;
        bridge.TransferProgressChanged += progress.Enqueue;
        // The folder is passed with a trailing separator, yet the saved paths are compared without
        // one, so the bridge must not double it.
        var info = await bridge.StartAsync(downloads + Path.DirectorySeparatorChar);
        // Puts the secret first, then the caller's query.
        string Url(string path, string query) => $"{info.BaseUrl}/receiver/{path}?secret={info.Secret}&{query}";

        async Task<string> PostAsync(string path, string query, byte[]? body = null)
        {
            // A null body sends no content, as start, complete and cancel need.
            using var response = await Http.PostAsync(Url(path, query), body is null ? null : new ByteArrayContent(body));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        // A clash gets a unique name; a second complete is answered as ignored.
        await PostAsync("start", "transferId=t1&fileName=a.txt&relativePath=a.txt&fileSize=3");
        await PostAsync("chunk", "transferId=t1", "abc"u8.ToArray());
        Assert.Equal("""{"ok":true}""", await PostAsync("complete", "transferId=t1"));
        // A second complete still returns 200 but reports itself as ignored, with the reason.
        Assert.Equal("""{"ok":true,"ignored":true,"reason":"already-completed"}""", await PostAsync("complete", "transferId=t1"));
        // The clash adds " (1)" before the extension and leaves the existing file untouched.
        var unique = Path.Combine(downloads, "a (1).txt");
        Assert.Equal("abc", await File.ReadAllTextAsync(unique));
        Assert.Equal("already here", await File.ReadAllTextAsync(Path.Combine(downloads, "a.txt")));

        // Segments that try to leave the folder are dropped; the folders left are kept.
        await PostAsync("start", "transferId=t2&fileName=x.txt&relativePath=" + Uri.EscapeDataString("../../sub/./.. /x.txt"));
        // Complete without any chunk still writes the file, empty.
        await PostAsync("complete", "transferId=t2");
        var inside = Path.Combine(downloads, "sub", "x.txt");
        Assert.True(File.Exists(inside));

        // Cancel drops the partial file.
        await PostAsync("start", "transferId=t3&fileName=partial.bin&fileSize=10");
        await PostAsync("chunk", "transferId=t3", [1, 2, 3]);
        var partial = Path.Combine(downloads, "partial.bin");
        // The partial file already sits on disk under its final name while the transfer runs.
        Assert.True(File.Exists(partial));
        await PostAsync("cancel", "transferId=t3");
        Assert.False(File.Exists(partial));

        // Only completed transfers raise DownloadSaved, so the canceled one is absent.
        Assert.Equal(new[] { unique, inside }, saved);
        // The canceled transfer reports its 3 bytes, then a cancel, and never a completion.
        Assert.Contains(progress, p => p.FullPath == partial && p.BytesReceived == 3 && !p.IsCanceled);
        Assert.Contains(progress, p => p.FullPath == partial && p.IsCanceled);
        Assert.DoesNotContain(progress, p => p.FullPath == partial && p.IsCompleted);
    }

    /// <summary>
    /// Escapes the file name and optional relative path, always addresses the receiving account,
    /// and fails the test if the service refuses the upload.
    /// </summary>
    private static async Task QueueFileAsync(HttpClient sender, string fileName, string? relativePath, byte[] content)
    {
        var query = $"recipient=alice&fileName={Uri.EscapeDataString(fileName)}" +
                    (relativePath is null ? "" : $"&relativePath={Uri.EscapeDataString(relativePath)}");
        using var response = await sender.PostAsync($"/api/p2p/files?{query}", new ByteArrayContent(content));
        response.EnsureSuccessStatusCode();
    }
}
