/*
 * Sets the window's data context to the shared main view model and selects the first navigation
 * entry. F1 opens help on a topic chosen from the type of the current page, and two menu handlers
 * open the import dialog for customers or articles.
 */
using ERechnung.App.Infrastruktur;
using ERechnung.Client;
using ERechnung.Server;
using System.Windows;
using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

/// <summary>Ein Eintrag in der Portal-Navigationsleiste.</summary>
public sealed record NavEintrag(string Titel, SymbolRegular Symbol, Func<object> Erzeugen);

/// <summary>Das Hauptfenster: Navigation, Editor-Tabs und die aktuelle Seite.</summary>
public partial class MainWindow : FluentWindow
{
    private readonly HauptViewModel _haupt;

    public MainWindow(HauptViewModel haupt)
    {
        InitializeComponent();
        DataContext = _haupt = haupt;
        // Assumes Navigation holds at least one entry, so a page is selected from the start.
        _haupt.NavAuswahl = _haupt.Navigation[0];
    }

    private void Taste(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.F1) return;
        // A page type not listed, or a null current page, falls through to the "erste-schritte"
        // topic.
        ERechnung.App.Fenster.HilfeFenster.Zeigen(_haupt.Aktuell switch
        {
            BelegeViewModel => "belege",
            BelegEditorViewModel => "beleg-bearbeiten",
            ExportViewModel => "export",
            GoBDViewModel => "gobd",
            _ => "erste-schritte",
        }, this);
        // Marks F1 handled so the key press stops routing further.
        e.Handled = true;
    }

    private void KundenImportieren(object sender, RoutedEventArgs e) => Importieren(ERechnung.Core.Import.Importziel.Kunden);

    private void ArtikelImportieren(object sender, RoutedEventArgs e) => Importieren(ERechnung.Core.Import.Importziel.Artikel);

    /// <summary>
    /// Owner keeps the modal dialog above this window, and ShowDialog blocks until the dialog is
    /// closed.
    /// </summary>
    private void Importieren(ERechnung.Core.Import.Importziel ziel) =>
        new ERechnung.App.Fenster.ImportFenster(_haupt.Daten, ziel) { Owner = this }.ShowDialog();
}
