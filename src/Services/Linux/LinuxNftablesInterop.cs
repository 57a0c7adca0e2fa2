using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Thin P/Invoke bindings to libnftables; the context from nft_ctx_new must be released with
/// nft_ctx_free.
/// </summary>
internal static class LinuxNftablesInterop
{
    /// <summary>
    /// The soname is fixed to major version 1, so loading fails on systems that ship only a
    /// different major version.
    /// </summary>
    private const string LibNftables = "libnftables.so.1";

    // nft_ctx_new(enum nft_context_flags flags)
    [DllImport(LibNftables)]
    public static extern nint nft_ctx_new(uint flags);

    // void nft_ctx_free(struct nft_ctx *ctx)
    [DllImport(LibNftables)]
    public static extern void nft_ctx_free(nint ctx);

    // int nft_ctx_buffer_output(struct nft_ctx *ctx)
    [DllImport(LibNftables)]
    public static extern int nft_ctx_buffer_output(nint ctx);

    // int nft_ctx_buffer_error(struct nft_ctx *ctx)
    [DllImport(LibNftables)]
    public static extern int nft_ctx_buffer_error(nint ctx);

    // int nft_run_cmd_from_buffer(struct nft_ctx *ctx, const char *buf)
    [DllImport(LibNftables)]
    public static extern int nft_run_cmd_from_buffer(nint ctx, string buf);

    // const char *nft_ctx_get_output_buffer(struct nft_ctx *ctx)
    [DllImport(LibNftables)]
    public static extern nint nft_ctx_get_output_buffer(nint ctx);

    // const char *nft_ctx_get_error_buffer(struct nft_ctx *ctx)
    [DllImport(LibNftables)]
    public static extern nint nft_ctx_get_error_buffer(nint ctx);
}
