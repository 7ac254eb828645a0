/*
 * Tests the CSV import chain. Csv.Lesen detects encoding, delimiter and start of data;
 * Stammdatenimport maps columns to fields, checks rows against existing records and options, and
 * applies manual corrections; Datenzugriff.ImportierenAsync then writes the result. The sample
 * customer file has a title line, a blank line, a header and five records. These include a quoted
 * field with a line break, an invalid email, a row without a company and a repeated row, so one
 * file drives most cases.
 */
using System.Text;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class ImportTests
{
    /// <summary>
    /// Windows-1252 needs CodePagesEncodingProvider on .NET.
    /// </summary>
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    private static byte[] Kundendatei() => Ansi.GetBytes(
        "Kundenliste Stand März\r\n\r\n" +
        "Kd-Nr;Firma;Straße;PLZ;Ort;E-Mail\r\n" +
        "K1;Alpha AG;Weg 2;10115;;neu@alpha.test\r\n" +
        "K7;\"Gamma; Söhne\";\"Hof 3\r\nHinterhaus\";50667;Köln;gamma@test\r\n" +
        "K8;;Ring 1;20095;Hamburg;\r\n" +
        "K9;Delta KG;Allee 9;01067;Dresden;delta@test.de\r\n" +
        "K9;Delta KG;Allee 9;01067;Dresden;delta@test.de\r\n");

    private static Dictionary<string, int> Zuordnung(CsvDatei d, Importziel ziel) =>
        Stammdatenimport.AutomatischZuordnen(ziel, d.Spalten).ToDictionary(x => x.Feld, x => x.Index);

    [Fact]
    public void Windows1252MitTitelzeileUndZeilenumbruchImFeld()
    {
        var bytes = Kundendatei();
        Assert.Equal((4, true), Stammdatenimport.Datenbeginn(Importziel.Kunden, bytes, null));
        var d = Csv.Lesen(bytes, null, true, 4);
        Assert.Equal(("Windows-1252", ';'), (d.Kodierung, d.Trennzeichen));
        Assert.Equal(["Kd-Nr", "Firma", "Straße", "PLZ", "Ort", "E-Mail"], d.Spalten);
        // Records are numbered from 4 and counted as records, so K8 is 6 even though the K7 field
        // spans two physical lines.
        Assert.Equal([4, 5, 6, 7, 8], d.Zeilen.Select(z => z.Nummer));
        // Quotes keep the semicolon and the CRLF inside their fields.
        Assert.Equal(["K7", "Gamma; Söhne", "Hof 3\r\nHinterhaus", "50667", "Köln", "gamma@test"], d.Zeilen[1].Werte);
        // Without a header, columns are named Spalte plus a letter; the comma delimiter is
        // detected here.
        Assert.Equal(["Spalte A", "Spalte B"], Csv.Lesen(Encoding.UTF8.GetBytes("a,b\nc,d\n"), null, false).Spalten);
        // Spreadsheet-style letters: 0 is A, 25 is Z, then 26 is AA and 27 is AB.
        Assert.Equal(["A", "Z", "AA", "AB"], new[] { 0, 25, 26, 27 }.Select(Csv.Spaltenbuchstabe));
    }

    [Fact]
    public void AutomatischeZuordnungUndMusterdateiOrdnetSichSelbstZu()
    {
        var d = Csv.Lesen(Kundendatei(), null, true, 4);
        // The German headers map to the Kunde fields by column index.
        Assert.Equal(new Dictionary<string, int> { ["Kundennummer"] = 0, ["Firmenname"] = 1, ["Strasse"] = 2, ["Plz"] = 3, ["Ort"] = 4, ["Email"] = 5 },
            Zuordnung(d, Importziel.Kunden));
        foreach (var ziel in Enum.GetValues<Importziel>())
        {
            // Every target's sample file is checked: written as UTF-8 with BOM, it must map all of
            // its own fields automatically and yield two data rows.
            var bytes = Csv.AlsBytes(Stammdatenimport.Musterdatei(ziel));
            var (ab, kopf) = Stammdatenimport.Datenbeginn(ziel, bytes, null);
            var muster = Csv.Lesen(bytes, null, kopf, ab);
            Assert.Equal("UTF-8 mit BOM", muster.Kodierung);
            Assert.Equal(Stammdatenimport.Felder(ziel).Select(f => f.Name), Zuordnung(muster, ziel).Keys);
            Assert.Equal(2, muster.Zeilen.Count);
        }
    }

    /// <summary>
    /// An existing customer with id 5 whose number K1 matches the file's first row; its phone
    /// number is not in the file.
    /// </summary>
    private static readonly Kunde Alpha = new() { Id = 5, Kundennummer = "K1", Firmenname = "Alpha AG", Ort = "Berlin", Telefon = "030 1" };

    [Theory]
    [InlineData(Dublettenregel.Ueberspringen, false)]
    [InlineData(Dublettenregel.Aktualisieren, false)]
    [InlineData(Dublettenregel.Aktualisieren, true)]
    public void PruefungMitNeuenDoppeltenFehlerhaftenUndAusgelassenenZeilen(Dublettenregel regel, bool leereWerte)
    {
        var d = Csv.Lesen(Kundendatei(), null, true, 4);
        // Options: the duplicate rule, whether empty values overwrite, and the row numbers to
        // skip, here 6 (K8).
        var p = Stammdatenimport.KundenPruefen(d, Zuordnung(d, Importziel.Kunden), [Alpha], new(regel, leereWerte, new HashSet<int> { 6 }));
        var aktualisieren = regel == Dublettenregel.Aktualisieren;
        // Traced per row: K1 matches the existing record, K7 has an invalid email, K8 is skipped,
        // the first K9 is new, and the second K9 repeats it.
        Assert.Equal([aktualisieren ? Importaktion.Aktualisieren : Importaktion.Ueberspringen, Importaktion.Fehler, Importaktion.Ueberspringen, Importaktion.Neu, Importaktion.Fehler],
            p.Zeilen.Select(z => z.Aktion));
        Assert.Contains("E-Mail-Adresse „gamma@test“ ist ungültig.", p.Zeilen[1].Fehler);
        Assert.True(p.Zeilen[2].Ausgelassen);
        Assert.Equal("Doppelt in der Datei (wie Zeile 7).", Assert.Single(p.Zeilen[4].Fehler));
        // Counted as new, updated, skipped and faulty; skipping K1 under Ueberspringen raises the
        // skipped count from 1 to 2.
        Assert.Equal((1, aktualisieren ? 1 : 0, aktualisieren ? 1 : 2, 2), (p.Neu, p.Aktualisiert, p.Uebersprungen, p.Fehlerhaft));
        Assert.Empty(p.Allgemein);
        if (aktualisieren)
        {
            var alpha = p.Uebernahme.Single(k => k.Id == 5);
            Assert.Equal(("neu@alpha.test", "10115"), (alpha.Email, alpha.Plz));
            // Telefon has no column and is kept; the empty Ort in the file overwrites Berlin only
            // when leereWerte is set.
            Assert.Equal(("030 1", leereWerte ? "" : "Berlin"), (alpha.Telefon, alpha.Ort));
        }
        // With the last argument false, the report states that the data were only checked.
        Assert.Contains("nur geprüft", Stammdatenimport.Bericht(p, "kunden.csv", Importziel.Kunden, DateTime.Now, false));
    }

    [Fact]
    public void HandkorrekturMachtFehlerhafteZeileZuNeuer()
    {
        var d = Csv.Lesen(Kundendatei(), null, true, 4);
        var leer = new Importoptionen(Dublettenregel.Ueberspringen, false, new HashSet<int>());
        // Corrections are keyed by row number and then by field name.
        var korrekturen = new Dictionary<int, Dictionary<string, string>> { [6] = new() { ["Nachname"] = "Nord" }, [5] = new() { ["Email"] = "info@gamma.de" } };
        // The check runs on the returned file and mapping rather than the originals.
        var (datei, zuordnung) = Stammdatenimport.MitKorrekturen(d, Zuordnung(d, Importziel.Kunden), korrekturen);
        var p = Stammdatenimport.KundenPruefen(datei, zuordnung, [], leer);
        // Both corrected rows become new, but the repeated K9 stays an error.
        Assert.Equal([Importaktion.Neu, Importaktion.Neu, Importaktion.Neu, Importaktion.Neu, Importaktion.Fehler], p.Zeilen.Select(z => z.Aktion));
        Assert.Contains(p.Uebernahme, k => k.Nachname == "Nord" && k.Ort == "Hamburg");
    }

    [Fact]
    public void ArtikelPruefenDeutschesZahlenformatUndSteuersaetze()
    {
        // A header and four rows: a German number, a dot-decimal price, the rate 16 and a row with
        // empty price and rate.
        var bytes = Encoding.UTF8.GetBytes("Bezeichnung;Preis;MwSt\nA;1.234,50;7\nB;12.50;19\nC;3,00;16\nD;;\n");
        var d = Csv.Lesen(bytes, null, true, 2);
        var saetze = new[] { 7m, 19m }.Select(s => new Steuersatz { Satz = s }).ToList();
        var p = Stammdatenimport.ArtikelPruefen(d, Zuordnung(d, Importziel.Artikel), [], saetze, new(Dublettenregel.Ueberspringen, false, new HashSet<int>()));
        // Only A passes: B fails although 19 is an allowed rate, C has the rate 16 that is not in
        // the list, and D has no price.
        Assert.Equal([Importaktion.Neu, Importaktion.Fehler, Importaktion.Fehler, Importaktion.Fehler], p.Zeilen.Select(z => z.Aktion));
        // 1.234,50 is read as 1234.50, and the unit defaults to Stück.
        Assert.Equal((1234.50m, 7m, "Stück"), (p.Uebernahme[0].Preis, p.Uebernahme[0].Steuersatz, p.Uebernahme[0].Einheit));
        Assert.Equal("Preis (netto) fehlt.", Assert.Single(p.Zeilen[3].Fehler));
        var ohnePreis = Stammdatenimport.ArtikelPruefen(d, new() { ["Bezeichnung"] = 0 }, [], saetze, new(Dublettenregel.Ueberspringen, false, new HashSet<int>()));
        // An unmapped required field is a general problem, and nothing is taken over.
        Assert.Equal("Das Pflichtfeld „Preis (netto)“ ist keiner Spalte zugeordnet.", Assert.Single(ohnePreis.Allgemein));
        Assert.Empty(ohnePreis.Uebernahme);
    }

    [Fact]
    public async Task ImportSchreibtUndAktualisiertDatensaetze()
    {
        using var o = new Datenordner();
        var d = Csv.Lesen(Kundendatei(), null, true, 4);
        // Skipping rows 5, 6 and 8 leaves K1 to update and the first K9 as new.
        var optionen = new Importoptionen(Dublettenregel.Aktualisieren, false, new HashSet<int> { 5, 6, 8 });
        var p = Stammdatenimport.KundenPruefen(d, Zuordnung(d, Importziel.Kunden), await o.Daten.ListeAsync<Kunde>(), optionen);
        // The result counts one new and one updated record.
        Assert.Equal((1, 1), await o.Daten.ImportierenAsync(p.Uebernahme, "kunden.csv"));
        var kunden = await o.Daten.ListeAsync<Kunde>();
        // The fixture's two customers plus K9.
        Assert.Equal(3, kunden.Count);
        Assert.Equal("neu@alpha.test", kunden.Single(k => k.Kundennummer == "K1").Email);
        Assert.Equal("Delta KG", kunden.Single(k => k.Kundennummer == "K9").Firmenname);
        // The import is logged with the file name and the counts in its text.
        Assert.Contains(await o.Daten.ProtokollAsync(new(null, null, "kunden.csv: 1 neu, 1 aktualisiert", 10)), e => e.Aktion == "importiert");
    }
}
