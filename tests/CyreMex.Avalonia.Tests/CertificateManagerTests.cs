/*
 * Exercises CertificateManager's self-signed server certificate. Each test builds a manager
 * through Ensure, which calls EnsureCertificate, then inspects the certificate and the PFX file it
 * leaves under the application-data folder. The constructor deletes that file first, so every test
 * starts with no stored certificate. The tests check that a second manager reloads the same file
 * and what the subject alternative names hold. They also check that a corrupt or nearly expired
 * file is overwritten with a fresh certificate lasting over nine years.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyreMex.Avalonia.Services.Api;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

// ApplicationData points at a temp dir (see TestEnvironment); tests in this class run sequentially.
public class CertificateManagerTests
{
    /// <summary>
    /// Resolved once, from ApplicationData; the constructor's guard relies on that folder lying
    /// under the temp path.
    /// </summary>
    private static readonly string PfxPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreMex", "server.pfx");

    public CertificateManagerTests()
    {
        Assert.StartsWith(Path.GetTempPath(), PfxPath); // never touch the real profile
        // Removing the file makes EnsureCertificate generate rather than load, whatever an earlier
        // test left behind.
        if (File.Exists(PfxPath)) File.Delete(PfxPath);
    }

    private static CertificateManager Ensure()
    {
        var manager = new CertificateManager(NullLogger<CertificateManager>.Instance);
        manager.EnsureCertificate();
        return manager;
    }

    [Fact]
    public void GeneratesAndPersists_SecondInstanceReloadsSameCertificate()
    {
        var first = Ensure();
        Assert.True(File.Exists(PfxPath));
        var second = Ensure();
        Assert.Matches("^[0-9A-F]{64}$", second.Thumbprint); // SHA-256, not the SHA-1 X509 thumbprint
        // Equal thumbprints show the second manager loaded the persisted PFX instead of generating
        // a new key.
        Assert.Equal(first.Thumbprint, second.Thumbprint);
        Assert.True(second.Certificate!.HasPrivateKey);
        Assert.Equal("CN=CyreMex", second.Certificate.Subject);
        Assert.True(second.Certificate.NotAfter > DateTime.UtcNow.AddYears(9));
    }

    [Fact]
    public void San_IsLocalhostPlusUpNonLoopbackIPv4Addresses()
    {
        var san = Ensure().Certificate!.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(new[] { "localhost" }, san.EnumerateDnsNames()); // no machine host name
        var expected = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        var ips = san.EnumerateIPAddresses().ToList();
        // Both sides are ordered as strings, so the check ignores the order the SAN lists
        // addresses in but still counts duplicates.
        Assert.Equal(expected.Select(a => a.ToString()).Order(), ips.Select(a => a.ToString()).Order());
        Assert.DoesNotContain(IPAddress.Loopback, ips); // 127.0.0.1 is not covered
    }

    [Theory]
    [InlineData("corrupt")]
    [InlineData("expiring")] // valid PFX with under 30 days left
    public void UnusableStoredFile_IsReplacedAndPersisted(string kind)
    {
        // Three bytes cannot parse as a PFX; the expiring case is a well-formed file whose 10 days
        // fall under the 30-day limit.
        byte[] stale = kind == "corrupt" ? [1, 2, 3] : ExpiringPfx(TimeSpan.FromDays(10));
        Directory.CreateDirectory(Path.GetDirectoryName(PfxPath)!);
        File.WriteAllBytes(PfxPath, stale);

        var manager = Ensure();

        Assert.True(manager.Certificate!.NotAfter > DateTime.UtcNow.AddYears(9));
        Assert.NotEqual(stale, File.ReadAllBytes(PfxPath));
        // A second Ensure must reload what the first wrote, proving the replacement reached the
        // file and not only memory.
        Assert.Equal(manager.Thumbprint, Ensure().Thumbprint);
    }

    private static byte[] ExpiringPfx(TimeSpan left)
    {
        // A P-256 key self-signs a certificate valid from a day ago until now plus left, exported
        // with its private key as PFX bytes.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Old", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow + left);
        return cert.Export(X509ContentType.Pfx);
    }
}
