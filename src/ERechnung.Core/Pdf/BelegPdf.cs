using System.Globalization;
using ERechnung.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ERechnung.Export.Pdf;

/// <summary>Vollstaendig druckt den Briefkopf; OhneBriefkopf lässt ihn für vorgedrucktes Papier weg.</summary>
public enum Briefkopf { Vollstaendig, OhneBriefkopf }

public static class Festschreibung
{
    /// <summary>Dateisystemtauglicher Name, z. B. „RE-2026-0001“ oder „Entwurf_Rechnung_Müller_GmbH_3“.</summary>
    public static string Dateiname(string name)
    {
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
        XGraphics g = null!;
        double y = 0;
        void Seite()
        {
            g?.Dispose();
            g = XGraphics.FromPdfPage(doc.AddPage());
            y = 50;
            if (briefkopf == Briefkopf.Vollstaendig)
            {
                g.DrawString(f.Name, gross, XBrushes.Black, 50, y + 10);
                g.DrawString($"{f.Strasse} · {f.Plz} {f.Ort} · {f.Telefon} · {f.Email}", normal, XBrushes.Black, 50, y + 28);
                g.DrawString($"{f.Bank} · IBAN {f.Iban} · BIC {f.Bic} · USt-IdNr. {f.UstId} · St.-Nr. {f.Steuernummer}",
                    new XFont("Arial", 8), XBrushes.Black, 50, 810);
            }
            y = 150;
        }
        void Text(string s, XFont schrift, double x, bool rechts = false)
        {
            if (rechts) g.DrawString(s, schrift, XBrushes.Black, new XRect(x - 150, y - 10, 150, 14), XStringFormats.TopRight);
            else g.DrawString(s, schrift, XBrushes.Black, x, y);
        }
        Seite();
        if (briefkopf == Briefkopf.Vollstaendig)
            g.DrawString($"{f.Name} · {f.Strasse} · {f.Plz} {f.Ort}", new XFont("Arial", 7), XBrushes.Black, 50, y - 12);
        foreach (var zeile in new[] { k?.Firmenname, k is null ? b.Kunde : $"{k.Vorname} {k.Nachname}".Trim(), k?.Strasse, $"{k?.Plz} {k?.Ort}".Trim() })
            if (!string.IsNullOrWhiteSpace(zeile)) { Text(zeile, normal, 50); y += 14; }
        y = Math.Max(y, 260);
        Text($"{Titel(b.Art)} {b.Nummer ?? "(Entwurf)"}", gross, 50); y += 22;
        Text($"Datum: {b.Datum:dd.MM.yyyy}" + (k?.Kundennummer is { } nr ? $"   Kundennummer: {nr}" : "") +
             (b.Projekt is { Length: > 0 } p ? $"   Projekt: {p}" : ""), normal, 50);
        y += 26;
        void Kopf()
        {
            Text("Bezeichnung", fett, 50); Text("Menge", fett, 340, true); Text("Einheit", fett, 350);
            Text("Einzelpreis", fett, 470, true); Text("USt", fett, 500, true); Text("Gesamt", fett, 545, true);
            y += 4; g.DrawLine(XPens.Black, 50, y, 545, y); y += 14;
        }
        Kopf();
        foreach (var pos in b.Positionen)
        {
            if (y > 760) { Seite(); Kopf(); }
            Text(pos.Bezeichnung.Length > 50 ? pos.Bezeichnung[..50] + "…" : pos.Bezeichnung, normal, 50);
            Text(pos.Menge.ToString("0.###", De), normal, 340, true); Text(pos.Einheit, normal, 350);
            Text(Euro(pos.Einzelpreis), normal, 470, true); Text($"{pos.Steuersatz:0.##} %", normal, 500, true);
            Text(Euro(pos.Netto), normal, 545, true);
            y += 14;
        }
        if (y > 700) Seite();
        g.DrawLine(XPens.Black, 300, y, 545, y); y += 14;
        Text("Summe netto", normal, 300); Text(Euro(b.SummeNetto), normal, 545, true); y += 14;
        foreach (var s in b.Steuern)
        {
            Text($"Umsatzsteuer {s.Satz:0.##} % auf {Euro(s.Netto)}", normal, 300); Text(Euro(s.Steuer), normal, 545, true); y += 14;
        }
        Text("Summe brutto", fett, 300); Text(Euro(b.SummeBrutto), fett, 545, true); y += 28;
        if (b.Art == Belegart.Rechnung)
            Text($"Zahlbar ohne Abzug bis {b.Datum.AddDays(b.Zahlungsziel):dd.MM.yyyy} auf das unten genannte Konto.", normal, 50);
        g.Dispose();
        if (xml is not null) doc.AddEmbeddedFile("xrechnung.xml", new MemoryStream(xml));
        using var ziel = new MemoryStream();
        doc.Save(ziel, false);
        return ziel.ToArray();
    }

    private static string Euro(decimal betrag) => betrag.ToString("#,##0.00", De) + " €";

    /// <summary>Bettet die Schriften ein: Arial unter Windows, sonst DejaVu Sans oder Liberation Sans.</summary>
    private sealed class Schriften : IFontResolver
    {
        private static readonly string[] Normal = [@"C:\Windows\Fonts\arial.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf"];
        private static readonly string[] Fett = [@"C:\Windows\Fonts\arialbd.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf"];
        private static readonly object Sperre = new();

        public static void Einrichten()
        {
            lock (Sperre) GlobalFontSettings.FontResolver ??= new Schriften();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "fett" : "normal");

        public byte[] GetFont(string faceName) =>
            File.ReadAllBytes((faceName == "fett" ? Fett : Normal).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("Keine Schrift für die PDF-Erzeugung gefunden (Arial, DejaVu Sans oder Liberation Sans)."));
    }
}
