/*
 * Builds the preview and the output files for the export targets from committed documents.
 * Vorschau checks each document with Fehler, decides which rows are included, and sums the
 * included tax lines per rate. Erzeugen checks that preview, takes the included documents by
 * position, and dispatches to one of three outputs: the CSV list, the EXTF booking and debtor
 * files, or the ZIP transfer. Text fields go through Feld and amounts through Zahl, and CSV output
 * is encoded in code page 1252.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;

namespace ERechnung.Core.Export;

/// <summary>Ein festgeschriebener Beleg mit Kunde, Archiv-PDF und bisherigen Exporten an dieses Ziel.</summary>
public sealed record Exportbeleg(Beleg Beleg, Kunde? Kunde, byte[]? Pdf, bool BereitsExportiert);

/// <summary>Baut Vorschau und Dateien der fünf Exportarten.</summary>
public static class Exportdateien
{
    /// <summary>
    /// German culture, so Zahl writes a comma as the decimal separator.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Erloeskonto(Firma f, decimal satz)
    {
        // Only the rates 19, 7 and 0 in the two Kontenrahmen values have an account. Any other
        // combination yields an empty string, which Fehler treats as a blocking error.
        var konto = (f.Kontenrahmen, satz) switch
        {
            (Kontenrahmen.SKR03, 19m) => "8400", (Kontenrahmen.SKR03, 7m) => "8300", (Kontenrahmen.SKR03, 0m) => "8100",
            (Kontenrahmen.SKR04, 19m) => "4400", (Kontenrahmen.SKR04, 7m) => "4300", (Kontenrahmen.SKR04, 0m) => "4100",
            _ => null,
        };
        // Padded on the right with zeros to the ledger account length: "8400" with
        // Sachkontenlaenge 6 becomes "840000", and with length 4 it stays unchanged.
        return konto is null ? "" : konto.PadRight(f.Sachkontenlaenge, '0');
    }

    /// <summary>Personenkonto: eine Stelle länger als die Sachkonten, ab 10000 (bei Länge 4).</summary>
    public static string Debitorenkonto(Firma f, int kundeId) => ((long)Math.Pow(10, f.Sachkontenlaenge) + kundeId).ToString();

    /// <summary>
    /// True for DatevCsv, DatevOnline, and Simba with SimbaAlsExtf set, the cases checked for
    /// adviser and client number.
    /// </summary>
    private static bool IstDatev(Exportauftrag a) => a.Ziel is Exportziel.DatevCsv or Exportziel.DatevOnline || (a.Ziel == Exportziel.Simba && a.SimbaAlsExtf);

    public static Exportvorschau Vorschau(Exportauftrag a, IReadOnlyList<Exportbeleg> belege, Firma f, Exporteinstellungen e)
    {
        var allgemein = new List<string>();
        // These general problems block the whole export in Erzeugen, whatever FehlerhafteAuslassen
        // says.
        if (IstDatev(a) && (f.DatevBeraternummer is null || f.DatevMandantennummer is null))
            allgemein.Add("Für DATEV fehlen Berater- und Mandantennummer (unter „Einstellungen“ eintragen und speichern).");
        // The is-or pattern binds before &&, so this applies to DatevOnline or Simba, each only
        // while SimbaAlsExtf is false.
        if (a.Ziel is Exportziel.DatevOnline or Exportziel.Simba && !a.SimbaAlsExtf && e.Ordnerbezeichnung.Length == 0)
            allgemein.Add("Die Ordnerbezeichnung für den Belegtransfer ist leer.");
        var zeilen = belege.Select(x =>
        {
            var grund = Fehler(x, f, a, e);
            // A faulty row is never included. An already exported row is included only when
            // BereitsExportierteEinbeziehen is set, and it is then not marked as an error.
            var enthalten = grund is null && (!x.BereitsExportiert || a.BereitsExportierteEinbeziehen);
            return new Exportzeile(x.Beleg.Id, x.Beleg.Nummer!, x.Beleg.Datum, x.Beleg.Kunde, x.Beleg.SummeBrutto, enthalten, grund is not null, grund, x.BereitsExportiert);
        }).ToList();
        // Zip pairs each document with its row by position, which holds because zeilen was built
        // from belege in the same order.
        var enthaltene = belege.Zip(zeilen).Where(x => x.Second.Enthalten).Select(x => x.First);
        // Example: included tax lines of net 100 at 19, net 50 at 19 and net 20 at 7 give two
        // sums, first 19 with net 150, then 7 with net 20; each gets the account for its rate.
        var summen = enthaltene.SelectMany(x => x.Beleg.Steuern).GroupBy(s => s.Satz).OrderByDescending(g => g.Key)
            .Select(g => new Exportsumme(Erloeskonto(f, g.Key), g.Key, g.Sum(s => s.Netto), g.Sum(s => s.Steuer), g.Sum(s => s.Netto + s.Steuer))).ToList();
        return new Exportvorschau(zeilen, summen, allgemein);
    }

    private static string? Fehler(Exportbeleg x, Firma f, Exportauftrag a, Exporteinstellungen e)
    {
        // Returns the first reason that applies, in this order: no customer, zero gross, a rate
        // without account, a missing PDF. Null means the document can be exported.
        if (x.Kunde is null) return "Kein Kunde zugeordnet.";
        if (x.Beleg.SummeBrutto == 0) return "Der Betrag ist 0.";
        if (x.Beleg.Steuern.FirstOrDefault(s => Erloeskonto(f, s.Satz).Length == 0) is { } s)
            return $"Für {s.Satz:0.##} % Umsatzsteuer gibt es kein Erlöskonto.";
        // The PDF is required only where the output copies it: the plain CSV export, and the ZIP
        // transfers when images are to be included.
        var mitPdf = a.Ziel == Exportziel.Csv || (a.Ziel is Exportziel.DatevOnline or Exportziel.Simba && !a.SimbaAlsExtf && e.BelegbilderMitliefern);
        return mitPdf && x.Pdf is null ? "Die archivierte PDF fehlt." : null;
    }

    /// <summary>Die Dateien zu den Belegen, die die Vorschau enthält.</summary>
    public static Exportergebnis Erzeugen(Exportauftrag a, Exportvorschau vorschau, IReadOnlyList<Exportbeleg> belege, Firma f, Exporteinstellungen e, DateTime jetzt, string benutzer)
    {
        // The preview must match belege in count and order, since the included documents are
        // picked by position below.
        if (vorschau.Allgemein.Count > 0) throw new InvalidOperationException(string.Join("\n", vorschau.Allgemein));
        var fehlerhaft = vorschau.Zeilen.Where(z => z.Fehler).ToList();
        // Faulty rows abort with every number and reason listed unless FehlerhafteAuslassen is
        // set; in that case Vorschau has already excluded them as not Enthalten.
        if (fehlerhaft.Count > 0 && !a.FehlerhafteAuslassen)
            throw new InvalidOperationException("Fehlerhafte Belege:\n" + string.Join("\n", fehlerhaft.Select(z => $"{z.Nummer}: {z.Fehlertext}")) +
                                                "\n\nBitte korrigieren oder „Fehlerhafte auslassen“ wählen.");
        var enthalten = belege.Zip(vorschau.Zeilen).Where(x => x.Second.Enthalten).Select(x => x.First).ToList();
        if (enthalten.Count == 0) throw new InvalidOperationException("Im Zeitraum gibt es keine Belege für diesen Export.");
        // File names carry the period as Von and Bis in yyyy-MM-dd form, joined by "_bis_".
        var zeitraum = $"{a.Von:yyyy-MM-dd}_bis_{a.Bis:yyyy-MM-dd}";
        // DatevCsv yields two files, and Simba yields one EXTF file or one ZIP depending on
        // SimbaAlsExtf. Any remaining target yields the DATEV_Belegtransfer ZIP.
        IReadOnlyList<(string, byte[])> dateien = a.Ziel switch
        {
            Exportziel.Csv => CsvListe(enthalten, f, $"Export_{zeitraum}"),
            Exportziel.DatevCsv => [($"EXTF_Buchungsstapel_{zeitraum}.csv", Buchungsstapel(a, enthalten, f, e, jetzt, benutzer)),
                ($"EXTF_Debitoren_{zeitraum}.csv", Debitoren(a, enthalten, f, e, jetzt, benutzer))],
            Exportziel.Simba when a.SimbaAlsExtf => [($"Simba_EXTF_Buchungsstapel_{zeitraum}.csv", Buchungsstapel(a, enthalten, f, e, jetzt, benutzer))],
            Exportziel.Simba => [($"Simba_Belegtransfer_{zeitraum}.zip", Belegtransfer(enthalten, f, e, jetzt))],
            _ => [($"DATEV_Belegtransfer_{zeitraum}.zip", Belegtransfer(enthalten, f, e, jetzt))],
        };
        // The skipped count is reported only when faulty rows were left out; otherwise it is 0,
        // because any fault would have thrown above.
        return new Exportergebnis(a.Ziel, enthalten.Count, enthalten.Sum(x => x.Beleg.SummeBrutto), a.FehlerhafteAuslassen ? fehlerhaft.Count : 0, dateien);
    }

    /// <summary>
    /// Projekt falls back to the customer when the project is empty, and any unlisted source gives
    /// customer and number. The result is cut to 60 characters.
    /// </summary>
    private static string Text(Exportbeleg x, Buchungstextquelle q) => (q switch
    {
        Buchungstextquelle.Kunde => x.Beleg.Kunde,
        Buchungstextquelle.Belegnummer => x.Beleg.Nummer!,
        Buchungstextquelle.Projekt => x.Beleg.Projekt is { Length: > 0 } p ? p : x.Beleg.Kunde,
        _ => $"{x.Beleg.Kunde} {x.Beleg.Nummer}",
    }) is var t && t.Length > 60 ? t[..60] : t;

    /// <summary>
    /// Always two decimals, with a comma and no grouping: 1234.5 becomes "1234,50".
    /// </summary>
    internal static string Zahl(decimal d) => d.ToString("0.00", De);

    /// <summary>
    /// Code page 1252 is taken from CodePagesEncodingProvider, because .NET Core builds in only a
    /// few encodings; characters the code page lacks cannot be kept.
    /// </summary>
    private static byte[] Ansi(StringBuilder s) => CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetBytes(s.ToString());

    /// <summary>
    /// Always quoted, with inner quotes doubled and line breaks turned into spaces: a"b becomes
    /// "a""b", and a two-line value stays in one field.
    /// </summary>
    internal static string Feld(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"").ReplaceLineEndings(" ") + "\"";

    private static List<(string, byte[])> CsvListe(List<Exportbeleg> belege, Firma f, string ordner)
    {
        // One row per tax rate of each document, so a document with two rates gives two rows
        // sharing number and PDF path.
        var s = new StringBuilder("Datum;Belegnummer;Belegart;Kunde;Debitor;Brutto;Netto;Steuer;Steuersatz;Erlöskonto;Buchungstext;Belegdatei\r\n");
        var dateien = new List<(string, byte[])>();
        foreach (var x in belege)
        {
            var pdf = $"{Festschreibung.Dateiname(x.Beleg.Nummer!)}.pdf";
            foreach (var st in x.Beleg.Steuern)
                s.Append($"{x.Beleg.Datum:dd.MM.yyyy};{Feld(x.Beleg.Nummer)};{Feld(BelegPdf.Titel(x.Beleg.Art))};{Feld(x.Beleg.Kunde)};{Debitorenkonto(f, x.Kunde!.Id)};" +
                         $"{Zahl(st.Netto + st.Steuer)};{Zahl(st.Netto)};{Zahl(st.Steuer)};{st.Satz.ToString("0.##", De)};{Erloeskonto(f, st.Satz)};{Feld(Text(x, Buchungstextquelle.KundeUndNummer))};{Feld("Belege/" + pdf)}\r\n");
            // The PDF is added once per document, under the path the rows reference relative to
            // the export folder.
            dateien.Add(($"{ordner}/Belege/{pdf}", x.Pdf!));
        }
        // The list is inserted at the front after the loop, because its content is complete only
        // then.
        dateien.Insert(0, ($"{ordner}/Buchungsliste.csv", Ansi(s)));
        return dateien;
    }

    /// <summary>Kopfzeile einer DATEV-EXTF-Datei (Format 700).</summary>
    private static string Kopf(int kategorie, string name, int version, Exportauftrag a, Firma f, Exporteinstellungen e, DateTime jetzt, string benutzer, bool mitStapel)
    {
        // Start of the fiscal year containing Von: with start month 7, a Von in March of year Y
        // gives 1 July of Y-1, and a Von in September gives 1 July of Y.
        var wj = new DateOnly(a.Von.Month >= f.WirtschaftsjahrBeginnMonat ? a.Von.Year : a.Von.Year - 1, f.WirtschaftsjahrBeginnMonat, 1);
        // The timestamp includes milliseconds. The period, batch name, and the flag and currency
        // fields after the dictation code are filled only when mitStapel is true, so the debtor
        // file leaves them empty.
        return string.Join(";", "\"EXTF\"", "700", kategorie, Feld(name), version, jetzt.ToString("yyyyMMddHHmmssfff"), "", "\"ER\"", Feld(benutzer), "\"\"",
            f.DatevBeraternummer, f.DatevMandantennummer, wj.ToString("yyyyMMdd"), f.Sachkontenlaenge,
            mitStapel ? a.Von.ToString("yyyyMMdd") : "", mitStapel ? a.Bis.ToString("yyyyMMdd") : "", Feld(mitStapel ? e.Stapelbezeichnung : ""),
            Feld(e.Diktatkuerzel), mitStapel ? "1" : "", mitStapel ? "0" : "", mitStapel ? (e.StapelFestschreiben ? "1" : "0") : "", mitStapel ? "\"EUR\"" : "",
            "", "\"\"", "", "", f.Kontenrahmen == Kontenrahmen.SKR03 ? "\"03\"" : "\"04\"", "", "", "\"\"", "\"\"") + "\r\n";
    }

    public static byte[] Buchungsstapel(Exportauftrag a, List<Exportbeleg> belege, Firma f, Exporteinstellungen e, DateTime jetzt, string benutzer)
    {
        var s = new StringBuilder(Kopf(21, "Buchungsstapel", 13, a, f, e, jetzt, benutzer, true));
        s.Append("Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;WKZ Umsatz;Kurs;Basis-Umsatz;WKZ Basis-Umsatz;Konto;Gegenkonto (ohne BU-Schlüssel);BU-Schlüssel;Belegdatum;Belegfeld 1;Belegfeld 2;Skonto;Buchungstext\r\n");
        foreach (var x in belege)
            foreach (var st in x.Beleg.Steuern)
            {
                // Gross per tax line, since each rate of a document becomes its own booking row.
                var brutto = st.Netto + st.Steuer;
                // The amount is written without sign and the sign goes into the S/H flag, so a
                // line of -119 writes 119,00 with "H". The date field holds only day and month.
                // Debitorenkonto adds the customer id to 10 to the power of Sachkontenlaenge, so
                // customer 7 with length 4 gets 10007.
                s.Append($"{Zahl(Math.Abs(brutto))};{(brutto < 0 ? "\"H\"" : "\"S\"")};\"EUR\";;;;{Debitorenkonto(f, x.Kunde!.Id)};{Erloeskonto(f, st.Satz)};\"\";" +
                         $"{x.Beleg.Datum:ddMM};{Feld(x.Beleg.Nummer)};\"\";;{Feld(Text(x, e.Buchungstext))}\r\n");
            }
        return Ansi(s);
    }

    public static byte[] Debitoren(Exportauftrag a, List<Exportbeleg> belege, Firma f, Exporteinstellungen e, DateTime jetzt, string benutzer)
    {
        var s = new StringBuilder(Kopf(16, "Debitoren/Kreditoren", 5, a, f, e, jetzt, benutzer, false));
        s.Append("Konto;Name (Adressattyp Unternehmen);Unternehmensgegenstand;Name (Adressattyp natürl. Person);Vorname (Adressattyp natürl. Person);Name (Adressattyp keine Angabe);Adressattyp;Kurzbezeichnung;EU-Land;EU-UStID;Anrede;Titel/Akad. Grad;Adelstitel;Namensvorsatz;Adressart;Straße;Postfach;Postleitzahl;Ort;Land\r\n");
        // Each customer appears once, however many of the documents belong to them.
        foreach (var k in belege.Select(x => x.Kunde!).DistinctBy(k => k.Id))
        {
            // A non-empty company name fills the company column with type 2; otherwise last and
            // first name fill the person columns with type 1.
            var firma = k.Firmenname is { Length: > 0 };
            var ust = k.UstId ?? "";
            // The short name is cut to 15 characters. The VAT id is split after two characters, so
            // DE123 gives DE and 123, and ids of two characters or fewer leave both fields empty.
            // An empty country becomes DE.
            s.Append($"{Debitorenkonto(f, k.Id)};{Feld(firma ? k.Firmenname : "")};\"\";{Feld(firma ? "" : k.Nachname)};{Feld(firma ? "" : k.Vorname)};\"\";{(firma ? "2" : "1")};" +
                     $"{Feld(k.Anzeigename.Length > 15 ? k.Anzeigename[..15] : k.Anzeigename)};{Feld(ust.Length > 2 ? ust[..2] : "")};{Feld(ust.Length > 2 ? ust[2..] : "")};\"\";\"\";\"\";\"\";\"STR\";" +
                     $"{Feld(k.Strasse)};\"\";{Feld(k.Plz)};{Feld(k.Ort)};{Feld(k.Land is { Length: > 0 } l ? l : "DE")}\r\n");
        }
        return Ansi(s);
    }

    private static readonly XNamespace Dok = "http://xml.datev.de/bedi/tps/document/v06.0";
    private static readonly XNamespace Led = "http://xml.datev.de/bedi/tps/ledger/v060";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>ZIP für DATEV Belegtransfer: document.xml, je Rechnung Belegsatzdaten und (wahlweise) die PDF.</summary>
    public static byte[] Belegtransfer(List<Exportbeleg> belege, Firma f, Exporteinstellungen e, DateTime jetzt)
    {
        // Invariant culture here, so the XML amounts use a point: 19.5 becomes "19.50".
        static string Betrag(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
        using var ziel = new MemoryStream();
        // leaveOpen keeps ziel usable after the archive is disposed. Disposal writes the ZIP
        // directory, so reading the bytes must wait until this block has ended.
        using (var zip = new ZipArchive(ziel, ZipArchiveMode.Create, true))
        {
            // Each Datei call writes one archive entry. Xml writes the declaration line itself
            // before the root element.
            void Datei(string name, byte[] inhalt) { using var s = zip.CreateEntry(name).Open(); s.Write(inhalt); }
            byte[] Xml(XDocument d) => Encoding.UTF8.GetBytes(d.Declaration + "\r\n" + d.Root);
            var dokumente = new List<XElement>();
            foreach (var x in belege)
            {
                var name = Festschreibung.Dateiname(x.Beleg.Nummer!);
                // JeBeleg collapses a document into one line: it takes the rate of the entry with
                // the largest absolute net, the total net, and gross minus net as tax. Net 100 at
                // 19 % plus net 50 at 7 % gives one line at 19 % with net 150. Otherwise each rate
                // keeps its own line.
                var zeilen = e.Zeilenbildung == Zeilenbildung.JeBeleg
                    ? [new Steuerbetrag(x.Beleg.Steuern.MaxBy(s => Math.Abs(s.Netto))!.Satz, x.Beleg.SummeNetto, x.Beleg.SummeBrutto - x.Beleg.SummeNetto)]
                    : x.Beleg.Steuern;
                // Null children, as produced when KontierungMitliefern or ZahlungsauftragFalse is
                // off, are skipped by LINQ to XML, so those elements are simply absent. partyId
                // uses the customer number when set, else the id, and dueDate is the document date
                // plus Zahlungsziel days.
                var ledger = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Led + "LedgerImport",
                    new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute("version", "060"), new XAttribute("generator_info", "ERechnung"), new XAttribute("generating_system", "ERechnung"),
                    new XElement(Led + "consolidate", new XAttribute("consolidatedAmount", Betrag(x.Beleg.SummeBrutto)), new XAttribute("consolidatedDate", x.Beleg.Datum.ToString("yyyy-MM-dd")),
                        new XAttribute("consolidatedInvoiceId", x.Beleg.Nummer!), new XAttribute("consolidatedCurrencyCode", "EUR"),
                        zeilen.Select(st => new XElement(Led + "accountsReceivableLedger",
                            new XElement(Led + "date", x.Beleg.Datum.ToString("yyyy-MM-dd")),
                            new XElement(Led + "amount", Betrag(st.Netto + st.Steuer)),
                            e.KontierungMitliefern ? new XElement(Led + "accountNo", Erloeskonto(f, st.Satz)) : null,
                            new XElement(Led + "tax", Betrag(st.Satz)),
                            new XElement(Led + "information", BelegPdf.Titel(x.Beleg.Art)),
                            new XElement(Led + "currencyCode", "EUR"),
                            new XElement(Led + "invoiceId", x.Beleg.Nummer),
                            new XElement(Led + "bookingText", Text(x, e.Buchungstext)),
                            new XElement(Led + "partyId", x.Kunde!.Kundennummer is { Length: > 0 } kn ? kn : x.Kunde.Id.ToString()),
                            e.ZahlungsauftragFalse ? new XElement(Led + "paymentOrder", "false") : null,
                            new XElement(Led + "customerName", x.Beleg.Kunde),
                            new XElement(Led + "customerCity", x.Kunde.Ort ?? ""),
                            e.KontierungMitliefern ? new XElement(Led + "bpAccountNo", Debitorenkonto(f, x.Kunde.Id)) : null,
                            new XElement(Led + "dueDate", x.Beleg.Datum.AddDays(x.Beleg.Zahlungsziel).ToString("yyyy-MM-dd")))))));
                Datei($"Belegsatzdaten_{name}.xml", Xml(ledger));
                // When BelegbilderMitliefern is set, Fehler has already excluded documents without
                // a PDF, so x.Pdf is present here.
                if (e.BelegbilderMitliefern) Datei(name + ".pdf", x.Pdf!);
                // The folder path is Belege, then Ordnerbezeichnung, plus a year/month level when
                // Ablagestruktur is set.
                var ablage = new XElement(Dok + "repository", new XElement(Dok + "level", new XAttribute("id", "1"), new XAttribute("name", "Belege")),
                    new XElement(Dok + "level", new XAttribute("id", "2"), new XAttribute("name", e.Ordnerbezeichnung)));
                if (e.Ablagestruktur) ablage.Add(new XElement(Dok + "level", new XAttribute("id", "3"), new XAttribute("name", x.Beleg.Datum.ToString("yyyy/MM"))));
                // Each document entry gets a new GUID on every run, so two exports of the same
                // document differ in this value.
                dokumente.Add(new XElement(Dok + "document", new XAttribute("guid", Guid.NewGuid()), new XAttribute("processID", "1"), new XAttribute("type", "2"),
                    new XElement(Dok + "description", $"{BelegPdf.Titel(x.Beleg.Art)} {x.Beleg.Nummer}"),
                    new XElement(Dok + "keywords", x.Beleg.Kunde),
                    e.BelegbilderMitliefern ? new XElement(Dok + "extension", new XAttribute(Xsi + "type", "File"), new XAttribute("name", name + ".pdf")) : null,
                    new XElement(Dok + "extension", new XAttribute(Xsi + "type", "accountsReceivableLedger"), new XAttribute("datafile", $"Belegsatzdaten_{name}.xml"),
                        new XElement(Dok + "property", new XAttribute("key", "1"), new XAttribute("value", x.Beleg.Datum.ToString("yyyy-MM"))),
                        new XElement(Dok + "property", new XAttribute("key", "3"), new XAttribute("value", e.Ordnerbezeichnung))),
                    ablage));
            }
            // Written last, once every document entry has been collected.
            Datei("document.xml", Xml(new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Dok + "archive",
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute("version", "6.0"), new XAttribute("generatingSystem", "ERechnung"),
                new XElement(Dok + "header", new XElement(Dok + "date", jetzt.ToString("yyyy-MM-ddTHH:mm:ss")), new XElement(Dok + "description", e.Ordnerbezeichnung),
                    new XElement(Dok + "consultantNumber", f.DatevBeraternummer), new XElement(Dok + "clientNumber", f.DatevMandantennummer)),
                new XElement(Dok + "content", dokumente)))));
        }
        return ziel.ToArray();
    }
}
