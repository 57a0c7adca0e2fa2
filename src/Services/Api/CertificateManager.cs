/*
 * Keeps one self-signed RSA certificate for the API server, read from or written to a PFX file
 * under the user's application-data folder. Callers run EnsureCertificate, which uses the file
 * through TryLoadExisting and calls GenerateAndSave only when no usable file exists. Both paths
 * end by setting Certificate, which Thumbprint hashes. Subject alternative names come from
 * GetLocalIpAddresses only at generation, so a loaded certificate keeps the addresses it was
 * created with.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.Api;

/// <summary>
/// Manages a self-signed TLS certificate for the API Kestrel server.
/// Generates once and persists as PFX in %AppData%\CyreMex\server.pfx.
/// </summary>
public class CertificateManager
{
    private readonly ILogger<CertificateManager> _logger;
    private readonly string _pfxPath;
    public X509Certificate2? Certificate { get; private set; }

    /// <summary>
    /// Hex SHA-256 of the DER bytes (64 characters), not the SHA-1 value of
    /// X509Certificate2.Thumbprint; empty until a certificate is set.
    /// </summary>
    public string Thumbprint => Certificate != null
        ? Convert.ToHexString(SHA256.HashData(Certificate.RawData))
        : string.Empty;

    public CertificateManager(ILogger<CertificateManager> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _pfxPath = Path.Combine(appData, "CyreMex", "server.pfx");
    }

    /// <summary>
    /// Ensures a certificate exists — loads from disk or generates a new one.
    /// </summary>
    public void EnsureCertificate()
    {
        if (TryLoadExisting())
            return;

        GenerateAndSave();
    }

    private bool TryLoadExisting()
    {
        if (!File.Exists(_pfxPath))
            return false;

        try
        {
            // Loaded without a password, matching the export in GenerateAndSave; any read or parse
            // failure goes to the catch below and leads to regeneration.
            var cert = X509CertificateLoader.LoadPkcs12FromFile(_pfxPath, password: null,
                keyStorageFlags: X509KeyStorageFlags.PersistKeySet);

            // Check if it's still valid (not within 30 days of expiry)
            if (cert.NotAfter < DateTime.UtcNow.AddDays(30))
            {
                _logger.LogInformation("Certificate expiring soon, regenerating");
                // Disposed because it is dropped, and GenerateAndSave then overwrites the file.
                // For example, a certificate ending in 20 days fails the 30-day margin; with
                // ten-year validity, that happens after about nine years and eleven months.
                cert.Dispose();
                return false;
            }

            Certificate = cert;
            _logger.LogInformation("Loaded existing certificate (thumbprint: {Thumbprint})", Thumbprint);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load existing certificate, will regenerate");
            return false;
        }
    }

    private void GenerateAndSave()
    {
        // Disposed when the method returns; the exported PFX holds the private key, so Certificate
        // does not depend on this object.
        using var rsa = RSA.Create(2048);

        var request = new CertificateRequest(
            new X500DistinguishedName("CN=CyreMex"),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Key usage
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: false));

        // Add SAN entries: localhost + all local IPs
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddDnsName("localhost");
        foreach (var ip in GetLocalIpAddresses())
            sanBuilder.AddIpAddress(ip);

        request.CertificateExtensions.Add(sanBuilder.Build());

        // Valid for 10 years
        var notBefore = DateTimeOffset.UtcNow;
        var notAfter = notBefore.AddYears(10);

        // Disposed at the end; the certificate kept is reloaded from pfxBytes below.
        using var cert = request.CreateSelfSigned(notBefore, notAfter);

        // Export to PFX
        var pfxBytes = cert.Export(X509ContentType.Pfx);

        // Creates the folder on first run, because WriteAllBytes needs it to exist; an existing
        // file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(_pfxPath)!);
        File.WriteAllBytes(_pfxPath, pfxBytes);

        // Load back as persistable X509Certificate2
        Certificate = X509CertificateLoader.LoadPkcs12(pfxBytes, password: null,
            keyStorageFlags: X509KeyStorageFlags.PersistKeySet);

        _logger.LogInformation("Generated new self-signed certificate (thumbprint: {Thumbprint})", Thumbprint);
    }

    /// <summary>
    /// Returns an empty array when no interface qualifies, which leaves localhost as the only SAN
    /// entry.
    /// </summary>
    internal static IPAddress[] GetLocalIpAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                      && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(addr => addr.Address)
            .ToArray();
    }
}
