/*
 * Prepares and sends the archived original of a committed document by e-mail. On load it fills in
 * recipient, subject, body and the attachment list from the document, the company and the
 * customer. The user can edit these fields. Senden then passes the edited texts and the trimmed
 * address to SendenAsync for the row's id.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Sendet das archivierte Original eines festgeschriebenen Belegs per E-Mail.</summary>
public partial class VersandFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _zeile;

    public VersandFenster(IDatenzugriff daten, Belegzeile zeile)
    {
        InitializeComponent();
        (_daten, _zeile) = (daten, zeile);
        Title = Titelleiste.Title = $"{Anzeige.Text(zeile.Art)} {zeile.Nummer} senden";
        Loaded += async (_, _) => await Meldung.SicherAsync(async () =>
        {
            var beleg = await daten.BelegLadenAsync(zeile.Id);
            var firma = await daten.FirmaAsync();
            // The customer is looked up in the full list by the document's KundeId; without a
            // match the recipient stays empty and the greeting has no name.
            var kunde = (await daten.ListeAsync<Kunde>()).FirstOrDefault(k => k.Id == beleg.KundeId);
            var titel = BelegPdf.Titel(beleg.Art);
            An.Text = kunde?.Email ?? "";
            Betreff.Text = $"{titel} {beleg.Nummer} von {firma.Name}";
            Text.Text = $"Guten Tag{(kunde is null ? "" : " " + kunde.Anzeigename)},\n\nanbei erhalten Sie unsere {titel} {beleg.Nummer} vom {beleg.Datum:dd.MM.yyyy} " +
                        $"über {Anzeige.Euro(beleg.SummeBrutto)}.\n\nMit freundlichen Grüßen\n{firma.Name}";
            // Nummer is read with the null-forgiving operator on the assumption that a committed
            // document has a number; the XML attachment is listed only for Rechnung and Storno.
            Anhaenge.Text = $"Anhänge: {Festschreibung.Dateiname(beleg.Nummer!)}.pdf" +
                            (beleg.Art is Belegart.Rechnung or Belegart.Storno ? $", {Festschreibung.Dateiname(beleg.Nummer!)}.xml (E-Rechnung)" : "");
        });
    }

    private async void Senden(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(An.Text))
        {
            Meldung.Info("Bitte die E-Mail-Adresse des Empfängers eingeben.");
            return;
        }
        // The button stays disabled while sending, so a second click cannot start a second send;
        // it is enabled again after both success and failure.
        SendenKnopf.IsEnabled = false;
        if (await Meldung.SicherAsync(() => _daten.SendenAsync(_zeile.Id, An.Text.Trim(), Betreff.Text, Text.Text)))
            DialogResult = true;
        SendenKnopf.IsEnabled = true;
    }
}
