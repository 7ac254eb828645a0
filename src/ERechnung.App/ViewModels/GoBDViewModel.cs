/*
 * Drives the bookkeeping-compliance page: it loads change-log entries for a date range and search
 * text into a bound collection, writes them to a semicolon-separated CSV, runs the archive check
 * and saves the audit ZIP. Every operation goes through the same data-access object and reads the
 * shared Von, Bis and Suche properties, so the list, the CSV and the ZIP all cover the period
 * currently shown. Long-running commands set Beschaeftigt for their whole run and clear it in a
 * finally block, even when the work fails.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>GoBD: <b>Änderungsprotokoll</b> durchsuchen &amp; exportieren, Archiv prüfen, <b>Datenexport für die Betriebsprüfung</b>.</summary>
public partial class GoBDViewModel : ObservableObject, ISeite
{
    /// <summary>
    /// Single data-access dependency used by every query, check and export on this page.
    /// </summary>
    private readonly IDatenzugriff _daten;
    public ObservableCollection<Protokolleintrag> Protokoll { get; } = new();

    public GoBDViewModel(IDatenzugriff daten)
    {
        _daten = daten;
        // Writes the backing fields directly, so the default range of 1 January of the current
        // year to today is set without change notifications during construction.
        _von = new DateTime(DateTime.Today.Year, 1, 1); // aktuelles Jahr
        _bis = DateTime.Today;
    }

    [ObservableProperty] private DateTime? _von;
    [ObservableProperty] private DateTime? _bis;
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private string _status = "";
    /// <summary>Archivergebnis der letzten Prüfung.</summary>
    [ObservableProperty] private string _archivergebnis = "";
    /// <summary>Beim Prüferexport die festgeschriebenen Original-XML mit beilegen?</summary>
    [ObservableProperty] private bool _mitArchiv = true;
    /// <summary>true während einer Prüfung/eines Exports (Bedienelemente sperren).</summary>
    [ObservableProperty] private bool _beschaeftigt;

    /// <summary>
    /// An unset picker yields null; the log query then passes an open bound, while the audit export
    /// refuses to run.
    /// </summary>
    private DateOnly? VonDatum => Von is { } v ? DateOnly.FromDateTime(v) : null;
    private DateOnly? BisDatum => Bis is { } v ? DateOnly.FromDateTime(v) : null;

    public async Task LadenAsync()
    {
        // The last argument caps the result at 5000 rows for the on-screen list.
        var liste = await _daten.ProtokollAsync(new Protokollfilter(VonDatum, BisDatum, Suche, 5000));
        Protokoll.Clear();
        foreach (var p in liste) Protokoll.Add(p);
        // Reaching exactly the cap is treated as a sign that entries were cut off, so the user is
        // asked to narrow the filter.
        Status = liste.Count >= 5000 ? "Die neuesten 5000 Einträge – bitte Zeitraum oder Suche eingrenzen."
                                     : $"{liste.Count} Einträge";
    }

    [RelayCommand] private Task AktualisierenAsync() => Meldung.SicherAsync(LadenAsync);

    [RelayCommand]
    private async Task ProtokollExportierenAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Änderungsprotokoll exportieren",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"Aenderungsprotokoll_{DateTime.Today:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog() != true) return;
        await Meldung.SicherAsync(async () =>
        {
            // Uses the same filter as the screen, without a cap, so the file holds every entry.
            var liste = await _daten.ProtokollAsync(new Protokollfilter(VonDatum, BisDatum, Suche, int.MaxValue));
            var zeilen = new StringBuilder("Id;Zeitpunkt;Benutzer;Objekt;ObjektId;Aktion;Details\r\n");
            // Rows are written in ascending Id order, whatever order the query returns.
            foreach (var p in liste.OrderBy(p => p.Id))
                zeilen.Append(string.Create(CultureInfo.InvariantCulture,
                    $"{p.Id};{p.Zeitpunkt:dd.MM.yyyy HH:mm:ss};{Csv(p.Benutzer)};{Csv(p.Entitaet)};{p.EntitaetId};{p.Aktion};{Csv(p.Details)}\r\n"));
            // UTF-8 with a byte-order mark, so spreadsheet programs detect the umlauts correctly.
            await File.WriteAllTextAsync(dlg.FileName, zeilen.ToString(), new UTF8Encoding(true));
            Status = $"{liste.Count} Einträge exportiert: {dlg.FileName}";
        });
    }

    /// <summary>Prüft die Archiv-Dateien der festgeschriebenen Belege.</summary>
    [RelayCommand]
    private async Task ArchivPruefenAsync()
    {
        Beschaeftigt = true;
        try
        {
            await Meldung.SicherAsync(async () =>
            {
                var erg = await _daten.ArchivPruefenAsync();
                // When problems are found, only the first 50 are listed, followed by a restore
                // hint.
                Archivergebnis = erg.InOrdnung
                    ? $"Archiv in Ordnung: alle {erg.Geprueft} festgeschriebenen Belege vorhanden und unverändert (SHA-256), geprüft am {DateTime.Now:dd.MM.yyyy HH:mm}."
                    : $"ACHTUNG – {erg.Probleme.Count} Problem(e) bei {erg.Geprueft} Belegen:\n"
                      + string.Join("\n", erg.Probleme.Take(50))
                      + "\nBitte die Archivdateien aus einer Datensicherung wiederherstellen.";
            });
        }
        finally { Beschaeftigt = false; }
    }

    /// <summary>Datenexport für die Betriebsprüfung: ZIP mit allen Daten im Zeitraum.</summary>
    [RelayCommand]
    private async Task PrueferexportAsync()
    {
        // Both dates are required, unlike the log list, which accepts open bounds.
        if (VonDatum is not { } von || BisDatum is not { } bis)
        {
            Meldung.Info("Bitte den Zeitraum angeben."); return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Datenexport für die Betriebsprüfung",
            Filter = "ZIP-Archiv (*.zip)|*.zip",
            FileName = $"Betriebspruefung_{von:yyyy-MM-dd}_bis_{bis:yyyy-MM-dd}.zip",
        };
        if (dlg.ShowDialog() != true) return;
        Beschaeftigt = true;
        try
        {
            await Meldung.SicherAsync(async () =>
            {
                var zip = await _daten.PrueferexportAsync(von, bis, MitArchiv);
                await File.WriteAllBytesAsync(dlg.FileName, zip);
                // Size in megabytes with one decimal: for example, 5,242,880 bytes gives 5.0 MB.
                Status = $"Datenexport erstellt ({zip.Length / 1024.0 / 1024.0:N1} MB): {dlg.FileName}";
                // Reloads the visible log after the ZIP is written, so the list reflects the
                // current entries.
                await LadenAsync();
            });
        }
        finally { Beschaeftigt = false; }
    }

    /// <summary>CSV-Feld quoten (Semikolon-Trenner, Excel).</summary>
    internal static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
}
