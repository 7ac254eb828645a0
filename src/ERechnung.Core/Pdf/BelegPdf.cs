/*
 * Renders a document as PDF/A with PDFsharp. It registers a font resolver, then draws the
 * letterhead, the address block, the title, a paged table of lines and the totals, and can embed
 * an e-invoice XML as an associated file. The local functions share the page graphics g and the
 * vertical cursor y. Seite opens each page and resets y, and every Text call draws at the current
 * y before the caller advances it.
 */
using System.Globalization;
using ERechnung.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.UniversalAccessibility;
using PdfSharp.UniversalAccessibility.Drawing;

namespace ERechnung.Export.Pdf;

/// <summary>Vollstaendig druckt den Briefkopf; OhneBriefkopf lässt ihn für vorgedrucktes Papier weg.</summary>
public enum Briefkopf { Vollstaendig, OhneBriefkopf }

public static class Festschreibung
{
    /// <summary>Dateisystemtauglicher Name, z. B. „RE-2026-0001“ oder „Entwurf_Rechnung_Müller_GmbH_3“.</summary>
    public static string Dateiname(string name)
    {
        // After trimming, invalid file-name characters, the listed reserved characters, spaces and
        // control characters all become underscores, so Entwurf Rechnung 3 turns into
        // Entwurf_Rechnung_3. A name that is empty after trimming yields Beleg.
        var ungueltig = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?* ").ToHashSet();
        var text = new string(name.Trim().Select(c => ungueltig.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        return text.Length == 0 ? "Beleg" : text;
    }
}

public static class BelegPdf
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Titel(Belegart art) => art switch
    {
        Belegart.Angebot => "Angebot",
        Belegart.Auftragsbestaetigung => "Auftragsbestätigung",
        Belegart.Lieferschein => "Lieferschein",
        Belegart.Storno => "Stornorechnung",
        _ => "Rechnung",
    };

    /// <summary>Rendert den Beleg als PDF/A; eine E-Rechnung wird eingebettet.</summary>
    public static byte[] Erzeugen(Beleg b, Kunde? k, Firma f, Briefkopf briefkopf, byte[]? xml)
    {
        Schriften.Einrichten();
        using var doc = new PdfDocument();
        doc.Info.Title = $"{Titel(b.Art)} {b.Nummer}".Trim();
        doc.Info.Author = f.Name;
        doc.SetPdfA();
        var normal = new XFont("Arial", 10);
        var fett = new XFont("Arial", 10, XFontStyleEx.Bold);
        var gross = new XFont("Arial", 16, XFontStyleEx.Bold);
        // The local functions below capture g and y. g stays null until the first Seite call,
        // which is why Dispose there is null-conditional.
        XGraphics g = null!;
        double y = 0;
        void Seite()
        {
            g?.Dispose();
            g = XGraphics.FromPdfPage(doc.AddPage());
            y = 50;
            if (briefkopf == Briefkopf.Vollstaendig)
            {
                Schreiben(f.Name, gross, 50, y + 10);
                Schreiben($"{f.Strasse} · {f.Plz} {f.Ort} · {f.Telefon} · {f.Email}", normal, 50, y + 28);
                Schreiben($"{f.Bank} · IBAN {f.Iban} · BIC {f.Bic} · USt-IdNr. {f.UstId} · St.-Nr. {f.Steuernummer}", new XFont("Arial", 8), 50, 810);
            }
            // Content always starts at 150, whether or not the letterhead was drawn, so
            // pre-printed paper gets the same layout.
            y = 150;
        }
        // PDF/A mit PDFsharp verlangt Text in der Dokumentstruktur.
        void Schreiben(string s, XFont schrift, double x, double hoehe, bool rechts = false) =>
            g.DrawString(s, schrift, XBrushes.Black, x, hoehe, rechts ? XStringFormats.BaseLineRight : XStringFormats.BaseLineLeft, PdfBlockLevelElementTag.Paragraph);
        void Text(string s, XFont schrift, double x, bool rechts = false) => Schreiben(s, schrift, x, y, rechts);
        void Linie(double von)
        {
            // Lines are drawn as artifacts, which keeps them out of the tagged structure tree.
            var struktur = UAManager.ForDocument(doc).StructureBuilder;
            struktur.BeginArtifact();
            g.DrawLine(XPens.Black, von, y, 545, y);
            struktur.End();
        }
        Seite();
        if (briefkopf == Briefkopf.Vollstaendig)
            Schreiben($"{f.Name} · {f.Strasse} · {f.Plz} {f.Ort}", new XFont("Arial", 7), 50, y - 12);
        // Prints company, person name (or the free-text Kunde when no customer record exists),
        // street, then postcode and city. Empty entries are skipped, and each printed line
        // advances y by 14.
        foreach (var zeile in new[] { k?.Firmenname, k is null ? b.Kunde : $"{k.Vorname} {k.Nachname}".Trim(), k?.Strasse, $"{k?.Plz} {k?.Ort}".Trim() })
            if (!string.IsNullOrWhiteSpace(zeile)) { Text(zeile, normal, 50); y += 14; }
        // Keeps the title at 260 or lower: four address lines starting at 150 end at 206 and are
        // raised to 260.
        y = Math.Max(y, 260);
        Text($"{Titel(b.Art)} {b.Nummer ?? "(Entwurf)"}", gross, 50); y += 22;
        Text($"Datum: {b.Datum:dd.MM.yyyy}" + (k?.Kundennummer is { } nr ? $"   Kundennummer: {nr}" : "") +
             (b.Projekt is { Length: > 0 } p ? $"   Projekt: {p}" : ""), normal, 50);
        y += 26;
        void Kopf()
        {
            Text("Bezeichnung", fett, 50); Text("Menge", fett, 340, true); Text("Einheit", fett, 350);
            Text("Einzelpreis", fett, 450, true); Text("USt", fett, 488, true); Text("Gesamt", fett, 545, true);
            y += 4; Linie(50); y += 14;
        }
        Kopf();
        foreach (var pos in b.Positionen)
        {
            // Breaks before a line once y passes 760 and repeats the column headers on the new
            // page.
            if (y > 760) { Seite(); Kopf(); }
            Text(pos.Bezeichnung.Length > 50 ? pos.Bezeichnung[..50] + "…" : pos.Bezeichnung, normal, 50);
            Text(pos.Menge.ToString("0.###", De), normal, 340, true); Text(pos.Einheit, normal, 350);
            Text(Euro(pos.Einzelpreis), normal, 450, true); Text($"{pos.Steuersatz:0.##} %", normal, 488, true);
            Text(Euro(pos.Netto), normal, 545, true);
            y += 14;
        }
        // The totals block (net, one line per rate, gross) is not split, so it moves to a new page
        // once y passes 700.
        if (y > 700) Seite();
        Linie(300); y += 14;
        Text("Summe netto", normal, 300); Text(Euro(b.SummeNetto), normal, 545, true); y += 14;
        foreach (var s in b.Steuern)
        {
            Text($"Umsatzsteuer {s.Satz:0.##} % auf {Euro(s.Netto)}", normal, 300); Text(Euro(s.Steuer), normal, 545, true); y += 14;
        }
        Text("Summe brutto", fett, 300); Text(Euro(b.SummeBrutto), fett, 545, true); y += 28;
        // Only invoices get a payment line, with the due date Datum plus Zahlungsziel days.
        if (b.Art == Belegart.Rechnung)
            Text($"Zahlbar ohne Abzug bis {b.Datum.AddDays(b.Zahlungsziel):dd.MM.yyyy} auf das unten genannte Konto.", normal, 50);
        // Releases the last page's graphics; Seite released the earlier ones.
        g.Dispose();
        if (xml is not null)
        {
            doc.AddEmbeddedFile("xrechnung.xml", new MemoryStream(xml));
            // PDF/A-3: die Datei als zugehörige Datei (AF) der Rechnung kennzeichnen.
            var namen = doc.Internals.Catalog.Elements.GetDictionary("/Names")!.Elements.GetDictionary("/EmbeddedFiles")!.Elements.GetArray("/Names")!;
            // A name tree's Names array alternates names and file references. With the single file
            // embedded here, element 1 is its file specification, which gets the relationship
            // entry and is listed in the catalog's AF array.
            var datei = (PdfReference)namen.Elements[1];
            ((PdfDictionary)datei.Value).Elements["/AFRelationship"] = new PdfName("/Alternative");
            doc.Internals.Catalog.Elements["/AF"] = new PdfArray(doc, datei);
        }
        using var ziel = new MemoryStream();
        doc.Save(ziel, false);
        // PDFsharp kennzeichnet PDF/A-1; mit eingebetteter Datei ist es PDF/A-3 (gleiche Länge, Querverweise bleiben gültig).
        var bytes = ziel.ToArray();
        var teil = System.Text.Encoding.ASCII.GetBytes("<pdfaid:part>1<");
        var stelle = bytes.AsSpan().IndexOf(teil);
        // teil.Length - 2 points at the digit after part>, 13 bytes past the match. Without
        // embedded XML, or without the marker, the bytes stay untouched.
        if (xml is not null && stelle >= 0) bytes[stelle + teil.Length - 2] = (byte)'3';
        return bytes;
    }

    /// <summary>
    /// German grouping and decimal separators with two decimals: 1234.5 gives 1.234,50 €.
    /// </summary>
    public static string Euro(decimal betrag) => betrag.ToString("#,##0.00", De) + " €";

    /// <summary>Bettet die Schriften ein: Arial unter Windows, sonst DejaVu Sans oder Liberation Sans.</summary>
    private sealed class Schriften : IFontResolver
    {
        private static readonly string[] Normal = [@"C:\Windows\Fonts\arial.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf"];
        private static readonly string[] Fett = [@"C:\Windows\Fonts\arialbd.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf"];
        private static readonly object Sperre = new();

        public static void Einrichten()
        {
            // Installs the resolver once per process under a lock. A global resolver that is
            // already set is kept.
            lock (Sperre) GlobalFontSettings.FontResolver ??= new Schriften();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "fett" : "normal");

        /// <summary>
        /// Tries the paths in array order and reads the first one that exists. If none exists, the
        /// exception ends PDF creation.
        /// </summary>
        public byte[] GetFont(string faceName) =>
            File.ReadAllBytes((faceName == "fett" ? Fett : Normal).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("Keine Schrift für die PDF-Erzeugung gefunden (Arial, DejaVu Sans oder Liberation Sans)."));
    }
}
