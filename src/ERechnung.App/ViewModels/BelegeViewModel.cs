/*
 * Backs the document list: it builds the filter choices, reloads rows from Daten whenever a filter
 * changes, and keeps the selected row by id across reloads. Commands act on the selected row
 * (Auswahl). Most of them hand the work to Daten, a dialog window or the main view model _haupt,
 * then reload the list and report the change through _haupt.BelegeGeaendert. The view sets a
 * multi-selection through MarkierteSetzen, which switches saving to bulk mode. Fixed
 * (festgeschrieben) documents are always read from the archive, while drafts are rendered live.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.Client;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Export.Pdf;
using ERechnung.App.Infrastruktur;

namespace ERechnung.App.ViewModels;

/// <summary>Alle Belege und Entwürfe — nach Art und Status filterbar.</summary>
public partial class BelegeViewModel : ObservableObject, ISeite
{
    private readonly HauptViewModel _haupt;
    /// <summary>
    /// Read through _haupt on every access rather than stored, so it always follows whatever
    /// _haupt.Daten currently returns.
    /// </summary>
    private IDatenzugriff Daten => _haupt.Daten;

    /// <summary>
    /// Computed once in the constructor from the user's role, so it does not change for the
    /// lifetime of this instance.
    /// </summary>
    public bool DarfBearbeiten { get; }

    public ObservableCollection<Belegzeile> Liste { get; } = new();
    /// <summary>
    /// The first entry carries null, meaning no filter. LadenAsync turns it into an absent
    /// criterion because null as Belegart? is null.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Arten { get; } =
        new[] { new Auswahlwert(null, "Alle Belegarten") }
            .Concat(Enum.GetValues<Belegart>().Select(a => new Auswahlwert(a, ERechnung.App.Infrastruktur.Anzeige.Text(a))))
            .ToList();
    public IReadOnlyList<Auswahlwert> Stati { get; } =
        new[] { new Auswahlwert(null, "Alle Status") }
            .Concat(Enum.GetValues<Belegstatus>().Select(s => new Auswahlwert(s, ERechnung.App.Infrastruktur.Anzeige.Text(s))))
            .ToList();
    /// <summary>
    /// Eight years counting back from the current year: for year Y the list runs Y, Y-1 … Y-7. The
    /// list is fixed when the instance is created.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Jahre { get; } =
        new[] { new Auswahlwert(null, "Alle Jahre") }
            .Concat(Enumerable.Range(0, 8).Select(i => DateTime.Today.Year - i)
                .Select(j => new Auswahlwert(j, j.ToString())))
            .ToList();

    [ObservableProperty] private Belegzeile? _auswahl;
    /// <summary>
    /// Typed object? because the selected value is either null or the enum or int carried by an
    /// Auswahlwert. LadenAsync casts with as, so a value of any other type acts as no filter.
    /// </summary>
    [ObservableProperty] private object? _art;
    [ObservableProperty] private object? _belegstatus;
    [ObservableProperty] private object? _jahr;
    /// <summary>
    /// Unlike the three filters, changing Suche does not reload by itself; it takes effect on the
    /// next LadenAsync.
    /// </summary>
    [ObservableProperty] private string _suche = "";

    [ObservableProperty] private string _zusammenfassung = "";

    /// <summary>
    /// IstAngebot is derived from Auswahl, so its change has to be announced by hand.
    /// </summary>
    partial void OnAuswahlChanged(Belegzeile? value) => OnPropertyChanged(nameof(IstAngebot));
    /// <summary>
    /// The reload task is discarded, so the setter returns at once. Changing several filters in a
    /// row starts one reload per change; only the latest one fills the list.
    /// </summary>
    partial void OnArtChanged(object? value) => _ = LadenAsync();
    partial void OnBelegstatusChanged(object? value) => _ = LadenAsync();
    partial void OnJahrChanged(object? value) => _ = LadenAsync();

    public BelegeViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        DarfBearbeiten = Rechte.Darf(haupt.Daten.Benutzer.Rolle, Recht.BelegeBearbeiten);
    }

    private int _ladung;

    [RelayCommand]
    public async Task LadenAsync()
    {
        // The id is taken before Liste.Clear, because clearing the list drops the selected row.
        var auswahl = Auswahl?.Id;
        var ladung = ++_ladung;
        var zeilen = await Daten.BelegeAsync(new Belegfilter
        {
            Art = Art as Belegart?,
            Status = Belegstatus as Belegstatus?,
            Jahr = Jahr as int?,
            Suchtext = string.IsNullOrWhiteSpace(Suche) ? null : Suche,
        });
        if (ladung != _ladung) return;
        Liste.Clear();
        foreach (var z in zeilen) Liste.Add(z);
        // Selection is restored by id. If the row is not in the new result, Auswahl becomes null.
        Auswahl = Liste.FirstOrDefault(z => z.Id == auswahl);

        // Kurzes Fazit unter dem Filter
        var festgeschrieben = zeilen.Where(z => z.IstFestgeschrieben).ToList();
        // Only fixed rows count toward the gross total. For example, three rows of which two are
        // fixed at 100 and 50 give "3 Belege · festgeschrieben: 2" with a total of 150.
        Zusammenfassung = $"{zeilen.Count} Belege · festgeschrieben: {festgeschrieben.Count} · Summe brutto (festgeschrieben): {ERechnung.App.Infrastruktur.Anzeige.Euro(festgeschrieben.Sum(z => z.SummeBrutto))}";
    }

    /// <summary>Alle markierten Zeilen (Mehrfachauswahl).</summary>
    public IReadOnlyList<Belegzeile> Markierte { get; private set; } = Array.Empty<Belegzeile>();

    [RelayCommand]
    private async Task NeuAsync()
    {
        var dialog = new NeuerBelegFenster(Daten, false) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        // A subscription needs a customer. IstAbo without a KundeId falls through to the Belegart
        // checks below.
        if (dialog.IstAbo && dialog.KundeId is { } aboKundeId)
        {
            await _haupt.AboRechnungNeuAsync(aboKundeId);
        }
        else if (dialog.Belegart is Belegart.Angebot or Belegart.Auftragsbestaetigung or Belegart.Lieferschein)
        {
            // Offers, order confirmations and delivery notes go through the project dialog, and an
            // editor opens only if that dialog returns a document.
            var projekt = new ProjektBelegFenster(Daten, dialog.Belegart, dialog.KundeId, null) { Owner = Application.Current.MainWindow };
            if (projekt.ShowDialog() == true && projekt.Ergebnis is { } projektBeleg)
                await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, projektBeleg));
        }
        else
        {
            await Meldung.SicherAsync(async () =>
            {
                var beleg = await Daten.NeuerBelegAsync(dialog.Belegart, dialog.KundeId);
                await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, beleg));
            });
        }
    }

    [RelayCommand]
    private async Task OeffnenAsync()
    {
        if (Auswahl is not { } z) return;
        await Meldung.SicherAsync(async () =>
        {
            var beleg = await Daten.BelegLadenAsync(z.Id);
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, beleg));
        });
    }

    [RelayCommand]
    private async Task FestschreibenAsync()
    {
        // Only drafts can be fixed. The pattern also returns when nothing is selected.
        if (Auswahl is not { IstFestgeschrieben: false } z) return;
        if (UngespeichertImTab(z.Id)) return;
        if (!Meldung.Frage($"{ERechnung.App.Infrastruktur.Anzeige.Text(z.Art)} für {z.Kunde} jetzt festschreiben?\n\n" +
                           "Dabei wird die Belegnummer vergeben, PDF/A und E-Rechnung werden erzeugt und unveränderbar archiviert. " +
                           "Danach sind keine Änderungen mehr möglich (nur noch Storno/Korrektur)."))
            return;
        await Meldung.SicherAsync(async () =>
        {
            var beleg = await FestschreibenUndAktualisierenAsync(z.Id);
            Meldung.Info($"{ERechnung.App.Infrastruktur.Anzeige.Text(beleg.Art)} {beleg.Nummer} wurde festgeschrieben und archiviert.");
        });
    }

    /// <summary>
    /// Fixing works on the stored document by id, so unsaved edits in an open tab would not be
    /// included. The user is sent to that tab instead.
    /// </summary>
    private bool UngespeichertImTab(int belegId)
    {
        if (_haupt.OffenerEditor(belegId) is not { IstGeaendert: true }) return false;
        Meldung.Info("Dieser Beleg ist in einem Tab geöffnet und hat ungespeicherte Änderungen. Bitte dort speichern oder festschreiben.");
        return true;
    }

    /// <summary>
    /// The list reloads first, then the open editor tab for this id is refreshed, and only then is
    /// the change reported.
    /// </summary>
    private async Task<Beleg> FestschreibenUndAktualisierenAsync(int belegId)
    {
        var beleg = await Daten.FestschreibenAsync(belegId);
        await LadenAsync();
        await _haupt.BelegNeuLadenAsync(belegId);
        _haupt.BelegeGeaendert(this);
        return beleg;
    }

    [RelayCommand]
    private async Task AnzeigenAsync()
    {
        if (Auswahl is not { } z) return;
        await Meldung.SicherAsync(async () =>
        {
            // Festgeschrieben: das archivierte Original; Entwurf: Live-Rendering
            var pdf = z.IstFestgeschrieben
                ? (await Daten.ArchivAsync(z.Id)).Pdf
                : await Daten.VorschauPdfAsync(await Daten.BelegLadenAsync(z.Id), Briefkopf.Vollstaendig);
            // A draft has no number yet, so "(Entwurf)" is shown in its place. The window opens
            // modeless, so the command finishes while it stays open.
            new PdfFenster(pdf, $"{ERechnung.App.Infrastruktur.Anzeige.Text(z.Art)} {z.Nummer ?? "(Entwurf)"}", Daten, z)
                { Owner = Application.Current.MainWindow }.Show();
        });
    }

    [RelayCommand]
    private async Task SendenAsync()
    {
        if (Auswahl is not { } z) return;
        if (!z.IstFestgeschrieben)
        {
            if (UngespeichertImTab(z.Id)) return;
            if (!Meldung.Frage("Nur festgeschriebene Belege können versendet werden (damit genau das archivierte Original ankommt).\n\nJetzt festschreiben und anschließend senden?"))
                return;
            // The boolean result of SicherAsync stops the send when fixing or reloading did not
            // complete.
            if (!await Meldung.SicherAsync(() => FestschreibenUndAktualisierenAsync(z.Id)))
                return;
            // gleich nach dem Festschreiben senden lassen
            z = Liste.FirstOrDefault(x => x.Id == z.Id) ?? z;
        }

        var fenster = new VersandFenster(Daten, z) { Owner = Application.Current.MainWindow };
        if (fenster.ShowDialog() == true)
            await LadenAsync();
    }

    [RelayCommand]
    private async Task DuplizierenAsync()
    {
        // The list reloads only when the action reports success and this page is still
        // _haupt.Aktuell.
        if (Auswahl is { } z && await Belegaktionen.DuplizierenAsync(_haupt, z) && _haupt.Aktuell == this)
            await LadenAsync();
    }

    [RelayCommand]
    private async Task NeuBearbeitenAsync()
    {
        if (Auswahl is { } z && await Belegaktionen.NeuBearbeitenAsync(_haupt, z) && _haupt.Aktuell == this)
            await LadenAsync();
    }

    [RelayCommand]
    private async Task ZahlungAsync()
    {
        if (Auswahl is not { } z) return;
        // A Zahlbetrag of zero or less means nothing is open, so no payment dialog is shown.
        if (!z.IstFestgeschrieben || z.Zahlbetrag <= 0m)
        {
            Meldung.Info("Zahlungen können nur für festgeschriebene Rechnungen mit offenem Betrag erfasst werden.");
            return;
        }
        var dialog = new ZahlungFenster(Daten, z) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        // The Gebucht flag, not the dialog result, decides whether to reload and report the
        // change.
        if (dialog.Gebucht) { await LadenAsync(); _haupt.BelegeGeaendert(this); }
    }

    /// <summary>
    /// Both commands pass the target status to Belegaktionen and reload only when it returns true.
    /// </summary>
    [RelayCommand] private async Task AngenommenAsync()
    {  if (Auswahl is { } z && await Belegaktionen.AngebotsstatusAsync(Daten, z, ERechnung.Core.Model.Belegstatus.Angenommen)) await LadenAsync(); }
    [RelayCommand] private async Task AbgelehntAsync()
    {  if (Auswahl is { } z && await Belegaktionen.AngebotsstatusAsync(Daten, z, ERechnung.Core.Model.Belegstatus.Abgelehnt)) await LadenAsync(); }

    /// <summary>Angenommen/Abgelehnt nur für Angebote.</summary>
    public bool IstAngebot => Auswahl?.Art == Belegart.Angebot;

    [RelayCommand]
    private void Drucken()
    {
        if (Auswahl is not { } z) return;
        new DruckFenster(Daten, z) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// Zero or one marked row keeps the single-save text.
    /// </summary>
    public string SpeichernText => Markierte.Count <= 1
        ? "PDF/XML speichern …"
        : $"{Markierte.Count} Belege speichern …";

    /// <summary>
    /// Markierte has a private setter, so the view must go through this method for SpeichernText to
    /// update.
    /// </summary>
    public void MarkierteSetzen(IReadOnlyList<Belegzeile> zeilen)
    {
        Markierte = zeilen;
        OnPropertyChanged(nameof(SpeichernText));
    }

    [RelayCommand]
    private async Task SpeichernUnterAsync()
    {
        // Bulk saving sorts by date, then by number. Drafts have a null Nummer and sort first
        // within their date.
        if (Markierte.Count > 1) { await MehrereSpeichernAsync(Markierte.OrderBy(a => a.Datum).ThenBy(d => d.Nummer).ToList()); return; }

        if (Auswahl is not { } z) return;
        var name = Dateiname(z);
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = name + ".pdf", Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog() != true) return;

        await Meldung.SicherAsync(() => BelegSchreibenAsync(z, dialog.FileName));
    }

    /// <summary>
    /// Drafts have no number, so the name is built from type, customer and id. The id keeps names
    /// distinct between several drafts for the same customer.
    /// </summary>
    private static string Dateiname(Belegzeile z)
        => Festschreibung.Dateiname(z.Nummer ?? $"Entwurf_{ERechnung.App.Infrastruktur.Anzeige.Text(z.Art)}_{z.Kunde}_{z.Id}");

    private async Task BelegSchreibenAsync(Belegzeile z, string pdfPfad)
    {
        if (z.IstFestgeschrieben)
        {
            // Original: PDF/A mit eingebetteter XML + XRechnung
            var dateien = await Daten.ArchivAsync(z.Id);
            await File.WriteAllBytesAsync(pdfPfad, dateien.Pdf);
            // The XML is written next to the PDF with the same base name (R-1.pdf becomes
            // R-1.xml). Only the PDF path goes through the save dialog. With no XML in the
            // archive, only the PDF is written.
            if (dateien.Xml is not null)
                await File.WriteAllBytesAsync(Path.ChangeExtension(pdfPfad, ".xml"), dateien.Xml);
        }
        else
        {
            // Entwurf: Live-Rendering, ohne Festschreibung
            await File.WriteAllBytesAsync(pdfPfad, await Daten.VorschauPdfAsync(await Daten.BelegLadenAsync(z.Id), Briefkopf.Vollstaendig));
        }
    }

    private async Task MehrereSpeichernAsync(List<Belegzeile> zeilen)
    {
        var konfig = StartKonfig.Laden();
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = $"Ordner für {zeilen.Count} Belege wählen" };
        // The last used folder is offered only if it still exists; otherwise the Documents folder
        // is used.
        dialog.InitialDirectory = konfig.BelegeSpeicherordner is { } o && Directory.Exists(o)
            ? o : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (dialog.ShowDialog() != true) return;

        var ordner = dialog.FolderName;
        // The folder is stored as soon as it is chosen, even if the user then cancels at the
        // overwrite question.
        konfig.BelegeSpeicherordner = ordner; // wird der neue Standard-Ordner
        konfig.Speichern();

        // Only existing PDFs are counted; a matching .xml file is not checked.
        var vorhanden = zeilen.Count(z => File.Exists(Path.Combine(ordner, Dateiname(z) + ".pdf")));
        if (vorhanden > 0 && !Meldung.Frage($"{vorhanden} der Dateien gibt es im Ordner schon. Überschreiben?"))
            return;

        var fehler = new List<string>();
        foreach (var z in zeilen)
        {
            // Each document is written in its own try, so one failure records its message and the
            // rest still get saved.
            try { await BelegSchreibenAsync(z, Path.Combine(ordner, Dateiname(z) + ".pdf")); }
            catch (Exception ex) { fehler.Add($"{z.Nummer ?? "Entwurf"} ({z.Kunde}): {ex.Message}"); }
        }

        // For example, 5 rows with 1 error give "4 von 5".
        var gespeichert = zeilen.Count - fehler.Count;
        if (Meldung.Frage($"{gespeichert} von {zeilen.Count} Belegen gespeichert in\n{ordner}" +
                          (fehler.Count > 0 ? "\n\nNicht gespeichert:\n" + string.Join("\n", fehler) : "") +
                          "\n\nOrdner jetzt öffnen?"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ordner}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task LoeschenAsync()
    {
        // Only drafts can be deleted; fixed documents return here without a message.
        if (Auswahl is not { IstFestgeschrieben: false } z) return;
        if (!Meldung.Frage(_haupt.OffenerEditor(z.Id) is null
            ? "Diesen Entwurf wirklich löschen?"
            : "Diesen Entwurf wirklich löschen? Sein geöffneter Tab wird dabei geschlossen."))
            return;
        await Meldung.SicherAsync(async () =>
        {
            // The document is deleted first, then its tab is closed and the change reported, and
            // finally the list reloads without the row.
            await Daten.BelegLoeschenAsync(z.Id);
            _haupt.BelegTabEntfernen(z.Id);
            _haupt.BelegeGeaendert(this);
            await LadenAsync();
        });
    }

    /// <summary>Von außen (z. B. aus einer Zahlungsübersicht): den Beleg suchen, anzeigen und markieren.</summary>
    public async Task ZeigenAsync(int belegId, string? nummer)
    {
        // Clearing each filter starts its own reload through the On…Changed handlers if the value
        // changed. The awaited LadenAsync below then applies the search text.
        Art = null;            // Filter so, dass der Beleg sicher sichtbar ist
        Belegstatus = null;
        Jahr = null;
        // The number narrows the list to this document. Without a number the search is empty and
        // all documents load.
        Suche = nummer ?? "";
        await LadenAsync();
        // If the document is not found, the previous selection is kept.
        Auswahl = Liste.FirstOrDefault(b => b.Id == belegId) ?? Auswahl;
    }
}
