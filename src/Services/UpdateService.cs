/*
 * Checks the update feed in a background loop and posts an info notification when it offers a
 * version above this assembly's. StartUpdateLoop starts LoopAsync without awaiting it. The loop
 * checks at once and then once per interval, until Dispose cancels the shared token. Each check
 * downloads and parses the feed, takes the highest version that parses, and compares it with the
 * running one.
 */
using System.Net.Http;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Reads the appcast (an RSS feed whose items carry <c>sparkle:version</c>, as an element or on the
/// enclosure) at Update.FeedUrl and compares its highest version with this program's.
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    private readonly IConfigurationService _configurationService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<UpdateService> _logger;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _cts = new();

    public UpdateService(IConfigurationService configurationService, INotificationService notificationService,
        ILogger<UpdateService> logger)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public void StartUpdateLoop()
    {
        var update = _configurationService.Configuration.Update;
        // Intervals below one hour are raised to one, so a CheckIntervalHours of 0 gives hourly
        // checks.
        if (update.EnableAutoCheck)
            _ = LoopAsync(TimeSpan.FromHours(Math.Max(1, update.CheckIntervalHours)));
    }

    private async Task LoopAsync(TimeSpan interval)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            // The do-while runs a check before the first wait. Cancellation makes the wait throw,
            // and the filter below treats that as a normal stop.
            do await CheckAsync(_cts.Token);
            while (await timer.WaitForNextTickAsync(_cts.Token));
        }
        catch (Exception) when (_cts.IsCancellationRequested)
        {
        }
    }

    /// <summary>One check; a feed that can't be read is logged and skipped.</summary>
    internal async Task CheckAsync(CancellationToken ct)
    {
        try
        {
            var feed = XDocument.Parse(await _http.GetStringAsync(_configurationService.Configuration.Update.FeedUrl, ct));
            // Items without a parsable version become null, which Max skips. Version compares
            // numerically, so 1.10.0 beats 1.9.0. A feed with no usable version yields null.
            var offered = feed.Descendants("item")
                .Select(item => (string?)item.Element(Sparkle + "version") ?? (string?)item.Element("enclosure")?.Attribute(Sparkle + "version"))
                .Select(text => Version.TryParse(text, out var version) ? version : null)
                .Max();
            var current = typeof(UpdateService).Assembly.GetName().Version;
            if (offered != null && offered > current)
            {
                _logger.LogInformation("Update available: {Offered} (running {Current})", offered, current);
                _notificationService.ShowInfo($"CyreMex {offered} is available (you have {current}).");
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only failures not caused by cancellation are logged, and only their message. A
            // cancelled check rethrows into LoopAsync's filter.
            _logger.LogWarning("Update check failed: {Message}", ex.Message);
        }
    }

    public void Dispose()
    {
        // Cancel comes first, so a fetch still in flight counts as cancelled and is not logged as
        // a failure.
        _cts.Cancel();
        _http.Dispose();
    }
}
