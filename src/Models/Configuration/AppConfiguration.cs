/*
 * Gathers the application's settings into one root object, with a nested object for each area.
 * Nearly every property has an initializer, so a value that JSON input leaves out keeps its
 * built-in default. Sideload carries JsonIgnore, so System.Text.Json neither writes it nor reads
 * it, and it always keeps the values set in code. Besides plain values, the audio settings derive
 * a channel count and a frame size from other properties.
 */
using System.Text.Json.Serialization;

namespace CyreMex.Avalonia.Models.Configuration;

public class AppConfiguration
{
    public const string ConfigurationKey = "CyreMex";

    /// <summary>
    /// Unlike the other sections, this one has no initializer, so it stays null unless it is
    /// assigned. Code that reads it needs to handle null.
    /// </summary>
    public WebRTCConfiguration WebRTC { get; set; }

    // settings so far
    public ThemeConfiguration Theme { get; set; } = new();
    public StreamingConfiguration Streaming { get; set; } = new();
    public AudioStreamingConfiguration Audio { get; set; } = new();
    public ServerConfiguration Server { get; set; } = new();
    public CaptureConfiguration Capture { get; set; } = new();
    public PerformanceConfiguration Performance { get; set; } = new();
    public NotificationConfiguration Notifications { get; set; } = new();
    public AdvancedConfiguration Advanced { get; set; } = new();
    public AdbConfiguration Adb { get; set; } = new();

    // updated, do not save to appsettings.json to ensure correct bundled apk version is used
    [JsonIgnore]
    public SideloadConfiguration Sideload { get; set; } = new();

    public DisplayPreferencesConfiguration DisplayPreferences { get; set; } = new();

    public LoggingConfiguration Logging { get; set; } = new();
    public UpdateConfiguration Update { get; set; } = new();
}

public class DisplayPreferencesConfiguration
{
    /// <summary>
    /// With no initializer, this starts at the enum's zero value.
    /// </summary>
    public TrackingMode TrackingMode { get; set; }
    public float ScreenScale { get; set; } = 1.0f;
    public float ScreenCurvature { get; set; } = 0.0f;
}

public class ThemeConfiguration
{
    public string DefaultMode { get; set; } = "System";
    public bool EnableAnimations { get; set; } = true;
}

public class StreamingConfiguration
{
    public int DefaultFrameRate { get; set; } = 30;
    public double DefaultBitrate { get; set; } = 4.0; // Mbps
    public string DefaultCodec { get; set; } = "H264";
    public bool EnableHardwareAcceleration { get; set; } = true;
    public string Preset { get; set; } = "Fast";
    public int KeyFrameInterval { get; set; } = 30;
    public int MaxStreamWidth { get; set; } = 1280;
}

public class AudioStreamingConfiguration
{
    public bool Enabled { get; set; } = true;
    public int Bitrate { get; set; } = 64000;
    public string DeviceId { get; set; } = string.Empty;
    public AudioChannelMode ChannelMode { get; set; } = AudioChannelMode.Mono;
    public OpusApplicationMode ApplicationMode { get; set; } = OpusApplicationMode.Audio;

    /// <summary>
    /// Only Stereo gives 2, and every other ChannelMode value gives 1.
    /// </summary>
    public int Channels => ChannelMode == AudioChannelMode.Stereo ? 2 : 1;
    public bool EnableDtx { get; set; } = true;
    public int Complexity { get; set; } = 8;
    public int FrameDurationMs { get; set; } = 20;
    /// <summary>
    /// Gives samples per channel per frame at a fixed 48000 Hz rate. With the default 20 ms this is
    /// 48000 * 20 / 1000 = 960. The multiplication runs before the integer division, so a 1 ms
    /// frame still gives 48 rather than 0.
    /// </summary>
    public int FrameSizeSamples => 48000 * FrameDurationMs / 1000;
    public bool EnableFec { get; set; } = false;

}

public class ServerConfiguration
{
    public int DefaultPort { get; set; } = 8585;
    /// <summary>
    /// DefaultPort starts equal to PortRangeStart, so by default the first port of the range is the
    /// default port.
    /// </summary>
    public int PortRangeStart { get; set; } = 8585;
    public int PortRangeEnd { get; set; } = 9500;
    public bool AutoStart { get; set; } = true;
}

public class CaptureConfiguration
{
    /// <summary>
    /// With no initializer, this starts at the enum's zero value.
    /// </summary>
    public CaptureSourceFilter SourceFilter { get; set; }
    public bool AutoStream { get; set; } = false;
    public int PreviewUpdateIntervalMs { get; set; } = 100;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    public string[] DisplayOrder { get; set; } = [];
}

public class PerformanceConfiguration
{
    public int StatsUpdateIntervalMs { get; set; } = 1000;
}

public class NotificationConfiguration
{
    public int MaxMessageLength { get; set; } = 500;
    /// <summary>
    /// Despite its name, this holds an object with one duration per notification severity.
    /// </summary>
    public NotificationDurationConfiguration DefaultDurationMs { get; set; } = new();
}

public class NotificationDurationConfiguration
{
    public int Success { get; set; } = 3000;
    public int Error { get; set; } = 5000;
    public int Warning { get; set; } = 4000;
    public int Info { get; set; } = 3000;
}

public class AdvancedConfiguration
{
    public string FFmpegPath { get; set; } = string.Empty;

    /// <summary>The GitHub API that FFmpeg's release is looked up at.</summary>
    public string GitHubApiBaseUrl { get; set; } = "https://api.github.com";
}

public class AdbConfiguration
{
    public string BinaryPath { get; set; } = string.Empty;
}

public class SideloadConfiguration
{
    // hardcoded here for now as there is only one app for this sideload purpose
    public string PackageName { get; set; } = "com.cyremex.ar";
    public string ApkFileName { get; set; } = "cyremexar.apk";
    /// <summary>
    /// These two values are fixed in code, because the JsonIgnore on AppConfiguration.Sideload
    /// keeps them from being loaded from JSON.
    /// </summary>
    public int BundledVersionCode { get; set; } = 1;
    public string BundledVersionName { get; set; } = "1.0.0";
}

public class LoggingConfiguration
{
    public string MinimumLevel { get; set; } = "Information";
    /// <summary>
    /// An empty string here is the default.
    /// </summary>
    public string LogDirectory { get; set; } = "";
    public int RetainedFileCountLimit { get; set; } = 7;
}

public class UpdateConfiguration
{
    public string FeedUrl { get; set; } = "https://updates.example/appcast.xml";
    public bool EnableAutoCheck { get; set; } = true;
    public int CheckIntervalHours { get; set; } = 24;
}

public class WebRTCConfiguration
{
    public string Backend { get; set; } = "libdatachannel";
    /// <summary>
    /// Starts with a single STUN URL, and any entries that are supplied replace it as a whole
    /// array.
    /// </summary>
    public string[] IceServers { get; set; } = ["stun:stun.l.google.com:19302"];
    /// <summary>
    /// Begin and end have no initializers, so both are 0 unless they are set.
    /// </summary>
    public int PortRangeBegin { get; set; }
    public int PortRangeEnd { get; set; }
    public int MaxViewers { get; set; } = 10;
    public int NackBufferSize { get; set; } = 128;
    /// <summary>
    /// With no initializer, this is false by default.
    /// </summary>
    public bool EnableUdpMux { get; set; }
}
