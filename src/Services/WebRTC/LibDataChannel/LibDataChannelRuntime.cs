using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// Process-wide libdatachannel setup: routes the native log into an ILogger and releases the
/// library's resources on shutdown. Initialize may be called repeatedly; a later call only swaps
/// the logger until Cleanup runs.
/// </summary>
internal static unsafe class LibDataChannelRuntime
{
    private static readonly object _sync = new();
    private static volatile ILogger? _logger;
    private static bool _initialized;

    /// <summary>
    /// Installs the native log callback at the most verbose level the logger has enabled. Throws
    /// DllNotFoundException when libdatachannel cannot be loaded.
    /// </summary>
    public static void Initialize(ILogger logger)
    {
        lock (_sync)
        {
            _logger = logger;
            if (_initialized)
                return;

            DataChannelInterop.RtcInitLogger(ToRtcLevel(logger), &OnLog);
            _initialized = true;
        }
    }

    /// <summary>
    /// Calls rtcCleanup once per Initialize; the next Initialize installs the log callback again.
    /// </summary>
    public static void Cleanup()
    {
        lock (_sync)
        {
            if (!_initialized)
                return;

            DataChannelInterop.RtcCleanup();
            _initialized = false;
        }
    }

    private static RtcLogLevel ToRtcLevel(ILogger logger) =>
        logger.IsEnabled(LogLevel.Trace) ? RtcLogLevel.Verbose
        : logger.IsEnabled(LogLevel.Debug) ? RtcLogLevel.Debug
        : logger.IsEnabled(LogLevel.Information) ? RtcLogLevel.Info
        : logger.IsEnabled(LogLevel.Warning) ? RtcLogLevel.Warning
        : logger.IsEnabled(LogLevel.Error) ? RtcLogLevel.Error
        : logger.IsEnabled(LogLevel.Critical) ? RtcLogLevel.Fatal
        : RtcLogLevel.None;

    /// <summary>
    /// Runs on native threads, so it must never throw back into native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnLog(RtcLogLevel level, byte* message)
    {
        try
        {
            var logLevel = level switch
            {
                RtcLogLevel.Fatal => LogLevel.Critical,
                RtcLogLevel.Error => LogLevel.Error,
                RtcLogLevel.Warning => LogLevel.Warning,
                RtcLogLevel.Info => LogLevel.Information,
                RtcLogLevel.Debug => LogLevel.Debug,
                _ => LogLevel.Trace,
            };
            _logger?.Log(logLevel, "libdatachannel: {Message}", Marshal.PtrToStringUTF8((nint)message));
        }
        catch
        {
            // Logging failures are dropped; an exception here would crash the process.
        }
    }
}
