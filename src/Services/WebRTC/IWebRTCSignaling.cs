namespace CyreMex.Avalonia.Services.WebRTC;
public interface IWebRTCSignaling
{
    /// <summary>
    /// The returned sessionId is the key later given to DisconnectClientAsync.
    /// </summary>
    Task<(string sessionId, string sdpAnswer)> HandleOfferAsync(string sdpOffer, string clientIp);
    Task DisconnectClientAsync(string sessionId);
}
