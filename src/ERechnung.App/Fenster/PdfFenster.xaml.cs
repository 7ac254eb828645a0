/*
 * Shows a PDF byte array by writing it to a temp file and pointing the WebView2 view's Source at
 * that path. The print and send buttons each open a dialog owned by this window, passing the same
 * data access and document row. The send button appears only for committed rows.
 */
using System.IO;
using System.Windows;
using ERechnung.Anwendung;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Zeigt ein PDF (WebView2); Drucken und, bei festgeschriebenen Belegen, Senden.</summary>
public partial class PdfFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _zeile;

    public PdfFenster(byte[] pdf, string titel, IDatenzugriff daten, Belegzeile zeile)
    {
        InitializeComponent();
        (_daten, _zeile) = (daten, zeile);
        Title = Titelleiste.Title = titel;
        SendenKnopf.Visibility = zeile.IstFestgeschrieben ? Visibility.Visible : Visibility.Collapsed;
        Ansicht.Source = new Uri(Zeigen(pdf));
    }

    /// <summary>Legt das PDF als Datei im Temp-Ordner ab, damit WebView2 es anzeigen kann.</summary>
    internal static string Zeigen(byte[] pdf)
    {
        // The "N" format gives 32 hex digits without hyphens, so each call writes a new file name
        // and never overwrites an earlier preview.
        var pfad = Path.Combine(Path.GetTempPath(), $"ERechnung_{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(pfad, pdf);
        return pfad;
    }

    private void Drucken(object sender, RoutedEventArgs e) => new DruckFenster(_daten, _zeile) { Owner = this }.ShowDialog();

    private void Senden(object sender, RoutedEventArgs e) => new VersandFenster(_daten, _zeile) { Owner = this }.ShowDialog();
}
