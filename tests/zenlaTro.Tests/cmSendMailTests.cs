using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Xunit;

public class cmSendMailTests
{
    [Fact]
    public void Send_DeliversTheCompanysNoticeThroughTheSmtpServer()
    {
        using SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        string body = "<span style='font-family: Verdana;'>Empresa: <b>Acme SA</b>, se le informa que tiene nuevas proformas firmadas.</span>";

        string status = new cmSendMail().Send("rrhh@acme.example", "avisos@medlab-portal.example", "CynoVo ML. Medicina Laboral",
            "Aviso de envío de proformas firmadas", body, "avisos@medlab-portal.example", "secreto", "127.0.0.1", server.Configuration.Port);

        Assert.Equal("OK", status);
        SmtpMessage message = Assert.Single(server.ReceivedEmail);
        Assert.Equal("avisos@medlab-portal.example", message.FromAddress.Address);
        Assert.Equal("rrhh@acme.example", Assert.Single(message.ToAddresses).Address);
        Assert.Equal("Aviso de envío de proformas firmadas", message.Subject);
        Assert.Contains("Content-Type: text/html", message.Data);
        Assert.Equal(body, message.MessageParts[0].BodyData);
    }

    [Fact]
    public void Send_WithNoServerAtThePort_ReturnsAnErrorStatus()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string status = new cmSendMail().Send("rrhh@acme.example", "avisos@medlab-portal.example", "CynoVo ML. Medicina Laboral",
            "Aviso", "<b>Aviso</b>", "avisos@medlab-portal.example", "secreto", "127.0.0.1", port);

        Assert.StartsWith("ERROR.", status);
    }
}
