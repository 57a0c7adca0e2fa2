namespace CyreMex.Avalonia.Services.WebRTC;
public interface IWebRTCSignaling
{
    /// <summary>
    /// The returned sessionId is the key later given to DisconnectClientAsync.
    /// </summary>
    Task<(string sdpAnswer, string sessionId)> HandleOfferAsync(string sdpOffer, string? clientIp);
    Task DisconnectClientAsync(string sessionId);
    /// <summary>
    /// Where the API serves the test page; the API sets it once it listens.
    /// </summary>
    string ServerUrl { set; }
}
