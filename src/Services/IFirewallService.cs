using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services;

/// <summary>Opens the program's ports in the platform's firewall.</summary>
public interface IFirewallService
{
    string FirewallName { get; }

    /// <summary>Adds or refreshes the rules; failures are logged, never thrown.</summary>
    void EnsureFirewallRules(ILogger logger);

    FirewallStatus GetStatus();
}
