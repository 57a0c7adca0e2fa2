using System.IO;
using CyreMex.Avalonia.Services.WebRTC;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.Api;

/// <summary>
/// The program's HTTPS API, Kestrel in-process on all interfaces: the test page at "/" and the WHEP
/// endpoint its script calls. Disposing it stops the server.
/// </summary>
public sealed class ApiService : IAsyncDisposable
{
    private const string WhepPath = "/api/whep/live/whep";

    private readonly IWebRTCSignaling _signaling;
    private readonly IConfigurationService _configurationService;
    private readonly CertificateManager _certificateManager;
    private readonly ILogger<ApiService> _logger;
    private WebApplication? _app;

    public ApiService(IWebRTCSignaling signaling, IConfigurationService configurationService,
        CertificateManager certificateManager, ILogger<ApiService> logger)
    {
        _signaling = signaling;
        _configurationService = configurationService;
        _certificateManager = certificateManager;
        _logger = logger;
    }

    /// <summary>
    /// Listens on Server.DefaultPort, else on the first free port of PortRangeStart..PortRangeEnd,
    /// and tells the signaling side the test page's URL. Returns false, never throws, when no port
    /// binds or the server cannot start (e.g. no certificate yet).
    /// </summary>
    public async Task<bool> StartAsync()
    {
        var server = _configurationService.Configuration.Server;
        var ports = Enumerable.Range(server.PortRangeStart, Math.Max(0, server.PortRangeEnd - server.PortRangeStart + 1))
            .Prepend(server.DefaultPort).Distinct();
        foreach (var port in ports)
        {
            var app = Build(port);
            try
            {
                await app.StartAsync();
                _app = app;
                // The first LAN address, as the certificate's SAN lists them, so other devices can reach it.
                var host = CertificateManager.GetLocalIpAddresses().FirstOrDefault()?.ToString() ?? "localhost";
                _signaling.ServerUrl = $"https://{host}:{port}/";
                _logger.LogInformation("API listening on https://{Host}:{Port}/", host, port);
                return true;
            }
            catch (Exception ex)
            {
                await app.DisposeAsync();
                // Kestrel reports a port in use as IOException; anything else fails on every port.
                if (ex is not IOException)
                {
                    _logger.LogError(ex, "API server could not start");
                    return false;
                }
                _logger.LogDebug("API port {Port} unavailable: {Message}", port, ex.Message);
            }
        }
        return false;
    }

    private WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, ProgramLifetime>();
        builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(port, l => l.UseHttps(_certificateManager.Certificate!)));
        var app = builder.Build();

        app.MapGet("/", () => Results.Content(TestClientHtml.Generate(), "text/html"));
        app.MapPost(WhepPath, async (HttpContext context) =>
        {
            var offer = await new StreamReader(context.Request.Body).ReadToEndAsync();
            try
            {
                var (answer, sessionId) = await _signaling.HandleOfferAsync(offer, context.Connection.RemoteIpAddress?.ToString());
                context.Response.Headers.Location = $"{WhepPath}/{sessionId}";
                return Results.Text(answer, "application/sdp", statusCode: StatusCodes.Status201Created);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WHEP offer refused: {Message}", ex.Message);
                // An unusable offer is the viewer's fault; a full house or a native failure is ours.
                return Results.Text(ex.Message, statusCode: ex switch
                {
                    ArgumentException => StatusCodes.Status400BadRequest,
                    OperationCanceledException => StatusCodes.Status504GatewayTimeout,
                    InvalidOperationException => StatusCodes.Status503ServiceUnavailable,
                    _ => StatusCodes.Status500InternalServerError
                });
            }
        });
        app.MapDelete(WhepPath + "/{sessionId}", async (string sessionId) =>
        {
            await _signaling.DisconnectClientAsync(sessionId);
            return Results.NoContent();
        });
        return app;
    }

    /// <summary>
    /// Replaces the host's console lifetime, which would take Ctrl+C and SIGTERM away from the program.
    /// </summary>
    private sealed class ProgramLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
