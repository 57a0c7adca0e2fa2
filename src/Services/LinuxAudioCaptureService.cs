/*
 * Captures audio on Linux through the PulseAudio native API and lists capture sources by running
 * the pactl command and parsing its text output. StartCaptureAsync starts a background thread that
 * creates a mainloop, a context and a recording stream, then keeps iterating the mainloop. During
 * each iteration, the read callback copies every chunk of samples into a managed array and raises
 * it as a frame. StopCaptureAsync clears the capture flag, quits the mainloop under the shared
 * lock and joins the thread, whose finally block frees the native handles under that same lock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Services.AudioEncoding;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Uses _isCapturing, _lock, _logger and the frame event from the base class. The native handles
/// below are created and used on the capture thread, and StopCaptureAsync reaches the mainloop only
/// under _lock.
/// </summary>
public class LinuxAudioCaptureService : AudioCaptureServiceBase
{
    // PulseAudio native interop
    private IntPtr _paMainLoop;
    private IntPtr _paContext;
    private IntPtr _paStream;
    private Thread? _captureThread;
    private AudioCaptureSettings? _settings;
    /// <summary>
    /// Kept in a field so the managed delegate stays reachable while PulseAudio holds its function
    /// pointer; a delegate held only in a local could be garbage collected while the stream still
    /// calls it.
    /// </summary>
    private pa_stream_request_cb? _readCallbackDelegate;

    private const int PA_CONTEXT_NOFLAGS = 0;
    /// <summary>
    /// Context states from pa_context_get_state. The connect loop waits for READY and gives up on
    /// FAILED or TERMINATED.
    /// </summary>
    private const int PA_CONTEXT_READY = 4;
    private const int PA_CONTEXT_FAILED = 5;
    private const int PA_CONTEXT_TERMINATED = 6;
    /// <summary>
    /// The capture loop continues only while the stream is in one of these two states.
    /// </summary>
    private const int PA_STREAM_CREATING = 1;
    private const int PA_STREAM_READY = 2;
    /// <summary>
    /// Recording flag that lets the server size its buffering to the fragsize requested in
    /// pa_buffer_attr.
    /// </summary>
    private const int PA_STREAM_ADJUST_LATENCY = 0x2000;

    // PulseAudio structures
    private struct pa_sample_spec
    {
        public pa_sample_format format;
        public uint rate;
        public byte channels;
    }

    /// <summary>
    /// Field order matches PulseAudio's native struct. The whole struct is passed by ref to
    /// pa_stream_connect_record, so reordering fields would misplace values.
    /// </summary>
    private struct pa_buffer_attr
    {
        public uint maxlength;
        public uint tlength;
        public uint prebuf;
        public uint minreq;
        public uint fragsize;
    }

    /// <summary>
    /// The numbers, not the declaration order, must match PulseAudio's sample format constants.
    /// </summary>
    private enum pa_sample_format
    {
        PA_SAMPLE_S16LE = 3,
        PA_SAMPLE_S32LE = 7,
        PA_SAMPLE_FLOAT32LE = 5,
    }

    /// <summary>
    /// nbytes is a native size_t, so it is marshalled as a pointer-sized IntPtr.
    /// </summary>
    private delegate void pa_stream_request_cb(IntPtr stream, IntPtr nbytes, IntPtr userdata);

    /// <summary>
    /// "pulse" is resolved through the runtime's platform naming to the libpulse shared library.
    /// </summary>
    [DllImport("pulse", EntryPoint = "pa_mainloop_new")]
    private static extern IntPtr pa_mainloop_new();

    [DllImport("pulse", EntryPoint = "pa_mainloop_free")]
    private static extern void pa_mainloop_free(IntPtr m);

    [DllImport("pulse", EntryPoint = "pa_mainloop_get_api")]
    private static extern IntPtr pa_mainloop_get_api(IntPtr m);

    /// <summary>
    /// A block value of 1 waits for the next event. StopCaptureAsync's pa_mainloop_quit is what
    /// wakes a blocked call.
    /// </summary>
    [DllImport("pulse", EntryPoint = "pa_mainloop_iterate")]
    private static extern int pa_mainloop_iterate(IntPtr m, int block, IntPtr retval);

    [DllImport("pulse", EntryPoint = "pa_mainloop_quit")]
    private static extern void pa_mainloop_quit(IntPtr m, int retval);

    [DllImport("pulse", EntryPoint = "pa_context_new")]
    private static extern IntPtr pa_context_new(IntPtr mainloop_api, [MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport("pulse", EntryPoint = "pa_context_unref")]
    private static extern void pa_context_unref(IntPtr c);

    [DllImport("pulse", EntryPoint = "pa_context_connect")]
    private static extern int pa_context_connect(IntPtr c, [MarshalAs(UnmanagedType.LPStr)] string? server, int flags, IntPtr api);

    [DllImport("pulse", EntryPoint = "pa_context_disconnect")]
    private static extern void pa_context_disconnect(IntPtr c);

    [DllImport("pulse", EntryPoint = "pa_context_get_state")]
    private static extern int pa_context_get_state(IntPtr c);

    [DllImport("pulse", EntryPoint = "pa_stream_new")]
    private static extern IntPtr pa_stream_new(IntPtr c, [MarshalAs(UnmanagedType.LPStr)] string name, ref pa_sample_spec spec, IntPtr map);

    [DllImport("pulse", EntryPoint = "pa_stream_unref")]
    private static extern void pa_stream_unref(IntPtr s);

    [DllImport("pulse", EntryPoint = "pa_stream_connect_record")]
    private static extern int pa_stream_connect_record(IntPtr s, [MarshalAs(UnmanagedType.LPStr)] string? dev, ref pa_buffer_attr attr, int flags);

    [DllImport("pulse", EntryPoint = "pa_stream_disconnect")]
    private static extern int pa_stream_disconnect(IntPtr s);

    [DllImport("pulse", EntryPoint = "pa_stream_set_read_callback")]
    private static extern void pa_stream_set_read_callback(IntPtr s, pa_stream_request_cb cb, IntPtr userdata);

    /// <summary>
    /// The returned pointer refers to the server's buffer and stays valid only until
    /// pa_stream_drop.
    /// </summary>
    [DllImport("pulse", EntryPoint = "pa_stream_peek")]
    private static extern int pa_stream_peek(IntPtr s, out IntPtr data, out IntPtr nbytes);

    [DllImport("pulse", EntryPoint = "pa_stream_drop")]
    private static extern int pa_stream_drop(IntPtr s);

    [DllImport("pulse", EntryPoint = "pa_stream_get_state")]
    private static extern int pa_stream_get_state(IntPtr s);

    /// <summary>
    /// The logger is optional; every log call uses ?. so a null logger just silences output.
    /// </summary>
    public LinuxAudioCaptureService(ILogger<LinuxAudioCaptureService>? logger = null)
        : base(logger)
    {
    }

    /// <summary>
    /// Runs pactl synchronously on a thread-pool thread. A non-zero exit code returns an empty
    /// list, and an exception returns whatever had been collected, so the two default entries
    /// appear only after parsing completed.
    /// </summary>
    public override async Task<IEnumerable<AudioDevice>> GetAudioDevicesAsync()
    {
        return await Task.Run(() =>
        {
            var devices = new List<AudioDevice>();
            try
            {
                // Use pactl to list sources
                var psi = new ProcessStartInfo
                {
                    FileName = "pactl",
                    Arguments = "list sources",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var process = new Process { StartInfo = psi };
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    _logger?.LogWarning("pactl command failed with exit code {ExitCode}", process.ExitCode);
                    return devices;
                }

                // Parse pactl output
                var lines = output.Split('\n');
                // Each pactl source block gives Name: before Description:, so the id from the most
                // recent Name: line is paired with the next Description:.
                string? currentId = null;
                string? currentName = null;

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("Name:"))
                    {
                        // Substring(5) strips the "Name:" prefix, and Substring(12) below strips
                        // "Description:". For example, "Name: src.a" yields "src.a".
                        currentId = trimmed.Substring(5).Trim();
                    }
                    else if (trimmed.StartsWith("Description:"))
                    {
                        currentName = trimmed.Substring(12).Trim();
                        if (!string.IsNullOrEmpty(currentId) && !string.IsNullOrEmpty(currentName))
                        {
                            // Sources whose id contains "monitor" record what is being played out,
                            // so they are offered as loopback devices.
                            var type = currentId.Contains("monitor") ? AudioDeviceType.Loopback : AudioDeviceType.Input;
                            devices.Add(new AudioDevice
                            {
                                Id = currentId,
                                Name = currentName,
                                Type = type,
                                IsDefault = currentId.Contains("@DEFAULT_"),
                            });
                        }
                    }
                }

                // Add default option
                devices.Insert(0, new AudioDevice
                {
                    Id = "@DEFAULT_SOURCE@",
                    Name = "Default Input Device",
                    Type = AudioDeviceType.Input,
                    IsDefault = true,
                });

                // Inserted at index 1, right after the default input, so the list always starts
                // with the two default entries, followed by the parsed sources.
                devices.Insert(1, new AudioDevice
                {
                    Id = "@DEFAULT_MONITOR@",
                    Name = "Default System Audio (Loopback)",
                    Type = AudioDeviceType.Loopback,
                    IsDefault = true,
                });
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to enumerate audio devices");
            }

            return devices;
        });
    }

    /// <summary>
    /// Returns as soon as the thread starts, not when the stream is ready. Connection failures are
    /// only logged, and the thread then resets _isCapturing. A call made while capturing is
    /// ignored.
    /// </summary>
    public override async Task StartCaptureAsync(AudioDevice device, AudioCaptureSettings settings)
    {
        if (_isCapturing)
            return;

        _settings = settings;
        // Set before the thread starts because the connect and capture loops on that thread exit
        // as soon as they see false.
        _isCapturing = true;

        _captureThread = new Thread(() => CaptureThreadProc(device, settings))
        {
            Name = "AudioCapture",
            IsBackground = true,
        };
        _captureThread.Start();

        await Task.CompletedTask;
    }

    public override async Task StopCaptureAsync()
    {
        _isCapturing = false;

        // Only the capture thread touches the stream, context and mainloop; quitting the mainloop
        // ends its blocking iterate at once. Under the lock, so CleanupResources cannot free the
        // mainloop meanwhile.
        lock (_lock)
        {
            if (_paMainLoop != IntPtr.Zero)
                pa_mainloop_quit(_paMainLoop, 0);
        }

        // Waits for the capture thread to leave its loop and free the stream, context and
        // mainloop, so a new start cannot share them with it.
        _captureThread?.Join();
        _captureThread = null;

        await Task.CompletedTask;
    }

    /// <summary>
    /// Steps must run in order: mainloop, context, connect and wait for ready, then stream, read
    /// callback, record connect, and the iterate loop. Every return path goes through the finally
    /// block.
    /// </summary>
    private void CaptureThreadProc(AudioDevice device, AudioCaptureSettings settings)
    {
        try
        {
            // Handles are kept in fields rather than locals so that CleanupResources and
            // StopCaptureAsync can reach them.
            _paMainLoop = pa_mainloop_new();
            if (_paMainLoop == IntPtr.Zero)
            {
                _logger?.LogError("Failed to create PulseAudio mainloop");
                return;
            }

            var mainLoopApi = pa_mainloop_get_api(_paMainLoop);
            _paContext = pa_context_new(mainLoopApi, "CyreMex");
            if (_paContext == IntPtr.Zero)
            {
                _logger?.LogError("Failed to create PulseAudio context");
                return;
            }

            // A null server selects the default PulseAudio server. Connecting is asynchronous, so
            // success here only means the attempt began, hence the state loop below.
            if (pa_context_connect(_paContext, null, PA_CONTEXT_NOFLAGS, IntPtr.Zero) < 0)
            {
                _logger?.LogError("Failed to connect to PulseAudio");
                return;
            }

            // Wait for context to be ready
            int contextState;
            while ((contextState = pa_context_get_state(_paContext)) != PA_CONTEXT_READY)
            {
                if (!_isCapturing)
                    return;
                // A refused or dropped connection leaves the context failed or terminated for good.
                if (contextState is PA_CONTEXT_FAILED or PA_CONTEXT_TERMINATED)
                {
                    _logger?.LogError("Failed to connect to PulseAudio");
                    return;
                }
                // Blocks until the next event, which may advance the context state. A stop request
                // ends the wait through pa_mainloop_quit.
                pa_mainloop_iterate(_paMainLoop, 1, IntPtr.Zero);
            }

            // Create stream
            var spec = new pa_sample_spec
            {
                format = GetPulseAudioFormat(settings.Format),
                rate = (uint)settings.SampleRate,
                channels = (byte)settings.Channels,
            };

            // Channels is cast to byte, so a channel count above 255 would wrap.
            _paStream = pa_stream_new(_paContext, "CyreMex Audio", ref spec, IntPtr.Zero);
            if (_paStream == IntPtr.Zero)
            {
                _logger?.LogError("Failed to create PulseAudio stream");
                return;
            }

            _readCallbackDelegate = StreamReadCallback;
            // The callback runs on this thread from inside pa_mainloop_iterate, never concurrently
            // with the loop below.
            pa_stream_set_read_callback(_paStream, _readCallbackDelegate, IntPtr.Zero);

            // Connect stream for recording
            var bufferAttr = new pa_buffer_attr
            {
                maxlength = uint.MaxValue,
                tlength = uint.MaxValue,
                prebuf = uint.MaxValue,
                minreq = uint.MaxValue,
                fragsize = (uint)(settings.BufferSize * settings.Channels * GetBytesPerSample(settings.Format)),
            };

            // Only "@DEFAULT_SOURCE@" maps to null, which is the server's default source. Every
            // other id, including "@DEFAULT_MONITOR@", is passed to the server by name.
            string? sourceName = device.Id == "@DEFAULT_SOURCE@" ? null : device.Id;
            // In bufferAttr, uint.MaxValue lets the server choose that field, so only fragsize is
            // requested. For example, 1024 frames × 2 channels × 4 bytes per sample gives 8192
            // bytes.
            if (pa_stream_connect_record(_paStream, sourceName, ref bufferAttr, PA_STREAM_ADJUST_LATENCY) < 0)
            {
                _logger?.LogError("Failed to connect PulseAudio recording stream");
                return;
            }

            // Capture loop: the stream is still CREATING right after connecting, so the mainloop
            // runs until stop or until the stream leaves CREATING/READY (failed or terminated).
            while (_isCapturing && pa_stream_get_state(_paStream) is PA_STREAM_CREATING or PA_STREAM_READY)
            {
                pa_mainloop_iterate(_paMainLoop, 1, IntPtr.Zero);
            }

            // Reaching here with _isCapturing still true means the stream itself left
            // CREATING/READY, not that a stop was requested.
            if (_isCapturing)
                _logger?.LogError("PulseAudio recording stream from {Source} failed", device.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Audio capture error");
        }
        finally
        {
            // Runs on every exit path, including each early return after a failed native call, so
            // partly created handles are still freed; a failed capture then lets a new start run.
            CleanupResources();
            _isCapturing = false;
        }
    }

    /// <summary>
    /// Called once per mainloop iteration that has data. Each call reads one chunk with peek,
    /// copies it, drops it, and then raises a frame built from the settings captured at start.
    /// </summary>
    private void StreamReadCallback(IntPtr stream, IntPtr nbytes, IntPtr userdata)
    {
        // Skips data that arrives after a stop request, while the mainloop is still winding down.
        if (!_isCapturing || _settings == null)
            return;

        try
        {
            int result = pa_stream_peek(stream, out var data, out var length);
            if (result < 0)
            {
                _logger?.LogWarning("Failed to peek PulseAudio stream data");
                return;
            }

            // With no samples to copy, the chunk is dropped without raising a frame.
            if (data == IntPtr.Zero || length == IntPtr.Zero)
            {
                pa_stream_drop(stream);
                return;
            }

            int lengthBytes = length.ToInt32();
            var dataBuffer = new byte[lengthBytes];
            // The copy has to happen before pa_stream_drop, since the native pointer is invalid
            // after it.
            Marshal.Copy(data, dataBuffer, 0, lengthBytes);

            pa_stream_drop(stream);

            int bytesPerSample = GetBytesPerSample(_settings.Format);
            // Samples counts frames per channel: for example, 8192 bytes ÷ (4 bytes × 2 channels)
            // = 1024.
            int samples = lengthBytes / (bytesPerSample * _settings.Channels);

            var frame = new RawAudioFrame
            {
                Data = dataBuffer,
                Samples = samples,
                SampleRate = _settings.SampleRate,
                Channels = _settings.Channels,
                Format = _settings.Format,
                TimestampUs = CreateTimestampUs(),
            };

            // Raised on the capture thread, so handlers run there and delay the next mainloop
            // iteration.
            RaiseAudioFrameCaptured(frame);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error in audio callback");
        }
    }

    /// <summary>
    /// Frees the handles in dependency order: stream, then context, then mainloop. Zeroing each
    /// field makes a repeated call a no-op. The lock keeps StopCaptureAsync from quitting a
    /// mainloop that is being freed.
    /// </summary>
    protected override void CleanupResources()
    {
        lock (_lock)
        {
            if (_paStream != IntPtr.Zero)
            {
                pa_stream_disconnect(_paStream);
                pa_stream_unref(_paStream);
                _paStream = IntPtr.Zero;
            }

            if (_paContext != IntPtr.Zero)
            {
                pa_context_disconnect(_paContext);
                pa_context_unref(_paContext);
                _paContext = IntPtr.Zero;
            }

            if (_paMainLoop != IntPtr.Zero)
            {
                pa_mainloop_free(_paMainLoop);
                _paMainLoop = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Any format not listed falls back to 32-bit float.
    /// </summary>
    private pa_sample_format GetPulseAudioFormat(AudioSampleFormat format)
    {
        return format switch
        {
            AudioSampleFormat.S16 => pa_sample_format.PA_SAMPLE_S16LE,
            AudioSampleFormat.S32 => pa_sample_format.PA_SAMPLE_S32LE,
            AudioSampleFormat.F32 => pa_sample_format.PA_SAMPLE_FLOAT32LE,
            _ => pa_sample_format.PA_SAMPLE_FLOAT32LE,
        };
    }
}
