/*
 * Declares the contract for a streaming service: start and stop a server, start and stop streaming
 * a capture source, and read state, codec and statistics. It also holds the data classes passed
 * through that contract. Progress and failures reach callers through four events, each carrying
 * one of the event-argument classes below, while GetStatsAsync returns a StreamingStats on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.WebRTC
{
    public interface IWebRTCService
    {
        /// <summary>
        /// When the argument is omitted, preferredPort is 0; what the returned int holds is decided
        /// by each implementation.
        /// </summary>
        Task<int> StartServerAsync(int preferredPort = 0);
        Task StopServerAsync();
        bool IsRunning { get; }
        string ServerUrl { get; }

        Task StartStreamingAsync(CaptureSource source);
        Task StopStreamingAsync();
        bool IsStreaming { get; }
        int ConnectedClients { get; }

        CodecInfo SelectedCodec { get; }
        Task<StreamingStats> GetStatsAsync();

        event EventHandler<ClientConnectedEventArgs> ClientConnected;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
        event EventHandler<StreamingStatsEventArgs> StatsUpdated;
        event EventHandler<StreamingErrorEventArgs> StreamingError;

        /// <summary>
        /// User-facing description of the encoder that is currently in use.
        /// Defaults to null.
        /// </summary>
        string? ActiveEncoderDescription => null;

        /// <summary>
        /// True when the producer is currently on the GPU zero-copy path.
        /// Defaults to false for backends that don't support zero-copy.
        /// </summary>
        bool IsGpuZeroCopyActive => false;
    }

    /// <summary>
    /// Name, Type, IsHardwareAccelerated and Priority are required, so every object initializer
    /// must set them; Description may be left unset.
    /// </summary>
    public class CodecInfo
    {
        public required string Name { get; set; }
        public required CodecType Type { get; set; }
        public required bool IsHardwareAccelerated { get; set; }
        public required int Priority { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Id, IpAddress and ConnectedAt must be set at creation, while the codec and link figures can
    /// be filled in later.
    /// </summary>
    public class ClientInfo
    {
        public required string Id { get; set; }
        public required string IpAddress { get; set; }
        public required DateTime ConnectedAt { get; set; }
        public CodecType? SelectedCodec { get; set; }
        public double Bandwidth { get; set; }
        public double PacketLoss { get; set; }
    }

    public class StreamingStats
    {
        public int FramesCaptured { get; set; }
        public int FramesEncoded { get; set; }
        public int FramesDropped { get; set; }
        public double AverageEncodeTime { get; set; }
        public double Bitrate { get; set; }
        public double FrameRate { get; set; }
        public double CpuUsage { get; set; }
        public long MemoryUsage { get; set; }
        public long BytesSent { get; set; }
        public string CodecName { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null, so per-client entries can be added
        /// directly.
        /// </summary>
        public Dictionary<string, ClientStats> ClientStats { get; set; } = new();
    }

    public class ClientStats
    {
        public double Bandwidth { get; set; }
        public double PacketLoss { get; set; }
        public double Latency { get; set; }
        public int FramesReceived { get; set; }
    }

    public class ClientConnectedEventArgs : EventArgs
    {
        public required ClientInfo Client { get; set; }
    }

    /// <summary>
    /// ClientId and Reason are both required, so a disconnect is never raised without them.
    /// </summary>
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public required string ClientId { get; set; }
        public required string Reason { get; set; }
    }

    public class StreamingStatsEventArgs : EventArgs
    {
        public required StreamingStats Stats { get; set; }
    }

    public class StreamingErrorEventArgs : EventArgs
    {
        public required string Error { get; set; }
        /// <summary>
        /// Not required, so it may be null when only the Error text is reported.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
