/*
 * Streams the screen to WHEP viewers over WebRTC through libdatachannel. An offer creates a peer
 * connection with H.264 and optional Opus tracks, keyed by a random session ID. The peer is
 * registered in `_peers` only once its answer exists. `StartStreamingAsync` builds a
 * capture-and-encode pipeline whose encoded samples are stamped by the shared `_rtpClock` and
 * fanned out to every registered peer on per-kind chained tasks. `DestroyPipelineAsync` clears the
 * clock first, which tells sample handlers to drop data during teardown. `StartServerAsync`
 * initializes the native runtime; `StopServerAsync` tears down the pipeline and every peer before
 * cleaning the runtime up.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services.AudioEncoding;
using CyreMex.Avalonia.Services.VideoEncoding;
using CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

namespace CyreMex.Avalonia.Services.WebRTC;

public class LibDataChannelService : IWebRTCService, IWebRTCSignaling, IAsyncDisposable, IDisposable
{
    private readonly ICaptureService _captureService;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<LibDataChannelService> _logger;
    /// <summary>
    /// Optional; when null, `TryStartAudioPipelineAsync` returns at once and sessions stream video
    /// only.
    /// </summary>
    private readonly IAudioCaptureService? _audioCaptureService;

    // Pipeline components
    private EncodedVideoSource? _videoSource;
    private IVideoEncoder? _encoder;
    private EncodedAudioSource? _audioSource;
    private IAudioEncoder? _audioEncoder;
    /// <summary>
    /// Created per streaming session and set to null by `DestroyPipelineAsync`; both sample
    /// handlers read it once and drop the sample when it is null.
    /// </summary>
    private RtpClock? _rtpClock;
    private System.Threading.Timer? _statsTimer;

    // State
    private volatile bool _isStreaming;
    /// <summary>
    /// Set by `StartServerAsync` and cleared by `StopServerAsync`, so native runtime init and
    /// cleanup each happen once per start/stop cycle.
    /// </summary>
    private volatile bool _isRunning;
    private CaptureSource? _currentSource;
    /// <summary>
    /// Counts bytes queued, not bytes confirmed sent: each frame adds its size times the peer count
    /// at arrival time. It is updated with `Interlocked` because encoder callbacks and stats reads
    /// run on different threads.
    /// </summary>
    private long _totalBytesSent;
    // The last queued fan-out of each kind; the next one runs after it
    private Task _videoSend = Task.CompletedTask;
    private Task _audioSend = Task.CompletedTask;
    
    // WHEP peer connections
    private readonly ConcurrentDictionary<string, LibDataChannel.PeerConnectionContext> _peers = new();
    // Event handlers
    public event EventHandler<ClientConnectedEventArgs>? ClientConnected;
    public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnected;
    private EventHandler<StreamingErrorEventArgs>? _streamingError;
    public event EventHandler<StreamingErrorEventArgs>? StreamingError
    {
        add => _streamingError += value;
        remove => _streamingError -= value;
    }
    public event EventHandler<StreamingStatsEventArgs>? StatsUpdated;

    // IWebRTCService properties
    public bool IsRunning => _isRunning;
    public string ServerUrl { get; set; } = "";
    public bool IsStreaming => _isStreaming;
    /// <summary>
    /// Counts only peers that produced an answer, including ones not yet in the Connected state.
    /// </summary>
    public int ConnectedClients => _peers.Count;
    
    /// <summary>
    /// A new object on each read; the codec is always H.264, and the hardware flag is false when no
    /// encoder exists.
    /// </summary>
    public CodecInfo? SelectedCodec => new()
    {
        Name = "H264",
        Type = CodecType.H264,
        IsHardwareAccelerated = _encoder?.IsHardwareAccelerated ?? false,
        Priority = 1,
        Description = "H.264 via libdatachannel"
    };

    /// <summary>
    /// Null unless streaming and the encoder reports it is initialized.
    /// </summary>
    public string? ActiveEncoderDescription => _isStreaming && _encoder is { IsInitialized: true }
        ? _encoder.Description
        : null;

    public bool IsGpuZeroCopyActive => _videoSource?.IsGpuEncoding == true;

    // Cached SPS/PPS for prepending to IDR frames
    private byte[]? _cachedSps;
    private byte[]? _cachedPps;

    public LibDataChannelService(
        ICaptureService captureService,
        IConfigurationService configurationService,
        ILogger<LibDataChannelService> logger,
        IAudioCaptureService? audioCaptureService = null)
    {
        _captureService = captureService;
        _configurationService = configurationService;
        _logger = logger;
        _audioCaptureService = audioCaptureService;
    }

    private WebRTCConfiguration GetWebRTCConfig()
    {
        // A missing WebRTC section falls back to default settings rather than failing the offer.
        return _configurationService.Configuration.WebRTC ?? new WebRTCConfiguration();
    }

    // --- IWebRTCService implementation ---

    public Task<int> StartServerAsync(int preferredPort = 0)
    {
        // A repeated call returns at once without reinitializing the native runtime or logger.
        if (_isRunning)
            return Task.FromResult(0);

        LibDataChannelRuntime.Initialize(_logger);
        DataChannelCallbacks.SetLogger(_logger);

        _isRunning = true;

        _logger.LogInformation("libdatachannel WebRTC service started");
        return Task.FromResult(0);
    }

    public async Task StopServerAsync()
    {
        // Cleared first so `IsStreaming` reads false during teardown. Unlike `StopStreamingAsync`,
        // the pipeline is destroyed even when not streaming.
        _isStreaming = false;
        await DestroyPipelineAsync();

        // Disconnect all peers
        foreach (var (id, peer) in _peers)
        {
            peer.Dispose();
            _peers.TryRemove(id, out _);
        }

        if (_isRunning)
        {
            // Runs only after every peer is disposed, so native connections close before the
            // library is cleaned up.
            LibDataChannelRuntime.Cleanup();
            _isRunning = false;
            _logger.LogInformation("libdatachannel WebRTC service stopped");
        }
    }

    public async Task StartStreamingAsync(CaptureSource source)
    {
        try
        {
            if (_isStreaming)
                await StopStreamingAsync();

            // Runs even when not streaming, so leftover components are released before new ones
            // are created.
            await DestroyPipelineAsync();

            _currentSource = source;
            var streamingConfig = _configurationService.Configuration.Streaming;

            var encoderFactory = new VideoEncoderFactory(null);
            // Peers are negotiated and fed H.264 tracks only, so Streaming.DefaultCodec does not
            // choose the codec here.
            var requestedCodec = VideoCodec.H264;
            _encoder = await encoderFactory.CreateEncoderAsync(new EncoderRequirements
            {
                Codec = requestedCodec,
                PreferHardwareAcceleration = streamingConfig.EnableHardwareAcceleration
            });

            // Fallback order: the "media-foundation" encoder is tried on Windows only, and its
            // exceptions are swallowed; then "ffmpeg". If that also yields null, the throw below
            // aborts the start.
            if (_encoder == null)
            {
                _logger.LogWarning("No encoder for {Codec}, trying fallbacks", requestedCodec);
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    try { _encoder = await encoderFactory.CreateEncoderAsync("media-foundation"); } catch { /* next fallback */ }
                }
                _encoder ??= await encoderFactory.CreateEncoderAsync("ffmpeg");
            }

            if (_encoder == null) throw new InvalidOperationException("No video encoder available.");

            _logger.LogInformation("Using encoder {Name} for codec {Codec}", _encoder.Name, requestedCodec);

            // Create encoded video source (captures + encodes)
            _videoSource = new EncodedVideoSource(_captureService, _encoder, streamingConfig, null);
            _videoSource.SetCaptureSource(source);

            // Created before the handler is hooked, so samples arriving as soon as video starts
            // find a clock instead of being dropped.
            _rtpClock = new RtpClock();

            // Hook encoded sample handler
            _videoSource.OnEncodedSample += OnEncodedVideoSample;

            // Start video pipeline
            try
            {
                await _videoSource.StartVideo();
            }
            catch (InvalidOperationException) when (_encoder.IsHardwareAccelerated)
            {
                _logger.LogWarning("Hardware encoder {Name} failed, falling back to software FFmpeg", _encoder.Name);
                // Unhooked before closing so late samples from the failed source are not sent.
                _videoSource.OnEncodedSample -= OnEncodedVideoSample;
                await _videoSource.CloseVideo();
                _encoder.Dispose();
                _encoder = await encoderFactory.CreateEncoderAsync("ffmpeg")
                    ?? throw new InvalidOperationException("No video encoder available after hardware fallback.");
                _videoSource = new EncodedVideoSource(_captureService, _encoder, streamingConfig, null);
                _videoSource.SetCaptureSource(source);
                _videoSource.OnEncodedSample += OnEncodedVideoSample;
                await _videoSource.StartVideo();
            }

            // Optionally start audio
            await TryStartAudioPipelineAsync();

            _rtpClock.Reset();

            // Start stats
            _statsTimer = new System.Threading.Timer(UpdateStatsCallback, null, 1000, 1000);

            // Set last, so any failure above leaves `IsStreaming` false. The catch then releases
            // whatever was built and rethrows.
            _isStreaming = true;
            _logger.LogInformation("Streaming started for source: {Source} (libdatachannel)", source.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start streaming");
            await DestroyPipelineAsync();
            throw;
        }
    }

    public async Task StopStreamingAsync()
    {
        // A no-op when nothing is streaming.
        if (!_isStreaming) return;
        _isStreaming = false;
        await DestroyPipelineAsync();
        _logger.LogInformation("Streaming stopped");
    }

    // --- IWebRTCSignaling implementation ---

    /// <summary>
    /// WHEP: handle an incoming SDP offer, create a peer connection, return SDP answer + session ID.
    /// </summary>
    public async Task<(string sdpAnswer, string sessionId)> HandleOfferAsync(string sdpOffer, string? clientIp)
    {
        var config = GetWebRTCConfig();

        // Only registered peers count; with `MaxViewers` 4 and four sessions, a fifth offer is
        // rejected before any native resource is made.
        if (_peers.Count >= config.MaxViewers)
            throw new InvalidOperationException($"Maximum viewers ({config.MaxViewers}) reached");

        // The "N" format gives 32 hex digits without hyphens; it is both the WHEP session ID and
        // the dictionary key.
        var sessionId = Guid.NewGuid().ToString("N");

        var peer = new LibDataChannel.PeerConnectionContext(sessionId, config.NackBufferSize, _logger);
        try
        {
            // The port bounds are cast to `ushort`, which truncates, so configured values must fit
            // 0–65535.
            peer.Create(config.IceServers, (ushort)config.PortRangeBegin, (ushort)config.PortRangeEnd, config.EnableUdpMux);

            // Parse the offer SDP to extract per-track info (mid, PT)
            var offerInfo = PeerConnectionContext.ParseSdpOffer(sdpOffer);
            _logger.LogDebug("SDP offer: video mid={VideoMid} H264 PT={H264Pt}, audio mid={AudioMid} Opus PT={OpusPt}",
                offerInfo.VideoMid, offerInfo.H264PayloadType, offerInfo.AudioMid, offerInfo.OpusPayloadType);

            // Video with H.264 is required; audio is not checked here, so an offer without it
            // still succeeds.
            if (offerInfo.VideoMid == null)
                throw new ArgumentException("No video m-line found in SDP offer");
            if (offerInfo.H264PayloadType < 0)
                throw new ArgumentException("No H264 codec found in SDP offer");

            peer.CreateAndConfigureTracks(offerInfo);

            // Wire keyframe callback
            peer.KeyFrameRequested += () =>
            {
                _logger.LogDebug("KeyFrameRequested for {SessionId}", sessionId);
                _videoSource?.ForceKeyFrame();
            };

            // Wire state change to track client lifecycle
            peer.StateChanged += (state) =>
            {
                try
                {
                    if (state == RtcState.Connected)
                    {
                        _logger.LogInformation("Viewer connected: {SessionId} from {Ip}", sessionId, clientIp);
                        ClientConnected?.Invoke(this, new ClientConnectedEventArgs
                        {
                            Client = new ClientInfo
                            {
                                Id = sessionId,
                                IpAddress = clientIp,
                                ConnectedAt = DateTime.UtcNow,
                                SelectedCodec = CodecType.H264
                            }
                        });

                        // Force keyframe for new viewer
                        _videoSource?.ForceKeyFrame();
                    }
                    else if (state is RtcState.Disconnected or RtcState.Failed or RtcState.Closed)
                    {
                        // `TryRemove` lets only one of this handler, `DisconnectClientAsync` and
                        // `StopServerAsync` claim a session, so `ClientDisconnected` fires at most
                        // once per session.
                        if (_peers.TryRemove(sessionId, out var removed))
                        {
                            _logger.LogInformation("Viewer disconnected: {SessionId} (state={State})", sessionId, state);
                            ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs
                            {
                                ClientId = sessionId,
                                Reason = state.ToString()
                            });
                            // Dispose on background thread — can't dispose from libdatachannel callback
                            _ = Task.Run(() => removed.Dispose());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in state change handler for {SessionId}", sessionId);
                }
            };

            // Applying the offer makes the peer produce its answer; the wait below fails the offer
            // if none arrives within ten seconds.
            peer.SetRemoteDescription(sdpOffer, "offer");

            // Wait for the answer SDP
            var answer = await peer.WaitForLocalDescriptionAsync(TimeSpan.FromSeconds(10));
            
            // Registered only after the answer exists. On any failure above, the catch disposes
            // the peer, which was never in the dictionary.
            _peers[sessionId] = peer;

            _logger.LogInformation("WHEP session created: {SessionId} for {Ip}", sessionId, clientIp);
            _logger.LogDebug("SDP answer for {SessionId} ({Len} chars):\n{Sdp}", sessionId, answer.Length, answer);
            return (answer, sessionId);
        }
        catch
        {
            peer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// WHEP: disconnect a peer by session ID (triggered by HTTP DELETE).
    /// </summary>
    public Task DisconnectClientAsync(string sessionId)
    {
        // Idempotent: an unknown or already-removed session ID does nothing and raises no event.
        if (_peers.TryRemove(sessionId, out var peer))
        {
            _logger.LogInformation("WHEP session torn down: {SessionId}", sessionId);
            ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs
            {
                ClientId = sessionId,
                Reason = "Client requested disconnect"
            });
            peer.Dispose();
        }
        return Task.CompletedTask;
    }

    // --- Video sample handler ---

    private void OnEncodedVideoSample(byte[] data, bool isKeyFrame)
    {
        // Cache SPS/PPS from IDR frames
        if (isKeyFrame)
            CacheSpsAndPps(data);

        // A null clock means the pipeline is being torn down; it is read once, as teardown may
        // clear the field at any time.
        var clock = _rtpClock;
        // SPS/PPS caching above runs even with no viewers, so the parameters are current when the
        // first peer joins.
        if (_peers.IsEmpty || clock == null)
            return;

        // Prepend SPS/PPS before IDR frames
        var frameData = isKeyFrame ? EnsureSpsAndPps(data) : data;

        // Stamped on arrival, before queuing, so delay in the send chain does not shift the
        // timestamp.
        var timestamp = clock.GetTimestamp(RtpConstants.H264ClockRate);

        // For example, a 10,000-byte frame with three peers adds 30,000.
        Interlocked.Add(ref _totalBytesSent, frameData.Length * _peers.Count);

        // Fan-out to all connected peers, after the previous frame's, so frames reach a peer in order
        _videoSend = _videoSend.ContinueWith(_ =>
        {
            var span = frameData.AsSpan();
            foreach (var peer in _peers.Values)
            {
                try
                {
                    peer.SendVideoFrame(span, timestamp);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Error sending video to {SessionId}: {Message}", peer.SessionId, ex.Message);
                }
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Scans Annex B data for 00 00 00 01 or 00 00 01 start codes and reads the NAL type from the
    /// low five bits of the header byte. Type 7 is SPS and type 8 is PPS; each match is copied from
    /// its start code up to the next start code or the end of data. A later match overwrites an
    /// earlier one. Start codes in the last four bytes are not scanned.
    /// </summary>
    private void CacheSpsAndPps(byte[] data)
    {
        var i = 0;
        while (i < data.Length - 4)
        {
            int nalStart = -1;
            int nalHeaderPos = -1;

            if (data[i] == 0 && data[i + 1] == 0)
            {
                if (data[i + 2] == 0 && data[i + 3] == 1 && i + 4 < data.Length)
                { nalStart = i; nalHeaderPos = i + 4; i += 4; }
                else if (data[i + 2] == 1 && i + 3 < data.Length)
                { nalStart = i; nalHeaderPos = i + 3; i += 3; }
                else { i++; continue; }
            }
            else { i++; continue; }

            var nalType = data[nalHeaderPos] & 0x1F;
            if (nalType is 7 or 8) // SPS or PPS
            {
                // Find NAL end
                int nalEnd = data.Length;
                // `nalEnd` is set to the first zero of the next start code, so a following 4-byte
                // code is excluded as well as a 3-byte one.
                for (var j = nalHeaderPos + 1; j < data.Length - 3; j++)
                {
                    if (data[j] == 0 && data[j + 1] == 0)
                    {
                        if (data[j + 2] == 1 || (data[j + 2] == 0 && j + 3 < data.Length && data[j + 3] == 1))
                        { nalEnd = j; break; }
                    }
                }

                var nalData = new byte[nalEnd - nalStart];
                Array.Copy(data, nalStart, nalData, 0, nalData.Length);

                if (nalType == 7)
                {
                    _cachedSps = nalData;
                    _logger.LogDebug("Cached SPS ({Len} bytes)", nalData.Length);
                }
                else
                {
                    _cachedPps = nalData;
                    _logger.LogDebug("Cached PPS ({Len} bytes)", nalData.Length);
                }
            }
        }
    }

    /// <summary>
    /// Returns the input array unchanged unless both parameters are cached and the frame has an IDR
    /// (type 5) but no SPS. Then it builds SPS, PPS, frame in that order; e.g. a 20-byte SPS,
    /// 8-byte PPS and 5,000-byte frame give 5,028 bytes.
    /// </summary>
    private byte[] EnsureSpsAndPps(byte[] data)
    {
        if (_cachedSps == null || _cachedPps == null)
            return data;

        // Single scan to check if frame already has SPS (7) or IDR (5)
        var hasIdr = false;
        var hasSps = false;
        ScanNalTypes(data, ref hasIdr, ref hasSps);

        // Only IDR without SPS — prepend SPS/PPS
        if (hasIdr && !hasSps)
        {
            var newData = new byte[_cachedSps.Length + _cachedPps.Length + data.Length];
            _cachedSps.CopyTo(newData, 0);
            _cachedPps.CopyTo(newData, _cachedSps.Length);
            data.CopyTo(newData, _cachedSps.Length + _cachedPps.Length);
            _logger.LogDebug("Prepended SPS/PPS to IDR frame ({SpsLen}+{PpsLen}+{DataLen} bytes)",
                _cachedSps.Length, _cachedPps.Length, data.Length);
            return newData;
        }
        return data;
    }

    /// <summary>Checks for IDR (5) and SPS (7) in a single pass. Early-exits when both found.</summary>
    private static void ScanNalTypes(byte[] data, ref bool hasIdr, ref bool hasSps)
    {
        // Uses the same start-code detection as `CacheSpsAndPps`. The flags are only ever set to
        // true, so the caller must pass them in as false.
        for (var i = 0; i < data.Length - 4; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0) continue;

            int nalType;
            if (data[i + 2] == 0 && data[i + 3] == 1 && i + 4 < data.Length)
            { nalType = data[i + 4] & 0x1F; i += 4; }
            else if (data[i + 2] == 1 && i + 3 < data.Length)
            { nalType = data[i + 3] & 0x1F; i += 3; }
            else continue;

            if (nalType == 5) hasIdr = true;
            else if (nalType == 7) hasSps = true;
            if (hasIdr && hasSps) return;
        }
    }

    // --- Audio ---

    private void OnEncodedAudioSample(byte[] data, bool isKeyFrame)
    {
        // Audio uses its own chain, so audio packets never queue behind video sends.
        var clock = _rtpClock;
        if (_peers.IsEmpty || clock == null) return;

        // Timestamp at the Opus clock rate (48kHz)
        var timestamp = clock.GetTimestamp(48000);

        _audioSend = _audioSend.ContinueWith(_ =>
        {
            var span = data.AsSpan();
            foreach (var peer in _peers.Values)
            {
                try
                {
                    peer.SendAudioFrame(span, timestamp);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Error sending audio to {SessionId}: {Message}", peer.SessionId, ex.Message);
                }
            }
        }, TaskScheduler.Default);
    }

    // --- Pipeline lifecycle ---

    private async Task TryStartAudioPipelineAsync()
    {
        // On any failure the partial audio components are closed and nulled, leaving
        // `DestroyPipelineAsync` nothing to release and the caller running video only.
        if (_audioCaptureService == null) return;

        var audioConfig = _configurationService.Configuration.Audio;
        if (!audioConfig.Enabled)
        {
            _logger.LogInformation("Audio streaming disabled by configuration");
            return;
        }

        try
        {
            // Opus audio for WHEP viewers
            _audioEncoder = new OpusAudioEncoder(null);
            _audioSource = new EncodedAudioSource(_audioCaptureService, _audioEncoder, audioConfig, null);
            
            _audioSource.OnEncodedAudioSample += OnEncodedAudioSample;

            await _audioSource.StartAudio();
            _logger.LogInformation("Audio pipeline started (Opus via libdatachannel)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start audio pipeline, continuing with video only");
            if (_audioSource != null) { try { await _audioSource.CloseAudio(); } catch { /* ignore */ } _audioSource = null; }
            if (_audioEncoder != null) { try { _audioEncoder.Dispose(); } catch { /* ignore */ } _audioEncoder = null; }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: each component is released only if present and then nulled, and
    /// each step swallows errors so later components are still released. The clock is nulled before
    /// sources close, so samples raised during close are dropped. The video handler is unhooked
    /// before its source closes.
    /// </summary>
    private async Task DestroyPipelineAsync()
    {
        // Dispose timer first — stops the callback from firing during teardown
        try { _statsTimer?.Dispose(); } catch { /* ignore */ }
        _statsTimer = null;

        _rtpClock = null;
        _cachedSps = null;
        _cachedPps = null;

        if (_audioSource != null)
        {
            try { await _audioSource.CloseAudio(); } catch { /* ignore */ }
            _audioSource = null;
        }
        if (_audioEncoder != null)
        {
            try { _audioEncoder.Dispose(); } catch { /* ignore */ }
            _audioEncoder = null;
        }

        if (_videoSource != null)
        {
            _videoSource.OnEncodedSample -= OnEncodedVideoSample;
            try { await _videoSource.CloseVideo(); } catch { /* ignore */ }
            _videoSource = null;
        }
        if (_encoder != null)
        {
            try { _encoder.Dispose(); } catch { /* ignore */ }
            _encoder = null;
        }
        _currentSource = null;
    }

    // --- Stats ---

    public Task<StreamingStats> GetStatsAsync()
    {
        if (_videoSource != null)
        {
            try
            {
                // Captured and encoded frames both take the encoder's encoded count; the counts
                // are cast to `int`.
                var encoderStats = _videoSource.GetEncoderStats();
                var stats = new StreamingStats
                {
                    FramesCaptured = (int)encoderStats.EncodedFrames,
                    FramesEncoded = (int)encoderStats.EncodedFrames,
                    FramesDropped = (int)encoderStats.DroppedFrames,
                    AverageEncodeTime = encoderStats.AverageEncodeTime.TotalMilliseconds,
                    Bitrate = encoderStats.Bitrate,
                    FrameRate = encoderStats.FrameRate,
                    CpuUsage = encoderStats.CpuUsage,
                    MemoryUsage = GC.GetTotalMemory(false),
                    BytesSent = Interlocked.Read(ref _totalBytesSent),
                    CodecName = _videoSource.EncoderName
                };

                foreach (var (id, _) in _peers)
                    stats.ClientStats[id] = new ClientStats { Bandwidth = 0, PacketLoss = 0, Latency = 0 };

                return Task.FromResult(stats);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to get stats: {Message}", ex.Message);
            }
        }

        // Used when no pipeline exists or reading encoder stats failed. For example, a
        // `DefaultBitrate` of 5 reports 5,000,000.
        return Task.FromResult(new StreamingStats
        {
            Bitrate = _configurationService.Configuration.Streaming.DefaultBitrate * 1_000_000
        });
    }

    private void UpdateStatsCallback(object? state)
    {
        // Offloaded to the thread pool so the timer thread does not wait on the stats work; errors
        // are logged at debug level only.
        _ = Task.Run(async () =>
        {
            try
            {
                var stats = await GetStatsAsync();
                StatsUpdated?.Invoke(this, new StreamingStatsEventArgs { Stats = stats });
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Error updating stats: {Message}", ex.Message);
            }
        });
    }

    // --- Disposal ---

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous shutdown completes.
        StopServerAsync().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await StopServerAsync();
    }
}
