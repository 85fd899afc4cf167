/*
 * Tests of cmSendMail.Send. One test runs an in-process SmtpServer on a loopback port and inspects
 * the message it stores. The other points Send at a port where nothing listens. The Received store
 * keeps the parsed message together with the authenticated user, so the test can check both
 * delivery and login. FreePort is shared with SeekerCertTests.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

public class cmSendMailTests
{
    // Keeps the message that the server takes, with the user that logged in to send it.
    private class Received : MessageStore
    {
        public MimeMessage Message;
        public string User;

        /// <summary>
        /// Called for each accepted message. The buffer holds the raw message, parsed here with
        /// MimeKit.
        /// </summary>
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
            // The user comes from the session's authentication, which shows that Send logged in.
            User = context.Authentication.User;
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    // A port on 127.0.0.1 that nothing listens on now.
    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port. The probe is read and then stopped, which
        // releases the port for the caller.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void Send_DeliversTheCompanysNoticeThroughTheSmtpServer_LoggedInOverTls()
    {
        // A server on 127.0.0.1 that takes the login only after STARTTLS and mail only after the
        // login, with a certificate that the test puts in the user's Root store.
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        // Added to the user's Root store so that the TLS handshake can validate the self-signed
        // certificate. It is removed again in the finally block.
        root.Add(certificate);
        int port = FreePort();
        Received received = new Received();
        ServiceProvider services = new ServiceProvider();
        services.Add(received);
        // Only this user and password pair is accepted.
        services.Add(new DelegatingUserAuthenticator((user, password) => user == "avisos@medlab-portal.example" && password == "secreto"));
        SmtpServerOptionsBuilder options = new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate).AuthenticationRequired());
        using CancellationTokenSource stop = new CancellationTokenSource();
        // The server task is started and left running, not awaited. Cancelling the token in the
        // finally block stops it.
        Task server = new SmtpServer.SmtpServer(options.Build(), services).StartAsync(stop.Token);
        string body = "<span style='font-family: Verdana;'>Empresa: <b>Acme SA</b>, se le informa que tiene nuevas proformas firmadas.</span>";

        try
        {
            // The arguments are: recipient, sender, display name, subject, HTML body, login user,
            // password, host and port.
            string status = new cmSendMail().Send("rrhh@acme.example", "avisos@medlab-portal.example", "CynoVo ML. Medicina Laboral",
                "Aviso de envío de proformas firmadas", body, "avisos@medlab-portal.example", "secreto", "127.0.0.1", port);

            Assert.Equal("OK", status);
            Assert.Equal("avisos@medlab-portal.example", received.User);
            Assert.Equal("avisos@medlab-portal.example", Assert.Single(received.Message.From.Mailboxes).Address);
            Assert.Equal("rrhh@acme.example", Assert.Single(received.Message.To.Mailboxes).Address);
            Assert.Equal("Aviso de envío de proformas firmadas", received.Message.Subject);
            // TrimEnd drops line endings that the body may gain in transit.
            Assert.Equal(body, received.Message.HtmlBody.TrimEnd());
        }
        finally
        {
            // The finally block runs even when an assertion fails, so the server stops and the
            // Root certificate is always removed.
            stop.Cancel();
            root.Remove(certificate);
        }
    }

    [Fact]
    public void Send_WithNoServerAtThePort_ReturnsAnErrorStatus()
    {
        string status = new cmSendMail().Send("rrhh@acme.example", "avisos@medlab-portal.example", "CynoVo ML. Medicina Laboral",
            "Aviso", "<b>Aviso</b>", "avisos@medlab-portal.example", "secreto", "127.0.0.1", FreePort());

        // A failed connection comes back as a status starting with "ERROR.", not as an exception.
        Assert.StartsWith("ERROR.", status);
    }
}
