/*
 * Checks platform interop that can run on a Linux host without a compositor, a Mac or Windows.
 * Session detection and the XWayland test go through the nested Session class. It sets
 * XDG_SESSION_TYPE, WAYLAND_DISPLAY and DISPLAY for one call and puts the saved values back on
 * Dispose. Because those variables are process-wide, the class sits in the X11 collection, so
 * xUnit never runs it at the same time as the other tests there. SPA pods are compared byte for
 * byte with fixed hex, and native struct layouts and COM vtable slots are read back through
 * Marshal and reflection. The firewall test drives the real nft command through the Nft helper and
 * deletes the table afterwards only if it did not exist before.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Linux;
using CyreMex.Avalonia.Services.macOS;
using CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static CyreMex.Avalonia.Services.Linux.LinuxSessionDetector.LinuxSessionType;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// The platform paths as far as they run without a compositor, a Mac or Windows: the session
/// decision, XWayland windows, the PipeWire/SPA formats and layouts, the macOS block descriptor,
/// the Media Foundation vtables and the nftables firewall. In the X11 collection because it changes
/// DISPLAY in this process.
/// </summary>
[Collection("X11")]
public sealed class PlatformTests
{
    [Fact]
    public void SessionTypeComesFromXdgSessionTypeThenWaylandDisplayThenDisplay()
    {
        // Precedence read off these rows: an XDG_SESSION_TYPE of wayland or x11 decides even
        // against WAYLAND_DISPLAY. Any other value, such as tty, falls through to WAYLAND_DISPLAY,
        // then to DISPLAY, and with none set the result is Unknown. XWayland counts as available
        // only in the first row, a Wayland session that also has DISPLAY. A Wayland session
        // without DISPLAY and an X11 session with it both report false.
        Assert.Equal((Wayland, true), Detect("wayland", null, ":99"));
        Assert.Equal((X11, false), Detect("x11", "wayland-0", ":99"));
        Assert.Equal((Wayland, false), Detect("tty", "wayland-0", null));
        Assert.Equal((X11, false), Detect(null, null, ":99"));
        Assert.Equal((Unknown, false), Detect(null, null, null));
    }

    [Fact]
    public async Task XWaylandWindowsBesideThePickerAreCapturedThroughX11()
    {
        // The window is created on the real X display before the session variables are switched,
        // so it already exists when the Wayland service lists sources.
        var display = X11CaptureTests.XOpenDisplay(null);
        var window = X11CaptureTests.ShowWindow(display, "cyremex-xwayland-window", 40, 40, 160, 90, 0x00FF00);
        // Claims a Wayland session while keeping the current DISPLAY, which is the combination the
        // detector treats as XWayland available; the using puts the variables back at the end of
        // the method.
        using var session = new Session("wayland", "wayland-0", Environment.GetEnvironmentVariable("DISPLAY"));
        // The Wayland service also receives an X11 LinuxCaptureService, and the X11 window created
        // above must appear among its sources and deliver frames.
        var wayland = new WaylandPipeWireCaptureService(NullLogger<WaylandPipeWireCaptureService>.Instance,
            new LinuxCaptureService(NullLogger<LinuxCaptureService>.Instance));
        try
        {
            var sources = (await wayland.GetCaptureSourcesAsync(false)).ToList();
            // The portal picker entry must come first, with the X11 windows listed after it.
            Assert.Equal("portal_picker", sources[0].Id);
            // Assert.Single fails if the window name matches no source or several, so a window
            // listed twice would also fail here.
            await wayland.StartCaptureAsync(Assert.Single(sources, s => s.Name == "cyremex-xwayland-window"));

            var frame = await X11CaptureTests.NextFrameAsync(wayland);
            // The window colour 0x00FF00 has blue 0 and green 255, which are the first two bytes
            // of the first pixel in BGRA order; the frame size must match the 160×90 window.
            Assert.Equal((160, 90, (byte)0, (byte)255), (frame.Width, frame.Height, frame.Data[0], frame.Data[1]));
            // Besides the frame awaited through NextFrameAsync, a direct CaptureFrameAsync call
            // must also return one.
            Assert.NotNull(await wayland.CaptureFrameAsync());
        }
        finally
        {
            // The service is disposed before the window and display are released, and this sits in
            // finally so the X resources are freed even when an assertion fails.
            await wayland.DisposeAsync();
            X11CaptureTests.XDestroyWindow(display, window);
            X11CaptureTests.XCloseDisplay(display);
        }
        // Disposal alone, with no StopCaptureAsync call, must leave the service not capturing.
        Assert.False(wayland.IsCapturing);
    }

    // Bytes from SPA 0.3.65's own builder (spa_pod_builder_add) for the same EnumFormat and Buffers
    // objects, and Format objects that spa_pod_filter + spa_pod_fixate made from them and a
    // screen-cast producer's EnumFormat (BGRA 2560x1440 with modifiers; BGRx 1280x720 without).
    private const string EnumDmaBuf = "f00000000f000000030004000300000001000000000000000400000003000000020000000000000002000000000000000400000003000000010000000000000001000200000000001c000000130000000300000000000000040000000300000008000000080000000c00000000000000020002000800000008000000050000000000000000000000030002000000000028000000130000000100000000000000080000000a000000800700003804000001000000010000000020000000200000040002000000000028000000130000000100000000000000080000000b0000001e000000010000000000000001000000f000000001000000";
    private const string EnumMemory = "d80000000f000000030004000300000001000000000000000400000003000000020000000000000002000000000000000400000003000000010000000000000001000200000000001c000000130000000300000000000000040000000300000008000000080000000c00000000000000030002000000000028000000130000000100000000000000080000000a000000800700003804000001000000010000000020000000200000040002000000000028000000130000000100000000000000080000000b0000001e000000010000000000000001000000f000000001000000";
    private const string BuffersMemory = "200000000f0000000400040005000000060000000000000004000000040000000600000000000000";
    private const string FormatDmaBuf = "480100000f0000000300040003000000010000000000000014000000130000000000000000000000040000000300000002000000000000000200000000000000140000001300000000000000000000000400000003000000010000000000000001000200000000001400000013000000000000000000000004000000030000000c00000000000000020002000800000020000000130000000000000000000000080000000500000000000000000000000000000000000000030002000000000020000000130000000000000000000000080000000a000000000a0000a0050000000a0000a0050000040002000000000020000000130000000000000000000000080000000b00000000000000010000000000000001000000050002000000000028000000130000000000000000000000080000000b0000003c0000000100000001000000010000003c00000001000000";
    private const string FormatMemory = "180100000f0000000300040003000000010000000000000014000000130000000000000000000000040000000300000002000000000000000200000000000000140000001300000000000000000000000400000003000000010000000000000001000200000000001400000013000000000000000000000004000000030000000800000000000000030002000000000020000000130000000000000000000000080000000a00000000050000d002000000050000d0020000040002000000000020000000130000000000000000000000080000000b00000000000000010000000000000001000000050002000000000028000000130000000000000000000000080000000b0000003c0000000100000001000000010000003c00000001000000";

    [Fact]
    public void SpaPodsMatchWhatSpasBuilderWritesAndNegotiatedFormatsParse()
    {
        // EnumFormat and Buffers must reproduce the reference bytes exactly, so any change in key
        // order, alignment or padding breaks the equality.
        Assert.Equal(Convert.FromHexString(EnumDmaBuf), PipeWireStreamConsumer.EnumFormat(dmaBuf: true));
        Assert.Equal(Convert.FromHexString(EnumMemory), PipeWireStreamConsumer.EnumFormat(dmaBuf: false));
        // The argument 1 << 1 | 1 << 2 is the mask with bits 1 and 2 set, value 6.
        Assert.Equal(Convert.FromHexString(BuffersMemory), PipeWireStreamConsumer.Buffers(1 << 1 | 1 << 2));

        // ParseFormat returns the format, width, height and a flag that is true for the DMA-BUF
        // negotiation and false for the memory one.
        Assert.Equal((SpaVideoFormat.BGRA, 2560, 1440, true), PipeWireStreamConsumer.ParseFormat(Convert.FromHexString(FormatDmaBuf)));
        Assert.Equal((SpaVideoFormat.BGRx, 1280, 720, false), PipeWireStreamConsumer.ParseFormat(Convert.FromHexString(FormatMemory)));
    }

    [Fact]
    public unsafe void DmaBufBuffersAreMappedIntoMemoryFrames()
    {
        // PipeWire leaves a DMA-BUF unmapped (Data zero); a file stands in for its fd. Map offset 4
        // and chunk offset 4 put the picture at byte 8.
        var path = Path.GetTempFileName();
        // Twelve bytes: eight filler bytes that must be skipped, then the four expected pixel
        // bytes at index 8.
        File.WriteAllBytes(path, [9, 9, 9, 9, 9, 9, 9, 9, 1, 2, 3, 4]);
        using var file = File.OpenHandle(path);
        // MaxSize 8 is what remains of the 12-byte file after the map offset of 4. Data is left at
        // zero, the unmapped case, so the bytes can only come from reading the fd.
        var data = new SpaData { Type = SpaDataType.DmaBuf, Fd = file.DangerousGetHandle(), MapOffset = 4, MaxSize = 8 };
        // CopyPixels may return null and its array may be longer than four bytes, so the result is
        // null-forgiven and only its first four bytes are compared.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, PipeWireStreamConsumer.CopyPixels(&data, 4, 4)![..4]);
        File.Delete(path);
    }

    [Fact]
    public void SpaAndStreamStructsMatchTheCLayout()
    {
        // sizeof / offsetof from spa/buffer/buffer.h and pipewire/stream.h (0.3.65, x86-64)
        Assert.Equal((24, 4, 16), (Marshal.SizeOf<SpaBuffer>(), Offset<SpaBuffer>("NDatas"), Offset<SpaBuffer>("Datas")));
        // Marshal.SizeOf and Marshal.OffsetOf report the marshalled layout, so adding, reordering
        // or resizing a field in these C# structs changes a value here.
        Assert.Equal((40, 8, 16, 20, 24, 32), (Marshal.SizeOf<SpaData>(), Offset<SpaData>("Fd"), Offset<SpaData>("MapOffset"),
            Offset<SpaData>("MaxSize"), Offset<SpaData>("Data"), Offset<SpaData>("Chunk")));
        Assert.Equal((16, 8), (Marshal.SizeOf<SpaChunk>(), Offset<SpaChunk>("Stride")));
        Assert.Equal((96, 16, 40, 64), (Marshal.SizeOf<PipeWireInterop.PwStreamEvents>(), Offset<PipeWireInterop.PwStreamEvents>("StateChanged"),
            Offset<PipeWireInterop.PwStreamEvents>("ParamChanged"), Offset<PipeWireInterop.PwStreamEvents>("Process")));
        // DontReconnect must be bit 7, value 128.
        Assert.Equal(1u << 7, (uint)PwStreamFlags.DontReconnect);
    }

    /// <summary>
    /// On 64-bit, reserved and size take eight bytes each, so Signature must start at 16 and Layout
    /// at 24, making 32 bytes in all.
    /// </summary>
    [Fact]
    public void MacOSBlockDescriptorHoldsTheSignatureItsFlagsClaim()
    {
        // CreateBlock sets BLOCK_HAS_SIGNATURE, so the runtime reads Block_descriptor_3 (signature,
        // layout) right after reserved and size (libclosure's Block_private.h, 64-bit).
        Assert.Equal((32, 16, 24), (Marshal.SizeOf<ObjCInterop.BlockDescriptor>(),
            Offset<ObjCInterop.BlockDescriptor>("Signature"), Offset<ObjCInterop.BlockDescriptor>("Layout")));
    }

    /// <summary>
    /// Each entry lists pairs of method name and expected vtable slot, separated by spaces; slots
    /// count from the start of the vtable, so the first interface-specific method is slot 3.
    /// </summary>
    [Fact]
    public void MediaFoundationMethodsSitInTheHeadersVtableSlots()
    {
        // The slots the encoder calls, counted in mfobjects.h, mftransform.h and strmif.h (IUnknown is 0-2).
        var slots = new Dictionary<Type, string>
        {
            [typeof(IMFTransform)] = "GetOutputStreamInfo 7 GetAttributes 8 SetInputType 15 SetOutputType 16 ProcessMessage 23 ProcessInput 24 ProcessOutput 25",
            [typeof(IMFAttributes)] = "SetUINT32 21",
            [typeof(IMFMediaType)] = "SetUINT32 21 SetUINT64 22 SetGUID 24",
            [typeof(IMFSample)] = "GetUINT32 7 SetUINT32 21 SetSampleTime 36 SetSampleDuration 38 ConvertToContiguousBuffer 41 AddBuffer 42",
            [typeof(IMFMediaBuffer)] = "Lock 3 Unlock 4 GetCurrentLength 5 SetCurrentLength 6",
            [typeof(IMFActivate)] = "GetAllocatedString 13 ActivateObject 33",
            [typeof(IMFDXGIDeviceManager)] = "ResetDevice 7",
            [typeof(ICodecAPI)] = "SetValue 9",
        };
        foreach (var (type, expected) in slots)
        {
            // Sorting by metadata token recovers the order in which the methods are declared, and
            // GetMethods on an interface leaves out inherited interface methods. The slot is
            // therefore 3 plus the method's index in that order, so IMFMediaType and IMFSample
            // must redeclare the attribute methods ahead of their own for SetUINT32 to reach slot
            // 21.
            var declared = type.GetMethods().OrderBy(m => m.MetadataToken).Select(m => m.Name).ToList();
            // Chunk(2) turns the space-separated list into name and slot pairs. Both sides of the
            // comparison carry the type and method name, so a failure names the wrong slot. A
            // method that is not declared gets IndexOf -1 and so slot 2, which no expected slot
            // here equals.
            foreach (var pair in expected.Split(' ').Chunk(2))
                Assert.Equal($"{type.Name}.{pair[0]} {pair[1]}", $"{type.Name}.{pair[0]} {3 + declared.IndexOf(pair[0])}");
        }
    }

    [Fact]
    public void FirewallRulesAreAppliedOnce()
    {
        var firewall = new LinuxFirewallService();
        // Records whether the table was there before, so finally only removes a table this test
        // created.
        var existed = Nft("list table inet cyremex").ExitCode == 0;
        // Starts from no table, whatever the machine had; the exit code is ignored because the
        // table may not exist.
        Nft("delete table inet cyremex");
        try
        {
            // Seeds an outdated table whose rule opens 8000-8100 instead of the service's ranges,
            // which GetStatus must report as needing an update.
            Nft("add table inet cyremex; add chain inet cyremex input { type filter hook input priority 0; policy accept; }; " +
                "add rule inet cyremex input tcp dport 8000-8100 accept");
            Assert.Equal("CyreMex rules need updating", firewall.GetStatus().Context);

            // The first call must replace the outdated rule with TCP 8585-9500 and UDP 8585-65535
            // and drop the old range.
            firewall.EnsureFirewallRules(NullLogger.Instance);
            var applied = Nft("-a list table inet cyremex").Output; // handles change whenever the table is recreated
            Assert.Contains("tcp dport 8585-9500 accept", applied);
            Assert.Contains("udp dport 8585-65535 accept", applied);
            Assert.DoesNotContain("8000-8100", applied);

            // A second call on rules that are already current must leave the listing unchanged,
            // handles included; recreating the table would renumber the handles and fail the
            // comparison.
            firewall.EnsureFirewallRules(NullLogger.Instance);
            Assert.Equal(applied, Nft("-a list table inet cyremex").Output);
            var status = firewall.GetStatus();
            Assert.Equal((true, true, "inet cyremex table active"), (status.IsAvailable, status.RulesApplied, status.Context));
        }
        finally
        {
            // When the table existed before, it is kept, now holding the rules the service wrote.
            if (!existed) Nft("delete table inet cyremex");
        }
    }

    /// <summary>
    /// Runs nft with the given arguments and returns its exit code and standard output. Output is
    /// read to the end before WaitForExit. Standard error is redirected, so nft's messages, such as
    /// a missing table on delete, stay out of the test output.
    /// </summary>
    private static (int ExitCode, string Output) Nft(string command)
    {
        using var nft = Process.Start(new ProcessStartInfo("nft", command) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = nft.StandardOutput.ReadToEnd();
        nft.WaitForExit();
        return (nft.ExitCode, output);
    }

    /// <summary>
    /// OffsetOf returns an IntPtr, narrowed to int for the tuple comparisons.
    /// </summary>
    private static int Offset<T>(string field) => (int)Marshal.OffsetOf<T>(field);

    /// <summary>
    /// Returns both detector results under the given variables, with null removing a variable. The
    /// return value is computed before the using restores the previous values.
    /// </summary>
    private static (LinuxSessionDetector.LinuxSessionType, bool) Detect(string? xdgSessionType, string? waylandDisplay, string? display)
    {
        using var session = new Session(xdgSessionType, waylandDisplay, display);
        return (LinuxSessionDetector.DetectSession(), LinuxSessionDetector.IsXWaylandAvailable());
    }

    /// <summary>Sets the session variables the detector reads, and puts them back.</summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// Constructor values are matched to these names by position, so the order matters.
        /// </summary>
        private static readonly string[] Names = ["XDG_SESSION_TYPE", "WAYLAND_DISPLAY", "DISPLAY"];
        /// <summary>
        /// Field initializers run before the constructor body, so every value is saved before any
        /// is overwritten.
        /// </summary>
        private readonly string?[] _saved = Names.Select(Environment.GetEnvironmentVariable).ToArray();

        public Session(params string?[] values)
        {
            // Values are taken in Names order, and a null value removes the variable.
            for (var i = 0; i < Names.Length; i++) Environment.SetEnvironmentVariable(Names[i], values[i]);
        }

        public void Dispose()
        {
            // Putting back a saved null removes a variable that was absent before the Session
            // began.
            for (var i = 0; i < Names.Length; i++) Environment.SetEnvironmentVariable(Names[i], _saved[i]);
        }
    }

}
