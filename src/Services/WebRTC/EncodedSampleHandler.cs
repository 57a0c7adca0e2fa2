/*
 * Delegate that receives one encoded sample's bytes plus its key-frame flag.
 */
namespace CyreMex.Avalonia.Services.WebRTC;

public delegate void EncodedSampleHandler(byte[] sample, bool isKeyFrame);
