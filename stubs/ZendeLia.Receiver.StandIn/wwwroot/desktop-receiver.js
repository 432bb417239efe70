// Stand-in for the file service's desktop-receiver script: it is not the real service's script.
// It defines window.DesktopReceiverHelper (the client of the desktop app's local bridge) and
// window.WebRTCHelper (the receiving end of a peer connection) with the members the desktop app's
// injected script patches, and stands in for the P2P peer: it polls the stand-in for the files and
// chat messages queued for the signed-in user and feeds them through WebRTCHelper.handleReceivedData.
(() => {
    "use strict";

    const POLL_INTERVAL_MS = 500;
    const FRAME_DATA_BYTES = 64 * 1024;

    function bridgeUrl(baseUrl, path, secret, params) {
        const url = new URL(`${baseUrl}/receiver/${path}`);
        url.searchParams.set("secret", secret);
        for (const [key, value] of Object.entries(params || {})) {
            url.searchParams.set(key, value ?? "");
        }

        return url.toString();
    }

    function authHeaders(extra) {
        const token = localStorage.getItem("authToken") || "";
        return token ? { ...(extra || {}), Authorization: `Bearer ${token}` } : { ...(extra || {}) };
    }

    // The local bridge client. The desktop app writes the bridge URLs and secret to localStorage
    // before the page loads.
    window.DesktopReceiverHelper = {
        _nativeStreams: {},
        _defaultFlushThresholdBytes: 1024 * 1024,
        _highWaterThresholdBytes: 2 * 1024 * 1024,
        _defaultFlushDelayMs: 50,

        _bridgeUrls() {
            const urls = [];
            const main = localStorage.getItem("desktopReceiverBridgeUrl");
            if (main) {
                urls.push(main);
            }

            try {
                const more = JSON.parse(localStorage.getItem("desktopReceiverBridgeUrls") || "[]");
                if (Array.isArray(more)) {
                    urls.push(...more.filter(url => typeof url === "string" && url));
                }
            } catch {
            }

            return [...new Set(urls.map(url => url.replace(/\/+$/, "")))];
        },

        _bridgeSecret() {
            return localStorage.getItem("desktopReceiverBridgeSecret") || "";
        },

        hasNativeBridge() {
            return this._bridgeUrls().length > 0 && !!this._bridgeSecret();
        },

        async _bridgeFetch(url, options, phase, transferId) {
            const response = await fetch(url, options);
            if (!response.ok) {
                const detail = await response.text().catch(() => "");
                throw new Error(`Desktop receiver bridge ${phase} failed for ${transferId || "chat"} (HTTP ${response.status}) ${detail}`.trim());
            }

            return response;
        },

        // The fetch version: POST start, the bytes in batches as chunk bodies, then POST complete.
        // The desktop app replaces it with a WebSocket version that falls back to this one.
        async openNativeWritable(transferId, fileName, relativePath, fileSize) {
            const urls = this._bridgeUrls();
            const secret = this._bridgeSecret();
            if (!urls.length || !secret) {
                throw new Error("Desktop receiver bridge is not available.");
            }

            const params = { transferId, fileName, relativePath: relativePath || fileName };
            const size = Number(fileSize);
            if (Number.isFinite(size) && size >= 0) {
                params.fileSize = String(Math.floor(size));
            }

            let lastError = null;
            for (const baseUrl of urls) {
                try {
                    await this._bridgeFetch(bridgeUrl(baseUrl, "start", secret, params), { method: "POST" }, "start", transferId);
                    const stream = this._createFetchStream(baseUrl, secret, transferId);
                    this._nativeStreams[transferId] = stream;
                    return stream;
                } catch (error) {
                    lastError = error;
                }
            }

            throw lastError;
        },

        // Bytes are batched: a batch is posted once it reaches the flush threshold or after the
        // flush delay; a writer waits while more than the high-water mark is not yet posted.
        _createFetchStream(baseUrl, secret, transferId) {
            const helper = this;
            return {
                _baseUrl: baseUrl,
                _closed: false,
                _canceled: false,
                _error: null,
                _queue: [],
                _queuedBytes: 0,
                _pendingBytes: 0,
                _flushTimer: 0,
                _flushing: Promise.resolve(),
                _flush() {
                    window.clearTimeout(this._flushTimer);
                    this._flushTimer = 0;
                    const parts = this._queue;
                    const size = this._queuedBytes;
                    this._queue = [];
                    this._queuedBytes = 0;
                    this._flushing = this._flushing.then(async () => {
                        if (!parts.length || this._canceled || this._error) {
                            return;
                        }

                        await helper._bridgeFetch(bridgeUrl(baseUrl, "chunk", secret, { transferId }), {
                            method: "POST",
                            headers: { "Content-Type": "application/octet-stream" },
                            body: new Blob(parts)
                        }, "chunk", transferId);
                        this._pendingBytes -= size;
                    }).catch(error => {
                        this._error = this._error || error;
                    });
                    return this._flushing;
                },
                async write(chunk) {
                    if (this._error) {
                        throw this._error;
                    }

                    if (this._closed || this._canceled) {
                        return;
                    }

                    const bytes = chunk instanceof Uint8Array ? chunk : new Uint8Array(chunk);
                    this._queue.push(bytes);
                    this._queuedBytes += bytes.byteLength;
                    this._pendingBytes += bytes.byteLength;
                    if (this._queuedBytes >= helper._defaultFlushThresholdBytes) {
                        this._flush();
                    } else if (!this._flushTimer) {
                        this._flushTimer = window.setTimeout(() => this._flush(), helper._defaultFlushDelayMs);
                    }

                    if (this._pendingBytes >= helper._highWaterThresholdBytes) {
                        await this._flushing;
                    }

                    if (this._error) {
                        throw this._error;
                    }
                },
                async close() {
                    if (this._closed || this._canceled) {
                        return;
                    }

                    await this._flush();
                    if (this._error) {
                        throw this._error;
                    }

                    this._closed = true;
                    await helper._bridgeFetch(bridgeUrl(baseUrl, "complete", secret, { transferId }), { method: "POST" }, "complete", transferId);
                    delete helper._nativeStreams[transferId];
                },
                async abort() {
                    this._canceled = true;
                    this._closed = true;
                    window.clearTimeout(this._flushTimer);
                    this._queue = [];
                }
            };
        },

        // Aborts the writer and asks the bridge to drop the partial file.
        async cancelNativeWritable(transferId) {
            const stream = this._nativeStreams[transferId];
            delete this._nativeStreams[transferId];
            if (stream?.abort) {
                await stream.abort();
            }

            const secret = this._bridgeSecret();
            for (const baseUrl of stream?._baseUrl ? [stream._baseUrl] : this._bridgeUrls()) {
                try {
                    await this._bridgeFetch(bridgeUrl(baseUrl, "cancel", secret, { transferId }), { method: "POST" }, "cancel", transferId);
                    return;
                } catch {
                }
            }
        }
    };

    // The receiving end of the peer connections. Binary messages are frames:
    // [FRAME_TYPE_CHUNK][id length][transfer id bytes][data].
    window.WebRTCHelper = {
        FRAME_TYPE_CHUNK: 1,
        _decoder: new TextDecoder(),
        _transfers: {},
        _lastPeerId: "",
        dataChannels: {},
        completedTransfers: new Set(),
        // The real page reports to its host component; the stand-in only logs.
        dotNetHelper: {
            async invokeMethodAsync(method, ...args) {
                console.log(`Desktop receiver page: ${method}`, ...args);
            }
        },

        parseFramedChunk(arrayBuffer) {
            if (!arrayBuffer || arrayBuffer.byteLength < 2) {
                return null;
            }

            const view = new Uint8Array(arrayBuffer);
            if (view[0] !== this.FRAME_TYPE_CHUNK || arrayBuffer.byteLength < 2 + view[1]) {
                return null;
            }

            const transferId = this._decoder.decode(view.slice(2, 2 + view[1]));
            return { transferId, data: view.slice(2 + view[1]) };
        },

        applyReceiverBackpressure(peerId, transfer, pendingBytes) {
            transfer.pendingWriteBytes = Math.max(0, pendingBytes || 0);
            if (!transfer.remotePauseSent && transfer.pendingWriteBytes >= 64 * 1024 * 1024) {
                transfer.remotePauseSent = this.sendControlToPeer(peerId, { action: "pause", reason: "receiver-backpressure" });
            } else if (transfer.remotePauseSent && transfer.pendingWriteBytes <= 16 * 1024 * 1024) {
                transfer.remotePauseSent = !this.sendControlToPeer(peerId, { action: "resume", reason: "receiver-backpressure" });
            }
        },

        sendControlToPeer(peerId, control) {
            const channel = this.dataChannels[peerId];
            if (!channel || channel.readyState !== "open") {
                return false;
            }

            channel.send(JSON.stringify({ type: "control", ...control }));
            return true;
        },

        sendTransferCompletionAck(peerId, transferId, status, message) {
            this.dataChannels[peerId]?.send(JSON.stringify({ type: "transfer-complete-ack", transferId, status, message }));
        },

        markTransferCompleted(transferId) {
            this.completedTransfers.add(transferId);
            delete this._transfers[transferId];
        },

        async handleReceivedData(data, peerId) {
            this._openChannel(peerId);
            if (typeof data === "string") {
                let message = null;
                try {
                    message = JSON.parse(data);
                } catch {
                }

                switch (message?.type) {
                    case "file-start":
                        return this._startFile(peerId, message);
                    case "file-end":
                        return this._endFile(peerId, message.transferId);
                    case "chat-message":
                        return this._receiveChat(peerId, message);
                    default:
                        console.log("Desktop receiver page: ignored a peer message", data);
                        return;
                }
            }

            const frame = this.parseFramedChunk(data);
            const transfer = frame && this._transfers[frame.transferId];
            if (!transfer || transfer.failed) {
                return;
            }

            try {
                this.applyReceiverBackpressure(peerId, transfer, transfer.pendingWriteBytes + frame.data.byteLength);
                await transfer.writable.write(frame.data);
                this.applyReceiverBackpressure(peerId, transfer, 0);
            } catch (error) {
                await this._failTransfer(peerId, transfer, error);
            }
        },

        // The real page answers on the first open data channel; the stand-in's peer is whoever
        // last sent something, and the reply is posted back to the stand-in for that peer.
        async sendChatMessageToFirstOpenPeer(text) {
            const peerId = this._lastPeerId;
            const content = String(text || "").trim();
            if (!peerId || !content) {
                return "";
            }

            const response = await fetch("/api/p2p/replies", {
                method: "POST",
                headers: authHeaders({ "Content-Type": "application/json" }),
                body: JSON.stringify({ peerId, content })
            });
            if (!response.ok) {
                console.warn(`Chat reply to ${peerId} failed (HTTP ${response.status}).`);
                return "";
            }

            return peerId;
        },

        // The stand-in's channel back to a peer only logs what the receiver would send it.
        _openChannel(peerId) {
            this._lastPeerId = peerId;
            this.dataChannels[peerId] = this.dataChannels[peerId] || {
                readyState: "open",
                send(text) {
                    console.log(`Desktop receiver page: to ${peerId}`, text);
                }
            };
        },

        async _startFile(peerId, metadata) {
            const transferId = metadata.transferId;
            if (!transferId || this.completedTransfers.has(transferId) || this._transfers[transferId]) {
                return;
            }

            const displayName = metadata.relativePath || metadata.fileName || "received-file.bin";
            const transfer = {
                transferId,
                displayName,
                fileSize: Number(metadata.fileSize) || 0,
                pendingWriteBytes: 0,
                remotePauseSent: false,
                nativeBridgeRequired: true,
                failed: false,
                writable: null
            };
            this._transfers[transferId] = transfer;
            try {
                await this.dotNetHelper.invokeMethodAsync("OnFileTransferStartDetailed", peerId, displayName, transfer.fileSize, transferId, 1, !!metadata.isFolderTransfer);
                // Looked up at call time: the desktop app may have replaced it.
                transfer.writable = await window.DesktopReceiverHelper.openNativeWritable(transferId, metadata.fileName, displayName, transfer.fileSize);
                this.dataChannels[peerId].send(JSON.stringify({ type: "transfer-start-ack", transferId, status: "ok" }));
            } catch (error) {
                await this._failTransfer(peerId, transfer, error);
            }
        },

        async _endFile(peerId, transferId) {
            const transfer = this._transfers[transferId];
            if (!transfer) {
                return; // completed already (an empty file) or never started
            }

            try {
                if (!transfer.failed) {
                    await transfer.writable.close();
                    await this.dotNetHelper.invokeMethodAsync("OnFileReceived", peerId, transfer.displayName, "", transferId);
                    this.sendTransferCompletionAck(peerId, transferId, "ok");
                }
            } catch (error) {
                await this._failTransfer(peerId, transfer, error);
            } finally {
                this.markTransferCompleted(transferId);
            }
        },

        async _failTransfer(peerId, transfer, error) {
            transfer.failed = true;
            const message = error?.message || "The file could not be saved by the receiver.";
            console.warn(`Desktop receiver bridge transfer ${transfer.transferId} failed: ${message}`);
            try {
                await window.DesktopReceiverHelper.cancelNativeWritable(transfer.transferId);
            } catch {
            }

            this.sendTransferCompletionAck(peerId, transfer.transferId, "failed", message);
            try {
                await this.dotNetHelper.invokeMethodAsync("OnFileTransferErrorByTransferId", transfer.transferId, message);
            } catch {
            }
        },

        async _receiveChat(peerId, message) {
            const helper = window.DesktopReceiverHelper;
            const secret = helper._bridgeSecret();
            const body = JSON.stringify({ peerId, senderName: message.senderName || peerId, content: message.content || "" });
            let lastError = null;
            for (const baseUrl of helper._bridgeUrls()) {
                try {
                    await helper._bridgeFetch(bridgeUrl(baseUrl, "chat", secret), {
                        method: "POST",
                        headers: { "Content-Type": "application/json" },
                        body
                    }, "chat", "");
                    return;
                } catch (error) {
                    lastError = error;
                }
            }

            console.warn(`Desktop receiver bridge chat from ${peerId} failed: ${lastError?.message || "no bridge"}`);
        }
    };

    // The stand-in peer. Each message is awaited before the next, so the receiver gets a
    // transfer's parts in order, as a data channel delivers them.
    const deliver = (data, peerId) => window.WebRTCHelper.handleReceivedData(data, peerId);

    function frame(idBytes, data) {
        const bytes = new Uint8Array(2 + idBytes.length + data.byteLength);
        bytes[0] = window.WebRTCHelper.FRAME_TYPE_CHUNK;
        bytes[1] = idBytes.length;
        bytes.set(idBytes, 2);
        bytes.set(data, 2 + idBytes.length);
        return bytes.buffer;
    }

    async function feedFile(item) {
        await deliver(JSON.stringify({
            type: "file-start",
            transferId: item.transferId,
            fileName: item.fileName,
            relativePath: item.relativePath,
            fileSize: item.fileSize,
            isFolderTransfer: item.isFolderTransfer
        }), item.peerId);
        try {
            const response = await fetch(`/api/p2p/incoming/${encodeURIComponent(item.transferId)}/content`, { headers: authHeaders() });
            if (!response.ok) {
                throw new Error(`HTTP ${response.status}`);
            }

            const idBytes = new TextEncoder().encode(item.transferId);
            const reader = response.body.getReader();
            for (let part = await reader.read(); !part.done; part = await reader.read()) {
                for (let offset = 0; offset < part.value.byteLength; offset += FRAME_DATA_BYTES) {
                    await deliver(frame(idBytes, part.value.subarray(offset, offset + FRAME_DATA_BYTES)), item.peerId);
                }
            }
        } catch (error) {
            console.warn(`Stand-in peer could not read ${item.fileName}: ${error?.message || error}`);
        } finally {
            // Sent even after a failed read: the bridge then refuses the short file.
            await deliver(JSON.stringify({ type: "file-end", transferId: item.transferId }), item.peerId);
        }
    }

    let lastProblem = "";
    let handled = 0;

    async function poll() {
        try {
            const response = await fetch("/api/p2p/incoming", { headers: authHeaders(), cache: "no-store" });
            if (!response.ok) {
                throw new Error(`HTTP ${response.status}`);
            }

            lastProblem = "";
            for (const item of await response.json()) {
                try {
                    if (item.type === "file") {
                        await feedFile(item);
                    } else if (item.type === "chat") {
                        await deliver(JSON.stringify({ type: "chat-message", senderName: item.senderName, content: item.content }), item.peerId);
                    }
                } catch (error) {
                    console.warn(`Stand-in peer could not deliver a ${item.type}: ${error?.message || error}`);
                }

                handled++;
            }

            document.getElementById("receiver-state").textContent = `Waiting for files; ${handled} item(s) handled so far.`;
        } catch (error) {
            const problem = error?.message || String(error);
            if (problem !== lastProblem) {
                console.warn(`Stand-in peer could not fetch what is queued: ${problem}`);
                lastProblem = problem;
            }
        } finally {
            window.setTimeout(poll, POLL_INTERVAL_MS);
        }
    }

    window.setTimeout(poll, POLL_INTERVAL_MS);
})();
