/*
 * Wraps one native peer connection for a single browser session and drives it through handle-based
 * interop calls. Create builds the connection and registers this instance with the callback
 * dispatcher. ParseSdpOffer pulls mids and payload types out of the browser's offer, and
 * CreateAndConfigureTracks uses them to add a send-only H.264 track and an optional Opus track.
 * SetRemoteDescription and WaitForLocalDescriptionAsync then produce the SDP answer once ICE
 * gathering completes. Native events arrive through the On* methods, which update the state and
 * track-open fields and raise the three events. Dispose closes and deletes the connection and
 * resets all handles to -1.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// State machine wrapper around a single libdatachannel peer connection.
/// Manages the C# handle, track handles, and event forwarding for one browser session.
/// </summary>
internal sealed class PeerConnectionContext : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _sessionId;
    private readonly int _nackBufferSize;

    /// <summary>
    /// -1 means "not created"; every public method tests for a negative value before touching the
    /// native connection. Dispose writes -1 back so later calls become no-ops or throw.
    /// </summary>
    private int _pcHandle = -1;
    private int _videoTrackHandle = -1;
    private int _audioTrackHandle = -1;
    /// <summary>
    /// Written by OnTrackOpen/OnTrackClosed and read by the send methods; volatile makes each write
    /// visible to those readers without a lock.
    /// </summary>
    private volatile bool _videoTrackOpen;
    private volatile bool _audioTrackOpen;
    private volatile RtcState _state;
    /// <summary>
    /// Read by WaitForLocalDescriptionAsync to catch a gathering that finished before the wait
    /// began.
    /// </summary>
    private volatile RtcGatheringState _gatheringState;
    /// <summary>
    /// A new source is created on each wait. OnGatheringStateChange completes it, or the wait's
    /// timeout cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _gatheringComplete;
    private bool _disposed;
    /// <summary>
    /// One-shot log flags; neither is ever reset, so each message appears at most once per
    /// connection.
    /// </summary>
    private bool _loggedTrackNotOpen;
    private bool _loggedFirstSend;

    /// <summary>
    /// SDP offer parsed to extract media line IDs and codec info.
    /// </summary>
    public record SdpOfferInfo(
        string? VideoMid,
        string? AudioMid,
        int H264PayloadType,
        string? H264Fmtp,
        int OpusPayloadType);

    public string SessionId => _sessionId;
    public RtcState State => _state;
    public RtcGatheringState GatheringState => _gatheringState;
    public int PcHandle => _pcHandle;
    public string? RemoteAddress { get; private set; }

    /// <summary>Fired when PLI is received on the video track — encoder should produce a keyframe.</summary>
    public event Action? KeyFrameRequested;

    /// <summary>Fired when REMB is received — encoder should adjust target bitrate.</summary>
    public event Action<uint>? BitrateRequested;

    /// <summary>Fired when the connection state changes.</summary>
    public event Action<RtcState>? StateChanged;

    public PeerConnectionContext(string sessionId, int nackBufferSize, ILogger logger)
    {
        _sessionId = sessionId;
        _nackBufferSize = nackBufferSize;
        _logger = logger;
    }

    /// <summary>
    /// Create the peer connection with the given configuration.
    /// </summary>
    public unsafe void Create(string[] iceServers, ushort portRangeBegin, ushort portRangeEnd, bool enableUdpMux)
    {
        // Pin ICE server strings and create C pointer array
        var handles = new IntPtr[iceServers.Length];
        // The pointer array lives on the stack for the whole call, which covers the native create
        // call that reads it. An empty server list gives a zero-length array and a count of 0.
        byte** ptrs = stackalloc byte*[iceServers.Length];

        try
        {
            for (int i = 0; i < iceServers.Length; i++)
            {
                // Each URL is copied into unmanaged UTF-8 memory and its pointer stored at the
                // same index. If an allocation throws partway through, the later slots stay
                // IntPtr.Zero and the finally block skips them.
                handles[i] = Marshal.StringToCoTaskMemUTF8(iceServers[i]);
                ptrs[i] = (byte*)handles[i];
            }

            var config = new RtcConfiguration
            {
                IceServers = ptrs,
                IceServersCount = iceServers.Length,
                PortRangeBegin = portRangeBegin,
                PortRangeEnd = portRangeEnd,
                EnableIceUdpMux = enableUdpMux ? (byte)1 : (byte)0,
                CertificateType = RtcCertificateType.Default,
                IceTransportPolicy = RtcTransportPolicy.All,
                DisableAutoNegotiation = 1, // We manage SDP exchange ourselves
                ForceMediaTransport = 1,
            };

            // A negative return is an error code and is reported in the exception; non-negative
            // values are the handle used by every later call.
            _pcHandle = DataChannelInterop.RtcCreatePeerConnection(ref config);
            if (_pcHandle < 0)
                throw new InvalidOperationException($"rtcCreatePeerConnection failed: {_pcHandle}");

            // The handle-to-context mapping is added before the callbacks are installed, so the
            // dispatcher can already resolve this instance when callbacks are hooked up.
            DataChannelCallbacks.Register(_pcHandle, this);
            DataChannelCallbacks.InstallCallbacks(_pcHandle);

            _logger.LogDebug("PeerConnection {SessionId} created (handle={Handle})", _sessionId, _pcHandle);
        }
        finally
        {
            // The unmanaged strings are released once the create call has returned, whether it
            // succeeded or threw.
            foreach (var h in handles)
            {
                if (h != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(h);
            }
        }
    }

    /// <summary>
    /// Parse the browser's SDP offer to extract media mids and H.264 codec parameters.
    /// </summary>
    public static SdpOfferInfo ParseSdpOffer(string sdp)
    {
        string? videoMid = null, audioMid = null;
        string? h264Fmtp = null;
        int h264Pt = -1, opusPt = -1;

        // Splitting on '\n' and trimming '\r' below accepts both LF and CRLF line endings.
        var lines = sdp.Split('\n');
        // Tracks the most recent m= section, so later a= lines are attributed to video or audio.
        // Lines before the first m= line, or in other media types, match neither.
        string? currentMediaType = null;

        // Collect all H.264 PTs and their fmtp lines first
        var h264Pts = new System.Collections.Generic.HashSet<int>();
        var fmtpMap = new System.Collections.Generic.Dictionary<int, string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');

            if (line.StartsWith("m=video"))
                currentMediaType = "video";
            else if (line.StartsWith("m=audio"))
                currentMediaType = "audio";
            else if (line.StartsWith("a=mid:"))
            {
                // Only the first mid seen in each media type is kept; later video or audio
                // sections are ignored.
                var mid = line["a=mid:".Length..];
                if (currentMediaType == "video" && videoMid == null) videoMid = mid;
                else if (currentMediaType == "audio" && audioMid == null) audioMid = mid;
            }
            else if (line.StartsWith("a=rtpmap:"))
            {
                var rest = line["a=rtpmap:".Length..];
                var spaceIdx = rest.IndexOf(' ');
                // For "a=rtpmap:102 H264/90000", rest is "102 H264/90000", spaceIdx is 3, pt is
                // 102 and codec is "H264/90000". A missing or leading space, or a non-numeric PT,
                // skips the line.
                if (spaceIdx > 0 && int.TryParse(rest[..spaceIdx], out var pt))
                {
                    var codec = rest[(spaceIdx + 1)..];
                    // Every H.264 PT in the video section is collected for scoring. For Opus, only
                    // the first matching PT is kept.
                    if (currentMediaType == "video" && codec.StartsWith("H264/", StringComparison.OrdinalIgnoreCase))
                        h264Pts.Add(pt);
                    else if (currentMediaType == "audio" && codec.StartsWith("opus/", StringComparison.OrdinalIgnoreCase) && opusPt == -1)
                        opusPt = pt;
                }
            }
            else if (line.StartsWith("a=fmtp:"))
            {
                var rest = line["a=fmtp:".Length..];
                var spaceIdx = rest.IndexOf(' ');
                if (spaceIdx > 0 && int.TryParse(rest[..spaceIdx], out var pt))
                {
                    // fmtp lines are stored from any section, keyed by PT; a later line for the
                    // same PT overwrites an earlier one.
                    fmtpMap[pt] = rest[(spaceIdx + 1)..];
                }
            }
        }

        // Select best H.264 PT among those with packetization-mode=1
        // Priority: 42e01f > other profile-level-id=42 > any other
        h264Pt = -1;
        string? selectedFmtp = null;
        int bestScore = -1;

        foreach (var pt in h264Pts)
        {
            fmtpMap.TryGetValue(pt, out var fmtp);
            // Entries with no fmtp, or without packetization-mode=1, are excluded here and can
            // only be picked by the fallback below.
            if (fmtp == null || !fmtp.Contains("packetization-mode=1"))
                continue;

            int score = 1; // packetization-mode=1 baseline
            // The tests are substring matches on the whole fmtp.
            // "profile-level-id=42e01f;packetization-mode=1" scores 3,
            // "profile-level-id=42001f;packetization-mode=1" scores 2, and
            // "profile-level-id=640032;packetization-mode=1" scores 1.
            if (fmtp.Contains("42e01f", StringComparison.OrdinalIgnoreCase))
                score = 3;
            else if (fmtp.Contains("profile-level-id=42", StringComparison.OrdinalIgnoreCase))
                score = 2;

            // The strict comparison keeps the first PT reached among equal scores, in the set's
            // enumeration order.
            if (score > bestScore)
            {
                bestScore = score;
                h264Pt = pt;
                selectedFmtp = fmtp;
            }
        }

        // Fallback: any H.264
        if (h264Pt == -1 && h264Pts.Count > 0)
        {
            // When no H.264 entry has packetization-mode=1, whichever PT the set enumerates first
            // is used. Its fmtp may be absent, leaving H264Fmtp null.
            h264Pt = h264Pts.First();
            fmtpMap.TryGetValue(h264Pt, out selectedFmtp);
        }

        h264Fmtp = selectedFmtp;

        // Missing values come back as null mids or a payload type of -1. CreateAndConfigureTracks
        // rejects a missing video mid or H.264 PT, but only skips audio.
        return new SdpOfferInfo(videoMid, audioMid, h264Pt, h264Fmtp, opusPt);
    }

    /// <summary>
    /// Add video and audio tracks with SSRCs, payload types, codec, and RTP configuration.
    /// Must be called after parsing the SDP offer.
    /// </summary>
    public unsafe void CreateAndConfigureTracks(SdpOfferInfo offerInfo)
    {
        // Requires Create to have succeeded; the video mid and H.264 PT from ParseSdpOffer are
        // both mandatory.
        if (_pcHandle < 0)
            throw new InvalidOperationException("PeerConnection not created");

        if (offerInfo.VideoMid == null)
            throw new InvalidOperationException("No video mid in SDP offer");

        var h264Pt = offerInfo.H264PayloadType;
        if (h264Pt < 0)
            throw new InvalidOperationException("No H264 codec found in SDP offer");

        var opusPt = offerInfo.OpusPayloadType;

        // Generate SSRCs
        var rng = new Random();
        // Next(1, int.MaxValue) returns 1 to int.MaxValue - 1, so each SSRC is non-zero and fits
        // in 31 bits. The video and audio values are drawn independently.
        uint videoSsrc = (uint)rng.Next(1, int.MaxValue);
        uint audioSsrc = (uint)rng.Next(1, int.MaxValue);

        _logger.LogDebug(
            "Configuring tracks: video mid={VideoMid} PT={VideoPt}, audio mid={AudioMid} PT={AudioPt}",
            offerInfo.VideoMid, h264Pt, offerInfo.AudioMid, opusPt);

        // --- Video track ---
        var videoMid = Marshal.StringToCoTaskMemUTF8(offerInfo.VideoMid);
        // The answer repeats the fmtp of the chosen payload type; an entry without one gets
        // constrained baseline.
        var videoProfile = Marshal.StringToCoTaskMemUTF8(offerInfo.H264Fmtp ?? "profile-level-id=42e01f;packetization-mode=1;level-asymmetry-allowed=1");
        // The session id must be at least 8 characters long, or the range slice throws before any
        // track is added.
        var videoName = Marshal.StringToCoTaskMemUTF8($"cyremex-video-{_sessionId[..8]}");
        var videoMsid = Marshal.StringToCoTaskMemUTF8("cyremex");
        var videoTrackId = Marshal.StringToCoTaskMemUTF8("video0");

        try
        {
            var videoTrackInit = new RtcTrackInit
            {
                Direction = RtcDirection.SendOnly,
                Codec = RtcCodec.H264,
                PayloadType = h264Pt,
                Ssrc = videoSsrc,
                Mid = videoMid,
                Name = videoName,
                Msid = videoMsid,
                TrackId = videoTrackId,
                Profile = videoProfile,
            };

            // A negative result is thrown as an error. The strings allocated above are still freed
            // by the finally block, and the negative value stays in _videoTrackHandle, so the send
            // methods skip video.
            _videoTrackHandle = DataChannelInterop.RtcAddTrackEx(_pcHandle, ref videoTrackInit);
            if (_videoTrackHandle < 0)
                throw new InvalidOperationException($"rtcAddTrackEx (video) failed: {_videoTrackHandle}");

            // Set H264 packetizer
            var videoPktInit = new RtcPacketizerInit
            {
                Ssrc = videoSsrc,
                Cname = videoName,
                PayloadType = (byte)h264Pt,
                ClockRate = RtpConstants.H264ClockRate,
                NalSeparator = RtcNalUnitSeparator.StartSequence,
                MaxFragmentSize = 1400,
            };

            // A packetizer failure is only logged. The track remains and track creation continues.
            var pktResult = DataChannelInterop.RtcSetH264Packetizer(_videoTrackHandle, ref videoPktInit);
            if (pktResult < 0)
                _logger.LogWarning("rtcSetH264Packetizer failed: {Result}", pktResult);

            // Chain RTCP SR reporter
            DataChannelInterop.RtcChainRtcpSrReporter(_videoTrackHandle);

            // Chain NACK responder
            DataChannelInterop.RtcChainRtcpNackResponder(_videoTrackHandle, (uint)_nackBufferSize);

            // Install PLI handler
            DataChannelCallbacks.InstallPliHandler(_videoTrackHandle);

            // Install REMB handler
            DataChannelCallbacks.InstallRembHandler(_videoTrackHandle);

            // Install track open/closed callbacks
            DataChannelCallbacks.InstallTrackCallbacks(_videoTrackHandle);

            // Once this succeeds, PLI, REMB and open/close events for this track reach the On*
            // methods via the dispatcher.
            _logger.LogDebug("Video track created: handle={Handle} ssrc={Ssrc} PT={Pt}",
                _videoTrackHandle, videoSsrc, h264Pt);
        }
        finally
        {
            // All five strings are released whether or not the video setup threw.
            Marshal.FreeCoTaskMem(videoMid);
            Marshal.FreeCoTaskMem(videoProfile);
            Marshal.FreeCoTaskMem(videoName);
            Marshal.FreeCoTaskMem(videoMsid);
            Marshal.FreeCoTaskMem(videoTrackId);
        }

        // --- Audio track (optional) ---
        if (offerInfo.AudioMid == null || opusPt < 0)
        {
            _logger.LogDebug("No audio mid/PT in SDP offer, skipping audio track");
            return;
        }

        var audioMid = Marshal.StringToCoTaskMemUTF8(offerInfo.AudioMid);
        var audioName = Marshal.StringToCoTaskMemUTF8($"cyremex-audio-{_sessionId[..8]}");
        var audioMsid = Marshal.StringToCoTaskMemUTF8("cyremex");
        var audioTrackId = Marshal.StringToCoTaskMemUTF8("audio0");

        try
        {
            var audioTrackInit = new RtcTrackInit
            {
                Direction = RtcDirection.SendOnly,
                Codec = RtcCodec.Opus,
                PayloadType = opusPt,
                Ssrc = audioSsrc,
                Mid = audioMid,
                Name = audioName,
                Msid = audioMsid,
                TrackId = audioTrackId,
            };

            _audioTrackHandle = DataChannelInterop.RtcAddTrackEx(_pcHandle, ref audioTrackInit);
            if (_audioTrackHandle < 0)
                throw new InvalidOperationException($"rtcAddTrackEx (audio) failed: {_audioTrackHandle}");

            var audioPktInit = new RtcPacketizerInit
            {
                Ssrc = audioSsrc,
                Cname = audioName,
                PayloadType = (byte)opusPt,
                ClockRate = 48000,
            };

            var pktResult = DataChannelInterop.RtcSetOpusPacketizer(_audioTrackHandle, ref audioPktInit);
            if (pktResult < 0)
                _logger.LogWarning("rtcSetOpusPacketizer failed: {Result}", pktResult);

            // Unlike the video track, audio gets only the sender-report chain and open/close
            // callbacks, with no NACK, PLI or REMB handling.
            DataChannelInterop.RtcChainRtcpSrReporter(_audioTrackHandle);
            DataChannelCallbacks.InstallTrackCallbacks(_audioTrackHandle);

            _logger.LogDebug("Audio track created: handle={Handle} ssrc={Ssrc} PT={Pt}",
                _audioTrackHandle, audioSsrc, opusPt);
        }
        finally
        {
            Marshal.FreeCoTaskMem(audioMid);
            Marshal.FreeCoTaskMem(audioName);
            Marshal.FreeCoTaskMem(audioMsid);
            Marshal.FreeCoTaskMem(audioTrackId);
        }
    }

    /// <summary>
    /// Set the remote SDP (offer) on the peer connection.
    /// </summary>
    public void SetRemoteDescription(string sdp, string type)
    {
        if (_pcHandle < 0)
            throw new InvalidOperationException("PeerConnection not created");

        // Requires Create to have succeeded. Both the remote set and the answer trigger throw on a
        // negative result, so a caller never gets past here with half-applied descriptions.
        var result = DataChannelInterop.RtcSetRemoteDescription(_pcHandle, sdp, type);
        if (result < 0)
            throw new InvalidOperationException($"rtcSetRemoteDescription failed: {result}");

        _logger.LogDebug("Remote description set for {SessionId} (type={Type})", _sessionId, type);

        // Auto-negotiation is disabled — we must explicitly trigger
        // local description generation after setting the remote description
        result = DataChannelInterop.RtcSetLocalDescription(_pcHandle, "answer");
        if (result < 0)
            throw new InvalidOperationException($"rtcSetLocalDescription(answer) failed: {result}");

        _logger.LogDebug("Local description (answer) triggered for {SessionId}", _sessionId);
    }

    /// <summary>
    /// Add a remote ICE candidate.
    /// </summary>
    public void AddRemoteCandidate(string candidate, string mid)
    {
        // Before Create, or after Dispose, candidates are silently dropped. A native failure is
        // logged rather than thrown.
        if (_pcHandle < 0) return;

        var result = DataChannelInterop.RtcAddRemoteCandidate(_pcHandle, candidate, mid);
        if (result < 0)
            _logger.LogWarning("rtcAddRemoteCandidate failed: {Result}", result);
    }

    /// <summary>
    /// Wait for ICE gathering to complete, then return local SDP.
    /// </summary>
    public async Task<string> WaitForLocalDescriptionAsync(TimeSpan timeout)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // OnGatheringStateChange when that method completes the source.
        _gatheringComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // If gathering already completed
        if (_gatheringState == RtcGatheringState.Complete)
        {
            // Covers a gathering that completed before this call, since OnGatheringStateChange
            // would have found no source to complete.
            _gatheringComplete.TrySetResult(true);
        }

        using var cts = new System.Threading.CancellationTokenSource(timeout);
        // On timeout the source is canceled, so the await below throws TaskCanceledException
        // instead of returning a partial SDP.
        await using var _ = cts.Token.Register(() => _gatheringComplete.TrySetCanceled());

        await _gatheringComplete.Task;
        return GetLocalDescription();
    }

    /// <summary>
    /// Get the current local description (SDP answer).
    /// </summary>
    public unsafe string GetLocalDescription()
    {
        if (_pcHandle < 0)
            throw new InvalidOperationException("PeerConnection not created");

        // The first call passes a null buffer and size 0 as a size query; a non-positive answer
        // means no description is available yet.
        var size = DataChannelInterop.RtcGetLocalDescription(_pcHandle, null, 0);
        if (size <= 0)
            throw new InvalidOperationException($"rtcGetLocalDescription size query failed: {size}");

        // The buffer is sized by the query, then filled by the second call and read as a
        // null-terminated UTF-8 string.
        var buffer = stackalloc byte[size];
        var result = DataChannelInterop.RtcGetLocalDescription(_pcHandle, buffer, size);
        if (result < 0)
            throw new InvalidOperationException($"rtcGetLocalDescription failed: {result}");

        return Marshal.PtrToStringUTF8((IntPtr)buffer) ?? "";
    }

    /// <summary>
    /// Send an encoded H.264 video frame to the browser via RTP.
    /// The frame must be in Annex B format (with start codes).
    /// </summary>
    public unsafe void SendVideoFrame(ReadOnlySpan<byte> data, uint rtpTimestamp)
    {
        // Frames are dropped until OnTrackOpen marks the video track open. The warning is logged
        // once and only while the connection state is Connected, so drops during setup stay quiet.
        if (_videoTrackHandle < 0 || !_videoTrackOpen)
        {
            if (!_loggedTrackNotOpen && _state == RtcState.Connected)
            {
                _loggedTrackNotOpen = true;
                _logger.LogWarning("SendVideoFrame skipped for {SessionId}: trackHandle={Handle}, trackOpen={Open}, state={State}",
                    _sessionId, _videoTrackHandle, _videoTrackOpen, _state);
            }
            return;
        }

        if (!_loggedFirstSend)
        {
            _loggedFirstSend = true;
            _logger.LogInformation("First video frame sent for {SessionId} ({Len} bytes)", _sessionId, data.Length);
        }

        // Set RTP timestamp (90kHz for H.264)
        DataChannelInterop.RtcSetTrackRtpTimestamp(_videoTrackHandle, rtpTimestamp);

        // Pinning keeps the span's memory fixed for the native call; an empty span pins to a null
        // pointer with length 0.
        fixed (byte* ptr = data)
        {
            DataChannelInterop.RtcSendMessage(_videoTrackHandle, ptr, data.Length);
        }
    }

    /// <summary>
    /// Send audio data (Opus RTP payload) to the browser.
    /// </summary>
    public unsafe void SendAudioFrame(ReadOnlySpan<byte> data, uint rtpTimestamp)
    {
        // Same gate as video, but without logging: audio is discarded until the audio track is
        // open.
        if (_audioTrackHandle < 0 || !_audioTrackOpen)
            return;

        DataChannelInterop.RtcSetTrackRtpTimestamp(_audioTrackHandle, rtpTimestamp);

        fixed (byte* ptr = data)
        {
            DataChannelInterop.RtcSendMessage(_audioTrackHandle, ptr, data.Length);
        }
    }

    /// <summary>
    /// Lets callers check whether a track handle from the dispatcher belongs to this connection.
    /// </summary>
    public bool OwnsTrack(int trackHandle) =>
        trackHandle == _videoTrackHandle || trackHandle == _audioTrackHandle;

    /// <summary>
    /// Query the remote address of the peer connection.
    /// </summary>
    public unsafe void TryResolveRemoteAddress()
    {
        if (_pcHandle < 0) return;
        // A 256-byte stack buffer receives the address; RemoteAddress is updated only when the
        // call reports a positive length and otherwise keeps its previous value.
        var buffer = stackalloc byte[256];
        if (DataChannelInterop.RtcGetRemoteAddress(_pcHandle, buffer, 256) > 0)
            RemoteAddress = Marshal.PtrToStringUTF8((IntPtr)buffer);
    }

    // --- Callback forwarding (called by DataChannelCallbacks static dispatcher) ---

    internal void OnLocalDescription(string sdp, string type)
    {
        _logger.LogDebug("Local description for {SessionId}: type={Type}", _sessionId, type);
    }

    internal void OnLocalCandidate(string candidate, string mid)
    {
        _logger.LogTrace("Local candidate for {SessionId}: {Candidate}", _sessionId, candidate);
    }

    /// <summary>
    /// The state is stored and, on Connected, the remote address resolved before StateChanged
    /// fires, so handlers already see the new State and RemoteAddress.
    /// </summary>
    internal void OnStateChange(RtcState state)
    {
        _state = state;
        _logger.LogDebug("PeerConnection {SessionId} state: {State}", _sessionId, state);

        if (state == RtcState.Connected)
        {
            TryResolveRemoteAddress();
        }

        StateChanged?.Invoke(state);
    }

    internal void OnIceStateChange(RtcIceState state)
    {
        _logger.LogDebug("PeerConnection {SessionId} ICE state: {State}", _sessionId, state);
    }

    internal void OnGatheringStateChange(RtcGatheringState state)
    {
        // Storing the state before completing the source lets WaitForLocalDescriptionAsync also
        // notice completion if it starts later.
        _gatheringState = state;
        _logger.LogDebug("PeerConnection {SessionId} gathering: {State}", _sessionId, state);

        if (state == RtcGatheringState.Complete)
        {
            // The null-conditional covers callbacks that arrive before any wait has created a
            // source.
            _gatheringComplete?.TrySetResult(true);
        }
    }

    internal void OnTrackOpen(int trackHandle)
    {
        if (trackHandle == _videoTrackHandle)
        {
            _videoTrackOpen = true;
            _logger.LogInformation("Video track opened for {SessionId}", _sessionId);
            // Opening the video track raises KeyFrameRequested, the same event a PLI raises, so
            // subscribers are asked for a keyframe as soon as sending can start.
            KeyFrameRequested?.Invoke();
        }
        else if (trackHandle == _audioTrackHandle)
        {
            _audioTrackOpen = true;
            _logger.LogInformation("Audio track opened for {SessionId}", _sessionId);
        }
    }

    internal void OnTrackClosed(int trackHandle)
    {
        if (trackHandle == _videoTrackHandle)
        {
            _videoTrackOpen = false;
            _logger.LogInformation("Video track closed for {SessionId}", _sessionId);
        }
        else if (trackHandle == _audioTrackHandle)
        {
            _audioTrackOpen = false;
            _logger.LogInformation("Audio track closed for {SessionId}", _sessionId);
        }
    }

    /// <summary>
    /// The track handle is not checked; any PLI reported for this connection raises
    /// KeyFrameRequested.
    /// </summary>
    internal void OnPliReceived(int trackHandle)
    {
        _logger.LogDebug("PLI received for {SessionId}", _sessionId);
        KeyFrameRequested?.Invoke();
    }

    /// <summary>
    /// The bitrate is passed through unchanged in bits per second, and the track handle is not
    /// checked.
    /// </summary>
    internal void OnRembReceived(int trackHandle, uint bitrate)
    {
        _logger.LogDebug("REMB received for {SessionId}: {Bitrate} bps", _sessionId, bitrate);
        BitrateRequested?.Invoke(bitrate);
    }

    // --- Disposal ---

    public void Dispose()
    {
        // The flag makes repeated Dispose calls no-ops.
        if (_disposed) return;
        _disposed = true;

        if (_pcHandle >= 0)
        {
            // The dispatcher mapping added in Create is removed before the native connection is
            // closed.
            DataChannelCallbacks.Unregister(_pcHandle);

            // Close and delete are each wrapped separately, so a failure in close still lets
            // delete run; both failures are only logged.
            try
            {
                DataChannelInterop.RtcClosePeerConnection(_pcHandle);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error closing peer connection {SessionId}", _sessionId);
            }

            try
            {
                DataChannelInterop.RtcDeletePeerConnection(_pcHandle);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deleting peer connection {SessionId}", _sessionId);
            }

            _logger.LogDebug("PeerConnection {SessionId} disposed", _sessionId);
        }

        // All three handles are reset even if Create never succeeded, so later send, candidate and
        // track calls see the -1 "not created" value.
        _pcHandle = -1;
        _videoTrackHandle = -1;
        _audioTrackHandle = -1;
    }
}
