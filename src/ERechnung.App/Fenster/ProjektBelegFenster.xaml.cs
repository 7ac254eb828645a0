/*
 * Collects a customer and a project name, offers earlier documents of the same customer and
 * project as position templates, and creates a new document of the given type from them. On load
 * it fetches all customers and all document rows once. Geaendert then rebuilds the template list
 * from that cached row list whenever the customer or project changes. Anlegen creates and saves
 * the document, exposes it as Ergebnis, and closes with DialogResult true only when saving
 * succeeded.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Legt einen Projektbeleg an, wahlweise mit den Positionen eines früheren Belegs des Projekts.</summary>
public partial class ProjektBelegFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegart _art;
    private readonly Beleg? _vorlage;
    private IReadOnlyList<Belegzeile> _belege = [];

    public Beleg? Ergebnis { get; private set; }

    public ProjektBelegFenster(IDatenzugriff daten, Belegart art, int? kundeId, Beleg? vorlage)
    {
        InitializeComponent();
        (_daten, _art, _vorlage) = (daten, art, vorlage);
        Title = Titelleiste.Title = $"{Anzeige.Text(art)} zu einem Projekt";
        Projekt.Text = vorlage?.Projekt ?? "";
        Loaded += async (_, _) => await Meldung.SicherAsync(async () =>
        {
            var kunden = await daten.ListeAsync<Kunde>();
            _belege = await daten.BelegeAsync(new Belegfilter());
            Kunde.ItemsSource = kunden;
            // A kundeId passed in takes precedence over the template's customer; with neither,
            // nothing is preselected.
            Kunde.SelectedItem = kunden.FirstOrDefault(k => k.Id == (kundeId ?? vorlage?.KundeId));
            // A given kundeId locks the choice, so the new document cannot be moved to another
            // customer.
            Kunde.IsEnabled = kundeId is null;
            Geaendert(this, e: new RoutedEventArgs());
        });
    }

    private void Geaendert(object sender, RoutedEventArgs e)
    {
        // Returns without touching the list while the Vorlage combo box is null.
        if (Vorlage is null) return;
        var kunde = (Kunde.SelectedItem as Kunde)?.Anzeigename;
        // Entry 0 has the value null and stands for the template passed to the constructor, or for
        // no template when there is none.
        var liste = new List<Auswahlwert> { new(null, _vorlage is null ? "– keine –" : $"{Anzeige.Text(_vorlage.Art)} {_vorlage.Nummer ?? "(Entwurf)"}") };
        // Rows match by display-name string and by trimmed project text, and rows without a
        // project never match, so an empty project field leaves only entry 0.
        liste.AddRange(_belege.Where(b => b.Kunde == kunde && b.Projekt is { Length: > 0 } p && p == Projekt.Text.Trim())
            .Select(b => new Auswahlwert(b.Id, $"{Anzeige.Text(b.Art)} {b.Nummer ?? "(Entwurf)"} vom {b.Datum:dd.MM.yyyy}")));
        Vorlage.ItemsSource = liste;
        Vorlage.SelectedIndex = 0;
    }

    private async void Anlegen(object sender, RoutedEventArgs e)
    {
        // Both a selected customer and a non-blank project are required before anything is stored.
        if (Kunde.SelectedItem is not Kunde kunde || string.IsNullOrWhiteSpace(Projekt.Text))
        {
            Meldung.Info("Bitte Kunde und Projekt angeben.");
            return;
        }
        if (await Meldung.SicherAsync(async () =>
            {
                // A row picked from the list is loaded by id; entry 0 falls back to _vorlage,
                // which may be null and then gives the new document no positions.
                var vorlage = (Vorlage.SelectedItem as Auswahlwert)?.Wert is int id ? await _daten.BelegLadenAsync(id) : _vorlage;
                var beleg = await _daten.NeuerBelegAsync(_art, kunde.Id);
                Ergebnis = await _daten.BelegSpeichernAsync(beleg with { Projekt = Projekt.Text.Trim(), Positionen = vorlage?.Positionen ?? [] });
            }))
            DialogResult = true;
    }
}
