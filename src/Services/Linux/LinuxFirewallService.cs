/*
 * Keeps an nftables table in place that accepts inbound TCP and UDP on fixed port ranges, and
 * reports on it, by sending nft command strings to libnftables inside the process.
 * EnsureFirewallRules and GetStatus both depend on a library probe done once. They then read the
 * table listing to decide whether the table exists and whether its text still holds the expected
 * ranges. Every command goes through RunNftCommand, which makes a new nft context for each call,
 * captures its output and error text, and frees the context. Failures become false results, log
 * messages or a status object instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Linux firewall management via nftables.
/// Attempts to dynamically load libnftables at runtime. If the library is not available,
/// logs a message and returns without applying rules — the application still starts normally.
/// </summary>
internal sealed class LinuxFirewallService : IFirewallService
{
    private const string TableFamily = "inet";
    private const string TableName = "cyremex";

    // Ranges used by the CyreMex Avalonia backend
    private const string ExpectedTcpRange = "8585-9500";
    /// <summary>
    /// RulesAreCurrent searches the table listing for these exact strings, so they must agree with
    /// the literals inside CreateTableCmd. If one changes without the other, every run sees the
    /// table as stale and recreates it.
    /// </summary>
    private const string ExpectedUdpRange = "8585-65535";

    // Commands to create the table and accept rules
    private const string CreateTableCmd =
        "add table inet cyremex; " +
        "add chain inet cyremex input { type filter hook input priority 0; policy accept; }; " +
        "add rule inet cyremex input tcp dport 8585-9500 accept; " +
        "add rule inet cyremex input udp dport 8585-65535 accept";

    private const string DeleteTableCmd = "delete table inet cyremex";
    private const string ListTableCmd = "list table inet cyremex";
    /// <summary>
    /// Lists every table on the host, not only this one; it is used just to look for a drop policy
    /// anywhere.
    /// </summary>
    private const string ListRulesetsCmd = "list ruleset";

    // Probe once per process: true if libnftables.so.1 loaded successfully.
    private static readonly bool _libraryAvailable = ProbeLibrary();

    public string FirewallName => "nftables";

    private static bool ProbeLibrary()
    {
        // The handle is discarded; only whether the load succeeded is kept.
        return NativeLibrary.TryLoad("libnftables.so.1", out _);
    }

    public void EnsureFirewallRules(ILogger logger)
    {
        if (!_libraryAvailable)
        {
            logger.LogInformation("libnftables.so.1 not found — skipping firewall setup. Install nftables to enable automatic firewall rule management.");
            return;
        }

        try
        {
            // Three paths follow. With no table, the code goes straight to creation. A table whose
            // listing holds both ranges is left alone. A table missing either range is deleted and
            // then created again below.
            if (TableExists(logger))
            {
                if (RulesAreCurrent(logger))
                {
                    logger.LogInformation("nftables table '{Table}' already exists with current rules; skipping", $"{TableFamily} {TableName}");
                    return;
                }

                logger.LogInformation("nftables table '{Table}' has stale port ranges; recreating rules", $"{TableFamily} {TableName}");
                var (deleteExitCode, _, deleteError) = RunNftCommand(DeleteTableCmd);
                if (deleteExitCode != 0)
                {
                    logger.LogWarning("Failed to delete stale nftables table (exit code {ExitCode}): {Error}",
                        deleteExitCode, string.IsNullOrEmpty(deleteError) ? "(no details)" : deleteError);
                    // Returning here skips creation, so a table that could not be deleted keeps
                    // its old rules until the next call.
                    return;
                }
            }

            var (createExitCode, _, createError) = RunNftCommand(CreateTableCmd);
            if (createExitCode == 0)
                logger.LogInformation("Created nftables table '{Table}' with TCP {TcpRange} and UDP {UdpRange} accept rules", $"{TableFamily} {TableName}", ExpectedTcpRange, ExpectedUdpRange);
            else
                logger.LogWarning("Failed to create nftables rules (exit code {ExitCode}). If running without root, grant CAP_NET_ADMIN: sudo setcap cap_net_admin+ep <binary>. Error: {Error}",
                    createExitCode, string.IsNullOrEmpty(createError) ? "(no details)" : createError);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the native calls, is logged here and not rethrown.
            logger.LogWarning(ex, "nftables firewall rule setup failed (non-fatal)");
        }
    }

    public FirewallStatus GetStatus()
    {
        if (!_libraryAvailable)
        {
            return new FirewallStatus
            {
                IsAvailable = false,
                FirewallEnabled = false,
                RulesApplied = false,
                AllInboundBlocked = false,
                Context = "libnftables not installed",
            };
        }

        try
        {
            // Passing null silences the helpers' debug and info logs, since they log through
            // null-conditional calls.
            var tableExists = TableExists(null);
            var rulesCurrent = tableExists && RulesAreCurrent(null);
            // Take a ruleset that contains "policy drop" while the table is absent: hasDefaultDrop
            // is true and rulesCurrent is false, so it reports all inbound blocked. Once the
            // table's rules are current, the same ruleset reports not blocked.
            var hasDefaultDrop = CheckForDefaultDropPolicy();

            return new FirewallStatus
            {
                IsAvailable = true,
                FirewallEnabled = true,
                RulesApplied = rulesCurrent,
                AllInboundBlocked = hasDefaultDrop && !rulesCurrent,
                Context = rulesCurrent ? "inet cyremex table active" :
                          tableExists ? "CyreMex rules need updating" :
                          "No CyreMex rules configured",
            };
        }
        catch
        {
            return new FirewallStatus
            {
                IsAvailable = true,
                FirewallEnabled = true,
                RulesApplied = false,
                AllInboundBlocked = false,
                Context = "Unable to query nftables",
            };
        }
    }

    private static bool TableExists(ILogger? logger)
    {
        try
        {
            var (exitCode, _, _) = RunNftCommand(ListTableCmd);
            // Exit code 0 means nft listed the table. Any other code, including -1 from a failed
            // context, counts as absent.
            return exitCode == 0;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed to check nftables table existence");
            return false;
        }
    }

    private static bool RulesAreCurrent(ILogger? logger)
    {
        try
        {
            var (exitCode, stdout, _) = RunNftCommand(ListTableCmd);
            if (exitCode != 0 || string.IsNullOrEmpty(stdout)) return false;

            // These are ordinal substring checks on the listing text. The ranges must appear
            // exactly as written, so a table listing other ranges fails the check.
            var tcpMatch = stdout.Contains(ExpectedTcpRange, StringComparison.Ordinal);
            var udpMatch = stdout.Contains(ExpectedUdpRange, StringComparison.Ordinal);

            if (!tcpMatch || !udpMatch)
            {
                logger?.LogInformation("Existing nftables rules don't match expected ranges (TCP {TcpRange}: {TcpOk}, UDP {UdpRange}: {UdpOk})",
                    ExpectedTcpRange, tcpMatch, ExpectedUdpRange, udpMatch);
            }

            return tcpMatch && udpMatch;
        }
        catch
        {
            return false;
        }
    }

    private static bool CheckForDefaultDropPolicy()
    {
        try
        {
            var (exitCode, stdout, _) = RunNftCommand(ListRulesetsCmd);
            if (exitCode != 0 || string.IsNullOrEmpty(stdout)) return false;

            // The match ignores case and covers every chain in every table, so a drop policy on an
            // unrelated chain also counts.
            return stdout.Contains("policy drop", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static (int ExitCode, string Stdout, string Stderr) RunNftCommand(string command)
    {
        // Each call allocates its own context and frees it in the finally block. A zero pointer
        // means allocation failed; it is reported as exit code -1 so callers treat it like a
        // failed command.
        var ctx = LinuxNftablesInterop.nft_ctx_new(0);
        if (ctx == IntPtr.Zero)
            return (-1, "", "Failed to allocate nft context");

        try
        {
            // Set up output/error buffering so we can capture the result
            LinuxNftablesInterop.nft_ctx_buffer_output(ctx);
            // Buffering is switched on before the command runs so that its output and errors are
            // captured here. The pointers read below depend on it.
            LinuxNftablesInterop.nft_ctx_buffer_error(ctx);

            // Execute the command
            var exitCode = LinuxNftablesInterop.nft_run_cmd_from_buffer(ctx, command);

            // Retrieve the captured buffers
            var outPtr = LinuxNftablesInterop.nft_ctx_get_output_buffer(ctx);
            var errPtr = LinuxNftablesInterop.nft_ctx_get_error_buffer(ctx);

            // PtrToStringAnsi copies the text into a managed string, so the text must be read
            // here, before nft_ctx_free in the finally block releases the context.
            var stdout = outPtr != IntPtr.Zero ? Marshal.PtrToStringAnsi(outPtr) ?? "" : "";
            var stderr = errPtr != IntPtr.Zero ? Marshal.PtrToStringAnsi(errPtr) ?? "" : "";

            return (exitCode, stdout, stderr);
        }
        finally
        {
            LinuxNftablesInterop.nft_ctx_free(ctx);
        }
    }
}
