/*
 * Turns CSV bytes into numbered records. It detects the encoding and, unless given, the separator,
 * then tokenizes quoted fields, picks an optional header record and pads every row to one width.
 * AlsBytes goes the other way and writes rows as semicolon CSV with a BOM. Spaltenbuchstabe names
 * unnamed columns.
 */
using System.Text;

namespace ERechnung.Core.Import;

public sealed record CsvZeile(int Nummer, IReadOnlyList<string> Werte);

public sealed record CsvDatei(IReadOnlyList<CsvZeile> Zeilen, IReadOnlyList<string> Spalten, string Kodierung, char Trennzeichen);

public static class Csv
{
    /// <summary>
    /// The order matters: MaxBy keeps the first of equal counts, so a semicolon wins ties.
    /// </summary>
    private static readonly char[] Kandidaten = [';', ',', '\t', '|'];

    /// <summary>
    /// Liest CSV-Bytes (UTF-8 mit/ohne BOM, sonst Windows-1252). Zeilennummern zählen die Datensätze der Datei ab 1.
    /// Mit Kopf ist die letzte Zeile vor <paramref name="abZeile"/> die Überschrift.
    /// </summary>
    public static CsvDatei Lesen(byte[] inhalt, char? separator, bool mitKopf, int abZeile = 1)
    {
        var (text, kodierung) = Dekodieren(inhalt);
        var trenner = separator ?? Erkennen(text);
        var alle = Saetze(text, trenner);
        // Record numbers still count dropped blank lines. With abZeile 3, a title in record 1 and
        // headings in record 2, record 2 becomes the header.
        var kopf = mitKopf ? alle.LastOrDefault(z => z.Nummer < abZeile) : null;
        var daten = alle.Where(z => z.Nummer >= abZeile).ToList();
        // Width is the widest of header and data. Blank header cells become "Spalte A", "Spalte B"
        // and so on.
        var breite = Math.Max(kopf?.Werte.Count ?? 0, daten.Select(z => z.Werte.Count).DefaultIfEmpty(0).Max());
        var spalten = Enumerable.Range(0, breite).Select(i =>
            kopf is not null && i < kopf.Werte.Count && kopf.Werte[i].Trim().Length > 0 ? kopf.Werte[i].Trim() : $"Spalte {Spaltenbuchstabe(i)}").ToList();
        // Shorter rows are padded with empty strings, so every value list has exactly breite
        // entries.
        var zeilen = daten.Select(z => z with { Werte = z.Werte.Concat(Enumerable.Repeat("", breite - z.Werte.Count)).ToList() }).ToList();
        return new CsvDatei(zeilen, spalten, kodierung, trenner);
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    public static string Spaltenbuchstabe(int index)
    {
        var text = "";
        // Works as bijective base 26. For index 27, i is 28 and gives 'B', then i is 1 and gives
        // 'A', so the result is "AB".
        for (var i = index + 1; i > 0; i = (i - 1) / 26) text = (char)('A' + (i - 1) % 26) + text;
        return text;
    }

    /// <summary>Zeilen als CSV (Semikolon, UTF-8 mit BOM), Felder bei Bedarf in Anführungszeichen.</summary>
    public static byte[] AlsBytes(IEnumerable<IReadOnlyList<string>> zeilen)
    {
        // A field is quoted only if it contains a semicolon, quote, CR or LF, and inner quotes are
        // doubled. Every row ends with CRLF.
        static string Feld(string s) => s.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var text = string.Concat(zeilen.Select(z => string.Join(";", z.Select(Feld)) + "\r\n"));
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)];
    }

    private static (string Text, string Kodierung) Dekodieren(byte[] inhalt)
    {
        // With a BOM, the three preamble bytes are skipped before decoding.
        if (inhalt.AsSpan().StartsWith(Encoding.UTF8.GetPreamble())) return (Encoding.UTF8.GetString(inhalt, 3, inhalt.Length - 3), "UTF-8 mit BOM");
        // The strict decoder throws on invalid UTF-8 bytes, which sends the input to the
        // Windows-1252 fallback.
        try { return (new UTF8Encoding(false, true).GetString(inhalt), "UTF-8"); }
        catch (DecoderFallbackException) { return (CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(inhalt), "Windows-1252"); }
    }

    /// <summary>Das Zeichen, das in den ersten Zeilen außerhalb von Anführungszeichen am häufigsten steht.</summary>
    private static char Erkennen(string text)
    {
        var probe = string.Join("\n", text.Split('\n').Take(20));
        // Each candidate scores its separator count, found by really parsing the first 20 lines,
        // so separators inside quotes don't count. If no candidate occurs at all, the semicolon is
        // used.
        return Kandidaten.Select(k => (k, n: Saetze(probe, k).Sum(z => z.Werte.Count - 1))).MaxBy(x => x.n) is { n: > 0 } best ? best.k : ';';
    }

    private static List<CsvZeile> Saetze(string text, char trenner)
    {
        var zeilen = new List<CsvZeile>();
        var werte = new List<string>();
        var feld = new StringBuilder();
        bool inQuote = false, hatInhalt = false;
        // Counts every record, including blank ones, so numbers match record positions. A newline
        // inside quotes doesn't start a new record.
        var nummer = 1;
        void Feld() { werte.Add(feld.ToString()); feld.Clear(); }
        void Zeile()
        {
            Feld();
            // A record is kept if it had a quoted field, even an empty one, or any non-empty
            // value. Blank lines are dropped but still consume a number.
            if (hatInhalt || werte.Any(w => w.Length > 0)) zeilen.Add(new CsvZeile(nummer, werte.ToList()));
            werte.Clear(); hatInhalt = false; nummer++;
        }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuote)
            {
                // Inside quotes, a doubled quote yields one literal quote and a single quote ends
                // the quoting. Text after the closing quote is appended to the same field.
                if (ch != '"') feld.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { feld.Append('"'); i++; }
                else inQuote = false;
            }
            else if (ch == '"') { inQuote = true; hatInhalt = true; }
            else if (ch == trenner) Feld();
            else if (ch == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; Zeile(); }
            else if (ch == '\n') Zeile();
            else feld.Append(ch);
        }
        // Flushes a last record that has no trailing line break. After a final newline nothing is
        // pending, so no empty record is added.
        if (feld.Length > 0 || werte.Count > 0 || hatInhalt) Zeile();
        return zeilen;
    }
}
