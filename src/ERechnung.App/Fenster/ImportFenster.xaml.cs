/*
 * Runs a three-step wizard over one CSV file. Step 1 reads the raw bytes once into _inhalt and
 * re-parses them into _datei whenever the separator, header flag or start row changes; each
 * re-parse also rebuilds the automatic column mapping and clears manual corrections and skips.
 * Step 2 keeps the user's column-to-field choices in _spaltenfeld, one slot per data column. Step
 * 3 merges the manual corrections and skips into a check against the existing records, shows the
 * result rows and imports the accepted records. After a successful import, _ausgefuehrt freezes
 * the window: navigation back, editing, option rechecks and re-reading are all blocked, and
 * Anzeigen keeps the buttons and pages in step with this state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Core.Import;
using ERechnung.Core.Model;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Import von Kunden und Artikeln aus CSV-Dateien mit Vorschau, Spaltenzuordnung, Dubletten und Durchlaufübersicht.</summary>
public partial class ImportFenster : FluentWindow
{
    /// <summary>
    /// Source of the existing records used by the check, and the target of the import.
    /// </summary>
    private readonly IDatenzugriff _daten;
    private readonly Importziel _ziel;
    /// <summary>
    /// Raw file content; stays null until a file has been read, and is re-parsed on every option
    /// change so the file is not read again.
    /// </summary>
    private byte[] _inhalt;
    private CsvDatei _datei;
    /// <summary>
    /// Only one of the two results is ever filled, depending on _ziel; the code reads whichever
    /// exists through ?? chains.
    /// </summary>
    private Importpruefung<Kunde> _kunden;
    private Importpruefung<Artikel> _artikel;
    /// <summary>
    /// Set only after a successful import.
    /// </summary>
    private bool _ausgefuehrt;

    /// <summary>
    /// Returned as DialogResult when the window is closed with Schließen.
    /// </summary>
    public bool Importiert { get; private set; }

    public ImportFenster(IDatenzugriff daten, Importziel ziel)
    {
        InitializeComponent();
        _daten = daten;
        _ziel = ziel;
        // The caption is written to both the window and the TitleBar control, because the content
        // extends into the title bar area.
        Title = Titelleiste.Title = ziel == Importziel.Kunden ? "Kunden aus CSV importieren" : "Artikel aus CSV importieren";
        Kopfzeile.Content = ziel == Importziel.Kunden
            ? "Die Zeile davor enthält die Spaltenüberschriften (z. B. „Firma“, „Straße“)"
            : "Die Zeile davor enthält die Spaltenüberschriften (z. B. „Bezeichnung“, „Preis“)";
        // The first entry has a null value, which Einlesen passes on unchanged as the separator.
        Trennzeichen.ItemsSource = new List<Auswahlwert>
        {
            new(null, "automatisch erkennen"), new(';', "Semikolon ;"), new(',', "Komma ,"),
            new('\t', "Tabulator"), new('|', "senkrechter Strich |"),
        };
        // This raises TrennzeichenGewechselt, but _inhalt is still null, so nothing is parsed yet.
        Trennzeichen.SelectedIndex = 0;
        // Shows page 1 with Weiter disabled, because _datei is null.
        Anzeigen();
    }

    // ---- Schritt 1: Datei ----

    private void DateiWaehlen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV-/Textdateien (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*" };
        // The text change triggers PfadGeaendert, which does the actual reading.
        if (dialog.ShowDialog(this) == true) Dateipfad.Text = dialog.FileName;
    }

    private void PfadGeaendert(object sender, TextChangedEventArgs e)
    {
        // Surrounding quotation marks are removed so that a pasted quoted path still resolves.
        var pfad = Dateipfad.Text.Trim().Trim('"');
        // This skips half-typed or missing paths and repeated events for the already loaded file.
        // _dateiname changes only after a successful read, so a failed read can be retried.
        if (_ausgefuehrt || pfad == _dateiname || !File.Exists(pfad)) return;
        try { _inhalt = File.ReadAllBytes(pfad); }
        catch (IOException ex)
        {
            Meldung.Info("Die Datei kann nicht gelesen werden (ist sie noch in Excel geöffnet?).\n\n" + ex.Message);
            return;
        }
        _dateiname = pfad;
        // A new file discards any manual start row, so detection runs again.
        _startVonHand = false;
        Einlesen();
    }

    private string _dateiname = "";

    private void TrennzeichenGewechselt(object sender, SelectionChangedEventArgs e)
    {
        if (_inhalt != null) Einlesen();
    }

    private void KopfzeileGeaendert(object sender, RoutedEventArgs e)
    {
        // Toggling the header counts as a manual choice. Einlesen then keeps the current start row
        // and does not overwrite the checkbox with the detected value.
        _startVonHand = true;
        if (_inhalt != null) Einlesen();
    }

    /// <summary>
    /// When true, Einlesen skips start-row detection. _startWirdGesetzt suppresses
    /// StartzeileGeaendert while Einlesen refills the list itself.
    /// </summary>
    private bool _startVonHand;
    private bool _startWirdGesetzt;
    private int _abZeile = 1;

    private void StartzeileGeaendert(object sender, SelectionChangedEventArgs e)
    {
        // The type test also filters out the null SelectedValue that appears while the item list
        // is being replaced.
        if (_startWirdGesetzt || _inhalt == null || Startzeile.SelectedValue is not int start) return;
        _startVonHand = true;
        _abZeile = start;
        Einlesen();
    }

    private int? _kopfNummer;

    /// <summary>
    /// Parses twice: without header or start row to get every raw row for the preview and start
    /// choices, and with the current header flag and start row to get the data rows and column
    /// names. Because row numbers and columns may shift, corrections, skips and the manual mapping
    /// are all reset.
    /// </summary>
    private void Einlesen()
    {
        if (_inhalt == null) return;
        // Wert holds either a boxed char or null; null is passed on as is.
        var separator = (Trennzeichen.SelectedItem as Auswahlwert)?.Wert as char?;
        if (!_startVonHand)
        {
            (_abZeile, bool erkannt) = Stammdatenimport.Datenbeginn(_ziel, _inhalt, separator);
            Kopfzeile.IsChecked = erkannt;
        }
        var mitKopf = Kopfzeile.IsChecked == true;
        var roh = Csv.Lesen(_inhalt, separator, false);
        _datei = Csv.Lesen(_inhalt, separator, mitKopf, _abZeile);
        // The header is the last raw row before the start row. For example, with start row 4 and
        // raw rows 1 to 3 present, the header is row 3. It is null when there is no header, and
        // the preview uses it to show that row in bold.
        _kopfNummer = mitKopf ? roh.Zeilen.LastOrDefault(z => z.Nummer < _abZeile)?.Nummer : null;
        _korrekturen.Clear();
        _auslassen.Clear();

        // Only the first 30 raw rows are offered. If the current start lies further down, for
        // example row 45, a bare "Zeile 45" entry is appended so that SelectedValue can still
        // match an item.
        var startwahl = roh.Zeilen.Take(30).Select(z =>
            new Auswahlwert(z.Nummer, $"Zeile {z.Nummer}:  {Kurz(z.Werte)}")).ToList();
        if (startwahl.All(a => (int)a.Wert != _abZeile)) startwahl.Add(new Auswahlwert(_abZeile, $"Zeile {_abZeile}"));
        // This guards the programmatic refill so that StartzeileGeaendert does not call Einlesen
        // again.
        _startWirdGesetzt = true;
        Startzeile.ItemsSource = startwahl;
        Startzeile.SelectedValue = _abZeile;
        _startWirdGesetzt = false;

        // The common separators get a spoken name; any other character is shown in quotes.
        var trennzeichenName = _datei.Trennzeichen switch { ',' => "Komma", '\t' => "Tabulator", ';' => "Semikolon", _ => $"„{_datei.Trennzeichen}“" };
        Dateiinfo.Text = $"{_datei.Zeilen.Count} Datenzeilen, {_datei.Spalten.Count} Spalten · Kodierung {_datei.Kodierung} · Trennzeichen {trennzeichenName}";

        Vorschau.Columns.Clear();
        Vorschau.Columns.Add(new DataGridTextColumn { Header = "Zeile", Binding = new Binding("Nummer"), Width = 56 });
        // The preview gets as many columns as the wider of the two parses found.
        for (var i = 0; i < Math.Max(_datei.Spalten.Count, roh.Spalten.Count); i++)
            Vorschau.Columns.Add(new DataGridTextColumn
            {
                Header = Spaltenkopf(i).Replace("_", "__"),
                Binding = new Binding($"Werte[{i}]"), MaxWidth = 260,
            });
        // Clearing first makes the grid generate its rows anew, so VorschauZeileGeladen restyles
        // them for the new start and header row.
        Vorschau.ItemsSource = null;
        Vorschau.ItemsSource = roh.Zeilen.Take(50).ToList();

        // The first entry, with a null field, means the column is not imported. Mandatory fields
        // carry a trailing asterisk.
        _feldwahl = new List<Feldwahl> { new(null, "– nicht importieren –", "Diese Spalte wird nicht übernommen.") }
            .Concat(Stammdatenimport.Felder(_ziel).Select(f => new Feldwahl(f.Name, f.Pflicht ? f.Anzeige + " *" : f.Anzeige, f.Beschreibung)))
            .ToList();
        _spaltenfeld = new string[_datei.Spalten.Count];
        // The automatic mapping works only from header names; without a header it gets an empty
        // list and maps nothing. It yields (field, column index) pairs.
        var automatisch = Stammdatenimport.AutomatischZuordnen(_ziel, mitKopf ? _datei.Spalten : Array.Empty<string>());
        foreach (var (feld, index) in automatisch) _spaltenfeld[index] = feld;

        ZuordnungAufbauen();
        Anzeigen();
    }

    /// <summary>
    /// Joins the non-blank values with " · ", flattens line breaks, and cuts the text after 90
    /// characters with an ellipsis.
    /// </summary>
    private static string Kurz(IReadOnlyList<string> werte)
    {
        var text = string.Join(" · ", werte.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim().ReplaceLineEndings(" ")));
        return text.Length <= 90 ? text : text[..90] + " …";
    }

    /// <summary>Datenzeilen blasser darstellen, die vor dem Datenbeginn liegen.</summary>
    private void VorschauZeileGeladen(object sender, DataGridRowEventArgs e)
    {
        if (e.Row.Item is not CsvZeile zeile) return;
        // Rows before the data start are dimmed to 0.4, except the header row, which stays fully
        // visible and is shown in bold.
        e.Row.Opacity = zeile.Nummer < _abZeile && zeile.Nummer != _kopfNummer ? .4 : 1;
        e.Row.FontWeight = zeile.Nummer == _kopfNummer ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>Gut lesbare Überschrift aus Spaltenbuchstabe und Originalname der CSV-Datei.</summary>
    private string Spaltenkopf(int i)
    {
        var buchstabe = Csv.Spaltenbuchstabe(i);
        // Shows the column letter plus the header text. A header identical to the fallback
        // "Spalte" label is not repeated.
        return Kopfzeile.IsChecked == true && _datei != null && i < _datei.Spalten.Count && _datei.Spalten[i] is var kopf && kopf != $"Spalte {buchstabe}"
            ? $"{buchstabe} · {_datei.Spalten[i]}" : $"Spalte {buchstabe}";
    }

    // ---- Schritt 2: Spaltenzuordnung ----

    private string[] _spaltenfeld = Array.Empty<string>();
    /// <summary>
    /// One ComboBox per data column, at the same index as in _spaltenfeld.
    /// </summary>
    private readonly List<System.Windows.Controls.ComboBox> _spaltenauswahl = new();
    private List<Feldwahl> _feldwahl = new();

    /// <summary>
    /// Builds the mapping grid: a dimmed row-number column followed by one column per data column,
    /// each headed by a field ComboBox and the original heading, over the first 30 data rows.
    /// </summary>
    private void ZuordnungAufbauen()
    {
        Zuordnung.Columns.Clear();
        _spaltenauswahl.Clear();
        if (_datei == null) return;

        var vorlage = (DataTemplate)FindResource("FeldwahlEintrag");
        Zuordnung.Columns.Add(new DataGridTextColumn
        {
            Header = new System.Windows.Controls.TextBlock { Text = "Zeile", VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) },
            Binding = new Binding("Nummer"), Width = 56,
            CellStyle = new Style(typeof(DataGridCell), TryFindResource(typeof(DataGridCell)) as Style) { Setters = { new Setter(OpacityProperty, .55) } },
        });
        for (var i = 0; i < _datei.Spalten.Count; i++)
        {
            // A for-loop variable is shared by every closure, so each handler needs its own copy
            // of the index.
            var spalte = i;
            var auswahl = new System.Windows.Controls.ComboBox
            {
                ItemsSource = _feldwahl, ItemTemplate = vorlage,
                SelectedItem = _feldwahl.First(f => f.Feld == _spaltenfeld[spalte]),
                MinWidth = 190, Margin = new Thickness(0, 2, 0, 4), FontWeight = FontWeights.Normal,
                ToolTip = "Was steht in dieser Spalte?",
            };
            auswahl.SelectionChanged += (_, _) => FeldGewaehlt(spalte);
            _spaltenauswahl.Add(auswahl);

            var kopf = new StackPanel();
            kopf.Children.Add(auswahl);
            kopf.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Spaltenkopf(i), Opacity = .7, Margin = new Thickness(2, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220,
            });
            Zuordnung.Columns.Add(new DataGridTextColumn { Header = kopf, Binding = new Binding($"Werte[{i}]"), MinWidth = 200, MaxWidth = 340 });
        }
        Zuordnung.ItemsSource = _datei.Zeilen.Take(30).ToList();
        ZuordnungDarstellen();
    }

    private void FeldGewaehlt(int spalte)
    {
        if (_zuordnungLaeuft) return;
        var feld = (_spaltenauswahl[spalte].SelectedItem as Feldwahl)?.Feld;
        // Each field may belong to only one column. Choosing a field clears it from any other
        // column, and resetting that ComboBox raises SelectionChanged again, which this flag
        // suppresses. For example, picking a field for column 3 while column 1 holds it resets
        // column 1 to "nicht importieren".
        _zuordnungLaeuft = true;
        try
        {
            if (feld is not null)
                for (var i = 0; i < _spaltenfeld.Length; i++)
                    if (i != spalte && _spaltenfeld[i] == feld)
                    {
                        _spaltenfeld[i] = null;
                        _spaltenauswahl[i].SelectedItem = _feldwahl[0];
                    }
            _spaltenfeld[spalte] = feld;
        }
        finally { _zuordnungLaeuft = false; }
        ZuordnungDarstellen();
    }
    private bool _zuordnungLaeuft;

    private void ZuordnungDarstellen()
    {
        // Zuordnungsspalten, denen kein Feld zugewiesen ist, sind im Durchlauf ohne Wirkung; gedämpft darstellen.
        for (var i = 0; i + 1 < Zuordnung.Columns.Count && i < _spaltenfeld.Length; i++)
        {
            var stil = new Style(typeof(DataGridCell), Zuordnung.CellStyle ?? TryFindResource(typeof(DataGridCell)) as Style);
            if (_spaltenfeld[i] is null) stil.Setters.Add(new Setter(OpacityProperty, .4));
            Zuordnung.Columns[i + 1].CellStyle = stil;
        }

        var felder = Stammdatenimport.Felder(_ziel);
        // Maps each field to its column index; FeldGewaehlt keeps every field on at most one
        // column.
        var vergeben = _spaltenfeld.Select((f, i) => (f, i)).Where(x => x.f != null).ToDictionary(x => x.f, x => x.i);
        var fehlend = felder.Where(f => f.Pflicht && !vergeben.ContainsKey(f.Name)).Select(f => f.Anzeige).ToList();
        // Customers also need at least one of Firmenname or Nachname, apart from the fields
        // flagged as mandatory.
        if (_ziel == Importziel.Kunden && !vergeben.ContainsKey("Firmenname") && !vergeben.ContainsKey("Nachname"))
            fehlend.Insert(0, "Firmenname oder Nachname");
        Pflichtstatus.Text = fehlend.Count == 0 ? "✓ Alle Pflichtangaben sind zugeordnet." : "Es fehlt noch: " + string.Join(", ", fehlend);
        Pflichtstatus.Foreground = fehlend.Count == 0 ? Brushes.SeaGreen : Brushes.IndianRed;
        Zugeordnet.Text = vergeben.Count == 0 ? "Noch keine Spalte zugeordnet."
            : "Übernommen werden: " + string.Join(", ", felder.Where(f => vergeben.ContainsKey(f.Name)).Select(f => f.Anzeige + " (Spalte " + Csv.Spaltenbuchstabe(vergeben[f.Name]) + ")"));
    }

    private void MusterSpeichern(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = _ziel == Importziel.Kunden ? "Muster-Kunden.csv" : "Muster-Artikel.csv", Filter = "CSV-Datei (*.csv)|*.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // The sample content comes from Stammdatenimport.Musterdatei and is written through
        // Csv.AlsBytes.
        File.WriteAllBytes(dialog.FileName, Csv.AlsBytes(Stammdatenimport.Musterdatei(_ziel)));
        Meldung.Info("Musterdatei gespeichert:\n" + dialog.FileName);
    }

    // ---- Schritt 3: Durchlauf ----

    private List<Ergebniszeile> _zeilen = new();

    private Dictionary<string, int> ZuordnungAlsDictionary() =>
        _spaltenfeld.Select((f, i) => (f, i)).Where(x => x.f != null).ToDictionary(x => x.f, x => x.i);

    /// <summary>Von Hand ergänzte Werte und Auslassungen je Zeilennummer.</summary>
    private readonly Dictionary<int, Dictionary<string, string>> _korrekturen = new();
    /// <summary>
    /// Row numbers the user has chosen to skip; every check receives a fresh copy of this set.
    /// </summary>
    private readonly HashSet<int> _auslassen = new();

    private Importoptionen Optionen() => new(DublettenAktualisieren.IsChecked == true ? Dublettenregel.Aktualisieren : Dublettenregel.Ueberspringen,
        LeereWerte.IsChecked == true, _auslassen.ToHashSet());

    /// <summary>
    /// Applies the manual corrections to a copy of the file and mapping, loads every existing
    /// record of the target type (plus tax rates for articles), and stores the check result. It
    /// runs again after every change to skips, corrections or options.
    /// </summary>
    private async Task PruefenAsync()
    {
        if (_datei is null) return;
        var (datei, zuordnung) = Stammdatenimport.MitKorrekturen(_datei, ZuordnungAlsDictionary(), _korrekturen);
        IReadOnlyList<string> allgemein;
        if (_ziel == Importziel.Kunden)
        {
            _kunden = Stammdatenimport.KundenPruefen(datei, zuordnung, await _daten.ListeAsync<Kunde>(), Optionen());
            _zeilen = Zeilen(_kunden);
            allgemein = _kunden.Allgemein;
            Zusammenfassung.Text = Text(_kunden);
        }
        else
        {
            _artikel = Stammdatenimport.ArtikelPruefen(datei, zuordnung, await _daten.ListeAsync<Artikel>(),
                await _daten.ListeAsync<Steuersatz>(), Optionen());
            _zeilen = Zeilen(_artikel);
            allgemein = _artikel.Allgemein;
            Zusammenfassung.Text = Text(_artikel);
        }
        Allgemein.Text = string.Join("\n", allgemein);
        Allgemein.Visibility = allgemein.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Import is possible only without general errors, with at least one record to take over,
        // and before any import has run.
        ImportKnopf.IsEnabled = allgemein.Count == 0 && (_kunden?.Uebernahme.Count ?? _artikel?.Uebernahme.Count ?? 0) > 0 && !_ausgefuehrt;
        FehlerhafteAuslassen.IsEnabled = !_ausgefuehrt && (_kunden?.Fehlerhaft ?? _artikel?.Fehlerhaft ?? 0) > 0;
        // Re-applies the filter so that the grid shows the new rows.
        FilterGeaendert(this, new RoutedEventArgs());
    }

    /// <summary>Zählt im Text ausgelassene bzw. abgewählte Zeilen getrennt von den übrigen.</summary>
    private static string Text<T>(Importpruefung<T> p) where T : Entitaet
    {
        // Hand-skipped rows are included in Uebersprungen and are reported separately. For
        // example, 10 skipped rows including 3 manual ones read "7 übersprungen, 3 von Hand
        // ausgelassen".
        var ausgelassen = p.Zeilen.Count(z => z.Ausgelassen);
        return $"{p.Zeilen.Count} Zeilen: {p.Neu} neu, {p.Aktualisiert} aktualisieren, {p.Uebersprungen - ausgelassen} übersprungen" +
               (ausgelassen > 0 ? $", {ausgelassen} von Hand ausgelassen" : "") + $", {p.Fehlerhaft} fehlerhaft" +
               (p.Fehlerhaft > 0 ? " – fehlerhafte Zeilen werden nicht importiert; mit „Ergänzen …“ vervollständigen oder auslassen." : "");
    }

    /// <summary>
    /// A row counts as noteworthy if it has errors or hints, is skipped, or was corrected;
    /// corrected rows also get a note naming the completed fields.
    /// </summary>
    private List<Ergebniszeile> Zeilen<T>(Importpruefung<T> p) where T : Entitaet => p.Zeilen.Select(z => new Ergebniszeile(z.Zeile,
        z.Ausgelassen ? "ausgelassen" : Stammdatenimport.Aktionstext(z.Aktion), z.Beschreibung,
        string.Join("\n", z.Fehler.Concat(z.Hinweise).Concat(_korrekturen.TryGetValue(z.Zeile, out var v) ? new[] { "Von Hand ergänzt: " + string.Join(", ", v.Keys.Select(Stammdatenimport.Anzeigename)) + "." } : Array.Empty<string>())),
        z.Fehler.Count > 0, z.Fehler.Count + z.Hinweise.Count > 0 || z.Ausgelassen || _korrekturen.ContainsKey(z.Zeile), z.Ausgelassen)).ToList();

    private async void AuslassenGeklickt(object sender, RoutedEventArgs e)
    {
        // The checkbox is bound one way, so the click only updates _auslassen; the re-check then
        // supplies the box state.
        if (_ausgefuehrt || sender is not System.Windows.Controls.CheckBox box || box.DataContext is not Ergebniszeile zeile) return;
        if (box.IsChecked == true) _auslassen.Add(zeile.Zeile); else _auslassen.Remove(zeile.Zeile);
        await Meldung.SicherAsync(PruefenAsync);
    }

    private async void AlleFehlerhaftenAuslassen(object sender, RoutedEventArgs e)
    {
        // Uses the error flags of the latest check result.
        foreach (var zeile in _zeilen.Where(z => z.IstFehler)) _auslassen.Add(zeile.Zeile);
        await Meldung.SicherAsync(PruefenAsync);
    }

    /// <summary>Öffnet die Ergänzung für die angezeigte (CSV-)Zeile und prüft den Durchlauf neu.</summary>
    private void ZeileErgaenzen(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Ergebniszeile zeile }) ZeileBearbeiten(zeile);
    }

    /// <summary>Doppelklick auf eine Zeile öffnet ebenfalls die Ergänzung.</summary>
    private void ErgebnisDoppelklick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.DependencyObject ziel) return;
        var zeile = System.Windows.Controls.ItemsControl.ContainerFromElement(Ergebnis, ziel) as DataGridRow;
        if (zeile?.Item is Ergebniszeile ergebnis) ZeileBearbeiten(ergebnis);
    }

    /// <summary>
    /// Offers the mapped fields, the mandatory fields, Firmenname and Nachname for customers, and
    /// any field already corrected. Each value comes from an earlier correction, otherwise from the
    /// CSV cell, otherwise it is empty.
    /// </summary>
    private async void ZeileBearbeiten(Ergebniszeile z)
    {
        if (_ausgefuehrt || _datei?.Zeilen.FirstOrDefault(r => r.Nummer == z.Zeile) is not { } zeile) return;
        var zuordnung = ZuordnungAlsDictionary();
        _korrekturen.TryGetValue(z.Zeile, out var bisher);
        var pflicht = _ziel == Importziel.Kunden ? (string[])["Firmenname", "Nachname"] : Array.Empty<string>();
        var felder = Stammdatenimport.Felder(_ziel)
            .Where(f => zuordnung.ContainsKey(f.Name) || f.Pflicht || pflicht.Contains(f.Name) || (bisher?.ContainsKey(f.Name) ?? false))
            .Select(f => (feld: f, wert: bisher?.GetValueOrDefault(f.Name)
                ?? (zuordnung.TryGetValue(f.Name, out var i) && i < zeile.Werte.Count ? zeile.Werte[i] : ""))).ToList();
        // Splits the joined messages back into single lines for the dialog.
        var meldungen = z.Meldungen.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        var fenster = new ZeileErgaenzenFenster(z.Zeile, felder, meldungen) { Owner = this };
        if (fenster.ShowDialog() != true) return;
        // Choosing to skip keeps the earlier corrections. Otherwise the entered values are merged
        // into them and the row is taken back in.
        if (fenster.Auslassen) _auslassen.Add(z.Zeile);
        else
        {
            if (fenster.Werte.Count > 0)
            {
                // The correction dictionary for a row is created only on its first correction.
                var geaendert = bisher ?? (_korrekturen[z.Zeile] = new Dictionary<string, string>());
                foreach (var (name, wert) in fenster.Werte) geaendert[name] = wert;
            }
            _auslassen.Remove(z.Zeile);
        }
        await Meldung.SicherAsync(PruefenAsync);
    }

    private void FilterGeaendert(object sender, RoutedEventArgs e) =>
        Ergebnis.ItemsSource = NurAuffaellige.IsChecked == true ? _zeilen.Where(z => z.Auffaellig).ToList() : _zeilen;

    private async void OptionGeaendert(object sender, RoutedEventArgs e)
    {
        // IsLoaded is checked because the radio button preset in the markup raises Checked during
        // InitializeComponent, before the window is ready.
        if (IsLoaded && _schritt == 3 && !_ausgefuehrt) await Meldung.SicherAsync(PruefenAsync);
    }

    private async void Importieren(object sender, RoutedEventArgs e)
    {
        // Reads the counts from whichever check result exists.
        var uebernahme = _kunden?.Uebernahme.Count ?? _artikel?.Uebernahme.Count ?? 0;
        var fehlerhaft = _kunden?.Fehlerhaft ?? _artikel?.Fehlerhaft ?? 0;
        if (fehlerhaft > 0)
            if (!Meldung.Frage($"{fehlerhaft} fehlerhafte Zeilen werden nicht importiert. Die übrigen {uebernahme} Datensätze trotzdem importieren?"))
                return;
        var quelle = Path.GetFileName(_dateiname);
        // The button is disabled while the import runs and enabled again after a failure; Anzeigen
        // runs only on success, which hides the import button and locks the options.
        ImportKnopf.IsEnabled = false;
        if (await Meldung.SicherAsync(async () =>
        {
            var ergebnis = _ziel == Importziel.Kunden
                ? await _daten.ImportierenAsync(_kunden.Uebernahme, quelle)
                : await _daten.ImportierenAsync(_artikel.Uebernahme, quelle);
            Importiert = true;
            _ausgefuehrt = true;
            Zusammenfassung.Text = $"Import abgeschlossen: {ergebnis.Neu} neu angelegt, {ergebnis.Aktualisiert} aktualisiert.";
        })) Anzeigen();
        else ImportKnopf.IsEnabled = true;
    }

    private void BerichtSpeichern(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Importbericht-{Path.GetFileNameWithoutExtension(_dateiname)}-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Textdatei (*.txt)|*.txt",
        };
        if (dialog.ShowDialog(this) != true) return;
        // _ausgefuehrt tells the report whether the import has actually run.
        var text = _kunden is not null
            ? Stammdatenimport.Bericht(_kunden, _dateiname, _ziel, DateTime.Now, _ausgefuehrt)
            : Stammdatenimport.Bericht(_artikel, _dateiname, _ziel, DateTime.Now, _ausgefuehrt);
        File.WriteAllText(dialog.FileName, text, System.Text.Encoding.UTF8);
    }

    // ---- Navigation ----

    private int _schritt = 1;

    /// <summary>
    /// Step 1 needs a parsed file, and step 2 needs at least one mapped column. Entering step 3
    /// always runs a fresh check.
    /// </summary>
    private async void Weiter(object sender, RoutedEventArgs e)
    {
        if (_schritt == 1 && _datei is null) return;
        if (_schritt == 2)
        {
            if (_spaltenfeld.All(f => f == null))
            {
                Meldung.Info("Bitte wählen Sie über den Spalten aus, was sie enthalten (z. B. Firmenname, Straße und Hausnummer, PLZ, Ort).");
                return;
            }
            _schritt = 3;
            Anzeigen();
            await Meldung.SicherAsync(PruefenAsync);
            return;
        }
        _schritt++;
        Anzeigen();
    }

    private void Zurueck(object sender, RoutedEventArgs e)
    {
        // Going back is blocked after an import, so the imported state cannot be re-parsed.
        if (_schritt > 1 && !_ausgefuehrt) _schritt--;
        Anzeigen();
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and hands back whether an import happened.
    /// </summary>
    private void Schliessen(object sender, RoutedEventArgs e) => DialogResult = Importiert;

    private void Anzeigen()
    {
        Seite1.Visibility = _schritt == 1 ? Visibility.Visible : Visibility.Collapsed;
        Seite2.Visibility = _schritt == 2 ? Visibility.Visible : Visibility.Collapsed;
        Seite3.Visibility = _schritt == 3 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (feld, schritt) in new[] { (Schritt1, 1), (Schritt2, 2), (Schritt3, 3) })
        {
            feld.FontWeight = schritt == _schritt ? FontWeights.Bold : FontWeights.Normal;
            feld.Opacity = schritt == _schritt ? 1 : .6;
        }
        ZurueckKnopf.IsEnabled = _schritt > 1 && !_ausgefuehrt;
        WeiterKnopf.Visibility = _schritt < 3 ? Visibility.Visible : Visibility.Collapsed;
        // Weiter is enabled only when the parsed file has data rows; a null _datei compares as
        // false.
        WeiterKnopf.IsEnabled = _datei?.Zeilen.Count > 0;
        ImportKnopf.Visibility = _schritt == 3 && !_ausgefuehrt ? Visibility.Visible : Visibility.Collapsed;
        BerichtKnopf.Visibility = _schritt == 3 ? Visibility.Visible : Visibility.Collapsed;
        DublettenUeberspringen.IsEnabled = DublettenAktualisieren.IsEnabled = LeereWerte.IsEnabled = !_ausgefuehrt;
        if (_ausgefuehrt) FehlerhafteAuslassen.IsEnabled = false;
    }
}

/*
 * Two immutable records: a selectable field that shows its Text, and the result of one imported
 * row.
 */

public sealed record Feldwahl(string Feld, string Text, string Beschreibung)
{
    /// <summary>
    /// Controls without an item template show Text instead of the record's generated ToString
    /// output.
    /// </summary>
    public override string ToString() => Text;
}

public sealed record Ergebniszeile(
    int Zeile,
    string Aktion,
    string Beschreibung,
    string Meldungen,
    bool IstFehler,
    bool Auffaellig,
    bool Ausgelassen);
