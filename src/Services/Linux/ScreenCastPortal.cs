/*
 * Drives the xdg-desktop-portal ScreenCast handshake over the D-Bus session bus and returns what a
 * PipeWire consumer needs. StartScreenCastAsync opens a connection, then runs CreateSession,
 * SelectSources and Start in that order. Each step derives a request object path from the
 * connection's unique name and a fresh handle token, subscribes to the Response signal on that
 * path before sending the call, and waits on a TaskCompletionSource that the signal handler
 * completes. The session handle from CreateSession is state shared by SelectSources, Start,
 * OpenPipeWireRemoteAsync and CloseSessionAsync, so those work only after the session exists.
 * DisposeAsync closes the session, then the connection.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Client for the xdg-desktop-portal ScreenCast interface.
/// Handles D-Bus communication for interactive screen capture session via the portal picker.
/// </summary>
internal sealed class ScreenCastPortal : IAsyncDisposable
{
    /// <summary>
    /// Created by StartScreenCastAsync; null before that and again after DisposeAsync.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// Object path taken from the CreateSession response. It is passed as the session argument to
    /// SelectSources, Start and OpenPipeWireRemote, and is the target path of Close.
    /// </summary>
    private string? _sessionHandle;
    /// <summary>
    /// Unique bus name assigned at connect, such as ":1.123". BuildRequestPath derives every
    /// request path from it.
    /// </summary>
    private string? _senderName;
    private readonly ILogger _logger;

    // Portal D-Bus names
    private const string PortalBusName = "org.freedesktop.portal.Desktop";
    private const string PortalObjectPath = "/org/freedesktop/portal/desktop";
    private const string ScreenCastInterface = "org.freedesktop.portal.ScreenCast";
    private const string RequestInterface = "org.freedesktop.portal.Request";

    // SourceType bitmask: 1=MONITOR, 2=WINDOW
    private const uint SourceTypeMonitor = 1;
    private const uint SourceTypeWindow = 2;

    // CursorMode: 2=EMBEDDED
    private const uint CursorModeEmbedded = 2;

    // PersistMode: 2=PERSIST_UNTIL_REVOKED
    private const uint PersistUntilRevoked = 2;

    /// <summary>
    /// Post-incremented by GetHandleToken, so each portal request from this instance gets a
    /// distinct token and request path. For example, the three start steps use cyremex_0, cyremex_1
    /// and cyremex_2.
    /// </summary>
    private uint _requestCounter;

    public ScreenCastPortal(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Starts a ScreenCast session: creates session, shows user picker, starts streaming.
    /// Returns the PipeWire node ID, stream size and restore token on success.
    /// </summary>
    public async Task<ScreenCastResult> StartScreenCastAsync(string? restoreToken = null, CancellationToken ct = default)
    {
        // 1. Connect to session bus
        _connection = new Connection(Address.Session!);
        // Must complete before UniqueName is read, because the bus assigns the unique name during
        // connection.
        await _connection.ConnectAsync().ConfigureAwait(false);
        _senderName = _connection.UniqueName
            ?? throw new InvalidOperationException("No D-Bus unique name");
        _logger.LogDebug("Connected to D-Bus session bus as {SenderName}", _senderName);

        // 2. CreateSession
        await CreateSessionAsync(ct).ConfigureAwait(false);
        // At this point _sessionHandle is non-null; CreateSessionAsync throws instead of returning
        // without it.
        _logger.LogInformation("Portal session created: {SessionHandle}", _sessionHandle);

        // 3. SelectSources
        await SelectSourcesAsync(restoreToken, ct).ConfigureAwait(false);
        _logger.LogInformation("Sources selected (portal picker will appear on Start)");

        // 4. Start (triggers the picker UI)
        var result = await StartAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("ScreenCast started: node_id={NodeId}, {Width}x{Height}",
            result.PipeWireNodeId, result.Width, result.Height);

        return result;
    }

    /// <summary>
    /// Opens a PipeWire remote file descriptor for frame capture.
    /// </summary>
    public async Task<int> OpenPipeWireRemoteAsync(CancellationToken ct = default)
    {
        // Requires that StartScreenCastAsync has at least created the session; otherwise there is
        // no session path to send.
        if (_connection == null || _sessionHandle == null)
            throw new InvalidOperationException("No active portal session");

        // Build the D-Bus call: OpenPipeWireRemote(session_handle, options) -> fd
        MessageBuffer msg;
        using (var writer = _connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: PortalBusName,
                path: PortalObjectPath,
                @interface: ScreenCastInterface,
                member: "OpenPipeWireRemote",
                signature: "oa{sv}",
                flags: 0);
            writer.WriteObjectPath(_sessionHandle);
            // The empty dictionary fills the a{sv} options part of the signature; no options are
            // requested.
            writer.WriteDictionary(new Dictionary<string, VariantValue>());
            msg = writer.CreateMessage();
        }

        // CallMethodAsync with a reader that extracts the file descriptor
        var handle = await _connection.CallMethodAsync(
            msg,
            static (Message message, object? state) =>
            {
                // The reader runs on the reply message, so the handle is extracted before the
                // message is released.
                var reader = message.GetBodyReader();
                // The reply body is a single file descriptor. ReadHandle takes it out of the reply
                // (a raw read would leave it to be closed with the message).
                return reader.ReadHandle<SafeFileHandle>()
                    ?? throw new InvalidOperationException("OpenPipeWireRemote returned no fd");
            }).ConfigureAwait(false);
        // The raw descriptor number is read before the SafeHandle is invalidated.
        // SetHandleAsInvalid then stops the SafeFileHandle from closing the descriptor when it is
        // disposed or finalized.
        int fd = (int)handle.DangerousGetHandle();
        // The caller owns the fd from here (PipeWire closes it on disconnect).
        handle.SetHandleAsInvalid();

        _logger.LogDebug("Received PipeWire fd: {Fd}", fd);
        return fd;
    }

    /// <summary>
    /// Closes the portal session.
    /// </summary>
    public async Task CloseSessionAsync()
    {
        // Returns without doing anything when no session was created, so DisposeAsync can call it
        // unconditionally.
        if (_connection == null || _sessionHandle == null)
            return;

        try
        {
            MessageBuffer msg;
            using (var writer = _connection.GetMessageWriter())
            {
                // The call is addressed to the session object itself and carries no arguments,
                // which is why the signature is null.
                writer.WriteMethodCallHeader(
                    destination: PortalBusName,
                    path: _sessionHandle,
                    @interface: "org.freedesktop.portal.Session",
                    member: "Close",
                    signature: null,
                    flags: 0);
                msg = writer.CreateMessage();
            }

            await _connection.CallMethodAsync(msg).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so DisposeAsync still goes on to dispose the connection.
            _logger.LogDebug(ex, "Error closing portal session (may already be closed)");
        }
    }

    // -------------------------------------------------------------------------
    // Private: D-Bus method calls
    // -------------------------------------------------------------------------

    private async Task CreateSessionAsync(CancellationToken ct)
    {
        // The token goes into the options as handle_token. The portal names the Request object
        // after it, so the path built next must match the one the Response will be emitted on.
        var handleToken = GetHandleToken();
        var requestPath = BuildRequestPath(handleToken);

        // Subscribe to Response signal before making the call
        var responseTcs = new TaskCompletionSource<Dictionary<string, VariantValue>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Subscribing before sending means a Response emitted right after the call cannot be
        // missed. The using disposes the subscription when the method exits, on success or
        // failure.
        using var signalDisposable = await SubscribeToResponseAsync(requestPath, responseTcs, ct)
            .ConfigureAwait(false);

        // Call CreateSession
        var options = new Dictionary<string, VariantValue>
        {
            ["handle_token"] = handleToken,
            ["session_handle_token"] = "cyremex_session"
        };

        MessageBuffer msg;
        using (var writer = _connection!.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: PortalBusName,
                path: PortalObjectPath,
                @interface: ScreenCastInterface,
                member: "CreateSession",
                signature: "a{sv}",
                flags: 0);
            writer.WriteDictionary(options);
            msg = writer.CreateMessage();
        }

        // The method reply is not read; the results arrive only through the Response signal
        // awaited below.
        await _connection.CallMethodAsync(msg).ConfigureAwait(false);

        // Wait for the Response signal
        var response = await WaitForResponseAsync(responseTcs, TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);

        // Extract session_handle from response
        if (response.TryGetValue("session_handle", out var handleVariant))
        {
            // Stored for every later call in this session.
            _sessionHandle = handleVariant.GetString();
        }
        else
        {
            // Throws rather than continuing with a null handle, which later steps would
            // dereference.
            throw new InvalidOperationException("Portal CreateSession response missing session_handle");
        }
    }

    private async Task SelectSourcesAsync(string? restoreToken, CancellationToken ct)
    {
        var handleToken = GetHandleToken();
        var requestPath = BuildRequestPath(handleToken);

        var responseTcs = new TaskCompletionSource<Dictionary<string, VariantValue>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        using var signalDisposable = await SubscribeToResponseAsync(requestPath, responseTcs, ct)
            .ConfigureAwait(false);

        // The types value is the bitmask 1 | 2 = 3, offering both monitors and windows in the
        // picker.
        var options = new Dictionary<string, VariantValue>
        {
            ["handle_token"] = handleToken,
            ["types"] = SourceTypeMonitor | SourceTypeWindow, // Allow both monitors and windows
            ["cursor_mode"] = CursorModeEmbedded,
            ["persist_mode"] = PersistUntilRevoked,
        };

        // Add restore token if available (skips picker on subsequent runs)
        if (!string.IsNullOrEmpty(restoreToken))
        {
            // The token is added only when it is non-empty; null or "" leaves the option out
            // entirely.
            options["restore_token"] = restoreToken;
        }

        MessageBuffer msg;
        using (var writer = _connection!.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: PortalBusName,
                path: PortalObjectPath,
                @interface: ScreenCastInterface,
                member: "SelectSources",
                signature: "oa{sv}",
                flags: 0);
            writer.WriteObjectPath(_sessionHandle!);
            writer.WriteDictionary(options);
            msg = writer.CreateMessage();
        }

        await _connection.CallMethodAsync(msg).ConfigureAwait(false);

        // The results dictionary is discarded. Only success matters here: a non-zero status
        // surfaces as an exception from the awaited task.
        await WaitForResponseAsync(responseTcs, TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);
    }

    private async Task<ScreenCastResult> StartAsync(CancellationToken ct)
    {
        var handleToken = GetHandleToken();
        var requestPath = BuildRequestPath(handleToken);

        var responseTcs = new TaskCompletionSource<Dictionary<string, VariantValue>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        using var signalDisposable = await SubscribeToResponseAsync(requestPath, responseTcs, ct)
            .ConfigureAwait(false);

        var options = new Dictionary<string, VariantValue>
        {
            ["handle_token"] = handleToken
        };

        MessageBuffer msg;
        using (var writer = _connection!.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: PortalBusName,
                path: PortalObjectPath,
                @interface: ScreenCastInterface,
                member: "Start",
                signature: "osa{sv}",
                flags: 0);
            writer.WriteObjectPath(_sessionHandle!);
            // The empty string goes into the parent_window argument.
            writer.WriteString(""); // parent_window (empty = no parent)
            writer.WriteDictionary(options);
            msg = writer.CreateMessage();
        }

        // Returns once the portal accepts the call, not when the user finishes with the picker.
        await _connection.CallMethodAsync(msg).ConfigureAwait(false);

        // Wait for response — this may take a while because the portal shows a picker UI
        var response = await WaitForResponseAsync(responseTcs, TimeSpan.FromMinutes(5), ct)
            .ConfigureAwait(false);

        // A status 0 Response without streams is treated as a failure.
        if (!response.TryGetValue("streams", out var streamsVariant))
        {
            throw new InvalidOperationException("Portal Start response missing streams");
        }

        // Each element is a (node_id, properties) structure read as a VariantValue.
        var streams = streamsVariant.GetArray<VariantValue>();
        if (streams.Length == 0)
        {
            throw new InvalidOperationException("Portal returned no streams");
        }

        // Each stream is (node_id, properties)
        var stream = streams[0];
        // Only the first stream is used, even if the user selected several sources.
        var nodeId = stream.GetItem(0).GetUInt32();
        int width = 0;
        int height = 0;
        // Width and height stay 0 when the properties dictionary or its size entry is absent.
        // Otherwise size is an (ii) pair: for example, (1920, 1080) gives width 1920 and height
        // 1080.
        if (stream.Count > 1)
        {
            if (stream.GetItem(1).GetDictionary<string, VariantValue>().TryGetValue("size", out var sizeVariant))
            {
                width = sizeVariant.GetItem(0).GetInt32();
                height = sizeVariant.GetItem(1).GetInt32();
            }
        }

        string? newRestoreToken = null;
        // When the portal returns no restore token, the result carries null.
        if (response.TryGetValue("restore_token", out var tokenVariant))
        {
            newRestoreToken = tokenVariant.GetString();
        }

        return new ScreenCastResult(nodeId, width, height, newRestoreToken);
    }

    /// <summary>
    /// Adds a match rule for the Request's Response signal on requestPath and completes tcs from
    /// it. A status of 0 gives the results dictionary, 1 gives OperationCanceledException, and any
    /// other status, such as 2, gives InvalidOperationException. TrySet* means a later signal or
    /// error after the first completion is ignored. Disposing the returned object removes the
    /// match.
    /// </summary>
    private async ValueTask<IDisposable> SubscribeToResponseAsync(
        string requestPath,
        TaskCompletionSource<Dictionary<string, VariantValue>> tcs,
        CancellationToken ct)
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = PortalBusName,
            Interface = RequestInterface,
            Member = "Response",
            Path = requestPath
        };

        // Use AddMatchAsync with a reader that extracts (uint, Dictionary) from the Response signal body.
        // For error responses (non-zero status), the dictionary is empty.
        return await _connection!.AddMatchAsync(
            rule,
            static (Message message, object? state) =>
            {
                var reader = message.GetBodyReader();
                var status = reader.ReadUInt32();
                Dictionary<string, VariantValue>? results = null;
                // The results are read only for status 0, so results is null for every other
                // status.
                if (status == 0)
                {
                    results = reader.ReadDictionaryOfStringToVariantValue();
                }
                return (status, results);
            },
            (ex, value, rs, hs) =>
            {
                // A reader or connection failure faults the waiting task instead of leaving it to
                // time out.
                if (ex != null)
                {
                    tcs.TrySetException(ex);
                    return;
                }

                if (value.status == 0 && value.results != null)
                {
                    tcs.TrySetResult(value.results);
                }
                else if (value.status == 1)
                {
                    // Callers recognise the user's refusal by this exception type;
                    // WaylandPipeWireCaptureService catches OperationCanceledException separately
                    // from other errors.
                    tcs.TrySetException(new OperationCanceledException("User cancelled the portal picker"));
                }
                else
                {
                    tcs.TrySetException(new InvalidOperationException($"Portal returned error code {value.status}"));
                }
            },
            ObserverFlags.None,
            null,
            null,
            true).ConfigureAwait(false);
    }

    /// <summary>
    /// Races the response task against an infinite delay that a linked token cancels, either when
    /// the timeout elapses or when ct is cancelled. With a 30 s timeout and no response, the delay
    /// ends at 30 s and "Portal did not respond within 30s" is thrown. Start passes 5 minutes, so
    /// its message reads 300s.
    /// </summary>
    private static async Task<Dictionary<string, VariantValue>> WaitForResponseAsync(
        TaskCompletionSource<Dictionary<string, VariantValue>> tcs,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        var completed = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token))
            .ConfigureAwait(false);

        if (completed != tcs.Task)
        {
            // Distinguishes cancellation by the caller, which throws OperationCanceledException,
            // from the timer firing, which falls through to TimeoutException.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"Portal did not respond within {timeout.TotalSeconds}s");
        }

        // Awaiting the already-completed task returns its dictionary or rethrows its exception,
        // such as the cancellation for status 1.
        return await tcs.Task.ConfigureAwait(false);
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private string BuildRequestPath(string handleToken)
    {
        // Path format: /org/freedesktop/portal/desktop/request/SENDER/TOKEN
        // Sender unique name format is ":1.123" → strip the leading ":" and replace "." → "1_123"
        var sanitized = _senderName!.TrimStart(':').Replace('.', '_');
        // For example, sender ":1.123" and token "cyremex_0" give
        // /org/freedesktop/portal/desktop/request/1_123/cyremex_0.
        return $"/org/freedesktop/portal/desktop/request/{sanitized}/{handleToken}";
    }

    /// <summary>
    /// Post-increment: the first token is cyremex_0, the next cyremex_1.
    /// </summary>
    private string GetHandleToken() => $"cyremex_{_requestCounter++}";

    /// <summary>
    /// The session is closed first because the Close message travels over _connection, which is
    /// disposed next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseSessionAsync().ConfigureAwait(false);

        if (_connection != null)
        {
            _connection.Dispose();
            _connection = null;
        }
    }

    // -------------------------------------------------------------------------
    // Response record
    // -------------------------------------------------------------------------

    public record ScreenCastResult(uint PipeWireNodeId, int Width, int Height, string? RestoreToken);
}
