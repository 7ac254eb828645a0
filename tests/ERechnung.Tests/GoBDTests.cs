/*
 * Tests the audit features: filtering the change protocol and the auditor export ZIP. The protocol
 * entries come from drafts created by the fixture's user. That gives a known set against which
 * search text, date bounds and the result limit can be checked.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class GoBDTests : IDisposable
{
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();

    [Fact]
    public async Task ProtokollFiltertSuchtUndBegrenzt()
    {
        var a = await _o.EntwurfAsync(projekt: "Dach");
        await _o.EntwurfAsync(Belegart.Angebot);
        var alle = await _o.Daten.ProtokollAsync(new(null, null, null, 100));
        // The newest entries come first, in descending Id order.
        Assert.Equal(alle.Select(p => p.Id).OrderDescending(), alle.Select(p => p.Id));
        // An empty search text acts like no filter; the limit keeps the first two entries.
        Assert.Equal(alle.Take(2), await _o.Daten.ProtokollAsync(new(null, null, "", 2)));
        // The search is case-insensitive on the action.
        Assert.All(await _o.Daten.ProtokollAsync(new(null, null, "ANGELEGT", 100)), p => Assert.Equal("angelegt", p.Aktion));
        // Each of the two drafts was logged once as angelegt.
        Assert.Equal(2, (await _o.Daten.ProtokollAsync(new(null, null, "angelegt", 100))).Count);
        // The search also matches the user name the fixture opened the folder with.
        Assert.Contains(await _o.Daten.ProtokollAsync(new(null, null, "pruefer", 100)), p => p.EntitaetId == a.Id);
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Date bounds include today at both ends.
        Assert.Equal(alle.Count, (await _o.Daten.ProtokollAsync(new(heute, heute, null, 100))).Count);
        Assert.Empty(await _o.Daten.ProtokollAsync(new(heute.AddDays(1), null, null, 100)));
        Assert.Empty(await _o.Daten.ProtokollAsync(new(null, heute.AddDays(-1), null, 100)));
    }

    [Fact]
    public async Task PrueferexportMitTabellenIndexUndOriginalen()
    {
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        // A partial payment gives the payments table some content.
        await _o.Daten.ZahlungErfassenAsync(fest.Id, new Zahlung { Datum = fest.Datum, Betrag = 100m });
        await _o.EntwurfAsync();
        var von = fest.Datum.AddDays(-1);
        using var ohne = new ZipArchive(new MemoryStream(await _o.Daten.PrueferexportAsync(von, fest.Datum, false)));
        string[] tabellen = ["belege.csv", "positionen.csv", "kunden.csv", "zahlungen.csv", "protokoll.csv"];
        // Five tables followed by index.xml, in this order.
        Assert.Equal([.. tabellen, "index.xml"], ohne.Entries.Select(e => e.FullName));
        var index = XDocument.Load(ohne.GetEntry("index.xml")!.Open());
        Assert.Equal(tabellen, index.Descendants("Table").Select(t => t.Element("URL")!.Value));
        // Amount columns such as Brutto are described as numeric in the index.
        Assert.Contains(index.Descendants("VariableColumn"), c => c.Element("Name")!.Value == "Brutto" && c.Element("Numeric") is not null);
        var belege = new StreamReader(ohne.GetEntry("belege.csv")!.Open()).ReadToEnd().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // A header plus one data row, the locked invoice, with its amounts in quotes and using a
        // decimal comma.
        Assert.Equal(2, belege.Length);
        Assert.Contains($"\"{fest.Nummer}\"", belege[1]);
        Assert.Contains("\"291,50\"", belege[1]);

        using var mit = new ZipArchive(new MemoryStream(await _o.Daten.PrueferexportAsync(von, fest.Datum, true)));
        // With originals included, the archive files follow the tables, and the XML comes last.
        Assert.Equal($"Archiv/{fest.Nummer}.xml", mit.Entries.Last().FullName);
        using var leer = new ZipArchive(new MemoryStream(await _o.Daten.PrueferexportAsync(von.AddYears(-1), von, true)));
        // A range from a year earlier leaves only the header line.
        Assert.Single(new StreamReader(leer.GetEntry("belege.csv")!.Open()).ReadToEnd().Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
    }
}
