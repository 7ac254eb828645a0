/*
 * Code-behind for the invoice list that forwards grid events to BelegeViewModel when it is the
 * DataContext and does nothing otherwise.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ERechnung.Anwendung;
using ERechnung.App.ViewModels;

namespace ERechnung.App.Ansichten;

/// <summary>Belegliste; Doppelklick öffnet den Beleg.</summary>
public partial class BelegeAnsicht : System.Windows.Controls.UserControl
{
    public BelegeAnsicht()
    {
        InitializeComponent();
    }

    private void Doppelklick(object sender, MouseButtonEventArgs e)
    {
        // The open command runs only when CanExecute allows it.
        if (DataContext is BelegeViewModel vm && vm.OeffnenCommand.CanExecute(null))
            vm.OeffnenCommand.Execute(null);
    }

    // Mehrfachauswahl des Grids an das ViewModel durchreichen.
    private void AuswahlGeaendert(object sender, SelectionChangedEventArgs e)
    {
        // A new list of the selected Belegzeile items is passed on every change; items of other
        // types are dropped.
        if (DataContext is BelegeViewModel vm && sender is System.Windows.Controls.DataGrid grid)
            vm.MarkierteSetzen(grid.SelectedItems.OfType<Belegzeile>().ToList());
    }

    // Enter im Suchfeld lädt die Liste neu.
    private void SucheTaste(object sender, KeyEventArgs e)
    {
        // LadenCommand runs without a CanExecute check.
        if (e.Key == Key.Enter && DataContext is BelegeViewModel vm)
            vm.LadenCommand.Execute(null);
    }
}
