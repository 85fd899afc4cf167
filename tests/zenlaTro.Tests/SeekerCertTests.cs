/*
 * Tests of SeekerCert.Seek_Certificate against the real CurrentUser certificate stores. Each test
 * instance makes its own CA and serves that CA's CRL over HTTP on a free loopback port. A test
 * puts the CA in Root and user certificates in My through Add, which records each one so that
 * Dispose can remove it and stop the listener. Replacing the crl field changes what the listener
 * serves on the next request. A test can therefore revoke a certificate, clear the list, or serve
 * unreadable bytes between two searches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

// A CA made for each test, whose CRL a listener on 127.0.0.1 serves, and the certificates that the
// test puts in the user's stores, removed again when it ends.
public class SeekerCertTests : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly List<(StoreName, X509Certificate2)> added = new List<(StoreName, X509Certificate2)>();
    /// <summary>
    /// The random id goes into every subject name and serial number. This keeps the seeker from
    /// matching certificates that other tests or runs left in the stores.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString("N");
    private readonly string crlUrl;
    private readonly X509Certificate2 ca;
    private byte[] crl;
    private int crlNumber;

    public SeekerCertTests()
    {
        int port = cmSendMailTests.FreePort();
        crlUrl = "http://127.0.0.1:" + port + "/" + id + ".crl";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Any path under the prefix gets the bytes that crl holds at the moment of the request, so
        // a later assignment takes effect without restarting anything.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.OutputStream.Write(crl);
                context.Response.Close();
            }
        });

        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=AC Medica " + id, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The CA extensions: basic constraints marked as a CA, key usage allowing certificate and
        // CRL signing, and a subject key identifier that the issued certificates' authority key
        // identifier points back to.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Back-dated three days, so the CA's validity already covers the user certificates, which
        // start two days back.
        ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-3), DateTimeOffset.Now.AddDays(60));
        crl = Crl();
    }

    public void Dispose()
    {
        listener.Stop();
        foreach ((StoreName name, X509Certificate2 cert) in added)
        {
            using X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
        }
    }

    private byte[] Crl(params X509Certificate2[] revoked)
    {
        CertificateRevocationListBuilder builder = new CertificateRevocationListBuilder();
        foreach (X509Certificate2 cert in revoked)
        {
            builder.AddEntry(cert);
        }
        // Each build raises crlNumber, so the constructor's CRL is number 1 and every later one is
        // higher. Each CRL's next update is seven days from now.
        return builder.Build(ca, new BigInteger(++crlNumber), DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private void Add(StoreName name, X509Certificate2 cert)
    {
        using X509Store store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        // Recorded so that Dispose removes exactly what the test added.
        added.Add((name, cert));
    }

    // A user's certificate with its private key, issued by the CA, with the CA's CRL as
    // distribution point, valid until daysLeft from now, put in CurrentUser\My.
    private X509Certificate2 UserCertificate(string serialNumber, int daysLeft = 30)
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=Daniel Gomez, SERIALNUMBER=" + serialNumber, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using X509Certificate2 issued = request.Create(ca, DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(daysLeft), RandomNumberGenerator.GetBytes(8));
        X509Certificate2 cert = issued.CopyWithPrivateKey(rsa);
        Add(StoreName.My, cert);
        return cert;
    }

    [Fact]
    public void SeekBySerialNumber_FindsTheUsersValidCertificate_AndNoExpiredOne()
    {
        Add(StoreName.Root, ca);
        X509Certificate2 cert = UserCertificate("DNI" + id);
        // A daysLeft of -1 puts NotAfter a day in the past while NotBefore is two days back. This
        // gives an expired certificate that is otherwise well formed.
        UserCertificate("EXP" + id, -1);
        SeekerCert seeker = new SeekerCert();

        // Empty issuer, the user store, and no revocation check.
        seeker.Seek_Certificate("DNI" + id, "", "User", false, out _, out _);

        Assert.True(seeker.CertificateFound);
        Assert.Equal(cert.Thumbprint, seeker.certSelected.Thumbprint);

        // An expired certificate counts as not found: the out certificate is null and the status
        // names the user.
        seeker.Seek_Certificate("EXP" + id, "", "User", false, out X509Certificate2 none, out string status);

        Assert.False(seeker.CertificateFound);
        Assert.Null(none);
        Assert.Equal("No hay un certificado para ese usuario", status);
    }

    [Fact]
    public void SeekBySerialNumberAndIssuer_FindsItAmongTheIssuersValidCertificates()
    {
        Add(StoreName.Root, ca);
        X509Certificate2 cert = UserCertificate("DNI" + id);
        SeekerCert seeker = new SeekerCert();

        // The issuer is passed as the CA's name without the "CN=" prefix.
        seeker.Seek_Certificate("DNI" + id, "AC Medica " + id, "User", false, out _, out string status);

        Assert.NotEqual("No hay un certificado para ese usuario y esa AC", status);
        Assert.True(seeker.CertificateFound);
        Assert.Equal(cert.Thumbprint, seeker.certSelected.Thumbprint);
    }

    [Fact]
    public void SeekWithRevocationCheck_RefusesARevokedCertificate_OrOneWhoseCrlCannotBeRead()
    {
        Add(StoreName.Root, ca);
        X509Certificate2 cert = UserCertificate("DNI" + id);
        SeekerCert seeker = new SeekerCert();

        // The served CRL now lists the user certificate, so a search with revocation checking on
        // must refuse it.
        crl = Crl(cert);
        seeker.Seek_Certificate("DNI" + id, "", "User", true, out X509Certificate2 refused, out string status);

        Assert.Equal("Certificado revocado", status);
        Assert.Null(refused);

        // A new CRL with a higher number and no entries. The refusal message must go away.
        crl = Crl();
        seeker.Seek_Certificate("DNI" + id, "", "User", true, out _, out status);

        Assert.NotEqual("Certificado revocado", status);

        // Unreadable CRL bytes are reported with the same status as a revocation.
        crl = new byte[0];
        seeker.Seek_Certificate("DNI" + id, "", "User", true, out _, out status);

        Assert.Equal("Certificado revocado", status);
    }
}
