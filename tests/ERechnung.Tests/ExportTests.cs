/*
 * Tests the export paths of Datenzugriff: the CSV list with PDF copies, the DatevOnline ZIP, the
 * DatevCsv batch with a debtor file, the Simba variants, and the bookkeeping of already exported
 * and faulty documents. BelegeAsync locks four documents, but only the two January invoices end up
 * in exports for the Von–Bis range. The January offer is left out, and the February invoice lies
 * outside the range. DatevKennungen must be stored before the Datev targets export, and the file
 * contents are checked field by field.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class ExportTests : IDisposable
{
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();
    /// <summary>
    /// January 2026, inclusive on both ends, as the export period for most tests here.
    /// </summary>
    private static readonly DateOnly Von = new(2026, 1, 1), Bis = new(2026, 1, 31);

    /// <summary>Zwei festgeschriebene Rechnungen im Januar, ein Angebot und eine Rechnung im Februar.</summary>
    private async Task<Beleg[]> BelegeAsync()
    {
        async Task<Beleg> Fest(Belegart art, DateOnly datum, int kunde)
        {
            var b = await _o.EntwurfAsync(art, kunde);
            // The date is saved before locking because a locked document can no longer be saved.
            await _o.Daten.BelegSpeichernAsync(b with { Datum = datum });
            return await _o.Daten.FestschreibenAsync(b.Id);
        }
        await Fest(Belegart.Angebot, new(2026, 1, 5), _o.Kunde1);
        await Fest(Belegart.Rechnung, new(2026, 2, 1), _o.Kunde1);
        // Only the two January invoices are returned, as the documents the January exports are
        // expected to contain.
        return [await Fest(Belegart.Rechnung, new(2026, 1, 10), _o.Kunde1), await Fest(Belegart.Rechnung, new(2026, 1, 20), _o.Kunde2)];
    }

    /// <summary>
    /// Stores the Datev numbers and SKR03; exports to the Datev targets throw until these exist.
    /// </summary>
    private Task KennungenAsync() => _o.Daten.DatevKennungenSpeichernAsync(new DatevKennungen(12345, 678, 1, 4, Kontenrahmen.SKR03));

    /// <summary>
    /// The exported bytes are decoded as Windows-1252, a code page that .NET provides only through
    /// CodePagesEncodingProvider.
    /// </summary>
    private static string Text(byte[] b) => CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(b);

    [Fact]
    public async Task CsvListeMitBelegenImUnterordner()
    {
        var belege = await BelegeAsync();
        var erg = await _o.Daten.ExportierenAsync(new Exportauftrag(Exportziel.Csv, Von, Bis));
        // Two invoices of 291.50 each give the sum 583.
        Assert.Equal((2, 583m), (erg.Anzahl, erg.Summe));
        var ziel = Directory.CreateTempSubdirectory().FullName;
        // Speichern writes the files below the target folder and returns their paths, with the
        // booking list first.
        var pfade = erg.Speichern(ziel);
        Assert.EndsWith("Buchungsliste.csv", pfade[0]);
        var liste = File.ReadAllText(pfade[0], CodePagesEncodingProvider.Instance.GetEncoding(1252)!).Split("\r\n");
        Assert.StartsWith("Datum;Belegnummer;Belegart;Kunde;Debitor;Brutto;Netto;Steuer;Steuersatz;Erlöskonto", liste[0]);
        // The first data row is the 7 % share of the first invoice: gross 53,50, net 50,00, tax
        // 3,50 and revenue account 8300. It also holds debtor 10000 plus the customer id and the
        // relative path of the copied PDF.
        Assert.Equal($"10.01.2026;\"{belege[0].Nummer}\";\"Rechnung\";\"Alpha AG\";{10000 + _o.Kunde1};53,50;50,00;3,50;7;8300;\"Alpha AG {belege[0].Nummer}\";\"Belege/{belege[0].Nummer}.pdf\"", liste[1]);
        // The header and four rows, two invoices with two rates each, plus the empty piece after
        // the final line break.
        Assert.Equal(6, liste.Length);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(pfade[0])!, "Belege", belege[1].Nummer + ".pdf")));
        Directory.Delete(ziel, true);
    }

    [Fact]
    public async Task DatevBelegtransferZipMitEinstellungen()
    {
        var belege = await BelegeAsync();
        var auftrag = new Exportauftrag(Exportziel.DatevOnline, Von, Bis);
        // Without stored numbers the preview reports a single general problem, and the real export
        // throws.
        Assert.Contains("Berater- und Mandantennummer", Assert.Single((await _o.Daten.ExportVorschauAsync(auftrag)).Allgemein));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.ExportierenAsync(auftrag));
        await KennungenAsync();
        // Each setting shows up in the ZIP below: the folder name, one line per document, the
        // number as booking text, no PDFs, no account and paymentOrder false.
        await _o.Daten.ExporteinstellungenSpeichernAsync(new Exporteinstellungen { Ordnerbezeichnung = "Rechnungsausgang", Zeilenbildung = Zeilenbildung.JeBeleg, Buchungstext = Buchungstextquelle.Belegnummer, BelegbilderMitliefern = false, KontierungMitliefern = false, ZahlungsauftragFalse = true });
        var (name, zip) = Assert.Single((await _o.Daten.ExportierenAsync(auftrag)).Dateien);
        Assert.EndsWith(".zip", name);
        using var archiv = new ZipArchive(new MemoryStream(zip));
        // One Belegsatzdaten file per invoice plus document.xml; the names are sorted because the
        // entry order is not part of the expectation.
        Assert.Equal([$"Belegsatzdaten_{belege[0].Nummer}.xml", $"Belegsatzdaten_{belege[1].Nummer}.xml", "document.xml"], archiv.Entries.Select(e => e.FullName).Order());
        XDocument Xml(string n) => XDocument.Load(archiv.GetEntry(n)!.Open());
        var dokument = Xml("document.xml");
        Assert.Equal(2, dokument.Descendants().Count(e => e.Name.LocalName == "document"));
        Assert.Contains(dokument.Descendants(), e => e.Name.LocalName == "level" && (string?)e.Attribute("name") == "Rechnungsausgang");
        // With BelegbilderMitliefern off, document.xml names no PDF.
        Assert.DoesNotContain(dokument.Descendants(), e => (string?)e.Attribute("name") == belege[0].Nummer + ".pdf");
        var buchungen = Xml($"Belegsatzdaten_{belege[0].Nummer}.xml").Descendants().Where(e => e.Name.LocalName == "accountsReceivableLedger").ToList();
        var zeile = Assert.Single(buchungen).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        // JeBeleg yields a single ledger line of 291.50 for a document with two rates, and the
        // booking text is the document number.
        Assert.Equal(("291.50", belege[0].Nummer, "false"), (zeile["amount"], zeile["bookingText"], zeile["paymentOrder"]));
        Assert.False(zeile.ContainsKey("accountNo"));

        // Re-editing cancels the invoice, so an export over today's date finds the Storno's
        // Belegsatzdaten file, whose name starts with ST.
        await _o.Daten.NeuBearbeitenAsync(belege[0].Id);
        var heute = DateOnly.FromDateTime(DateTime.Today);
        using var stornoZip = new ZipArchive(new MemoryStream(Assert.Single((await _o.Daten.ExportierenAsync(new Exportauftrag(Exportziel.DatevOnline, heute, heute))).Dateien).Inhalt));
        var storno = XDocument.Load(stornoZip.Entries.Single(e => e.Name.StartsWith("Belegsatzdaten_ST")).Open()).Descendants().Single(e => e.Name.LocalName == "tax");
        // The Storno writes its tax rate in the same form as the original line.
        Assert.Equal(("19.00", "19.00"), (zeile["tax"], storno.Value));
    }

    [Fact]
    public async Task DatevBuchungsstapelUndDebitoren()
    {
        var belege = await BelegeAsync();
        await KennungenAsync();
        await _o.Daten.ExporteinstellungenSpeichernAsync(new Exporteinstellungen { Stapelbezeichnung = "Januar", StapelFestschreiben = true, Diktatkuerzel = "AB" });
        var dateien = (await _o.Daten.ExportierenAsync(new Exportauftrag(Exportziel.DatevCsv, Von, Bis))).Dateien;
        // The booking batch comes first, then the debtor master data.
        Assert.Equal(2, dateien.Count);
        var stapel = Text(dateien[0].Inhalt).Split("\r\n");
        var kopf = stapel[0].Split(';');
        // Fields 10 to 13 of the header carry the numbers from KennungenAsync, 12345 and 678, then
        // the date 20260101 and the value 4.
        Assert.Equal(("\"EXTF\"", "700", "21", "12345", "678", "20260101", "4"), (kopf[0], kopf[1], kopf[2], kopf[10], kopf[11], kopf[12], kopf[13]));
        // These fields hold the period from the order, the batch name, the dictation code, 1
        // because StapelFestschreiben is on, and 03 for SKR03.
        Assert.Equal(("20260101", "20260131", "\"Januar\"", "\"AB\"", "1", "\"03\""), (kopf[14], kopf[15], kopf[16], kopf[17], kopf[20], kopf[26]));
        // The fourth line is the 19 % share of the first invoice: 238,00 gross to account 8400
        // against debtor 10000 plus the customer id.
        Assert.Equal($"238,00;\"S\";\"EUR\";;;;{10000 + _o.Kunde1};8400;\"\";1001;\"{belege[0].Nummer}\";\"\";;\"Alpha AG {belege[0].Nummer}\"", stapel[3]);
        Assert.Equal(7, stapel.Length);
        var debitoren = Text(dateien[1].Inhalt).Split("\r\n");
        Assert.StartsWith("\"EXTF\";700;16;\"Debitoren/Kreditoren\"", debitoren[0]);
        // The second customer has no company name, so the name columns hold its surname and first
        // name.
        Assert.StartsWith($"{10000 + _o.Kunde2};\"\";\"\";\"Beispiel\";\"Berta\";\"\";1;", debitoren[3]);
        // Switching to SKR04 with value 5 turns the debtor into 100000 plus the id and the 19 %
        // revenue account into 44000. The Simba export shows this when it is forced to the EXTF
        // form.
        await _o.Daten.DatevKennungenSpeichernAsync(new DatevKennungen(12345, 678, 1, 5, Kontenrahmen.SKR04));
        var simba = Assert.Single((await _o.Daten.ExportierenAsync(new Exportauftrag(Exportziel.Simba, Von, Bis) { SimbaAlsExtf = true })).Dateien);
        Assert.Contains($";{100000 + _o.Kunde1};44000;", Text(simba.Inhalt));
    }

    [Fact]
    public async Task BereitsExportierteUndFehlerhafteBelege()
    {
        var belege = await BelegeAsync();
        var auftrag = new Exportauftrag(Exportziel.Simba, Von, Bis);
        // Without SimbaAlsExtf the Simba export produces a ZIP.
        Assert.EndsWith(".zip", Assert.Single((await _o.Daten.ExportierenAsync(auftrag)).Dateien).Name);
        var vorschau = await _o.Daten.ExportVorschauAsync(auftrag);
        // Exports are remembered per target: afterwards the Simba preview marks both invoices as
        // already exported and leaves them out, so there are no sums.
        Assert.All(vorschau.Zeilen, z => Assert.True(z.BereitsExportiert && !z.Enthalten));
        Assert.Empty(vorschau.Summen);
        // BereitsExportierteEinbeziehen brings them back in.
        Assert.All((await _o.Daten.ExportVorschauAsync(auftrag with { BereitsExportierteEinbeziehen = true })).Zeilen, z => Assert.True(z.Enthalten));
        // The Simba export does not mark anything for the CSV target.
        Assert.All((await _o.Daten.ExportVorschauAsync(new Exportauftrag(Exportziel.Csv, Von, Bis))).Zeilen, z => Assert.False(z.BereitsExportiert));
        // The Simba run was logged with both documents.
        Assert.Contains(await _o.Daten.ExportprotokolleAsync(), p => p.Ziel == Exportziel.Simba && p.Anzahl == 2);

        // With its archived PDF gone, the second invoice becomes faulty for the CSV export, which
        // copies the PDFs.
        File.Delete(Path.Combine(_o.Pfad, "Archiv", belege[1].Nummer + ".pdf"));
        var csv = new Exportauftrag(Exportziel.Csv, Von, Bis);
        var fehler = (await _o.Daten.ExportVorschauAsync(csv)).Zeilen.Single(z => z.Fehler);
        Assert.Equal((belege[1].Id, "Die archivierte PDF fehlt."), (fehler.BelegId, fehler.Fehlertext));
        // Without FehlerhafteAuslassen the whole export fails, and the message names the faulty
        // number.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.ExportierenAsync(csv));
        Assert.Contains(belege[1].Nummer!, ex.Message);
        var erg = await _o.Daten.ExportierenAsync(csv with { FehlerhafteAuslassen = true });
        // With FehlerhafteAuslassen, one invoice is exported and one is skipped.
        Assert.Equal((1, 1), (erg.Anzahl, erg.Ausgelassen));
        // The sums cover only the intact invoice, one entry per account and rate: 200 + 38 = 238
        // on 8400 and 50 + 3.5 = 53.5 on 8300.
        Assert.Equal([new Exportsumme("8400", 19m, 200m, 38m, 238m), new Exportsumme("8300", 7m, 50m, 3.5m, 53.5m)],
            (await _o.Daten.ExportVorschauAsync(csv with { BereitsExportierteEinbeziehen = true })).Summen);
    }
}
