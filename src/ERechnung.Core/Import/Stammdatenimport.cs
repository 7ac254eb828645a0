/*
 * Maps CSV columns onto customer or article fields by normalized headings and aliases, and finds
 * where headings and data begin. It merges hand-made corrections into the file and checks every
 * row, yielding per-row actions plus the records to take over and a readable report. Datenbeginn
 * supplies the abZeile and mitKopf arguments for Csv.Lesen, and the resulting column names feed
 * AutomatischZuordnen. The field-to-index mapping used by MitKorrekturen and the check methods has
 * the same shape. For articles, price and tax rate travel between the row check and the field
 * setter through shared local variables.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ERechnung.Core.Model;

namespace ERechnung.Core.Import;

public enum Importziel { Kunden, Artikel }

public enum Dublettenregel { Ueberspringen, Aktualisieren }

public enum Importaktion { Neu, Aktualisieren, Ueberspringen, Fehler }

public sealed record Importfeld(string Name, string Anzeige, string Beschreibung, bool Pflicht);

/// <summary>
/// LeereWerte decides whether empty cells overwrite fields of an existing record being updated.
/// Auslassen holds CSV record numbers that are reported but not imported.
/// </summary>
public sealed record Importoptionen(Dublettenregel Dubletten, bool LeereWerte, IReadOnlySet<int> Auslassen);

public sealed record Pruefzeile(int Zeile, Importaktion Aktion, string Beschreibung, IReadOnlyList<string> Fehler, IReadOnlyList<string> Hinweise, bool Ausgelassen);

/// <summary>
/// The counts are derived from each row's action. Uebernahme comes back empty whenever a general
/// problem was found.
/// </summary>
public sealed record Importpruefung<T>(IReadOnlyList<Pruefzeile> Zeilen, IReadOnlyList<string> Allgemein, IReadOnlyList<T> Uebernahme) where T : Entitaet
{
    public int Neu => Zeilen.Count(z => z.Aktion == Importaktion.Neu);
    public int Aktualisiert => Zeilen.Count(z => z.Aktion == Importaktion.Aktualisieren);
    public int Uebersprungen => Zeilen.Count(z => z.Aktion == Importaktion.Ueberspringen);
    public int Fehlerhaft => Zeilen.Count(z => z.Aktion == Importaktion.Fehler);
}

/// <summary>Prüft und übernimmt Kunden und Artikel aus CSV-Dateien.</summary>
public static partial class Stammdatenimport
{
    /// <summary>
    /// Aliases are already in normalized form because Feldname compares them against Normal of the
    /// heading. No customer field is mandatory here, because KundenPruefen checks the name rule
    /// separately.
    /// </summary>
    private static readonly IReadOnlyList<(Importfeld Feld, string[] Namen)> KundenFelder =
    [
        (new("Kundennummer", "Kundennummer", "Ihre Nummer für den Kunden; erkennt ihn bei späteren Importen wieder.", false), ["kundennr", "kdnr", "kundenid", "debitor", "debitorennummer", "nummer", "nr"]),
        (new("Firmenname", "Firmenname", "Name des Unternehmens. Firmenname oder Nachname ist nötig.", false), ["firma", "unternehmen", "firmierung", "name1", "name"]),
        (new("Vorname", "Vorname", "Vorname des Ansprechpartners oder Privatkunden.", false), []),
        (new("Nachname", "Nachname", "Nachname des Ansprechpartners oder Privatkunden.", false), ["familienname", "zuname"]),
        (new("Strasse", "Straße und Hausnummer", "z. B. „Hauptstraße 5“.", false), ["strasse", "str", "anschrift", "adresse", "strassehausnummer"]),
        (new("Plz", "PLZ", "Postleitzahl.", false), ["postleitzahl"]),
        (new("Ort", "Ort", "Stadt oder Gemeinde.", false), ["stadt", "wohnort"]),
        (new("Land", "Land", "Ländercode, z. B. DE; leer bedeutet Deutschland.", false), ["staat", "laenderkennzeichen"]),
        (new("Email", "E-Mail", "Adresse für den Versand der Rechnungen.", false), ["email", "mail", "emailadresse"]),
        (new("Telefon", "Telefon", "Telefonnummer.", false), ["tel", "telefonnummer", "fon"]),
        (new("UstId", "USt-IdNr.", "Umsatzsteuer-Identifikationsnummer des Kunden.", false), ["ustid", "ustidnr", "umsatzsteuerid"]),
    ];

    /// <summary>
    /// Only Bezeichnung and Preis are mandatory. The tuple order also fixes the heading order of
    /// the sample file.
    /// </summary>
    private static readonly IReadOnlyList<(Importfeld Feld, string[] Namen)> ArtikelFelder =
    [
        (new("Artikelnummer", "Artikelnummer", "Ihre Nummer für den Artikel; erkennt ihn bei späteren Importen wieder.", false), ["artikelnr", "artnr", "sku", "nummer", "nr"]),
        (new("Bezeichnung", "Bezeichnung", "Text der Position auf dem Beleg.", true), ["artikel", "artikelbezeichnung", "leistung", "titel", "name"]),
        (new("Beschreibung", "Beschreibung", "Längerer Text zum Artikel.", false), ["langtext", "text", "details"]),
        (new("Einheit", "Einheit", "z. B. Stück, Std., kg; leer bedeutet Stück.", false), ["me", "mengeneinheit"]),
        (new("Preis", "Preis (netto)", "Einzelpreis netto in Euro, z. B. 1.234,50.", true), ["preis", "einzelpreis", "vk", "vkpreis", "verkaufspreis", "nettopreis", "preisnetto", "netto"]),
        (new("Steuersatz", "Steuersatz (%)", "Umsatzsteuersatz in Prozent, z. B. 19 oder 7; leer bedeutet 19.", false), ["mwst", "ust", "mwstsatz", "ustsatz", "steuer"]),
    ];

    private static IReadOnlyList<(Importfeld Feld, string[] Namen)> Definition(Importziel ziel) => ziel == Importziel.Kunden ? KundenFelder : ArtikelFelder;

    public static IReadOnlyList<Importfeld> Felder(Importziel ziel) => Definition(ziel).Select(d => d.Feld).ToList();

    /// <summary>
    /// Searches both lists, and an unknown name is returned unchanged. The default tuple has a null
    /// Feld, so ?.Anzeige yields null.
    /// </summary>
    public static string Anzeigename(string name) =>
        KundenFelder.Concat(ArtikelFelder).FirstOrDefault(d => d.Feld.Name == name).Feld?.Anzeige ?? name;

    public static string Aktionstext(Importaktion aktion) => aktion switch
    {
        Importaktion.Neu => "neu",
        Importaktion.Aktualisieren => "aktualisieren",
        Importaktion.Ueberspringen => "überspringen",
        _ => "fehlerhaft",
    };

    /// <summary>
    /// Lowercases, spells out ß and umlauts, and strips everything but a to z and digits. "Straße
    /// &amp; Hausnr." becomes "strassehausnr", and "E-Mail-Adresse" becomes "emailadresse".
    /// </summary>
    private static string Normal(string s) => NichtBuchstabe().Replace(s.Trim().ToLowerInvariant()
        .Replace("ß", "ss").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue"), "");

    [GeneratedRegex("[^a-z0-9]")]
    private static partial Regex NichtBuchstabe();

    private static string? Feldname(Importziel ziel, string kopf)
    {
        var n = Normal(kopf);
        // A heading that normalizes to nothing never matches. Otherwise the first field in
        // definition order matching its name, display name or an alias wins, so "Preis (netto)"
        // matches Preis through its display name.
        return n.Length == 0 ? null : Definition(ziel).FirstOrDefault(d =>
            Normal(d.Feld.Name) == n || Normal(d.Feld.Anzeige) == n || d.Namen.Contains(n)).Feld?.Name;
    }

    /// <summary>Ordnet Spalten nach ihren Überschriften zu (je Feld die erste passende Spalte).</summary>
    public static IReadOnlyList<(string Feld, int Index)> AutomatischZuordnen(Importziel ziel, IReadOnlyList<string> spalten)
    {
        var ergebnis = new List<(string, int)>();
        for (var i = 0; i < spalten.Count; i++)
            if (Feldname(ziel, spalten[i]) is { } feld && ergebnis.All(e => e.Item1 != feld)) ergebnis.Add((feld, i));
        return ergebnis;
    }

    /// <summary>Sucht die Überschriftenzeile nach den Feldnamen; Titelzeilen darüber werden übersprungen.</summary>
    public static (int AbZeile, bool MitKopf) Datenbeginn(Importziel ziel, byte[] inhalt, char? separator)
    {
        // Reads without a header so that title rows are ordinary records, then inspects at most 30
        // of them.
        var zeilen = Csv.Lesen(inhalt, separator, false).Zeilen;
        var probe = zeilen.Take(30).ToList();
        // A record counts as the heading if at least min(2, non-blank cells) of its cells are
        // recognized. A lone title "Kundenliste" fails, while "Nr;Name;Ort" passes.
        var kopf = probe.FirstOrDefault(z => z.Werte.Count(w => Feldname(ziel, w) is not null) >= Math.Min(2, z.Werte.Count(w => w.Trim().Length > 0)));
        if (kopf is not null)
            return (zeilen.FirstOrDefault(z => z.Nummer > kopf.Nummer)?.Nummer ?? kopf.Nummer + 1, true);
        var breite = probe.Select(z => z.Werte.Count(w => w.Trim().Length > 0)).DefaultIfEmpty(0).Max();
        // Without headings, the first record with the most non-blank cells is taken as the data
        // start, so narrower title rows above it are skipped. An empty file yields 1.
        return (probe.FirstOrDefault(z => z.Werte.Count(w => w.Trim().Length > 0) == breite)?.Nummer ?? 1, false);
    }

    /// <summary>Eine Musterdatei mit Überschriften und zwei Beispielzeilen.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Musterdatei(Importziel ziel) => ziel == Importziel.Kunden
        ?
        [
            KundenFelder.Select(d => d.Feld.Anzeige).ToList(),
            ["10001", "Muster GmbH", "Erika", "Mustermann", "Hauptstraße 5", "10115", "Berlin", "DE", "rechnung@muster.de", "030 123456", "DE123456789"],
            ["10002", "", "Max", "Meier", "Gartenweg 1", "80331", "München", "DE", "max.meier@example.de", "", ""],
        ]
        :
        [
            ArtikelFelder.Select(d => d.Feld.Anzeige).ToList(),
            ["A-100", "Beratung", "Beratung je angefangene Stunde", "Std.", "95,00", "19"],
            ["A-200", "Fachbuch", "Fachbuch „Rechnungswesen“", "Stück", "1.249,90", "7"],
        ];

    /// <summary>Übernimmt die von Hand ergänzten Werte; Felder ohne Spalte bekommen eine neue Spalte am Ende.</summary>
    public static (CsvDatei Datei, Dictionary<string, int> Zuordnung) MitKorrekturen(CsvDatei datei, Dictionary<string, int> zuordnung,
        Dictionary<int, Dictionary<string, string>> korrekturen)
    {
        // The incoming mapping is copied, so the caller's dictionary is left unchanged.
        var neu = new Dictionary<string, int>(zuordnung);
        var spalten = datei.Spalten.ToList();
        // Fields corrected by hand but not yet mapped get a new column at the end, titled with
        // their display name.
        foreach (var feld in korrekturen.Values.SelectMany(k => k.Keys).Distinct().Where(f => !neu.ContainsKey(f)))
        {
            neu[feld] = spalten.Count;
            spalten.Add(Anzeigename(feld));
        }
        var zeilen = datei.Zeilen.Select(z =>
        {
            // Every row is padded to the new width so the appended column indices are valid.
            // Corrections for record numbers absent from the file are ignored.
            var werte = z.Werte.Concat(Enumerable.Repeat("", spalten.Count - z.Werte.Count)).ToArray();
            if (korrekturen.TryGetValue(z.Nummer, out var k))
                foreach (var (feld, wert) in k) werte[neu[feld]] = wert;
            return z with { Werte = werte };
        }).ToList();
        return (datei with { Zeilen = zeilen, Spalten = spalten }, neu);
    }

    public static Importpruefung<Kunde> KundenPruefen(CsvDatei datei, Dictionary<string, int> zuordnung, IReadOnlyList<Kunde> bestehende, Importoptionen optionen)
    {
        var allgemein = new List<string>();
        // This general message is enough to empty Uebernahme in Pruefen.
        if (!zuordnung.ContainsKey("Firmenname") && !zuordnung.ContainsKey("Nachname"))
            allgemein.Add("Weder Firmenname noch Nachname ist einer Spalte zugeordnet.");
        return Pruefen(datei, zuordnung, bestehende, optionen, KundenFelder, allgemein,
            k => k.Kundennummer is { Length: > 0 } nr ? "nr:" + nr.ToLowerInvariant() : $"name:{k.Anzeigename.ToLowerInvariant()}|{k.Plz}",
            (werte, fehler) =>
            {
                if (string.IsNullOrEmpty(werte.GetValueOrDefault("Firmenname")) && string.IsNullOrEmpty(werte.GetValueOrDefault("Nachname")))
                    fehler.Add("Firmenname oder Nachname fehlt.");
                if (werte.GetValueOrDefault("Email") is { Length: > 0 } mail && !Mail().IsMatch(mail))
                    fehler.Add($"E-Mail-Adresse „{mail}“ ist ungültig.");
                // The check only validates. It returns an empty customer that setzen then fills
                // field by field.
                return new Kunde();
            },
            (k, feld, wert) => feld switch
            {
                "Kundennummer" => k with { Kundennummer = wert }, "Firmenname" => k with { Firmenname = wert },
                "Vorname" => k with { Vorname = wert }, "Nachname" => k with { Nachname = wert }, "Strasse" => k with { Strasse = wert },
                "Plz" => k with { Plz = wert }, "Ort" => k with { Ort = wert }, "Land" => k with { Land = wert },
                "Email" => k with { Email = wert }, "Telefon" => k with { Telefon = wert }, _ => k with { UstId = wert },
            },
            k => $"{k.Anzeigename}, {k.Plz} {k.Ort}".TrimEnd(' ', ','));
    }

    public static Importpruefung<Artikel> ArtikelPruefen(CsvDatei datei, Dictionary<string, int> zuordnung, IReadOnlyList<Artikel> bestehende,
        IReadOnlyList<Steuersatz> steuersaetze, Importoptionen optionen)
    {
        var saetze = steuersaetze.Select(s => s.Satz).ToHashSet();
        // Shared by both lambdas: the check parses into them and setzen reads them for the same
        // row. This relies on Pruefen calling setzen after pruefen for each row.
        decimal preis = 0, satz = 19;
        return Pruefen(datei, zuordnung, bestehende, optionen, ArtikelFelder, [],
            a => a.Artikelnummer is { Length: > 0 } nr ? "nr:" + nr.ToLowerInvariant() : "name:" + a.Bezeichnung.ToLowerInvariant(),
            (werte, fehler) =>
            {
                // Reset per row so a previous row's price doesn't leak. An unparsable price leaves
                // 0 and an error, so the row ends up as faulty.
                preis = 0;
                if (werte.GetValueOrDefault("Preis") is { Length: > 0 } p)
                    if (Zahl(p) is { } z) preis = z; else fehler.Add($"Preis „{p}“ ist keine Zahl im deutschen Format (z. B. 1.234,50).");
                // An empty but mapped tax cell yields 19.
                satz = 19;
                if (werte.GetValueOrDefault("Steuersatz") is { Length: > 0 } s)
                    if (Zahl(s.Replace("%", "")) is { } z && saetze.Contains(z)) satz = z;
                    else fehler.Add($"Steuersatz „{s}“ gibt es nicht (erlaubt: {string.Join(", ", saetze.Order().Select(x => x.ToString("0.##", De) + " %"))}).");
                return new Artikel();
            },
            (a, feld, wert) => feld switch
            {
                "Artikelnummer" => a with { Artikelnummer = wert }, "Bezeichnung" => a with { Bezeichnung = wert },
                "Beschreibung" => a with { Beschreibung = wert }, "Einheit" => a with { Einheit = wert.Length > 0 ? wert : "Stück" },
                "Preis" => a with { Preis = preis }, _ => a with { Steuersatz = satz },
            },
            a => $"{a.Artikelnummer} {a.Bezeichnung}, {a.Preis.ToString("#,##0.00", De)} €".Trim());
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex Mail();

    /// <summary>
    /// Thousands separators need full three-digit groups, and the decimal comma is optional.
    /// "1.234,50" and "1234,5" match, while "12.50" does not.
    /// </summary>
    [GeneratedRegex(@"^-?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?$")]
    private static partial Regex DeutscheZahl();

    /// <summary>Zahl im deutschen Format („1.234,50“, „19“); „12.50“ ist mehrdeutig und ungültig.</summary>
    private static decimal? Zahl(string text)
    {
        // Only the euro sign and ordinary spaces are removed. A text that fails the pattern gives
        // null instead of a parse attempt.
        var t = text.Replace("€", "").Replace(" ", "").Trim();
        return DeutscheZahl().IsMatch(t) ? decimal.Parse(t, NumberStyles.Number, De) : null;
    }

    private static Importpruefung<T> Pruefen<T>(CsvDatei datei, Dictionary<string, int> zuordnung, IReadOnlyList<T> bestehende, Importoptionen optionen,
        IReadOnlyList<(Importfeld Feld, string[] Namen)> felder, List<string> allgemein, Func<T, string> schluessel,
        Func<Dictionary<string, string>, List<string>, T> pruefen, Func<T, string, string, T> setzen, Func<T, string> beschreibung) where T : Entitaet
    {
        // Unmapped mandatory fields become general messages rather than row errors.
        foreach (var (feld, _) in felder.Where(f => f.Feld.Pflicht && !zuordnung.ContainsKey(f.Feld.Name)))
            allgemein.Add($"Das Pflichtfeld „{feld.Anzeige}“ ist keiner Spalte zugeordnet.");
        if (datei.Zeilen.Count == 0) allgemein.Add("Die Datei enthält keine Datenzeilen.");
        var vorhanden = new Dictionary<string, T>();
        // Existing records are indexed by the same key function. TryAdd keeps the first of several
        // existing records with an equal key.
        foreach (var b in bestehende) vorhanden.TryAdd(schluessel(b), b);
        var inDatei = new Dictionary<string, int>();
        var zeilen = new List<Pruefzeile>();
        var uebernahme = new List<T>();
        foreach (var zeile in datei.Zeilen)
        {
            // Only mapped columns within the row width are read, trimmed. The field setters later
            // receive empty cells too.
            var werte = zuordnung.Where(z => z.Value < zeile.Werte.Count).ToDictionary(z => z.Key, z => zeile.Werte[z.Value].Trim());
            var fehler = new List<string>();
            var hinweise = new List<string>();
            // An empty mandatory value is a row error only if its field is mapped. The unmapped
            // case was already reported generally.
            foreach (var (feld, _) in felder.Where(f => f.Feld.Pflicht && string.IsNullOrEmpty(werte.GetValueOrDefault(f.Feld.Name))))
                if (zuordnung.ContainsKey(feld.Name)) fehler.Add($"{feld.Anzeige} fehlt.");
            var satz = pruefen(werte, fehler);
            foreach (var (feld, wert) in werte) satz = setzen(satz, feld, wert);
            var text = beschreibung(satz);
            // User-excluded rows are reported with their errors but never enter the duplicate key
            // set or Uebernahme.
            if (optionen.Auslassen.Contains(zeile.Nummer))
            {
                zeilen.Add(new Pruefzeile(zeile.Nummer, Importaktion.Ueberspringen, text, fehler, hinweise, true));
                continue;
            }
            var key = schluessel(satz);
            // The duplicate check runs only for otherwise valid rows. Keys are registered just for
            // valid rows, so a faulty row never blocks a later one.
            if (fehler.Count == 0 && inDatei.TryGetValue(key, out var erste))
                fehler.Add($"Doppelt in der Datei (wie Zeile {erste}).");
            if (fehler.Count > 0)
            {
                zeilen.Add(new Pruefzeile(zeile.Nummer, Importaktion.Fehler, text, fehler, hinweise, false));
                continue;
            }
            inDatei[key] = zeile.Nummer;
            var aktion = Importaktion.Neu;
            if (vorhanden.TryGetValue(key, out var alt))
            {
                if (optionen.Dubletten == Dublettenregel.Ueberspringen)
                {
                    hinweise.Add("Bereits vorhanden – wird übersprungen.");
                    aktion = Importaktion.Ueberspringen;
                }
                else
                {
                    hinweise.Add("Bereits vorhanden – wird aktualisiert.");
                    aktion = Importaktion.Aktualisieren;
                    // An update starts from the existing record and applies the file's values.
                    // Empty ones apply only with LeereWerte, while the row text still describes
                    // the imported values.
                    satz = alt;
                    foreach (var (feld, wert) in werte)
                        if (wert.Length > 0 || optionen.LeereWerte) satz = setzen(satz, feld, wert);
                }
            }
            if (aktion != Importaktion.Ueberspringen) uebernahme.Add(satz);
            zeilen.Add(new Pruefzeile(zeile.Nummer, aktion, text, fehler, hinweise, false));
        }
        // Any general message blocks the takeover completely, yet the row results stay available
        // for display. The allgemein list passed in is extended in place.
        return new Importpruefung<T>(zeilen, allgemein, allgemein.Count == 0 ? uebernahme : []);
    }

    /// <summary>Lesbarer Bericht über den Durchlauf.</summary>
    public static string Bericht<T>(Importpruefung<T> p, string datei, Importziel ziel, DateTime zeitpunkt, bool importiert) where T : Entitaet
    {
        var text = new StringBuilder();
        // Rows excluded by the user print as "ausgelassen" and count among the skipped rows,
        // because their action is Ueberspringen. Errors and hints are appended, each after " | ".
        text.AppendLine($"Importbericht {(ziel == Importziel.Kunden ? "Kunden" : "Artikel")} – {zeitpunkt:dd.MM.yyyy HH:mm}");
        text.AppendLine($"Datei: {datei}");
        text.AppendLine(importiert ? "Status: importiert" : "Status: nur geprüft, nicht importiert");
        text.AppendLine($"{p.Zeilen.Count} Zeilen: {p.Neu} neu, {p.Aktualisiert} aktualisiert, {p.Uebersprungen} übersprungen, {p.Fehlerhaft} fehlerhaft");
        foreach (var a in p.Allgemein) text.AppendLine("Allgemein: " + a);
        text.AppendLine();
        foreach (var z in p.Zeilen)
            text.AppendLine($"Zeile {z.Zeile}: {(z.Ausgelassen ? "ausgelassen" : Aktionstext(z.Aktion))} – {z.Beschreibung}" +
                            string.Concat(z.Fehler.Concat(z.Hinweise).Select(m => " | " + m)));
        return text.ToString();
    }
}
