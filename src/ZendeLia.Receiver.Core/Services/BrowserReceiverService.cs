/*
 * Hosts the web receiver page inside a Playwright-driven Chromium browser and connects it to a
 * local download bridge that writes received files to disk. StartAsync stops any earlier run,
 * starts the bridge, and then tries each launch profile in turn: it launches a browser, creates a
 * context that seeds localStorage with the session token and bridge details, creates a page with
 * diagnostic handlers, opens the receiver route, patches the page's helper scripts, and
 * health-checks the bridge. The playwright, browser, context and page fields are replaced on every
 * start and cleared by StopAsync. Events from the bridge service are re-raised through this
 * class's own events, and diagnostic text passes through a regex that redacts secret query values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZendeLia.Receiver.Core.Models;
using Microsoft.Playwright;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// DisposeAsync detaches the handlers the constructor attached to the bridge service and then runs
/// StopAsync. Only the page, context, browser and playwright fields change after construction; the
/// handler fields are readonly.
/// </summary>
public sealed class BrowserReceiverService : IAsyncDisposable
{
    /// <summary>
    /// Name appears in status and diagnostic messages. Headless is passed straight to the launch
    /// options. BuildArgs receives the comma-joined origin list from BuildTrustedOrigins and
    /// returns the Chromium command-line arguments for this profile.
    /// </summary>
    private sealed record BrowserLaunchProfile(string Name, bool Headless, Func<string, string[]> BuildArgs);

    /// <summary>
    /// Appended after the configured P2PFrontendUrl in three places: the receiver route candidates,
    /// the origins the init script and the exposed binding accept, and the origins granted local
    /// network access.
    /// </summary>
    private static readonly string[] DevelopmentFrontendUrls =
    [
        "https://localhost:7127",
        "http://localhost:5177"
    ];

    /// <summary>
    /// localStorage key under which the init script stores the device name built by
    /// BuildDesktopReceiverDeviceName.
    /// </summary>
    private const string DeviceNameStorageKey = "jaldevio.deviceName";
    /// <summary>
    /// The three batching values are written into the DesktopReceiverHelper fields
    /// _defaultFlushThresholdBytes, _highWaterThresholdBytes and _defaultFlushDelayMs every time
    /// ConfigureNativeBridgeBatchingAsync runs: 2 MiB flushes, a 4 MiB high-water mark and a 16 ms
    /// flush delay.
    /// </summary>
    private const int NativeBridgeFlushThresholdBytes = 2 * 1024 * 1024;
    private const int NativeBridgeHighWaterThresholdBytes = 4 * 1024 * 1024;
    private const int NativeBridgeFlushDelayMs = 16;
    /// <summary>
    /// Used by the wrapped applyReceiverBackpressure. A transfer with nativeBridgeRequired never
    /// sends pause, and any earlier pause is answered with resume. Every other transfer sends pause
    /// once pending write bytes reach 128 MiB and sends resume once they drop to 32 MiB. For
    /// example, pausing at 130 MiB leaves the sender paused at 40 MiB and resumes it at 30 MiB.
    /// </summary>
    private const int NativeReceiverBackpressureHighBytes = 128 * 1024 * 1024;
    private const int NativeReceiverBackpressureLowBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Used by the injected WebSocket writable. After each send, if bufferedAmount is at least 64
    /// MiB, write polls every 20 ms until it is 16 MiB or less. It gives up with a console warning
    /// after 5 s in total or 5 s without a decrease. close drains all the way to zero, with a 120 s
    /// limit.
    /// </summary>
    private const int NativeBridgeWebSocketHighBytes = 64 * 1024 * 1024;
    private const int NativeBridgeWebSocketLowBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Profiles are tried in array order: headless first, then a headed browser window. Both
    /// profiles share the same six flags, including the insecure-origin list built from the bridge
    /// URL. The second profile adds window position, window size and start-minimized flags.
    /// </summary>
    private static readonly BrowserLaunchProfile[] LaunchProfiles =
    [
        new(
            "headless",
            Headless: true,
            BuildArgs: trustedOrigins =>
            [
                "--allow-running-insecure-content",
                "--allow-insecure-localhost",
                "--disable-dev-shm-usage",
                "--disable-web-security",
                $"--unsafely-treat-insecure-origin-as-secure={trustedOrigins}",
                "--disable-features=BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessRespectPreflightResults"
            ]),
        new(
            "offscreen",
            Headless: false,
            BuildArgs: trustedOrigins =>
            [
                "--allow-running-insecure-content",
                "--allow-insecure-localhost",
                "--disable-dev-shm-usage",
                "--disable-web-security",
                $"--unsafely-treat-insecure-origin-as-secure={trustedOrigins}",
                "--disable-features=BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessRespectPreflightResults",
                "--window-position=-32000,-32000",
                "--window-size=1280,800",
                "--start-minimized"
            ])
    ];

    /// <summary>
    /// Supplies P2PFrontendUrl, which is the first receiver route candidate and the first trusted
    /// origin.
    /// </summary>
    private readonly ApiOptions _options;
    /// <summary>
    /// Started in StartAsync and stopped in StopAsync. Its BaseUrl, AlternateBaseUrls and Secret
    /// feed the launch flags, the init script and the empty-file completion requests.
    /// </summary>
    private readonly LocalDownloadBridgeService _downloadBridgeService;

    /// <summary>
    /// Set during StartAsync. The page, context and browser are nulled by
    /// DisposeBrowserArtifactsAsync, and the playwright instance is nulled by StopAsync. Code that
    /// uses any of them checks it for null first.
    /// </summary>
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    private IBrowserContext? _context;
    private IPage? _page;
    /// <summary>
    /// The same delegate instances are stored so that DisposeAsync can remove exactly the handlers
    /// the constructor added; a fresh lambda would not unsubscribe.
    /// </summary>
    private readonly Action<string> _downloadSavedHandler;
    private readonly Action<string> _statusMessageHandler;
    private readonly Action<string> _diagnosticMessageHandler;
    private readonly Action<ReceiverTransferProgress> _transferProgressHandler;
    private readonly Action<ReceiverChatMessage> _chatMessageHandler;

    /// <summary>
    /// The constructor only wires the bridge service's events to this class's events. No browser or
    /// bridge work happens until StartAsync.
    /// </summary>
    public BrowserReceiverService(
        ApiOptions options,
        LocalDownloadBridgeService downloadBridgeService)
    {
        _options = options;
        _downloadBridgeService = downloadBridgeService;
        // The lambdas read this class's events at the moment they are raised, so subscribers added
        // after construction still receive bridge messages.
        _downloadSavedHandler = path => DownloadSaved?.Invoke(path);
        _statusMessageHandler = message => StatusMessage?.Invoke(message);
        // Diagnostic text from the bridge service is redacted before it is re-raised. Status,
        // download, progress and chat payloads are passed through unchanged.
        _diagnosticMessageHandler = message =>
            DiagnosticMessage?.Invoke(SanitizeDiagnosticMessage(message));
        _transferProgressHandler = progress => TransferProgressChanged?.Invoke(progress);
        _chatMessageHandler = message => ChatMessageReceived?.Invoke(message);
        _downloadBridgeService.DownloadSaved += _downloadSavedHandler;
        _downloadBridgeService.StatusMessage += _statusMessageHandler;
        _downloadBridgeService.DiagnosticMessage += _diagnosticMessageHandler;
        _downloadBridgeService.TransferProgressChanged += _transferProgressHandler;
        _downloadBridgeService.ChatMessageReceived += _chatMessageHandler;
    }

    public event Action<string>? StatusMessage;
    public event Action<string>? DiagnosticMessage;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;
    public event Action<ReceiverChatMessage>? ChatMessageReceived;
    /// <summary>
    /// Reflects only the page. A started bridge with no open page reports false.
    /// </summary>
    public bool IsRunning => _page is not null && !_page.IsClosed;

    /// <summary>
    /// Throws the last profile's exception if every launch profile fails. In that case the bridge
    /// service and playwright instance stay started until StopAsync or DisposeAsync runs.
    /// </summary>
    public async Task StartAsync(
        AuthSession session,
        ReceiverAppSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Tears down any previous browser, bridge and playwright instance so that a second
        // StartAsync never leaves two browsers or bridges running.
        await StopAsync();

        // The directory is created before the bridge starts writing into it, so a missing download
        // folder does not fail the bridge.
        Directory.CreateDirectory(settings.DownloadDirectory);
        // The returned bridge info is used for the rest of this run. Its base URL goes into the
        // launch flags, the page diagnostics and the health check, and the full info goes into the
        // context setup.
        var bridge = await _downloadBridgeService.StartAsync(settings.DownloadDirectory, cancellationToken);
        _playwright = await Playwright.CreateAsync();
        Exception? lastError = null;
        foreach (var profile in LaunchProfiles)
        {
            try
            {
                // Clears whatever a failed earlier profile left open, so each attempt starts from
                // a fresh browser, context and page.
                await DisposeBrowserArtifactsAsync();
                _browser = await LaunchBrowserAsync(_playwright, bridge.BaseUrl, profile);
                _context = await CreateBrowserContextAsync(_browser, session, bridge);
                // The page needs _context, which was assigned on the line above; CreatePageAsync
                // throws if it is still null.
                _page = await CreatePageAsync(settings.DownloadDirectory, bridge.BaseUrl, cancellationToken);

                StatusMessage?.Invoke($"Opening secure desktop receiver ({profile.Name}).");
                // Returns the first route that did not end on a chrome-error page; that URL is
                // reused if a login redirect has to be retried.
                var openedUrl = await OpenDesktopReceiverPageAsync(_page);

                // If the app redirected to its login route, the receiver route is opened once
                // more. The init script runs again on that navigation and writes the token again.
                if (_page.Url.Contains("/login", StringComparison.OrdinalIgnoreCase))
                {
                    StatusMessage?.Invoke("Refreshing desktop receiver session.");
                    await NavigateToReceiverRouteAsync(_page, openedUrl);
                }

                // Waits up to 30 s for DOMContentLoaded. This wait applies even when
                // NavigateToReceiverRouteAsync tolerated an interrupted navigation.
                await _page.WaitForLoadStateAsync(LoadState.DOMContentLoaded, new PageWaitForLoadStateOptions
                {
                    Timeout = 30000
                });
                // Never throws, because failures are reported as diagnostics, so a page whose
                // helper scripts never appear still moves on to the bridge health check.
                await ConfigureNativeBridgeBatchingAsync(_page);
                // Throws when the bridge health endpoint fails, which sends the loop on to the
                // next profile.
                await VerifyBridgeAsync(_page, bridge.BaseUrl);
                // Clearing lastError before breaking marks this profile as the successful one; the
                // check after the loop depends on that.
                lastError = null;
                break;
            }
            catch (Exception exception)
            {
                lastError = exception;
                // Exception messages can contain bridge URLs, so the secret query value is
                // redacted before it is reported.
                DiagnosticMessage?.Invoke($"Receiver browser profile {profile.Name} failed: {SanitizeDiagnosticMessage(exception.Message)}");
                // Moves a still-open page to about:blank so the failed receiver page stops running
                // scripts until the next iteration disposes it.
                if (_page is not null && !_page.IsClosed)
                {
                    await ResetPageAfterNavigationFailureAsync(_page);
                }
            }
        }

        // lastError is non-null only when the loop ran out of profiles without reaching the break.
        if (lastError is not null)
        {
            throw lastError;
        }

        StatusMessage?.Invoke("Desktop receiver browser is connected and waiting for files.");
    }

    /// <summary>
    /// Pushes the batching constants into the page and wraps functions on
    /// window.DesktopReceiverHelper and window.WebRTCHelper. Each wrap is installed once, guarded
    /// by a marker property on the object, so running this again on the same window only rewrites
    /// the three batching fields. The wraps strip Content-Type from chunk-phase bridge fetches, add
    /// a WebSocket writable tried before the original fetch writable, complete zero-byte files with
    /// start and complete posts, replace parseFramedChunk with a version that returns a subarray
    /// view after the type byte and length-prefixed id, override receiver backpressure, and
    /// intercept zero-size file-start messages.
    /// </summary>
    private async Task ConfigureNativeBridgeBatchingAsync(IPage page)
    {
        // Failures from the wait or the evaluation become a diagnostic message. This step can
        // never fail StartAsync.
        try
        {
            // Both globals must exist before patching, because the script reads them directly. The
            // wait gives up after 5 s.
            await page.WaitForFunctionAsync(
                "() => !!window.DesktopReceiverHelper && !!window.WebRTCHelper",
                options: new PageWaitForFunctionOptions { Timeout = 5000 });

            // For each URL from _bridgeUrls(), the WebSocket writable posts /receiver/start.
            // fileSize is floored and omitted unless it is a finite, non-negative number. The
            // writable then opens a ws or wss /receiver/stream socket carrying the secret and
            // transferId, and waits up to 10 s for it to open. close drains the socket, closes
            // with code 1000 and posts /receiver/complete. If a step fails after start succeeded,
            // /receiver/cancel is posted and the next URL is tried. When every URL fails,
            // openNativeWritable falls back to the original fetch writable. cancelNativeWritable
            // aborts the WebSocket stream and then calls the original cancel.
            var configured = await page.EvaluateAsync<bool>(
                """
                options => {
                    const helper = window.DesktopReceiverHelper;
                    if (!helper) {
                        return false;
                    }

                    helper._defaultFlushThresholdBytes = options.flushThresholdBytes;
                    helper._highWaterThresholdBytes = options.highWaterThresholdBytes;
                    helper._defaultFlushDelayMs = options.flushDelayMs;
                    if (!helper._jaldeVioNativeBridgePatch && helper._bridgeFetch) {
                        const originalBridgeFetch = helper._bridgeFetch.bind(helper);
                        helper._bridgeFetch = async (url, fetchOptions, phase, transferId) => {
                            const nextOptions = {
                                ...(fetchOptions || {})
                            };

                            if (phase === "chunk" && nextOptions.headers) {
                                const headers = {
                                    ...(nextOptions.headers || {})
                                };
                                delete headers["Content-Type"];
                                delete headers["content-type"];
                                nextOptions.headers = headers;
                            }

                            return originalBridgeFetch(url, nextOptions, phase, transferId);
                        };
                        helper._jaldeVioNativeBridgePatch = true;
                    }

                    if (!helper._jaldeVioNativeWebSocketPatch && typeof helper.openNativeWritable === "function") {
                        const originalOpenNativeWritable = helper.openNativeWritable.bind(helper);
                        const originalCancelNativeWritable = typeof helper.cancelNativeWritable === "function"
                            ? helper.cancelNativeWritable.bind(helper)
                            : null;

                        helper._openNativeWebSocketWritable = async (transferId, fileName, relativePath, fileSize) => {
                            const bridgeUrls = helper._bridgeUrls();
                            const secret = helper._bridgeSecret();
                            if (!bridgeUrls.length || !secret) {
                                throw new Error("Desktop receiver bridge is not available.");
                            }

                            const expectedSize = Number(fileSize);
                            let lastError = null;
                            for (const baseUrl of bridgeUrls) {
                                let started = false;
                                try {
                                    const startUrl = new URL(`${baseUrl}/receiver/start`);
                                    startUrl.searchParams.set("secret", secret);
                                    startUrl.searchParams.set("transferId", transferId || "");
                                    startUrl.searchParams.set("fileName", fileName || "");
                                    startUrl.searchParams.set("relativePath", relativePath || fileName || "");
                                    if (Number.isFinite(expectedSize) && expectedSize >= 0) {
                                        startUrl.searchParams.set("fileSize", String(Math.floor(expectedSize)));
                                    }

                                    await helper._bridgeFetch(startUrl.toString(), {
                                        method: "POST"
                                    }, "start", transferId);
                                    started = true;

                                    const streamUrl = new URL(`${baseUrl}/receiver/stream`);
                                    streamUrl.protocol = streamUrl.protocol === "https:" ? "wss:" : "ws:";
                                    streamUrl.searchParams.set("secret", secret);
                                    streamUrl.searchParams.set("transferId", transferId || "");

                                    const socket = new WebSocket(streamUrl.toString());
                                    socket.binaryType = "arraybuffer";
                                    await new Promise((resolve, reject) => {
                                        const timer = window.setTimeout(() => reject(new Error("Bridge stream did not open in time.")), 10000);
                                        socket.onopen = () => {
                                            window.clearTimeout(timer);
                                            resolve();
                                        };
                                        socket.onerror = () => {
                                            window.clearTimeout(timer);
                                            reject(new Error("Bridge stream failed to open."));
                                        };
                                    });

                                    const stream = {
                                        _baseUrl: baseUrl,
                                        _closed: false,
                                        _canceled: false,
                                        _socket: socket,
                                        _queue: [],
                                        _queuedBytes: 0,
                                        _flushTimer: 0,
                                        async _waitForSocketDrain(force) {
                                            if (!this._socket || this._socket.readyState !== WebSocket.OPEN) {
                                                return;
                                            }

                                            const lowWater = force ? 0 : options.webSocketLowBytes;
                                            if (this._socket.bufferedAmount <= lowWater) {
                                                return;
                                            }

                                            await new Promise((resolve, reject) => {
                                                const startedAt = Date.now();
                                                const maxWaitMs = force ? 120000 : 5000;
                                                let lastBufferedAmount = this._socket.bufferedAmount;
                                                let lastChangeAt = startedAt;
                                                const timer = window.setInterval(() => {
                                                    if (!this._socket || this._socket.readyState !== WebSocket.OPEN) {
                                                        window.clearInterval(timer);
                                                        resolve();
                                                        return;
                                                    }

                                                    const bufferedAmount = this._socket.bufferedAmount;
                                                    if (bufferedAmount <= lowWater) {
                                                        window.clearInterval(timer);
                                                        resolve();
                                                        return;
                                                    }

                                                    if (bufferedAmount < lastBufferedAmount) {
                                                        lastBufferedAmount = bufferedAmount;
                                                        lastChangeAt = Date.now();
                                                    }

                                                    if (Date.now() - startedAt > maxWaitMs ||
                                                        Date.now() - lastChangeAt > maxWaitMs) {
                                                        window.clearInterval(timer);
                                                        console.warn("Bridge stream buffer did not drain fully; continuing.", bufferedAmount);
                                                        resolve();
                                                    }
                                                }, 20);
                                            });
                                        },
                                        async write(chunk) {
                                            if (this._closed || this._canceled) {
                                                return;
                                            }

                                            if (!this._socket || this._socket.readyState !== WebSocket.OPEN) {
                                                throw new Error("Bridge stream is not open.");
                                            }

                                            const payload = chunk instanceof Uint8Array ? chunk : new Uint8Array(chunk);
                                            this._socket.send(payload);
                                            if (this._socket.bufferedAmount >= options.webSocketHighBytes) {
                                                await this._waitForSocketDrain(false);
                                            }
                                        },
                                        async close() {
                                            if (this._closed || this._canceled) {
                                                return;
                                            }

                                            await this._waitForSocketDrain(true);
                                            this._closed = true;

                                            if (this._socket && this._socket.readyState === WebSocket.OPEN) {
                                                await new Promise((resolve) => {
                                                    const timer = window.setTimeout(resolve, 120000);
                                                    this._socket.onclose = () => {
                                                        window.clearTimeout(timer);
                                                        resolve();
                                                    };
                                                    this._socket.close(1000, "complete");
                                                });
                                            }

                                            const completeUrl = new URL(`${baseUrl}/receiver/complete`);
                                            completeUrl.searchParams.set("secret", secret);
                                            completeUrl.searchParams.set("transferId", transferId || "");

                                            await helper._bridgeFetch(completeUrl.toString(), {
                                                method: "POST"
                                            }, "complete", transferId);

                                            delete helper._nativeStreams[transferId];
                                        },
                                        async abort() {
                                            this._canceled = true;
                                            this._closed = true;
                                            try {
                                                if (this._socket && this._socket.readyState === WebSocket.OPEN) {
                                                    this._socket.close(1000, "cancel");
                                                }
                                            } catch {
                                            }
                                        }
                                    };

                                    helper._nativeStreams[transferId] = stream;
                                    return stream;
                                } catch (error) {
                                    lastError = error;
                                    console.warn("Desktop receiver bridge stream failed for", baseUrl, error);
                                    if (started) {
                                        try {
                                            const cancelUrl = new URL(`${baseUrl}/receiver/cancel`);
                                            cancelUrl.searchParams.set("secret", secret);
                                            cancelUrl.searchParams.set("transferId", transferId || "");
                                            await helper._bridgeFetch(cancelUrl.toString(), {
                                                method: "POST"
                                            }, "cancel", transferId);
                                        } catch {
                                        }
                                    }
                                }
                            }

                            throw lastError || new Error(`Bridge stream failed for ${transferId || "unknown-transfer"}`);
                        };

                        helper.openNativeWritable = async (transferId, fileName, relativePath, fileSize) => {
                            try {
                                return await helper._openNativeWebSocketWritable(transferId, fileName, relativePath, fileSize);
                            } catch (error) {
                                console.warn("Desktop receiver bridge stream unavailable; falling back to fetch bridge.", error);
                                return originalOpenNativeWritable(transferId, fileName, relativePath, fileSize);
                            }
                        };

                        helper.cancelNativeWritable = async (transferId) => {
                            const existingStream = helper._nativeStreams[transferId];
                            if (existingStream?.abort) {
                                await existingStream.abort();
                            }

                            if (originalCancelNativeWritable) {
                                return originalCancelNativeWritable(transferId);
                            }
                        };

                        helper._jaldeVioNativeWebSocketPatch = true;
                    }

                    if (!helper._jaldeVioNativeEmptyFileBridgePatch) {
                        helper._jaldeVioCompleteEmptyFile = async (transferId, fileName, relativePath) => {
                            const bridgeUrls = helper._bridgeUrls();
                            const secret = helper._bridgeSecret();
                            if (!bridgeUrls.length || !secret) {
                                throw new Error("Desktop receiver bridge is not available.");
                            }

                            let lastError = null;
                            for (const baseUrl of bridgeUrls) {
                                let started = false;
                                try {
                                    const startUrl = new URL(`${baseUrl}/receiver/start`);
                                    startUrl.searchParams.set("secret", secret);
                                    startUrl.searchParams.set("transferId", transferId || "");
                                    startUrl.searchParams.set("fileName", fileName || "");
                                    startUrl.searchParams.set("relativePath", relativePath || fileName || "");
                                    startUrl.searchParams.set("fileSize", "0");
                                    await helper._bridgeFetch(startUrl.toString(), {
                                        method: "POST"
                                    }, "start", transferId);
                                    started = true;

                                    const completeUrl = new URL(`${baseUrl}/receiver/complete`);
                                    completeUrl.searchParams.set("secret", secret);
                                    completeUrl.searchParams.set("transferId", transferId || "");
                                    await helper._bridgeFetch(completeUrl.toString(), {
                                        method: "POST"
                                    }, "complete", transferId);
                                    return;
                                } catch (error) {
                                    lastError = error;
                                    if (started) {
                                        try {
                                            const cancelUrl = new URL(`${baseUrl}/receiver/cancel`);
                                            cancelUrl.searchParams.set("secret", secret);
                                            cancelUrl.searchParams.set("transferId", transferId || "");
                                            await helper._bridgeFetch(cancelUrl.toString(), {
                                                method: "POST"
                                            }, "cancel", transferId);
                                        } catch {
                                        }
                                    }
                                }
                            }

                            throw lastError || new Error(`Desktop receiver bridge failed for empty transfer ${transferId || "unknown-transfer"}.`);
                        };
                        helper._jaldeVioNativeEmptyFileBridgePatch = true;
                    }

                    const rtc = window.WebRTCHelper;
                    if (rtc && !rtc._jaldeVioNativeMemoryPatch) {
                        if (rtc._decoder && typeof rtc.parseFramedChunk === "function") {
                            rtc.parseFramedChunk = function (arrayBuffer) {
                                if (!arrayBuffer || arrayBuffer.byteLength < 2) {
                                    return null;
                                }

                                const view = new Uint8Array(arrayBuffer);
                                const type = view[0];
                                if (type !== this.FRAME_TYPE_CHUNK) {
                                    return null;
                                }

                                const idLen = view[1];
                                if (arrayBuffer.byteLength < 2 + idLen) {
                                    return null;
                                }

                                const idBytes = view.subarray(2, 2 + idLen);
                                const transferId = this._decoder.decode(idBytes);
                                const data = view.subarray(2 + idLen);
                                return { transferId, data };
                            };
                        }

                        if (typeof rtc.applyReceiverBackpressure === "function") {
                            rtc.applyReceiverBackpressure = function (peerId, transfer, pendingBytes) {
                                try {
                                    if (!transfer) {
                                        return;
                                    }

                                    if (transfer.nativeBridgeRequired) {
                                        transfer.pendingWriteBytes = Math.max(0, pendingBytes || 0);
                                        if (transfer.remotePauseSent) {
                                            if (this.sendControlToPeer(peerId, { action: "resume", reason: "native-bridge-stream" })) {
                                                transfer.remotePauseSent = false;
                                                console.log("Native bridge stream resumed sender without browser backpressure for", peerId);
                                            }
                                        }
                                        return;
                                    }

                                    const highWater = options.backpressureHighBytes;
                                    const lowWater = options.backpressureLowBytes;
                                    transfer.pendingWriteBytes = Math.max(0, pendingBytes || 0);

                                    if (!transfer.remotePauseSent && transfer.pendingWriteBytes >= highWater) {
                                        if (this.sendControlToPeer(peerId, { action: "pause", reason: "receiver-backpressure" })) {
                                            transfer.remotePauseSent = true;
                                        }
                                        return;
                                    }

                                    if (transfer.remotePauseSent && transfer.pendingWriteBytes <= lowWater) {
                                        if (this.sendControlToPeer(peerId, { action: "resume", reason: "receiver-backpressure" })) {
                                            transfer.remotePauseSent = false;
                                        }
                                    }
                                } catch (error) {
                                    console.warn("Failed to apply receiver backpressure for", peerId, error);
                                }
                            };
                        }

                        rtc._jaldeVioNativeMemoryPatch = true;
                    }

                    if (rtc &&
                        !rtc._jaldeVioNativeEmptyFilePatch &&
                        typeof rtc.handleReceivedData === "function") {
                        const originalHandleReceivedData = rtc.handleReceivedData.bind(rtc);
                        rtc._jaldeVioEmptyNativeTransfers = rtc._jaldeVioEmptyNativeTransfers || new Set();

                        rtc._jaldeVioCompleteEmptyNativeTransfer = async function (peerId, metadata) {
                            const transferId = metadata?.transferId || "";
                            if (!transferId ||
                                this.completedTransfers?.has?.(transferId) ||
                                this._jaldeVioEmptyNativeTransfers.has(transferId)) {
                                return;
                            }

                            this._jaldeVioEmptyNativeTransfers.add(transferId);
                            const displayName = metadata.relativePath || metadata.fileName || "received-file.bin";
                            try {
                                try {
                                    await this.dotNetHelper.invokeMethodAsync(
                                        "OnFileTransferStartDetailed",
                                        peerId,
                                        displayName,
                                        0,
                                        transferId,
                                        1,
                                        !!metadata.isFolderTransfer);
                                } catch (startNotifyError) {
                                    console.warn("Could not notify Blazor about empty transfer start", transferId, startNotifyError);
                                }

                                if (typeof window.jaldeVioCompleteEmptyNativeFile === "function") {
                                    await window.jaldeVioCompleteEmptyNativeFile(
                                        transferId,
                                        metadata.fileName || "received-file.bin",
                                        displayName);
                                } else {
                                    await window.DesktopReceiverHelper._jaldeVioCompleteEmptyFile(
                                        transferId,
                                        metadata.fileName,
                                        displayName);
                                }
                                await this.dotNetHelper.invokeMethodAsync(
                                    "OnFileReceived",
                                    peerId,
                                    displayName,
                                    "",
                                    transferId);

                                try {
                                    const dc = this.dataChannels[peerId];
                                    if (dc && dc.readyState === "open") {
                                        dc.send(JSON.stringify({
                                            type: "transfer-start-ack",
                                            transferId,
                                            status: "ok"
                                        }));
                                    }
                                } catch {
                                }
                                this.sendTransferCompletionAck(peerId, transferId, "ok");
                                this.markTransferCompleted(transferId);
                            } catch (error) {
                                console.warn("Empty native receiver transfer completion failed", transferId, error);
                                const message = error?.message || "Empty file could not be saved by the receiver.";
                                try {
                                    const dc = this.dataChannels[peerId];
                                    if (dc && dc.readyState === "open") {
                                        dc.send(JSON.stringify({
                                            type: "transfer-start-ack",
                                            transferId,
                                            status: "failed",
                                            message
                                        }));
                                    }
                                } catch {
                                }
                                this.sendTransferCompletionAck(peerId, transferId, "failed", message);
                                try {
                                    await this.dotNetHelper.invokeMethodAsync(
                                        "OnFileTransferErrorByTransferId",
                                        transferId,
                                        message);
                                } catch {
                                }
                                this.markTransferCompleted(transferId);
                            } finally {
                                this._jaldeVioEmptyNativeTransfers.delete(transferId);
                            }
                        };

                        rtc.handleReceivedData = async function (data, peerId) {
                            let metadata = null;
                            if (typeof data === "string") {
                                try {
                                    metadata = JSON.parse(data);
                                } catch {
                                }
                            }

                            if (metadata?.type === "file-start" &&
                                Number(metadata.fileSize) === 0 &&
                                window.DesktopReceiverHelper?.hasNativeBridge?.()) {
                                await this._jaldeVioCompleteEmptyNativeTransfer(peerId, metadata);
                                return;
                            }

                            return originalHandleReceivedData(data, peerId);
                        };

                        rtc._jaldeVioNativeEmptyFilePatch = true;
                    }

                    return true;
                }
                """,
                new
                {
                    flushThresholdBytes = NativeBridgeFlushThresholdBytes,
                    highWaterThresholdBytes = NativeBridgeHighWaterThresholdBytes,
                    flushDelayMs = NativeBridgeFlushDelayMs,
                    backpressureHighBytes = NativeReceiverBackpressureHighBytes,
                    backpressureLowBytes = NativeReceiverBackpressureLowBytes,
                    webSocketHighBytes = NativeBridgeWebSocketHighBytes,
                    webSocketLowBytes = NativeBridgeWebSocketLowBytes
                });

            // configured is false only when DesktopReceiverHelper is missing at evaluation time.
            // Otherwise the script returns true even if some wraps were skipped because their
            // target functions were absent.
            if (configured)
            {
                // Reports only the flush threshold in whole MiB: 2 * 1024 * 1024 / (1024 * 1024) =
                // 2.
                DiagnosticMessage?.Invoke($"Desktop receiver bridge batching set to {NativeBridgeFlushThresholdBytes / (1024 * 1024)} MiB flushes.");
            }
        }
        catch (Exception exception)
        {
            DiagnosticMessage?.Invoke($"Could not tune desktop receiver bridge batching: {SanitizeDiagnosticMessage(exception.Message)}");
        }
    }

    /// <summary>
    /// Order matters: the page, context and browser close first, then the bridge stops, then the
    /// playwright driver is disposed. The browser teardown skips any field that is already null.
    /// </summary>
    public async Task StopAsync()
    {
        await DisposeBrowserArtifactsAsync();

        await _downloadBridgeService.StopAsync();

        _playwright?.Dispose();
        _playwright = null;
    }

    /// <summary>
    /// Sends chat text through the first open peer connection in the page. Text that is blank after
    /// trimming is silently ignored.
    /// </summary>
    public async Task SendChatMessageAsync(
        string content,
        CancellationToken cancellationToken = default)
    {
        var normalized = content.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // A missing or closed page means StartAsync has not finished or the browser went away;
        // this is reported as an exception rather than a silent no-op.
        if (_page is null || _page.IsClosed)
        {
            throw new InvalidOperationException("Receiver chat is not connected yet.");
        }

        // Cancellation is checked only here, before the page call; the evaluation itself does not
        // observe the token.
        cancellationToken.ThrowIfCancellationRequested();

        // The script returns an empty string when WebRTCHelper or its send method is missing, or
        // when the send method returns a falsy value. The check below treats every one of these
        // cases as "no open peer".
        var sent = await _page.EvaluateAsync<string?>(
            """
            message => {
                const helper = window.WebRTCHelper;
                if (!helper?.sendChatMessageToFirstOpenPeer) {
                    return "";
                }

                return helper.sendChatMessageToFirstOpenPeer(message) || "";
            }
            """,
            normalized);

        if (string.IsNullOrWhiteSpace(sent))
        {
            throw new InvalidOperationException("No open chat connection to a sender.");
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the page's Download event, so every error is caught here and
    /// reported instead of thrown. On success the page is told to complete its oldest pending
    /// download. On failure the page is told to fail its oldest pending download with the exception
    /// message, and errors from that second call are ignored.
    /// </summary>
    private async Task HandleDownloadAsync(
        IDownload download,
        string downloadDirectory,
        CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(downloadDirectory);

            // The suggested name is sanitized and then de-duplicated, so an existing file is never
            // overwritten by SaveAsAsync.
            var targetPath = CreateUniquePath(downloadDirectory, download.SuggestedFilename);
            await download.SaveAsAsync(targetPath);
            // Raised before the page is notified, so listeners learn about the saved file even if
            // the page call fails.
            DownloadSaved?.Invoke(targetPath);
            StatusMessage?.Invoke($"Saved {Path.GetFileName(targetPath)}.");

            if (_page is not null && !_page.IsClosed)
            {
                await _page.EvaluateAsync(
                    "window.DesktopReceiverHelper?.completeOldestDownload?.()");
            }
        }
        catch (Exception exception)
        {
            StatusMessage?.Invoke($"Could not save {download.SuggestedFilename}: {exception.Message}");
            if (_page is not null && !_page.IsClosed)
            {
                try
                {
                    await _page.EvaluateAsync(
                        "message => window.DesktopReceiverHelper?.failOldestDownload?.(message)",
                        exception.Message);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the first path that does not exist yet. For example, if report.pdf and report
    /// (1).pdf both exist, the loop tries report (1).pdf and then returns report (2).pdf. The
    /// counter starts at 1 and grows by one per existing file.
    /// </summary>
    internal static string CreateUniquePath(string directory, string suggestedName)
    {
        var normalizedName = SanitizeFileName(suggestedName);
        // The stem and the extension are split from the sanitized name, so suffixes go before the
        // extension: a.tar.gz becomes a.tar (1).gz.
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(normalizedName);
        var extension = Path.GetExtension(normalizedName);
        var candidate = Path.Combine(directory, normalizedName);
        var counter = 1;

        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{fileNameWithoutExtension} ({counter}){extension}");
            counter++;
        }

        return candidate;
    }

    /// <summary>
    /// Replaces every character in the platform's invalid file-name set with an underscore; for
    /// example, a/b.txt becomes a_b.txt. If the result is empty or whitespace, the fixed name
    /// received-file.bin is used instead.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Select(ch =>
            invalidCharacters.Contains(ch) ? '_' : ch).ToArray());

        return string.IsNullOrWhiteSpace(sanitized) ? "received-file.bin" : sanitized;
    }

    /// <summary>
    /// Launches with the first launch profile, which is the headless one.
    /// </summary>
    private static async Task<IBrowser> LaunchBrowserAsync(
        IPlaywright playwright,
        string trustedBridgeOrigin)
    {
        return await LaunchBrowserAsync(playwright, trustedBridgeOrigin, LaunchProfiles[0]);
    }

    /// <summary>
    /// Tries the installed browser channels in order: msedge, then chrome, then the browser bundled
    /// with Playwright. A failure on a named channel moves on to the next channel. If the bundled
    /// browser fails because its executable is missing, Chromium is installed and launched once
    /// more. Any other failure of the bundled launch propagates to the caller.
    /// </summary>
    private static async Task<IBrowser> LaunchBrowserAsync(
        IPlaywright playwright,
        string trustedBridgeOrigin,
        BrowserLaunchProfile profile)
    {
        // The comma-joined origin list is substituted into each profile's insecure-origin flag.
        var trustedOrigins = BuildTrustedOrigins(trustedBridgeOrigin);
        var launchArgs = profile.BuildArgs(trustedOrigins);
        var options = new BrowserTypeLaunchOptions
        {
            Headless = profile.Headless,
            ChromiumSandbox = false,
            Args = launchArgs
        };

        // An empty entry stands for no channel; it is turned into a null Channel below, which
        // selects the bundled browser.
        var channels = new[] { "msedge", "chrome", string.Empty };
        foreach (var channel in channels)
        {
            var launchInstalledBrowserFallback = false;
            try
            {
                var launchOptions = new BrowserTypeLaunchOptions
                {
                    Headless = options.Headless,
                    ChromiumSandbox = options.ChromiumSandbox,
                    Channel = string.IsNullOrWhiteSpace(channel) ? null : channel,
                    Args = launchArgs
                };

                return await playwright.Chromium.LaunchAsync(launchOptions);
            }
            catch (PlaywrightException) when (!string.IsNullOrWhiteSpace(channel))
            {
                continue;
            }
            catch (PlaywrightException ex) when (string.IsNullOrWhiteSpace(channel) && NeedsBrowserInstall(ex))
            {
                launchInstalledBrowserFallback = true;
            }

            if (launchInstalledBrowserFallback)
            {
                // Installation runs only once per launch attempt, and its result is checked before
                // the retry.
                await InstallPlaywrightBrowserAsync();

                return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                {
                    Headless = options.Headless,
                    ChromiumSandbox = options.ChromiumSandbox,
                    Args = launchArgs
                });
            }
        }

        return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            Headless = options.Headless,
            ChromiumSandbox = options.ChromiumSandbox,
            Args = launchArgs
        });
    }

    /// <summary>
    /// AcceptDownloads must be true, otherwise Playwright cancels page downloads and the page's
    /// Download handler never receives a file to save. The same origin set limits both the init
    /// script and the exposed binding. Origins that fail to parse are dropped, and comparison
    /// ignores case.
    /// </summary>
    private async Task<IBrowserContext> CreateBrowserContextAsync(
        IBrowser browser,
        AuthSession session,
        DesktopReceiverBridgeInfo bridge)
    {
        var context = await browser.NewContextAsync(new BrowserNewContextOptions
        {
            AcceptDownloads = true
        });

        var trustedReceiverOrigins = new[] { _options.P2PFrontendUrl }
            .Concat(DevelopmentFrontendUrls)
            .Select(GetOrigin)
            .Where(origin => !string.IsNullOrWhiteSpace(origin))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Serializing produces escaped JavaScript string literals, so values containing quotes or
        // backslashes cannot break out of the generated script.
        var serializedToken = JsonSerializer.Serialize(session.Token);
        var serializedDeviceName = JsonSerializer.Serialize(
            BuildDesktopReceiverDeviceName(Environment.MachineName));
        // The script runs in every frame and document of the context; only the receiver's own
        // origins get the session token and the bridge secret.
        await context.AddInitScriptAsync($@"(() => {{
    if (!{JsonSerializer.Serialize(trustedReceiverOrigins)}.includes(location.origin)) {{
        return;
    }}

    try {{
        localStorage.setItem(""authToken"", {serializedToken});
        localStorage.setItem({JsonSerializer.Serialize(DeviceNameStorageKey)}, {serializedDeviceName});
        localStorage.setItem(""desktopReceiverMode"", ""true"");
        localStorage.setItem(""desktopReceiverBridgeUrl"", {JsonSerializer.Serialize(bridge.BaseUrl)});
        localStorage.setItem(""desktopReceiverBridgeUrls"", {JsonSerializer.Serialize(bridge.AlternateBaseUrls)});
        localStorage.setItem(""desktopReceiverBridgeSecret"", {JsonSerializer.Serialize(bridge.Secret)});
    }} catch {{}}
}})();");

        // The page's zero-byte path calls this binding when it exists. It first notifies .NET of
        // the start, then saves the empty file through this binding, then reports OnFileReceived,
        // sends ok acknowledgements over the data channel and marks the transfer completed. On
        // failure it sends failed acknowledgements and reports the error by transfer id. A Set
        // keeps at most one run per transferId in progress.
        await context.ExposeBindingAsync(
            "jaldeVioCompleteEmptyNativeFile",
            (BindingSource source, string transferId, string fileName, string relativePath) =>
            {
                // The frame that made the call is checked against the trusted origins, so a frame
                // from another origin in the same context cannot drive the bridge.
                var origin = GetOrigin(source.Frame.Url);
                if (origin is null || !trustedReceiverOrigins.Contains(origin))
                {
                    throw new InvalidOperationException("Desktop receiver callback is not available to this origin.");
                }

                return CompleteEmptyNativeFileAsync(bridge, transferId, fileName, relativePath);
            });

        await GrantLocalNetworkAccessAsync(context);
        return context;
    }

    /// <summary>
    /// Saves a zero-byte file through the bridge without a stream. The start URLs are tried in
    /// turn, beginning with the base URL. After the first successful start, completion is tried on
    /// that URL first and then on every other URL; the first success returns true. If every
    /// completion fails, cancel is posted until one succeeds, and no further start URLs are tried.
    /// For example, with base A and alternate B: start on A fails, start on B succeeds, complete on
    /// B fails, complete on A succeeds, so the method returns true.
    /// </summary>
    private static async Task<bool> CompleteEmptyNativeFileAsync(
        DesktopReceiverBridgeInfo bridge,
        string transferId,
        string fileName,
        string relativePath)
    {
        if (string.IsNullOrWhiteSpace(transferId))
        {
            throw new InvalidOperationException("Empty transfer does not have a transfer id.");
        }

        // A blank name falls back to received-file.bin, and a blank relative path falls back to
        // the file name.
        var normalizedFileName = string.IsNullOrWhiteSpace(fileName) ? "received-file.bin" : fileName;
        var normalizedRelativePath = string.IsNullOrWhiteSpace(relativePath) ? normalizedFileName : relativePath;

        Exception? lastError = null;
        // One client is shared by every request here, and each request is limited to 10 s.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Blank entries are dropped and duplicates are removed regardless of case, so the same
        // bridge is never tried twice.
        var bridgeUrls = new[] { bridge.BaseUrl }
            .Concat(bridge.AlternateBaseUrls)
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var baseUrl in bridgeUrls)
        {
            try
            {
                var startUri = BuildBridgeRequestUri(
                    baseUrl,
                    "/receiver/start",
                    ("secret", bridge.Secret),
                    ("transferId", transferId),
                    ("fileName", normalizedFileName),
                    ("relativePath", normalizedRelativePath),
                    ("fileSize", "0"));
                using var startResponse = await httpClient.PostAsync(startUri, content: null);
                if (!startResponse.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"Desktop receiver bridge start failed with HTTP {(int)startResponse.StatusCode}.");
                }

                // Lazily built: baseUrl is put first and then deduplicated away from the rest.
                // Both the completion loop and the cleanup loop enumerate it from scratch.
                var completionUrls = new[] { baseUrl }
                    .Concat(bridgeUrls)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                foreach (var completionUrl in completionUrls)
                {
                    try
                    {
                        var completeUri = BuildBridgeRequestUri(
                            completionUrl,
                            "/receiver/complete",
                            ("secret", bridge.Secret),
                            ("transferId", transferId));
                        using var completeResponse = await httpClient.PostAsync(completeUri, content: null);
                        await EnsureBridgeCompletionSucceededAsync(completeResponse);
                        return true;
                    }
                    catch (Exception exception)
                    {
                        lastError = exception;
                    }
                }

                // Reached only when every completion failed. The bridge is asked to cancel the
                // started transfer so it does not stay pending.
                foreach (var cleanupUrl in completionUrls)
                {
                    try
                    {
                        var cancelUri = BuildBridgeRequestUri(
                            cleanupUrl,
                            "/receiver/cancel",
                            ("secret", bridge.Secret),
                            ("transferId", transferId));
                        using var cancelResponse = await httpClient.PostAsync(cancelUri, content: null);
                        if (cancelResponse.IsSuccessStatusCode)
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // After a start has succeeded, other start URLs are not tried; control goes to the
                // throw with the last completion error.
                break;
            }
            catch (Exception exception)
            {
                lastError = exception;
            }
        }

        // lastError is the most recent failure, whether it came from a start or a completion.
        throw new InvalidOperationException(
            $"Desktop receiver bridge could not save empty transfer {transferId}: {lastError?.Message ?? "unknown error"}",
            lastError);
    }

    /// <summary>
    /// Accepts a success status whose JSON body has ok set to true, and either no ignored flag or
    /// ignored with reason completed, already-completed or already-finalized. For example,
    /// {"ok":true,"ignored":true,"reason":"unknown-transfer"} throws with "unknown-transfer". A
    /// body that is not valid JSON produces the "invalid response" exception.
    /// </summary>
    private static async Task EnsureBridgeCompletionSucceededAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Desktop receiver bridge completion failed with HTTP {(int)response.StatusCode}.");
        }

        var body = await response.Content.ReadAsStringAsync();
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Only the JSON literal true counts; a string such as "true" leaves the flag false.
            var ok = root.TryGetProperty("ok", out var okElement) &&
                     okElement.ValueKind == JsonValueKind.True;
            var ignored = root.TryGetProperty("ignored", out var ignoredElement) &&
                          ignoredElement.ValueKind == JsonValueKind.True;
            var reason = root.TryGetProperty("reason", out var reasonElement) &&
                         reasonElement.ValueKind == JsonValueKind.String
                ? reasonElement.GetString()
                : null;

            if (ok &&
                (!ignored ||
                 reason == "completed" ||
                 reason == "already-completed" ||
                 reason == "already-finalized"))
            {
                return;
            }

            // Thrown inside the try block, but it is not a JsonException, so it passes the catch
            // below unchanged.
            throw new InvalidOperationException(
                $"Desktop receiver bridge did not complete the transfer ({reason ?? "invalid response"}).");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                "Desktop receiver bridge returned an invalid completion response.",
                exception);
        }
    }

    private static Uri BuildBridgeRequestUri(
        string baseUrl,
        string path,
        params (string Key, string? Value)[] queryParameters)
    {
        var uriBuilder = new UriBuilder(baseUrl.TrimEnd('/') + path)
        {
            Query = string.Join(
                "&",
                queryParameters.Select(parameter =>
                    Uri.EscapeDataString(parameter.Key) + "=" +
                    Uri.EscapeDataString(parameter.Value ?? string.Empty)))
        };

        return uriBuilder.Uri;
    }

    /// <summary>
    /// Trims the machine name. A null or blank name gives Receiver; otherwise the result is
    /// Receiver · followed by the trimmed name, for example Receiver · DESK1.
    /// </summary>
    internal static string BuildDesktopReceiverDeviceName(string? machineName)
    {
        var normalized = machineName?.Trim();
        return string.IsNullOrWhiteSpace(normalized)
            ? "Receiver"
            : $"Receiver · {normalized}";
    }

    /// <summary>
    /// Grants the local-network-access permission separately for each distinct frontend origin. A
    /// failure for one origin is reported as a status message and does not stop the others or the
    /// start-up.
    /// </summary>
    private async Task GrantLocalNetworkAccessAsync(IBrowserContext context)
    {
        var origins = new[] { _options.P2PFrontendUrl }
            .Concat(DevelopmentFrontendUrls)
            .Select(GetOrigin)
            .Where(origin => !string.IsNullOrWhiteSpace(origin))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>();

        foreach (var origin in origins)
        {
            try
            {
                await context.GrantPermissionsAsync(
                    new[] { "local-network-access" },
                    new BrowserContextGrantPermissionsOptions
                    {
                        Origin = origin
                    });
            }
            catch (Exception exception)
            {
                StatusMessage?.Invoke($"Could not pre-grant local bridge access for {origin}: {exception.Message}");
            }
        }
    }

    private static string? GetOrigin(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    /// <summary>
    /// Wires the page's events to this class's events. Download events start a save without
    /// awaiting it. Console messages go to diagnostics when they are errors or warnings or match
    /// the capture keywords. Errors and warnings also become status messages unless they are
    /// filtered out as transient. Page errors, failed requests and HTTP error responses go to both
    /// channels when the URL is relevant to the receiver.
    /// </summary>
    private async Task<IPage> CreatePageAsync(
        string downloadDirectory,
        string bridgeBaseUrl,
        CancellationToken cancellationToken)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Browser context is not available.");
        }

        var page = await _context.NewPageAsync();
        page.Download += (_, download) =>
        {
            // The discard means this handler returns at once. HandleDownloadAsync catches its own
            // errors, so no exception from it goes unobserved.
            _ = HandleDownloadAsync(download, downloadDirectory, cancellationToken);
        };

        page.Console += (_, message) =>
        {
            if (message.Type is "error" or "warning" ||
                ShouldCaptureBrowserDiagnostic(message.Text))
            {
                DiagnosticMessage?.Invoke($"Browser {message.Type}: {SanitizeDiagnosticMessage(message.Text)}");
            }

            if ((message.Type is "error" or "warning") && ShouldSurfaceBrowserMessage(message.Text))
            {
                StatusMessage?.Invoke($"Browser: {SanitizeDiagnosticMessage(message.Text)}");
            }
        };

        page.PageError += (_, error) =>
        {
            var sanitizedError = SanitizeDiagnosticMessage(error);
            DiagnosticMessage?.Invoke($"Receiver page error: {sanitizedError}");
            StatusMessage?.Invoke($"Receiver page error: {sanitizedError}");
        };

        page.RequestFailed += (_, request) =>
        {
            // Request URLs can carry the bridge secret, so they are redacted before they appear in
            // any message.
            var sanitizedUrl = SanitizeDiagnosticUrl(request.Url);
            if (ShouldSurfaceRequestUrl(request.Url, bridgeBaseUrl))
            {
                DiagnosticMessage?.Invoke($"Request failed: {request.Method} {sanitizedUrl} ({request.Failure})");
            }

            // A request failure is also raised as a status only if it is not the expected
            // net::ERR_FAILED on /receiver/start.
            if (ShouldSurfaceRequestUrl(request.Url, bridgeBaseUrl) &&
                ShouldSurfaceRequestFailure(request.Url, request.Failure))
            {
                StatusMessage?.Invoke($"Request failed: {request.Method} {sanitizedUrl} ({request.Failure})");
            }
        };

        page.Response += async (_, response) =>
        {
            // Only status codes of 400 and above on receiver, helper-script or bridge URLs are
            // reported; everything else returns before the body is read.
            if (response.Status < 400 || !ShouldSurfaceRequestUrl(response.Url, bridgeBaseUrl))
            {
                return;
            }

            try
            {
                // Reading the body can fail, for example when the response has already been
                // discarded; the catch then reports the status and URL without a body.
                var body = await response.TextAsync();
                var detail = string.IsNullOrWhiteSpace(body) ? string.Empty : $" {body.Trim()}";
                var message = $"HTTP {response.Status}: {SanitizeDiagnosticUrl(response.Url)}{SanitizeDiagnosticMessage(detail)}";
                DiagnosticMessage?.Invoke(message);
                StatusMessage?.Invoke(message);
            }
            catch
            {
                var fallback = $"HTTP {response.Status}: {SanitizeDiagnosticUrl(response.Url)}";
                DiagnosticMessage?.Invoke(fallback);
                StatusMessage?.Invoke(fallback);
            }
        };

        return page;
    }

    /// <summary>
    /// Issues a GET to /receiver/health with a 5 s timeout. A non-success status throws with the
    /// response body. Every exception, including the one thrown here, is wrapped in a verification
    /// failure, which makes StartAsync try the next profile.
    /// </summary>
    private async Task VerifyBridgeAsync(IPage page, string baseUrl)
    {
        try
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await httpClient.GetAsync($"{baseUrl}/receiver/health");
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                StatusMessage?.Invoke("Desktop receiver browser is connected and waiting for files.");
                return;
            }

            throw new InvalidOperationException(
                $"Local desktop bridge health check failed ({(int)response.StatusCode}): {body}");
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Desktop receiver bridge verification failed: {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Returns the first candidate URL whose navigation did not end on a chrome-error page. If a
    /// navigation lands on an error page without throwing, lastError is left unchanged, so the
    /// final message can say "Unknown error." even though every route failed.
    /// </summary>
    private async Task<string> OpenDesktopReceiverPageAsync(IPage page)
    {
        Exception? lastError = null;

        foreach (var candidateUrl in BuildDesktopReceiverCandidateUrls())
        {
            try
            {
                StatusMessage?.Invoke($"Opening receiver route: {candidateUrl}");
                await NavigateToReceiverRouteAsync(page, candidateUrl);

                if (!page.Url.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase))
                {
                    return candidateUrl;
                }
            }
            catch (Exception exception)
            {
                lastError = exception;
            }
        }

        throw new InvalidOperationException(
            $"Could not open a desktop receiver route. Last error: {lastError?.Message ?? "Unknown error."}");
    }

    /// <summary>
    /// Waits for DOMContentLoaded with a 15 s limit. An interrupted or aborted navigation is
    /// tolerated as long as the page did not land on a chrome-error page. Timeouts and all other
    /// Playwright errors propagate to the caller.
    /// </summary>
    private async Task NavigateToReceiverRouteAsync(IPage page, string url)
    {
        try
        {
            await page.GotoAsync(url, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = 15000
            });
        }
        catch (PlaywrightException ex) when (IsNetworkIdleInterruption(ex))
        {
            if (page.Url.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase))
            {
                throw;
            }
        }
    }

    private IEnumerable<string> BuildDesktopReceiverCandidateUrls()
    {
        var candidates = new List<string>();

        foreach (var baseUrl in new[] { _options.P2PFrontendUrl }.Concat(DevelopmentFrontendUrls))
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                continue;
            }

            var url = baseUrl.TrimEnd('/') + "/desktop-receiver";
            if (!candidates.Contains(url, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(url);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Uses Commit so the switch does not wait on a page load, with a 5 s limit. Any error is
    /// ignored because this is only cleanup before the next profile.
    /// </summary>
    private static async Task ResetPageAfterNavigationFailureAsync(IPage page)
    {
        try
        {
            await page.GotoAsync("about:blank", new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Commit,
                Timeout = 5000
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches the Playwright messages for a missing browser executable. Only these messages lead
    /// to an automatic install.
    /// </summary>
    private static bool NeedsBrowserInstall(PlaywrightException ex)
    {
        return ex.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("browser has not been found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the messages Playwright gives when one navigation is replaced by another or is
    /// aborted, cases where the page may still have loaded.
    /// </summary>
    private static bool IsNetworkIdleInterruption(PlaywrightException ex)
    {
        return ex.Message.Contains("is interrupted by another navigation", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("net::ERR_ABORTED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Closes in page, context, browser order. Each close error is swallowed and each field is
    /// nulled even when its close fails, so a later start never reuses a broken object.
    /// </summary>
    private async Task DisposeBrowserArtifactsAsync()
    {
        if (_page is not null)
        {
            try { await _page.CloseAsync(); } catch { }
            _page = null;
        }

        if (_context is not null)
        {
            try { await _context.CloseAsync(); } catch { }
            _context = null;
        }

        if (_browser is not null)
        {
            try { await _browser.CloseAsync(); } catch { }
            _browser = null;
        }
    }

    /// <summary>
    /// A URL counts as relevant when it contains a receiver bridge path or one of the two helper
    /// script names, or when it starts with the bridge base URL. Blank URLs are never relevant.
    /// </summary>
    private static bool ShouldSurfaceRequestUrl(string? url, string bridgeBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return url.Contains("/receiver/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("desktop-receiver.js", StringComparison.OrdinalIgnoreCase)
            || url.Contains("webrtc.js", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith(bridgeBaseUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldSurfaceBrowserMessage(string? message)
    {
        // Blank console text is never shown as a status.
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // Filter transient WebRTC/bridge diagnostics that otherwise become
        // false "status" failures in the desktop receiver UI.
        return !(
            message.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Permission was denied for this request to access", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Access to fetch at 'http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ICE server request failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("continuing with built-in STUN servers", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Could not load ICE servers", StringComparison.OrdinalIgnoreCase) ||
            (message.Contains("Failed to load resource", StringComparison.OrdinalIgnoreCase) &&
             message.Contains("status of 401", StringComparison.OrdinalIgnoreCase)) ||
            message.Contains("falling back to buffered mode", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Bridge start failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Failed to fetch", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Failed to load resource: net::ERR_FAILED", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Suppresses exactly one case: net::ERR_FAILED on a /receiver/start URL, matched regardless of
    /// case. For example, a POST to /receiver/start failing with net::ERR_FAILED is kept out of the
    /// status channel but still reaches diagnostics.
    /// </summary>
    private static bool ShouldSurfaceRequestFailure(string? url, string? failure)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return !(
            url.Contains("/receiver/start", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(failure, "net::ERR_FAILED", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Selects connection-setup and transfer log lines that go to diagnostics even when the console
    /// message type is plain log.
    /// </summary>
    private static bool ShouldCaptureBrowserDiagnostic(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("Created answer", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Set remote answer", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Data channel", StringComparison.OrdinalIgnoreCase)
            || message.Contains("file reception", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Desktop receiver bridge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string for blank input; any other URL goes through the same redaction as
    /// messages.
    /// </summary>
    private static string SanitizeDiagnosticUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        return SanitizeDiagnosticMessage(url);
    }

    private static string SanitizeDiagnosticMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        return Regex.Replace(
            message,
            "([?&](?:desktopReceiverBridgeSecret|secret)=)[^&\\s'\"<>]+",
            "$1REDACTED",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string BuildTrustedOrigins(string trustedBridgeOrigin)
    {
        if (!Uri.TryCreate(trustedBridgeOrigin, UriKind.Absolute, out var bridgeUri))
        {
            return trustedBridgeOrigin;
        }

        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            $"{bridgeUri.Scheme}://{bridgeUri.Host}:{bridgeUri.Port}"
        };

        if (string.Equals(bridgeUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            origins.Add($"{bridgeUri.Scheme}://localhost:{bridgeUri.Port}");
        }
        else if (string.Equals(bridgeUri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            origins.Add($"{bridgeUri.Scheme}://127.0.0.1:{bridgeUri.Port}");
        }

        return string.Join(",", origins);
    }

    /// <summary>
    /// Runs the Playwright command-line installer for Chromium on a thread-pool thread so the
    /// caller is not blocked. A non-zero exit code throws with that code.
    /// </summary>
    private static async Task InstallPlaywrightBrowserAsync()
    {
        var exitCode = await Task.Run(() => Microsoft.Playwright.Program.Main(["install", "chromium"]));

        if (exitCode != 0)
        {
            throw new InvalidOperationException("Playwright browser install failed with exit code " + exitCode + ".");
        }
    }

    /// <summary>
    /// Unsubscribes the stored delegate instances before stopping, so bridge events raised during
    /// shutdown no longer reach this object's subscribers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _downloadBridgeService.DownloadSaved -= _downloadSavedHandler;
        _downloadBridgeService.StatusMessage -= _statusMessageHandler;
        _downloadBridgeService.DiagnosticMessage -= _diagnosticMessageHandler;
        _downloadBridgeService.TransferProgressChanged -= _transferProgressHandler;
        _downloadBridgeService.ChatMessageReceived -= _chatMessageHandler;
        await StopAsync();
    }
}
