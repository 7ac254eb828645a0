/*
 * Shows a print preview of one document in a WebView2 viewer and opens the system print dialog.
 * The preview is built after loading and again whenever the letterhead option changes. A finalized
 * document with full letterhead shows its archived PDF, and every other case is rendered anew from
 * the loaded document. The PDF goes through PdfFenster.Zeigen, and the string it returns becomes
 * the viewer's URI.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Export.Pdf;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Druckt einen Beleg mit oder ohne Briefkopf.</summary>
public partial class DruckFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _zeile;

    public DruckFenster(IDatenzugriff daten, Belegzeile zeile)
    {
        InitializeComponent();
        (_daten, _zeile) = (daten, zeile);
        Title = Titelleiste.Title = $"{Anzeige.Text(zeile.Art)} {zeile.Nummer ?? "(Entwurf)"} drucken";
        // The first preview waits for Loaded, because BriefkopfGewechselt returns early until the
        // window is loaded.
        Loaded += (_, _) => BriefkopfGewechselt(this, new RoutedEventArgs());
    }

    /// <summary>Festgeschrieben mit Briefkopf: das archivierte Original; sonst neu gerendert.</summary>
    private async void BriefkopfGewechselt(object sender, RoutedEventArgs e)
    {
        // Calls that come before the viewer exists or before loading do nothing, and Loaded then
        // builds the first preview.
        if (Ansicht is null || !IsLoaded) return;
        var briefkopf = OhneBriefkopf.IsChecked == true ? Briefkopf.OhneBriefkopf : Briefkopf.Vollstaendig;
        await Meldung.SicherAsync(async () =>
        {
            var pdf = _zeile.IstFestgeschrieben && briefkopf == Briefkopf.Vollstaendig
                ? (await _daten.ArchivAsync(_zeile.Id)).Pdf
                : await _daten.VorschauPdfAsync(await _daten.BelegLadenAsync(_zeile.Id), briefkopf);
            Ansicht.Source = new Uri(PdfFenster.Zeigen(pdf));
        });
    }

    private async void Drucken(object sender, RoutedEventArgs e) => await Meldung.SicherAsync(async () =>
    {
        // CoreWebView2 is available only after initialization, so that is awaited before the print
        // dialog opens.
        await Ansicht.EnsureCoreWebView2Async();
        Ansicht.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
    });
}
