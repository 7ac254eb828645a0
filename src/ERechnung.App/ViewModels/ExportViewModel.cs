/*
 * Runs the export screen. LadenAsync loads the export and DATEV settings from the data layer,
 * picks a default kind and period, and builds a first preview. Changes to the kind, the dates or
 * the repeat-export switch re-run VorschauAsync, which fills Zeilen, Summen and the summary text
 * from Daten.ExportVorschauAsync. ExportierenAsync turns the same inputs into an Exportauftrag and
 * makes sure a reachable target folder is known, asking for one and saving it if not. It then
 * writes the result files there and reloads the log and the preview. Target folders are kept per
 * kind, and settings are saved only when a new folder is chosen or by EinstellungenSpeichernAsync.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

/// <summary>Datev-Export: CSV-Liste mit Belegen, DATEV Belegtransfer online, Buchungsstapel-CSV + Debitoren-CSV, Simba.</summary>
public partial class ExportViewModel : ObservableObject, ISeite
{
    /// <summary>
    /// All data access goes through the Daten of the HauptViewModel passed to the constructor.
    /// </summary>
    private IDatenzugriff Daten => haupt.Daten;
    private HauptViewModel haupt;
    public bool DarfExportieren { get; }

    public ExportViewModel(HauptViewModel haupt)
    {
        this.haupt = haupt;
        // The permission is read once from the user's role here, because the property has only a
        // getter.
        DarfExportieren = Rechte.Darf(haupt.Daten.Benutzer.Rolle, Recht.Exportieren);
        // The two Simba entries share Exportziel.Simba and differ only in the third argument,
        // which Auftrag passes on as SimbaAlsExtf. The first entry is the default that LadenAsync
        // picks.
        Arten =
        [
            new Exportart("CSV-Liste mit Belegen (Simba, Steuerberater, andere Programme)", Exportziel.Csv, false,
                erklaerung: "Ordner mit „Buchungsliste.csv“ (eine Zeile je Rechnung und Steuersatz: Datum, Nummer, Kunde, Debitor, Brutto, Netto, Steuer, Erlöskonto …; Semikolon, Dezimalkomma, ANSI) und den Rechnungs-PDFs im Unterordner „Belege“ – die Spalte „Belegdatei“ nennt die passende PDF. Keine Berater- oder Mandantennummer nötig. In Simba über den CSV-/ASCII-Import für Buchungsdaten einlesen (Spalten einmalig nach den Überschriften zuordnen)."),
            new Exportart("DATEV Belegtransfer (XML-Schnittstelle online, ZIP)", Exportziel.DatevOnline, false,
                erklaerung: "ZIP mit Rechnungs-PDFs und Belegsatzdaten für DATEV Belegtransfer / Unternehmen online. Empfohlen."),
            new Exportart("DATEV Buchungsstapel (EXTF-CSV) + Debitoren", Exportziel.DatevCsv, false,
                erklaerung: "Buchungsstapel und Debitoren-Stammdaten im DATEV-Format für den Import in DATEV Rechnungswesen (ohne Belegbilder)."),
            new Exportart("Simba (ZIP, DATEV XML online)", Exportziel.Simba, false,
                erklaerung: "Import in Simba: Zentrale Dienste → Datenverwaltung → Buchungsdatenimport, Register „1 Schnittstellendaten“, Art „DATEV Unternehmen online XML, Dokumententyp invoice“, Quelldatei = die ZIP-Datei (nicht entpacken)."),
            new Exportart("Simba (EXTF-Buchungsstapel)", Exportziel.Simba, true,
                erklaerung: "Nur Buchungen im DATEV-CSV-Format über den DATEV-Import von Simba."),
        ];
        // Each Berechne maps today to a first and last day. The quarter's start month is ((month -
        // 1) / 3) * 3 + 1, so month 5 gives 4. Vorquartal moves that start back three months, so
        // in month 1 it begins in month 10 of the previous year. Each end is the start plus the
        // span minus one day, so DateOnly handles month lengths and leap years. "frei" has no
        // Berechne and leaves Von and Bis for manual entry.
        Zeitraeume =
        [
            new Zeitraumwahl("Vormonat", h => { var a = new DateOnly(h.Year, h.Month, 1).AddMonths(-1); return (a, a.AddMonths(1).AddDays(-1)); }),
            new Zeitraumwahl("Aktueller Monat", h => { var a = new DateOnly(h.Year, h.Month, 1); return (a, a.AddMonths(1).AddDays(-1)); }),
            new Zeitraumwahl("Vorquartal", h => { var a = new DateOnly(h.Year, ((h.Month - 1) / 3) * 3 + 1, 1).AddMonths(-3); return (a, a.AddMonths(3).AddDays(-1)); }),
            new Zeitraumwahl("Aktuelles Quartal", h => { var a = new DateOnly(h.Year, ((h.Month - 1) / 3) * 3 + 1, 1); return (a, a.AddMonths(3).AddDays(-1)); }),
            new Zeitraumwahl("Vorjahr", h => (new DateOnly(h.Year - 1, 1, 1), new DateOnly(h.Year - 1, 12, 31))),
            new Zeitraumwahl("Aktuelles Jahr", h => (new DateOnly(h.Year, 1, 1), new DateOnly(h.Year, 12, 31))),
            new Zeitraumwahl("frei"),
        ];
    }

    public IReadOnlyList<Exportart> Arten { get; }
    public IReadOnlyList<Zeitraumwahl> Zeitraeume { get; }

    [ObservableProperty]
    private Exportart? art;

    [ObservableProperty]
    private Zeitraumwahl? zeitraum;

    [ObservableProperty]
    private DateTime von;

    [ObservableProperty]
    private DateTime bis;

    [ObservableProperty]
    private bool bereitsExportierte;

    [ObservableProperty]
    private bool fehlerhafteAuslassen;

    [ObservableProperty]
    private string hinweise = "";

    [ObservableProperty]
    private string zusammenfassung = "";

    [ObservableProperty]
    private string status = "";

    [ObservableProperty]
    private string? letzterOrdner;

    /// <summary>
    /// Only VorschauAsync fills these collections. ExportierenAsync reads Zeilen to decide whether
    /// to warn about a repeat export.
    /// </summary>
    public ObservableCollection<Exportzeile> Zeilen { get; } = [];
    public ObservableCollection<Exportsumme> Summen { get; } = [];
    public ObservableCollection<Exportprotokoll> Protokolle { get; } = [];

    /// <summary>Anzeige des gemerkten Zielordners der gewählten Art (oder Hinweis, dass er beim ersten Export abgefragt wird).</summary>
    public string Zielordnertext
    {
        get
        {
            // With no kind selected, this shows the CSV target folder.
            var ordner = Exportergebnis.Zielordner(AktuelleEinstellungen(), Art?.Ziel ?? Exportziel.Csv);
            return ordner is null ? "Zielordner: wird beim ersten Export abgefragt" : "Zielordner: " + ordner;
        }
    }

    /// <summary>Gemerkter Zielordner für die DATEV-Exporte.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Zielordnertext))]
    private string? exportordner;

    /// <summary>
    /// Each folder property also raises Zielordnertext, so the shown folder updates as soon as one
    /// is picked. As ZielordnerFestlegenAsync shows, Simba and CSV have their own folders and the
    /// DATEV kinds share Exportordner.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Zielordnertext))]
    private string? simbaExportordner;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Zielordnertext))]
    private string? csvExportordner;

    [ObservableProperty]
    private string beraternummer = "";

    [ObservableProperty]
    private string mandantennummer = "";

    [ObservableProperty]
    private int wirtschaftsjahrBeginnMonat = 1;

    [ObservableProperty]
    private int sachkontenlaenge = 4;

    [ObservableProperty]
    private Kontenrahmen kontenrahmen;

    public IReadOnlyList<Kontenrahmen> Kontenrahmenliste { get; } = Enum.GetValues<Kontenrahmen>();

    [ObservableProperty]
    private string ordnerbezeichnung = "Ausgangsrechnungen";

    [ObservableProperty]
    private bool ablagestruktur = true;

    public IReadOnlyList<Zeilenbildung> Zeilenbildungen { get; } = Enum.GetValues<Zeilenbildung>();

    [ObservableProperty]
    private Zeilenbildung zeilenbildung;

    public IReadOnlyList<Buchungstextquelle> Buchungstexte { get; } = Enum.GetValues<Buchungstextquelle>();

    [ObservableProperty]
    private Buchungstextquelle buchungstext;

    [ObservableProperty]
    private bool kontierungMitliefern = true;

    [ObservableProperty]
    private bool zahlungsauftragFalse;

    [ObservableProperty]
    private bool belegbilderMitliefern = true;

    [ObservableProperty]
    private string stapelbezeichnung = "Ausgangsrechnungen";

    [ObservableProperty]
    private bool stapelFestschreiben;

    [ObservableProperty]
    private string diktatkuerzel = "";

    /// <summary>
    /// This is true while LadenAsync assigns properties, so the change handlers do not start one
    /// preview per assignment. LadenAsync runs a single preview at the end instead.
    /// </summary>
    private bool laedt;

    public async Task LadenAsync()
    {
        laedt = true;
        var einstellungen = await Daten.ExporteinstellungenAsync();
        (Exportordner, SimbaExportordner, CsvExportordner, Ordnerbezeichnung, Ablagestruktur) =
            (einstellungen.Exportordner, einstellungen.SimbaExportordner, einstellungen.CsvExportordner, einstellungen.Ordnerbezeichnung, einstellungen.Ablagestruktur);
        // The DATEV numbers in the company data are nullable and are shown as empty text when
        // missing.
        var firma = await Daten.FirmaAsync();
        (Beraternummer, Mandantennummer, WirtschaftsjahrBeginnMonat, Sachkontenlaenge, Kontenrahmen) =
            (firma.DatevBeraternummer?.ToString() ?? "", firma.DatevMandantennummer?.ToString() ?? "", firma.WirtschaftsjahrBeginnMonat, firma.Sachkontenlaenge, firma.Kontenrahmen);
        (Zeilenbildung, Buchungstext, KontierungMitliefern, ZahlungsauftragFalse) =
            (einstellungen.Zeilenbildung, einstellungen.Buchungstext, einstellungen.KontierungMitliefern, einstellungen.ZahlungsauftragFalse);
        (BelegbilderMitliefern, Stapelbezeichnung, StapelFestschreiben, Diktatkuerzel) =
            (einstellungen.BelegbilderMitliefern, einstellungen.Stapelbezeichnung, einstellungen.StapelFestschreiben, einstellungen.Diktatkuerzel);
        // These are set only when still null, so returning to the page keeps the earlier choice.
        // Setting Zeitraum runs OnZeitraumChanged and fills Von and Bis while previews are still
        // suppressed.
        Art ??= Arten[0];
        Zeitraum ??= Zeitraeume[0];
        laedt = false;
        await ProtokollLadenAsync();
        await VorschauAsync();
    }

    private void Neu()
    {
        if (!laedt)
        {
            // The task is discarded rather than awaited, so the change handler returns at once
            // while the preview loads.
            _ = Meldung.SicherAsync(VorschauAsync);
        }
    }

    partial void OnArtChanged(Exportart? value)
    {
        // Zielordnertext depends on Art but has no generated notification for it, so it is raised
        // here.
        OnPropertyChanged(nameof(Zielordnertext));
        Neu();
    }

    partial void OnZeitraumChanged(Zeitraumwahl? value)
    {
        if (value?.Berechne is null)
        {
            return;
        }
        // Von and Bis are set one after the other, and each starts its own preview through its
        // change handler.
        var (von, bis) = value.Berechne(DateOnly.FromDateTime(DateTime.Today));
        Von = von.ToDateTime(TimeOnly.MinValue);
        Bis = bis.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Only Art, Von, Bis and BereitsExportierte refresh the preview automatically.
    /// </summary>
    partial void OnVonChanged(DateTime value) => Neu();
    partial void OnBisChanged(DateTime value) => Neu();
    partial void OnBereitsExportierteChanged(bool value) => Neu();

    /// <summary>Eingaben → reiner Auftrag mit dem konkreten Zeitraum.</summary>
    private Exportauftrag Auftrag()
    {
        // With no kind selected, the order targets DatevOnline. The time of day from the date
        // pickers is dropped.
        return new Exportauftrag(Art?.Ziel ?? Exportziel.DatevOnline, DateOnly.FromDateTime(Von), DateOnly.FromDateTime(Bis))
        {
            BereitsExportierteEinbeziehen = BereitsExportierte,
            FehlerhafteAuslassen = FehlerhafteAuslassen,
            SimbaAlsExtf = Art?.SimbaAlsExtf == true,
        };
    }

    private int vorschauNummer;

    [RelayCommand]
    private async Task VorschauAsync()
    {
        var nummer = ++vorschauNummer;
        // An inverted range shows a hint and keeps the previous rows and sums.
        if (Bis < Von)
        {
            Hinweise = "Das Ende des Zeitraums liegt vor dem Beginn.";
            return;
        }
        var vorschau = await Daten.ExportVorschauAsync(Auftrag());
        // A preview started later, such as the second of Von and Bis, wins.
        if (nummer != vorschauNummer) return;
        Zeilen.Clear();
        foreach (var zeile in vorschau.Zeilen)
        {
            Zeilen.Add(zeile);
        }
        Summen.Clear();
        foreach (var summe in vorschau.Summen)
        {
            Summen.Add(summe);
        }
        // Example: with 10 rows, of which 7 are included, 2 are already exported and skipped, and
        // 1 has errors, the text reads "7 von 10 Belegen werden übertragen · Summe …", followed by
        // "· 2 bereits übergeben · 1 mit Fehlern".
        var enthalten = vorschau.Zeilen.Where(z => z.Enthalten).ToList();
        var fehlerhaft = vorschau.Zeilen.Count(z => z.Fehler);
        // This counts only already-exported rows that will be skipped. Already-exported rows that
        // are still included are the ones ExportierenAsync warns about.
        var bereitsExportiert = vorschau.Zeilen.Count(z => z.BereitsExportiert && !z.Enthalten);
        Zusammenfassung =
            $"{enthalten.Count} von {vorschau.Zeilen.Count} Belegen werden übertragen · Summe {Anzeige.Euro(enthalten.Sum(z => z.Betrag))}"
            + (bereitsExportiert > 0 ? $" · {bereitsExportiert} bereits übergeben" : "")
            + (fehlerhaft > 0 ? $" · {fehlerhaft} mit Fehlern" : "");
        Hinweise = string.Join("\n", vorschau.Allgemein);
    }

    [RelayCommand]
    private async Task ExportierenAsync()
    {
        if (Art is null)
        {
            return;
        }
        // The check uses the rows from the last preview, and declining the question ends the
        // export before anything is written.
        if (Zeilen.Any(z => z.BereitsExportiert && z.Enthalten)
            && !Meldung.Frage("Einige Belege wurden bereits an dieses Ziel übergeben. Ein erneuter Export kann zu Doppelbuchungen führen. Trotzdem exportieren?"))
        {
            return;
        }
        // A remembered folder that no longer exists is reported and then replaced through the
        // folder dialog. If no folder was ever set, the dialog opens without the message.
        // Cancelling ends the export.
        var ziel = Exportergebnis.Zielordner(AktuelleEinstellungen(), Art.Ziel);
        if (ziel is null || !Directory.Exists(ziel))
        {
            if (ziel is not null)
            {
                Meldung.Info("Der gemerkte Zielordner ist nicht erreichbar:\n" + ziel + "\n\nBitte einen Ordner wählen.");
            }
            ziel = await ZielordnerFestlegenAsync(Art.Ziel);
            if (ziel is null)
            {
                return;
            }
        }
        await Meldung.SicherAsync(async () =>
        {
            var ergebnis = await Daten.ExportierenAsync(Auftrag());
            var dateien = ergebnis.Speichern(ziel);
            // For CSV, the folder shown and opened is the one holding the first saved file, not
            // the chosen root. For the other kinds it is the chosen folder.
            LetzterOrdner = Art.Ziel == Exportziel.Csv ? Path.GetDirectoryName(dateien[0])! : ziel;
            Status = $"{ergebnis.Anzahl} Belege ({Anzeige.Euro(ergebnis.Summe)}) exportiert" + (ergebnis.Ausgelassen > 0 ? $", {ergebnis.Ausgelassen} fehlerhafte ausgelassen" : "") + ".";
            // The CSV message counts every saved file but one as a receipt file.
            var zeigeAblage = "Ordner: " + LetzterOrdner + "\nmit Buchungsliste.csv und " + (dateien.Count - 1) + " Belegdatei(en) im Unterordner „Belege“";
            // At most six paths are listed. With 9 files, the last line reads "… und 3 weitere".
            var zeigeDateien = string.Join("\n", dateien.Take(6)) + (dateien.Count > 6 ? $"\n… und {dateien.Count - 6} weitere" : "");
            var weitereHinweise = Art.Ziel == Exportziel.Simba && !Art.SimbaAlsExtf ? "\n\nIn Simba die ZIP-Datei unverändert (nicht entpackt) einlesen." : "";
            if (Meldung.Frage(Status + "\n\n" + (Art.Ziel == Exportziel.Csv ? zeigeAblage : zeigeDateien) + weitereHinweise + "\n\nOrdner jetzt öffnen?"))
            {
                Oeffnen(LetzterOrdner);
            }
            // The log and preview are reloaded so they reflect the export just written.
            await ProtokollLadenAsync();
            await VorschauAsync();
        });
    }

    /// <summary>Aktuelle Eingaben und gemerkte Zielordner als Exporteinstellungen.</summary>
    private Exporteinstellungen AktuelleEinstellungen()
    {
        // Blank folders and Diktatkuerzel become null, and other text is trimmed. The result holds
        // the current inputs, including unsaved ones.
        return new Exporteinstellungen
        {
            Exportordner = Leer(Exportordner),
            SimbaExportordner = Leer(SimbaExportordner),
            CsvExportordner = Leer(CsvExportordner),
            Ordnerbezeichnung = Ordnerbezeichnung.Trim(),
            Ablagestruktur = Ablagestruktur,
            Zeilenbildung = Zeilenbildung,
            Buchungstext = Buchungstext,
            KontierungMitliefern = KontierungMitliefern,
            ZahlungsauftragFalse = ZahlungsauftragFalse,
            BelegbilderMitliefern = BelegbilderMitliefern,
            Stapelbezeichnung = Stapelbezeichnung.Trim(),
            StapelFestschreiben = StapelFestschreiben,
            Diktatkuerzel = Leer(Diktatkuerzel),
        };
    }

    /// <summary>Fragt den Ordner ab, speichert ihn als Zielordner der Art und sichert die Einstellungen.</summary>
    private async Task<string?> ZielordnerFestlegenAsync(Exportziel ziel)
    {
        var vorschlag = Exportergebnis.Zielordner(AktuelleEinstellungen(), ziel);
        var dialog = new OpenFolderDialog
        {
            Title = "Wohin sollen die Exportdateien (" + (ziel == Exportziel.Csv ? "CSV mit Belegen" : ziel == Exportziel.Simba ? "Simba" : "DATEV") + ") gespeichert werden?",
            InitialDirectory = vorschlag is not null && Directory.Exists(vorschlag) ? vorschlag : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        // DatevOnline and DatevCsv fall into the last branch, so they share Exportordner.
        if (ziel == Exportziel.Simba)
        {
            SimbaExportordner = dialog.FolderName;
        }
        else if (ziel == Exportziel.Csv)
        {
            CsvExportordner = dialog.FolderName;
        }
        else
        {
            Exportordner = dialog.FolderName;
        }
        // This saves all current export settings, not only the new folder. A failed save returns
        // null, so ExportierenAsync stops.
        if (!await Meldung.SicherAsync(() => Daten.ExporteinstellungenSpeichernAsync(AktuelleEinstellungen())))
        {
            return null;
        }
        Status = "Zielordner gespeichert.";
        return dialog.FolderName;
    }

    [RelayCommand]
    private async Task ZielordnerAendernAsync()
    {
        await ZielordnerFestlegenAsync(Art?.Ziel ?? Exportziel.Csv);
    }

    [RelayCommand]
    private void OrdnerOeffnen()
    {
        // A folder written in this session takes precedence over the remembered folder of the
        // selected kind.
        var ordner = LetzterOrdner ?? Exportergebnis.Zielordner(AktuelleEinstellungen(), Art?.Ziel ?? Exportziel.Csv);
        if (ordner is null)
        {
            Meldung.Info("Es ist noch kein Zielordner festgelegt – bitte „Zielordner …“ wählen.");
            return;
        }
        if (Directory.Exists(ordner))
        {
            Oeffnen(ordner);
        }
        else
        {
            Meldung.Info("Der Ordner existiert noch nicht:\n" + ordner);
        }
    }

    private static void Oeffnen(string ordner)
    {
        // The path is quoted so that folders with spaces reach Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ordner + "\"") { UseShellExecute = true });
    }

    private async Task ProtokollLadenAsync()
    {
        // The log is cleared first, so it always shows exactly what ExportprotokolleAsync
        // returned.
        Protokolle.Clear();
        foreach (var eintrag in await Daten.ExportprotokolleAsync())
        {
            Protokolle.Add(eintrag);
        }
    }

    [RelayCommand]
    private void OrdnerWaehlen(string welcher)
    {
        var dialog = new OpenFolderDialog { Title = "Exportordner wählen" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The command parameter picks the property: "Simba", "Csv", or any other value for the
        // DATEV folder. Unlike ZielordnerFestlegenAsync, this stores the folder only in memory
        // until EinstellungenSpeichernAsync saves it.
        if (welcher == "Simba")
        {
            SimbaExportordner = dialog.FolderName;
        }
        else if (welcher == "Csv")
        {
            CsvExportordner = dialog.FolderName;
        }
        else
        {
            Exportordner = dialog.FolderName;
        }
    }

    [RelayCommand]
    private async Task EinstellungenSpeichernAsync()
    {
        // Empty numbers are allowed and saved as null. Any other text must parse with Ganzzahl, so
        // letters or a value beyond the int range, such as 99999999999, are rejected before
        // anything is saved.
        if ((Beraternummer.Trim().Length > 0 && Ganzzahl(Beraternummer) is null)
            || (Mandantennummer.Trim().Length > 0 && Ganzzahl(Mandantennummer) is null))
        {
            Meldung.Info("Berater- und Mandantennummer bitte nur mit Ziffern eingeben (oder leer lassen).");
            return;
        }
        // Export settings are saved before the DATEV identifiers, both inside one SicherAsync
        // call. The status and the refreshed preview follow only when it reports success.
        if (await Meldung.SicherAsync(async () =>
        {
            await Daten.ExporteinstellungenSpeichernAsync(AktuelleEinstellungen());
            await Daten.DatevKennungenSpeichernAsync(new DatevKennungen(
                Ganzzahl(Beraternummer), Ganzzahl(Mandantennummer),
                WirtschaftsjahrBeginnMonat, Sachkontenlaenge, Kontenrahmen));
        }))
        {
            Status = $"Einstellungen gespeichert ({DateTime.Now:HH:mm:ss}).";
            await VorschauAsync();
        }
    }

    /// <summary>
    /// Trims, then parses: " 123 " gives 123, while "" or "12a" gives null.
    /// </summary>
    internal static int? Ganzzahl(string s) => int.TryParse(s.Trim(), out var t) ? t : null;

    /// <summary>
    /// Whitespace-only or null gives null, so it is stored as unset; " a " becomes "a".
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
