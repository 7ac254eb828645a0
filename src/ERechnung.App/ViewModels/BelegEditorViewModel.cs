/*
 * Editor state for one document tab. BelegEditorViewModel copies the stored Beleg into editable
 * header fields and PositionZeile rows, marks itself changed on every later edit, and recomputes
 * the totals text from a snapshot built by Stand. Saving and committing go through
 * HauptViewModel.Daten and then refill the editor from the returned or reloaded document.
 * HauptViewModel is then told, so the document list can reload. The _fuellt flag keeps a refill
 * from counting as a user edit.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>Eine bearbeitbare Position; die Wahl eines Artikels übernimmt dessen Werte.</summary>
public partial class PositionZeile : ObservableObject
{
    [ObservableProperty] private Artikel? _artikel;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Netto))] private string _bezeichnung = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Netto))] private decimal _menge = 1;
    [ObservableProperty] private string _einheit = "Stück";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Netto))] private decimal _einzelpreis;
    [ObservableProperty] private decimal _steuersatz = 19;

    /// <summary>
    /// Netto builds a fresh Position from the current values on each read; it is re-announced for
    /// name, quantity and price changes, but not for Steuersatz.
    /// </summary>
    public decimal Netto => Position.Netto;
    public Position Position => new(Bezeichnung, Menge, Einheit, Einzelpreis, Steuersatz);

    /// <summary>
    /// Picking an article overwrites name, unit, price and tax rate but keeps Menge; clearing the
    /// article leaves the copied values as they are.
    /// </summary>
    partial void OnArtikelChanged(Artikel? value)
    {
        if (value is null) return;
        (Bezeichnung, Einheit, Einzelpreis, Steuersatz) = (value.Bezeichnung, value.Einheit, value.Preis, value.Steuersatz);
    }
}

/// <summary>Editor eines Belegs in einem Tab; festgeschriebene Belege sind schreibgeschützt.</summary>
public partial class BelegEditorViewModel : ObservableObject
{
    private readonly HauptViewModel _haupt;
    /// <summary>
    /// True only while Fuellen runs, so the many property and collection changes it causes do not
    /// set IstGeaendert.
    /// </summary>
    private bool _fuellt;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(Titel), nameof(Schreibgeschuetzt))] private Beleg _beleg;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Titel))] private bool _istGeaendert;
    [ObservableProperty] private DateTime _datum;
    [ObservableProperty] private int? _kundeId;
    [ObservableProperty] private string? _projekt;
    [ObservableProperty] private int _zahlungsziel;
    [ObservableProperty] private bool _istAbo;
    [ObservableProperty] private PositionZeile? _positionAuswahl;
    [ObservableProperty] private string _summen = "";

    public ObservableCollection<PositionZeile> Positionen { get; } = [];
    public ObservableCollection<Kunde> Kunden { get; } = [];
    public ObservableCollection<Artikel> Artikel { get; } = [];
    public ObservableCollection<decimal> Steuersaetze { get; } = [];

    public string Titel => $"{Anzeige.Text(Beleg.Art)} {Beleg.Nummer ?? "(Entwurf)"}{(IstGeaendert ? " *" : "")}";
    public bool Schreibgeschuetzt => Beleg.IstFestgeschrieben;

    public BelegEditorViewModel(HauptViewModel haupt, Beleg beleg)
    {
        _haupt = haupt;
        _beleg = beleg;
        // Registered before Fuellen, so rows added there also get a PropertyChanged subscription.
        // Every add, remove or clear, and every later edit inside a row, counts as a change.
        Positionen.CollectionChanged += (_, e) =>
        {
            foreach (PositionZeile p in e.NewItems ?? Array.Empty<PositionZeile>()) p.PropertyChanged += (_, _) => Geaendert();
            Geaendert();
        };
        Fuellen();
        // The selection lists load in the background without the constructor waiting; a failure is
        // shown as a message and the editor stays open.
        _ = Meldung.SicherAsync(async () =>
        {
            foreach (var k in await haupt.Daten.ListeAsync<Kunde>()) Kunden.Add(k);
            foreach (var a in await haupt.Daten.ListeAsync<Artikel>()) Artikel.Add(a);
            foreach (var s in await haupt.Daten.ListeAsync<Steuersatz>()) Steuersaetze.Add(s.Satz);
        });
    }

    private void Fuellen()
    {
        _fuellt = true;
        (Datum, KundeId, Projekt, Zahlungsziel, IstAbo) = (Beleg.Datum.ToDateTime(TimeOnly.MinValue), Beleg.KundeId, Beleg.Projekt, Beleg.Zahlungsziel, Beleg.IstAbo);
        Positionen.Clear();
        foreach (var p in Beleg.Positionen)
            Positionen.Add(new PositionZeile { Bezeichnung = p.Bezeichnung, Menge = p.Menge, Einheit = p.Einheit, Einzelpreis = p.Einzelpreis, Steuersatz = p.Steuersatz });
        _fuellt = false;
        // A refill always shows the stored state, so the unsaved mark is cleared here even if an
        // edit had set it before.
        IstGeaendert = false;
        SummenBerechnen();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The header fields are generated observable properties, so this override is where their
        // changes are caught. Beleg, IstGeaendert, Summen and PositionAuswahl are left out, so
        // selecting a row or recomputing totals does not mark the document changed.
        if (e.PropertyName is nameof(Datum) or nameof(KundeId) or nameof(Projekt) or nameof(Zahlungsziel) or nameof(IstAbo)) Geaendert();
    }

    private void Geaendert()
    {
        if (_fuellt) return;
        IstGeaendert = true;
        SummenBerechnen();
    }

    /// <summary>
    /// A snapshot of the editor as a Beleg: the date drops its time part, a blank or
    /// whitespace-only project becomes null, and any other project is trimmed.
    /// </summary>
    private Beleg Stand() => Beleg with
    {
        Datum = DateOnly.FromDateTime(Datum), KundeId = KundeId, Projekt = string.IsNullOrWhiteSpace(Projekt) ? null : Projekt.Trim(),
        Zahlungsziel = Zahlungsziel, IstAbo = IstAbo, Positionen = Positionen.Select(p => p.Position).ToList(),
    };

    private void SummenBerechnen()
    {
        var b = Stand();
        // One USt part per tax entry, for example "Netto … · USt 19 % … · Brutto …"; the 0.##
        // format drops trailing zeros, so a rate of 7.00 prints as 7.
        Summen = $"Netto {Anzeige.Euro(b.SummeNetto)}" + string.Concat(b.Steuern.Select(s => $" · USt {s.Satz:0.##} % {Anzeige.Euro(s.Steuer)}")) +
                 $" · Brutto {Anzeige.Euro(b.SummeBrutto)}";
    }

    public async Task NeuLadenAsync()
    {
        Beleg = await _haupt.Daten.BelegLadenAsync(Beleg.Id);
        Fuellen();
    }

    [RelayCommand]
    private void PositionHinzufuegen() => Positionen.Add(new PositionZeile());

    [RelayCommand]
    private void PositionEntfernen()
    {
        if (PositionAuswahl is { } p) Positionen.Remove(p);
    }

    [RelayCommand]
    private async Task SpeichernAsync()
    {
        if (Schreibgeschuetzt) return;
        // Beleg is replaced by the stored result before Fuellen, so the tab afterwards shows
        // exactly what BelegSpeichernAsync returned and IstGeaendert is false again.
        if (await Meldung.SicherAsync(async () => { Beleg = await _haupt.Daten.BelegSpeichernAsync(Stand()); Fuellen(); }))
            _haupt.BelegeGeaendert(this);
    }

    [RelayCommand]
    private async Task FestschreibenAsync()
    {
        // A read-only document returns at once, and the user must confirm because a committed
        // document can no longer be edited.
        if (Schreibgeschuetzt || !Meldung.Frage("Beleg jetzt speichern und festschreiben? Danach sind keine Änderungen mehr möglich.")) return;
        if (await Meldung.SicherAsync(async () =>
            {
                // Saved first, so the committed document contains the current edits. The reload
                // afterwards fetches the stored state, so Schreibgeschuetzt follows the stored
                // IstFestgeschrieben.
                await _haupt.Daten.BelegSpeichernAsync(Stand());
                await _haupt.Daten.FestschreibenAsync(Beleg.Id);
                await NeuLadenAsync();
            }))
            _haupt.BelegeGeaendert(this);
    }

    [RelayCommand]
    private void Schliessen()
    {
        // Asks only when there are unsaved edits; declining keeps the tab open.
        if (IstGeaendert && !Meldung.Frage("Die Änderungen sind nicht gespeichert. Tab trotzdem schließen?")) return;
        _haupt.BelegTabEntfernen(Beleg.Id);
    }
}
