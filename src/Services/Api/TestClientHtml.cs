/*
 * Serves a self-contained browser page that plays a live stream over WebRTC, using WHEP signaling
 * against the same origin that delivered the page. The C# side only returns fixed markup, and all
 * behaviour runs in the page's script. There, connect builds a receive-only peer connection for
 * video and audio, posts its SDP offer, applies the answer and keeps the returned Location for
 * teardown. Received tracks feed one video element, and the first track starts a stats poll that
 * runs once per second. Disconnect, a failed or closed connection, and a connect error all end in
 * cleanup, which resets the shared page state so connect can run again.
 */
namespace CyreMex.Avalonia.Services.Api;

/// <summary>
/// Holds no state, so each call to Generate returns the same page and callers can serve it
/// repeatedly without any coordination.
/// </summary>
internal static class TestClientHtml
{
    /// <summary>
    /// Returns the page as a C# verbatim string that is not interpolated. Double quotes inside it
    /// are written doubled. The JavaScript template literal ${...} and all CSS and script braces
    /// reach the browser untouched; making the string interpolated would require escaping every
    /// brace. The WHEP path /api/whep/live/whep is resolved against window.location.origin, so the
    /// page only works when served by the host that handles that route. In connect's error path,
    /// DELETE is sent only if a Location was already stored, which happens when the POST succeeded
    /// but a later step, such as applying the answer, failed.
    /// </summary>
    public static string Generate()
    {
        // The first stats tick only stores bytes and timestamp, because prevTimestamp starts at 0;
        // cleanup resets both values so a reconnect starts fresh. Later ticks compute (bytes minus
        // previous) times 8 divided by elapsed seconds. For example, 250000 new bytes over 1000 ms
        // gives 2000000 bps, shown as 2.0 Mbps, and 100000 bytes gives 800000 bps, shown as 800
        // kbps. Only inbound video reports are read. formatBytes turns 2097152 into 2.0 MB and
        // 2048 into 2 KB. The offer is posted once ICE gathering completes or after 5000 ms,
        // whichever comes first, so candidates travel inside the SDP. A ?autoconnect=true query
        // starts connect after 500 ms.
        return @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>CyreMex Test Client</title>
    <style>
        body {
            margin: 0;
            padding: 20px;
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            background: #1a1a1a;
            color: #fff;
        }
        .container {
            max-width: 1200px;
            margin: 0 auto;
        }
        h1 {
            text-align: center;
            color: #4a9eff;
        }
        .video-container {
            position: relative;
            width: 100%;
            max-width: 960px;
            margin: 20px auto;
            background: #000;
            border-radius: 8px;
            overflow: hidden;
            box-shadow: 0 4px 20px rgba(0,0,0,0.5);
        }
        video {
            width: 100%;
            height: auto;
            display: block;
        }
        .controls {
            margin: 20px auto;
            max-width: 960px;
            display: flex;
            gap: 10px;
            flex-wrap: wrap;
        }
        button {
            padding: 10px 20px;
            background: #4a9eff;
            color: white;
            border: none;
            border-radius: 4px;
            cursor: pointer;
            font-size: 16px;
            transition: background 0.2s;
        }
        button:hover { background: #3a8eef; }
        button:disabled { background: #444; cursor: not-allowed; }
        .status {
            margin: 20px auto;
            max-width: 960px;
            padding: 15px;
            background: #2a2a2a;
            border-radius: 4px;
            font-family: monospace;
            font-size: 14px;
        }
        .status.connected { border-left: 4px solid #4caf50; }
        .status.disconnected { border-left: 4px solid #f44336; }
        .status.connecting { border-left: 4px solid #ff9800; }
        .stats {
            margin: 20px auto;
            max-width: 960px;
            display: grid;
            grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
            gap: 10px;
        }
        .stat-item {
            background: #2a2a2a;
            padding: 10px;
            border-radius: 4px;
        }
        .stat-label { font-size: 12px; color: #888; }
        .stat-value { font-size: 18px; font-weight: bold; color: #4a9eff; }
    </style>
</head>
<body>
    <div class=""container"">
        <h1>CyreMex Test Client</h1>
        <div class=""video-container"">
            <video id=""remoteVideo"" autoplay playsinline muted></video>
        </div>
        <div class=""controls"">
            <button id=""connectBtn"" onclick=""connect()"">Connect</button>
            <button id=""disconnectBtn"" onclick=""disconnect()"" disabled>Disconnect</button>
            <button id=""fullscreenBtn"" onclick=""toggleFullscreen()"">Fullscreen</button>
            <button id=""muteBtn"" onclick=""toggleMute()"">Unmute (muted)</button>
        </div>
        <div id=""status"" class=""status disconnected"">Status: Disconnected</div>
        <div class=""stats"" id=""stats"" style=""display: none;"">
            <div class=""stat-item"">
                <div class=""stat-label"">Resolution</div>
                <div class=""stat-value"" id=""resolution"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Framerate</div>
                <div class=""stat-value"" id=""framerate"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Bitrate</div>
                <div class=""stat-value"" id=""bitrate"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Packets Received</div>
                <div class=""stat-value"" id=""packetsReceived"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Packets Lost</div>
                <div class=""stat-value"" id=""packetLoss"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Bytes Received</div>
                <div class=""stat-value"" id=""bytesReceived"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Frames Decoded</div>
                <div class=""stat-value"" id=""framesDecoded"">-</div>
            </div>
            <div class=""stat-item"">
                <div class=""stat-label"">Decoder</div>
                <div class=""stat-value"" id=""decoder"">-</div>
            </div>
        </div>
    </div>

    <script>
        let pc = null;
        let sessionUrl = null;
        let statsInterval = null;
        let prevBytesReceived = 0;
        let prevTimestamp = 0;

        const whepUrl = `${window.location.origin}/api/whep/live/whep`;

        function updateStatus(message, state = 'disconnected') {
            const el = document.getElementById('status');
            el.textContent = 'Status: ' + message;
            el.className = 'status ' + state;
        }

        async function connect() {
            updateStatus('Connecting...', 'connecting');
            document.getElementById('connectBtn').disabled = true;

            try {
                pc = new RTCPeerConnection({
                    iceServers: [{ urls: 'stun:stun.l.google.com:19302' }]
                });

                pc.addTransceiver('video', { direction: 'recvonly' });
                pc.addTransceiver('audio', { direction: 'recvonly' });

                pc.ontrack = (event) => {
                    console.log('Received track:', event.track.kind);
                    if (event.track.kind === 'video') {
                        const video = document.getElementById('remoteVideo');
                        video.srcObject = event.streams[0] || new MediaStream([event.track]);
                    } else if (event.track.kind === 'audio') {
                        const video = document.getElementById('remoteVideo');
                        if (video.srcObject) {
                            video.srcObject.addTrack(event.track);
                        } else {
                            video.srcObject = new MediaStream([event.track]);
                        }
                    }
                    updateStatus('Connected - receiving ' + event.track.kind, 'connected');
                    document.getElementById('disconnectBtn').disabled = false;
                    startStatsMonitoring();
                };

                pc.onconnectionstatechange = () => {
                    console.log('Connection state:', pc.connectionState);
                    if (pc.connectionState === 'connected') {
                        updateStatus('Connected', 'connected');
                    } else if (pc.connectionState === 'failed' || pc.connectionState === 'closed') {
                        updateStatus('Disconnected (' + pc.connectionState + ')', 'disconnected');
                        cleanup();
                    }
                };

                pc.oniceconnectionstatechange = () => {
                    console.log('ICE connection state:', pc.iceConnectionState);
                };

                // Create offer and wait for ICE gathering to complete
                const offer = await pc.createOffer();
                await pc.setLocalDescription(offer);

                // Wait for ICE gathering to complete
                const fullOffer = await waitForIceGathering(pc);
                console.log('Sending SDP offer (' + fullOffer.sdp.length + ' chars)');

                // Send offer to WHEP endpoint
                const resp = await fetch(whepUrl, {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/sdp' },
                    body: fullOffer.sdp
                });

                if (!resp.ok) {
                    const errText = await resp.text();
                    throw new Error('WHEP POST failed: ' + resp.status + ' ' + errText);
                }

                // Store session URL for teardown
                const location = resp.headers.get('Location');
                if (location) {
                    sessionUrl = new URL(location, window.location.origin).href;
                }

                const sdpAnswer = await resp.text();
                console.log('Received SDP answer (' + sdpAnswer.length + ' chars)');

                await pc.setRemoteDescription({ type: 'answer', sdp: sdpAnswer });
                updateStatus('Negotiated, waiting for media...', 'connecting');

            } catch (error) {
                console.error('Connection error:', error);
                updateStatus('Failed: ' + error.message, 'disconnected');
                if (sessionUrl) fetch(sessionUrl, { method: 'DELETE' }).catch(() => {});
                cleanup();
            }
        }

        function waitForIceGathering(pc) {
            return new Promise((resolve) => {
                if (pc.iceGatheringState === 'complete') {
                    resolve(pc.localDescription);
                    return;
                }
                const checkState = () => {
                    if (pc.iceGatheringState === 'complete') {
                        pc.removeEventListener('icegatheringstatechange', checkState);
                        resolve(pc.localDescription);
                    }
                };
                pc.addEventListener('icegatheringstatechange', checkState);
                // Fallback timeout
                setTimeout(() => {
                    pc.removeEventListener('icegatheringstatechange', checkState);
                    resolve(pc.localDescription);
                }, 5000);
            });
        }

        async function disconnect() {
            updateStatus('Disconnecting...', 'disconnected');
            if (sessionUrl) {
                try { await fetch(sessionUrl, { method: 'DELETE' }); } catch(e) {}
            }
            cleanup();
        }

        function cleanup() {
            if (statsInterval) { clearInterval(statsInterval); statsInterval = null; }
            if (pc) { pc.close(); pc = null; }
            sessionUrl = null;
            prevBytesReceived = 0;
            prevTimestamp = 0;
            document.getElementById('remoteVideo').srcObject = null;
            document.getElementById('connectBtn').disabled = false;
            document.getElementById('disconnectBtn').disabled = true;
            document.getElementById('stats').style.display = 'none';
        }

        function toggleFullscreen() {
            const video = document.getElementById('remoteVideo');
            if (video.requestFullscreen) video.requestFullscreen();
            else if (video.webkitRequestFullscreen) video.webkitRequestFullscreen();
        }

        function toggleMute() {
            const video = document.getElementById('remoteVideo');
            video.muted = !video.muted;
            document.getElementById('muteBtn').textContent = video.muted ? 'Unmute' : 'Mute';
        }

        function startStatsMonitoring() {
            if (statsInterval) return;
            document.getElementById('stats').style.display = 'grid';

            statsInterval = setInterval(async () => {
                if (!pc) return;
                const stats = await pc.getStats();

                stats.forEach(report => {
                    if (report.type === 'inbound-rtp' && report.kind === 'video') {
                        if (report.frameWidth && report.frameHeight) {
                            document.getElementById('resolution').textContent =
                                report.frameWidth + 'x' + report.frameHeight;
                        }
                        if (report.framesPerSecond !== undefined) {
                            document.getElementById('framerate').textContent =
                                Math.round(report.framesPerSecond) + ' fps';
                        }
                        // Calculate instantaneous bitrate
                        const now = report.timestamp;
                        const bytes = report.bytesReceived || 0;
                        if (prevTimestamp > 0) {
                            const dt = (now - prevTimestamp) / 1000;
                            if (dt > 0) {
                                const bps = (bytes - prevBytesReceived) * 8 / dt;
                                if (bps > 1000000) {
                                    document.getElementById('bitrate').textContent =
                                        (bps / 1000000).toFixed(1) + ' Mbps';
                                } else {
                                    document.getElementById('bitrate').textContent =
                                        Math.round(bps / 1000) + ' kbps';
                                }
                            }
                        }
                        prevBytesReceived = bytes;
                        prevTimestamp = now;

                        document.getElementById('bytesReceived').textContent =
                            formatBytes(bytes);

                        if (report.packetsReceived !== undefined) {
                            document.getElementById('packetsReceived').textContent =
                                report.packetsReceived.toLocaleString();
                        }
                        if (report.packetsLost !== undefined) {
                            document.getElementById('packetLoss').textContent =
                                report.packetsLost.toLocaleString();
                        }
                        if (report.framesDecoded !== undefined) {
                            document.getElementById('framesDecoded').textContent =
                                report.framesDecoded.toLocaleString();
                        }
                        if (report.decoderImplementation) {
                            document.getElementById('decoder').textContent =
                                report.decoderImplementation;
                        }
                    }
                });
            }, 1000);
        }

        function formatBytes(bytes) {
            if (bytes > 1048576) return (bytes / 1048576).toFixed(1) + ' MB';
            if (bytes > 1024) return (bytes / 1024).toFixed(0) + ' KB';
            return bytes + ' B';
        }

        // Auto-connect
        if (window.location.search.includes('autoconnect=true')) {
            setTimeout(() => connect(), 500);
        }
    </script>
</body>
</html>";
    }
}
