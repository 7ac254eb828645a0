/*
 * Covers locking documents: gap-free numbering per type and year, the archived PDF with embedded
 * invoice XML, the content of that XML and the archive integrity check. Drafts come from the
 * fixture, and the results are read through ArchivAsync or straight from the Archiv folder. That
 * folder holds a PDF per number and, for invoices, an XML as well.
 */
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class FestschreibenTests : IDisposable
{
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();

    [Fact]
    public async Task NummernSindLueckenlosJeBelegartUndJahr()
    {
        // Sets the date to 1 March of the given year before locking, so the year part of the
        // number can be steered.
        async Task<string?> Fest(Belegart art, int jahr)
        {
            var b = await _o.EntwurfAsync(art);
            await _o.Daten.BelegSpeichernAsync(b with { Datum = new DateOnly(jahr, 3, 1) });
            return (await _o.Daten.FestschreibenAsync(b.Id)).Nummer;
        }
        // Numbers count separately per prefix and year: RE-2025 and AN-2025 both start at 0001,
        // and 2026 starts again at 0001.
        Assert.Equal("RE-2025-0001", await Fest(Belegart.Rechnung, 2025));
        Assert.Equal("AN-2025-0001", await Fest(Belegart.Angebot, 2025));
        Assert.Equal("RE-2025-0002", await Fest(Belegart.Rechnung, 2025));
        Assert.Equal("RE-2026-0001", await Fest(Belegart.Rechnung, 2026));
        var leer = await _o.Daten.NeuerBelegAsync(Belegart.Rechnung, _o.Kunde1);
        // A document without positions cannot be locked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.FestschreibenAsync(leer.Id));
        // The failed attempt used up no number, so 2025 continues with 0003 without a gap.
        Assert.Equal("RE-2025-0003", await Fest(Belegart.Rechnung, 2025));
    }

    [Fact]
    public async Task PdfIstPdfAMitEingebetteterXRechnung()
    {
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        var (pdf, xml) = await _o.Daten.ArchivAsync(fest.Id);
        // Latin1 maps every byte to one character, so text markers inside the binary PDF can be
        // searched for.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("pdfaid:part", text);
        Assert.Contains("/EmbeddedFiles", text);
        Assert.Contains("xrechnung.xml", text);
        Assert.NotNull(xml);
        // The archive file is named after the document number.
        Assert.True(File.Exists(Path.Combine(_o.Pfad, "Archiv", "RE-" + fest.Datum.Year + "-0001.pdf")));
        var angebot = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync(Belegart.Angebot)).Id);
        // A locked offer gets a PDF but no XML.
        Assert.Null((await _o.Daten.ArchivAsync(angebot.Id)).Xml);
    }

    [Fact]
    public async Task XmlEnthaeltVerkaeuferKaeuferPositionenSteuernUndSummen()
    {
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        var xml = XDocument.Parse(Encoding.UTF8.GetString((await _o.Daten.ArchivAsync(fest.Id)).Xml!));
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        string Wert(XElement e, string name) => e.Descendants(ram + name).First().Value;
        var vereinbarung = xml.Descendants(ram + "ApplicableHeaderTradeAgreement").Single();
        Assert.Equal("Beispiel GmbH", Wert(vereinbarung.Element(ram + "SellerTradeParty")!, "Name"));
        Assert.Equal("DE999999999", Wert(vereinbarung.Element(ram + "SellerTradeParty")!, "SpecifiedTaxRegistration"));
        Assert.Equal("Alpha AG", Wert(vereinbarung.Element(ram + "BuyerTradeParty")!, "Name"));
        // The document number is the ID inside the second child element of the root.
        Assert.Equal(fest.Nummer, xml.Root!.Elements().ElementAt(1).Element(ram + "ID")!.Value);
        Assert.Equal(["Beratung", "Buch"], xml.Descendants(ram + "SpecifiedTradeProduct").Select(p => Wert(p, "Name")));
        var steuern = xml.Descendants(ram + "ApplicableHeaderTradeSettlement").Single().Elements(ram + "ApplicableTradeTax")
            .Select(t => (Wert(t, "BasisAmount"), Wert(t, "CalculatedAmount"), Wert(t, "RateApplicablePercent")));
        // One tax block per rate, written with a dot and two decimals: 7 % on 50.00 gives 3.50,
        // and 19 % on 200.00 gives 38.00.
        Assert.Equal([("50.00", "3.50", "7.00"), ("200.00", "38.00", "19.00")], steuern);
        var summen = xml.Descendants(ram + "SpecifiedTradeSettlementHeaderMonetarySummation").Single();
        // Tax total 41.50 = 3.50 + 38.00; with no payments the amount due equals the grand total
        // 291.50.
        Assert.Equal(("250.00", "41.50", "291.50", "291.50"), (Wert(summen, "TaxBasisTotalAmount"), Wert(summen, "TaxTotalAmount"), Wert(summen, "GrandTotalAmount"), Wert(summen, "DuePayableAmount")));
    }

    [Fact]
    public async Task ArchivpruefungMeldetVeraenderteUndFehlendeDateien()
    {
        var a = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        var b = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        Assert.True((await _o.Daten.ArchivPruefenAsync()).InOrdnung);
        var archiv = Path.Combine(_o.Pfad, "Archiv");
        // Appending a single space is enough to count as a change.
        File.AppendAllText(Path.Combine(archiv, a.Nummer + ".xml"), " ");
        File.Delete(Path.Combine(archiv, b.Nummer + ".pdf"));
        var erg = await _o.Daten.ArchivPruefenAsync();
        Assert.False(erg.InOrdnung);
        // Geprueft counts documents, not files.
        Assert.Equal(2, erg.Geprueft);
        // Each problem is reported as the number, the file name and what is wrong with it.
        Assert.Equal([$"{a.Nummer}: {a.Nummer}.xml wurde verändert", $"{b.Nummer}: {b.Nummer}.pdf fehlt"], erg.Probleme);
    }
}
