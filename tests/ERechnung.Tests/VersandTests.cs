/*
 * Sends a finalised invoice by e-mail to a local SMTP server and checks the delivered message. The
 * server is a Python aiosmtpd process on a free loopback port, and the test company's SMTP
 * settings are pointed at it. The test then reads the single stored message back with MimeKit. It
 * also checks that the document status, the sent timestamp and the audit log record the dispatch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ERechnung.Core.Model;
using MimeKit;

namespace ERechnung.Tests;

public class VersandTests : IDisposable
{
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();

    [Fact]
    public async Task FestgeschriebeneRechnungGehtMitPdfUndXmlAnDenKunden()
    {
        // Binding to port 0 lets the OS choose an unused port, which is read back and released so
        // the SMTP server can take it.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        var post = Path.Combine(_o.Pfad, "post");
        // Debians aiosmtpd legt jede Nachricht im Maildir ab.
        using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {post}"))!;
        try
        {
            // Polls for at most about ten seconds (100 tries at 100 ms) and carries on even if the
            // server never answers.
            for (var i = 0; i < 100 && !Erreichbar(port); i++) await Task.Delay(100);
            var firmaPfad = Path.Combine(_o.Pfad, "Firma.json");
            var firma = JsonSerializer.Deserialize<Firma>(File.ReadAllText(firmaPfad))!;
            // Company data is read from Firma.json, so it is rewritten there with a record copy
            // that changes only the server and port.
            File.WriteAllText(firmaPfad, JsonSerializer.Serialize(firma with { SmtpServer = "127.0.0.1", SmtpPort = port }));
            var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);

            await _o.Daten.SendenAsync(fest.Id, "alpha@kunde.test", $"Rechnung {fest.Nummer}", "Guten Tag");

            // The Mailbox handler writes each received message into the "new" subfolder, so
            // exactly one file means exactly one send.
            var datei = Assert.Single(Directory.GetFiles(Path.Combine(post, "new")));
            var nachricht = MimeMessage.Load(datei);
            Assert.Equal("alpha@kunde.test", nachricht.To.Mailboxes.Single().Address);
            // The attachments must appear in this order, PDF first and XML second, both named
            // after the invoice number.
            Assert.Equal([fest.Nummer + ".pdf", fest.Nummer + ".xml"], nachricht.Attachments.Select(a => a.ContentDisposition!.FileName));
            var beleg = await _o.Daten.BelegLadenAsync(fest.Id);
            Assert.Equal(Belegstatus.Versendet, beleg.Status);
            Assert.NotNull(beleg.VersendetAm);
            Assert.Contains(await _o.Daten.ProtokollAsync(new(null, null, "versendet", 10)), p => p.Details.Contains("alpha@kunde.test"));
        }
        finally { server.Kill(); }
    }

    /// <summary>
    /// Counts the port as open once a TCP connection succeeds. A refused connection raises
    /// SocketException and yields false.
    /// </summary>
    private static bool Erreichbar(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
