/*
 * Dialog that collects a document type, a customer and a subscription flag; the caller reads the
 * three properties once DialogResult is true. The customer list is loaded only after the window
 * appears.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Fragt Belegart, Kunde und Abo für einen neuen Beleg ab.</summary>
public partial class NeuerBelegFenster : FluentWindow
{
    public Belegart Belegart => (Belegart)((Auswahlwert)Art.SelectedItem).Wert!;
    public int? KundeId => (Kunde.SelectedItem as Kunde)?.Id;
    public bool IstAbo => Abo.IsChecked == true;

    public NeuerBelegFenster(IDatenzugriff daten, bool abo)
    {
        InitializeComponent();
        Title = Titelleiste.Title = "Neuer Beleg";
        Art.ItemsSource = Enum.GetValues<Belegart>().Where(a => a != Belegart.Storno).Select(a => new Auswahlwert(a, Anzeige.Text(a))).ToList();
        // The index counts within the filtered list without Storno, so adding or reordering enum
        // members shifts the preselected type.
        Art.SelectedIndex = 3;
        Abo.IsChecked = abo;
        Loaded += async (_, _) => await Meldung.SicherAsync(async () => Kunde.ItemsSource = await daten.ListeAsync<Kunde>());
    }

    private void Anlegen(object sender, RoutedEventArgs e)
    {
        // A subscription needs a customer; returning without setting DialogResult keeps the dialog
        // open.
        if (IstAbo && KundeId is null)
        {
            Meldung.Info("Für eine Abo-Rechnung bitte den Kunden wählen.");
            return;
        }
        DialogResult = true;
    }
}
