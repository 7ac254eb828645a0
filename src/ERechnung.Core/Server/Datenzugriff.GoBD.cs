/*
 * Audit-side data access: a filterable read of the change log and a ZIP export for tax auditors.
 * PrueferexportAsync reads the numbered documents of a period, then only their customers and
 * payments and the log entries of the same days. It writes each set as a semicolon-separated CSV
 * in code page 1252, describes the tables in index.xml and can add the archived XML files, logging
 * the export in the same transaction.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Dapper;
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using static ERechnung.Core.Export.Exportdateien;

namespace ERechnung.Server;

public sealed partial class Datenzugriff
{
    /// <summary>
    /// Columns with these names are declared numeric with two decimals in index.xml. Every other
    /// column, Menge and Steuersatz included, is declared alphanumeric.
    /// </summary>
    private static readonly string[] Betraege = ["Netto", "Steuer", "Brutto", "Einzelpreis", "Betrag", "Skonto"];

    /// <summary>
    /// Timestamps are compared as text against yyyy-MM-dd prefixes. Bis is moved one day on and
    /// compared with &lt;, so entries of the Bis day up to its last second are included. Blank
    /// search text becomes null, which disables the filter. Otherwise the trimmed text is matched
    /// case-insensitively anywhere in user, object, id, action and details joined by spaces. The
    /// query returns at most Max entries, newest first.
    /// </summary>
    public Task<IReadOnlyList<Protokolleintrag>> ProtokollAsync(Protokollfilter filter) => Lauf<IReadOnlyList<Protokolleintrag>>((c, t) =>
        c.Query<(long Id, string Zeitpunkt, string Benutzer, string Entitaet, long EntitaetId, string Aktion, string Details)>("""
            SELECT Id, Zeitpunkt, Benutzer, Entitaet, EntitaetId, Aktion, Details FROM protokoll
            WHERE (@von IS NULL OR Zeitpunkt >= @von) AND (@bis IS NULL OR Zeitpunkt < @bis)
              AND (@suche IS NULL OR instr(lower(Benutzer || ' ' || Entitaet || ' ' || EntitaetId || ' ' || Aktion || ' ' || Details), lower(@suche)) > 0)
            ORDER BY Id DESC LIMIT @Max
            """, new
        {
            von = filter.Von?.ToString("yyyy-MM-dd"), bis = filter.Bis?.AddDays(1).ToString("yyyy-MM-dd"),
            suche = string.IsNullOrWhiteSpace(filter.Suche) ? null : filter.Suche.Trim(), filter.Max,
        }, t).Select(p => new Protokolleintrag(p.Id, DateTime.Parse(p.Zeitpunkt, CultureInfo.InvariantCulture), p.Benutzer, p.Entitaet, p.EntitaetId, p.Aktion, p.Details)).ToList());

    /// <summary>ZIP für die Betriebsprüfung: CSV-Tabellen mit index.xml nach dem Beschreibungsstandard, optional die Original-XML.</summary>
    public Task<byte[]> PrueferexportAsync(DateOnly von, DateOnly bis, bool mitArchiv) => Lauf((c, t) =>
    {
        // Any document type qualifies if it has a number and lies in the period, both ends
        // included.
        var belege = Belege(c, t, "WHERE b.Nummer IS NOT NULL AND b.Datum BETWEEN @von AND @bis ORDER BY b.Nummer", new { von, bis });
        var ids = belege.Select(b => b.Id).ToHashSet();
        // Customers and payments are filtered in memory to those of the selected documents, so no
        // unrelated records are exported.
        var kunden = c.Query<Kunde>("SELECT * FROM kunde ORDER BY Id", transaction: t).Where(k => belege.Any(b => b.KundeId == k.Id)).ToList();
        var zahlungen = c.Query<(int Id, int BelegId, string Datum, decimal Betrag, decimal Skonto, Zahlungsart Art, string? Bemerkung, bool Storniert)>(
            "SELECT Id, BelegId, Datum, Betrag, Skonto, Art, Bemerkung, Storniert FROM zahlung ORDER BY Id", transaction: t).Where(z => ids.Contains(z.BelegId)).ToList();
        // Same end-of-day handling as ProtokollAsync: the upper bound is the day after bis,
        // exclusive.
        var protokoll = c.Query<(long Id, string Zeitpunkt, string Benutzer, string Entitaet, long EntitaetId, string Aktion, string Details)>(
            "SELECT * FROM protokoll WHERE Zeitpunkt >= @a AND Zeitpunkt < @e ORDER BY Id",
            new { a = von.ToString("yyyy-MM-dd"), e = bis.AddDays(1).ToString("yyyy-MM-dd") }, t).ToList();
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Each entry holds file name, display name, headers and rows. Menge uses the German
        // decimal comma, dates use dd.MM.yyyy, and the cancellation flag is ja or nein.
        var tabellen = new List<(string Datei, string Name, string[] Spalten, IEnumerable<object?[]> Zeilen)>
        {
            ("belege.csv", "Belege", ["Id", "Belegart", "Belegnummer", "Datum", "KundeId", "Kunde", "Projekt", "Status", "Netto", "Steuer", "Brutto", "BezugId"],
                belege.Select(b => new object?[] { b.Id, b.Art, b.Nummer, b.Datum.ToString("dd.MM.yyyy"), b.KundeId, b.Kunde, b.Projekt, b.Status, Zahl(b.SummeNetto), Zahl(b.SummeBrutto - b.SummeNetto), Zahl(b.SummeBrutto), b.BezugId })),
            ("positionen.csv", "Positionen", ["BelegId", "Belegnummer", "Nr", "Bezeichnung", "Menge", "Einheit", "Einzelpreis", "Steuersatz", "Netto"],
                belege.SelectMany(b => b.Positionen.Select((p, i) => new object?[] { b.Id, b.Nummer, i + 1, p.Bezeichnung, p.Menge.ToString(de), p.Einheit, Zahl(p.Einzelpreis), Zahl(p.Steuersatz), Zahl(p.Netto) }))),
            ("kunden.csv", "Kunden", ["Id", "Kundennummer", "Name", "Strasse", "PLZ", "Ort", "Land", "UStIdNr"],
                kunden.Select(k => new object?[] { k.Id, k.Kundennummer, k.Anzeigename, k.Strasse, k.Plz, k.Ort, k.Land, k.UstId })),
            ("zahlungen.csv", "Zahlungen", ["Id", "BelegId", "Datum", "Betrag", "Skonto", "Art", "Bemerkung", "Storniert"],
                zahlungen.Select(z => new object?[] { z.Id, z.BelegId, DateOnly.Parse(z.Datum, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy"), Zahl(z.Betrag), Zahl(z.Skonto), z.Art, z.Bemerkung, z.Storniert ? "ja" : "nein" })),
            ("protokoll.csv", "Aenderungsprotokoll", ["Id", "Zeitpunkt", "Benutzer", "Objekt", "ObjektId", "Aktion", "Details"],
                protokoll.Select(p => new object?[] { p.Id, p.Zeitpunkt, p.Benutzer, p.Entitaet, p.EntitaetId, p.Aktion, p.Details })),
        };
        var firma = FirmaLesen();
        var ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
        using var ziel = new MemoryStream();
        // leaveOpen keeps the memory stream usable afterwards. The archive's using block must end
        // before ToArray, because the ZIP directory is written when the archive is disposed.
        using (var zip = new ZipArchive(ziel, ZipArchiveMode.Create, true))
        {
            void Datei(string name, byte[] inhalt) { using var s = zip.CreateEntry(name).Open(); s.Write(inhalt); }
            // Writes a header line, then one line per row, each ending in CRLF. Convert.ToString
            // turns null values into empty strings before Feld receives them.
            foreach (var (datei, _, spalten, zeilen) in tabellen)
                Datei(datei, ansi.GetBytes(string.Join(";", spalten) + "\r\n" + string.Concat(zeilen.Select(z => string.Join(";", z.Select(w => Feld(Convert.ToString(w, CultureInfo.InvariantCulture)))) + "\r\n"))));
            // Describes every CSV with comma decimals, point grouping, semicolon delimiter,
            // double-quote encapsulation and the period as range, listing columns in the same
            // order as the CSV headers.
            var index = new XDocument(new XDocumentType("DataSet", null, "gdpdu-01-09-2004.dtd", null),
                new XElement("DataSet", new XElement("Version", "1.0"),
                    new XElement("DataSupplier", new XElement("Name", firma.Name), new XElement("Location", firma.Ort),
                        new XElement("Comment", $"Datenexport für die Betriebsprüfung {von:dd.MM.yyyy} bis {bis:dd.MM.yyyy}")),
                    new XElement("Media", new XElement("Name", "Datenträger 1"), tabellen.Select(tab => new XElement("Table",
                        new XElement("URL", tab.Datei), new XElement("Name", tab.Name), new XElement("DecimalSymbol", ","), new XElement("DigitGroupingSymbol", "."),
                        new XElement("Range", new XElement("From", von.ToString("dd.MM.yyyy")), new XElement("To", bis.ToString("dd.MM.yyyy"))),
                        new XElement("VariableLength", new XElement("ColumnDelimiter", ";"), new XElement("TextEncapsulator", "\""),
                            tab.Spalten.Select(s => new XElement("VariableColumn", new XElement("Name", s), Betraege.Contains(s)
                                ? new XElement("Numeric", new XElement("Accuracy", 2)) : new XElement("AlphaNumeric")))))))));
            Datei("index.xml", Encoding.UTF8.GetBytes(index.ToString()));
            // Archived XML files are chosen by date alone, without the number filter used for the
            // tables, and stored under Archiv/ in the ZIP.
            if (mitArchiv)
                foreach (var s in c.Query<string>("SELECT XmlDatei FROM beleg WHERE XmlDatei IS NOT NULL AND Datum BETWEEN @von AND @bis", new { von, bis }, t))
                    Datei("Archiv/" + s, File.ReadAllBytes(Path.Combine(_ordner, "Archiv", s)));
        }
        Protokollieren(c, t, "GoBD", 0, "Prüferexport", $"{von:dd.MM.yyyy} bis {bis:dd.MM.yyyy}, {belege.Count} Belege" + (mitArchiv ? ", mit Original-XML" : ""));
        return ziel.ToArray();
    });
}
