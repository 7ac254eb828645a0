/*
 * Declares the values one export run passes along: the export target and line and text options,
 * the order with its date range and flags, preview rows and tax-rate sums, a log entry, DATEV
 * identifiers and the stored settings. Exportergebnis holds the generated files as name and byte
 * pairs. It writes them below a folder, and Zielordner picks that folder from the settings for a
 * given target.
 */
using ERechnung.Core.Model;

namespace ERechnung.Core.Export;

public enum Exportziel { Csv, DatevOnline, DatevCsv, Simba }

/// <summary>Buchungszeilen im Belegtransfer: je Steuersatz oder eine Sammelzeile je Beleg.</summary>
public enum Zeilenbildung { JeSteuersatz, JeBeleg }

public enum Buchungstextquelle { KundeUndNummer, Kunde, Belegnummer, Projekt }

public sealed record Exportauftrag(Exportziel Ziel, DateOnly Von, DateOnly Bis)
{
    public bool BereitsExportierteEinbeziehen { get; init; }
    public bool FehlerhafteAuslassen { get; init; }
    public bool SimbaAlsExtf { get; init; }
}

public sealed record Exportzeile(int BelegId, string Nummer, DateOnly Datum, string Kunde, decimal Betrag,
    bool Enthalten, bool Fehler, string? Fehlertext, bool BereitsExportiert);

public sealed record Exportsumme(string Erloeskonto, decimal Steuersatz, decimal Netto, decimal Steuer, decimal Brutto);

public sealed record Exportvorschau(IReadOnlyList<Exportzeile> Zeilen, IReadOnlyList<Exportsumme> Summen, IReadOnlyList<string> Allgemein);

public sealed record Exportprotokoll(long Id, DateTime Zeitpunkt, Exportziel Ziel, DateOnly Von, DateOnly Bis, int Anzahl, decimal Summe, string Benutzer);

public sealed record DatevKennungen(int? Beraternummer, int? Mandantennummer, int WirtschaftsjahrBeginnMonat, int Sachkontenlaenge, Kontenrahmen Kontenrahmen);

public sealed record Exporteinstellungen
{
    public string? Exportordner { get; init; }
    public string? SimbaExportordner { get; init; }
    public string? CsvExportordner { get; init; }
    /// <summary>
    /// Defaults apply whenever settings are created without these values: folder and batch names,
    /// structured filing, and supplying account assignments and document images are on.
    /// </summary>
    public string Ordnerbezeichnung { get; init; } = "Ausgangsrechnungen";
    public bool Ablagestruktur { get; init; } = true;
    public Zeilenbildung Zeilenbildung { get; init; }
    public Buchungstextquelle Buchungstext { get; init; }
    public bool KontierungMitliefern { get; init; } = true;
    public bool ZahlungsauftragFalse { get; init; }
    public bool BelegbilderMitliefern { get; init; } = true;
    public string Stapelbezeichnung { get; init; } = "Ausgangsrechnungen";
    public bool StapelFestschreiben { get; init; }
    public string? Diktatkuerzel { get; init; }
}

/// <summary>Die erzeugten Exportdateien (relativer Pfad → Inhalt).</summary>
public sealed record Exportergebnis(Exportziel Ziel, int Anzahl, decimal Summe, int Ausgelassen, IReadOnlyList<(string Name, byte[] Inhalt)> Dateien)
{
    /// <summary>Schreibt die Dateien in den Ordner und gibt ihre Pfade zurück (bei CSV die Buchungsliste zuerst).</summary>
    public IReadOnlyList<string> Speichern(string ordner)
    {
        // Files are written in the order of Dateien, so the returned paths keep that order.
        // File.WriteAllBytes replaces any file of the same name.
        var pfade = new List<string>();
        foreach (var (name, inhalt) in Dateien)
        {
            var pfad = Path.Combine(ordner, name);
            // Names may contain subfolders, so each file's own directory is created first.
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllBytes(pfad, inhalt);
            pfade.Add(pfad);
        }
        return pfade;
    }

    /// <summary>
    /// Simba and Csv have their own folder settings, and both DATEV targets share Exportordner. The
    /// result is null when the chosen setting is unset.
    /// </summary>
    public static string? Zielordner(Exporteinstellungen e, Exportziel ziel) => ziel switch
    {
        Exportziel.Simba => e.SimbaExportordner,
        Exportziel.Csv => e.CsvExportordner,
        _ => e.Exportordner,
    };
}
