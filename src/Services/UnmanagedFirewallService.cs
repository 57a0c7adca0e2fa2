using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// The firewall on Windows and macOS, which this version does not manage: nothing is changed, and
/// the status says so.
/// </summary>
internal sealed class UnmanagedFirewallService : IFirewallService
{
    public string FirewallName => "none";

    public void EnsureFirewallRules(ILogger logger) =>
        logger.LogInformation("Firewall rules are not managed on this platform; viewers need inbound TCP 8585-9500 and UDP 8585-65535");

    public FirewallStatus GetStatus() => new() { Context = "Firewall not managed on this platform" };
}
