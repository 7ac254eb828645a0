/*
 * Code-behind for a dialog that shows, books and reverses payment records against one invoice row
 * (Belegzeile), passing every write through IDatenzugriff. The paid and open amounts start from
 * the row's own figures and are then recomputed from the loaded bookings after every load, booking
 * and reversal. The radio buttons select the booking kind, which decides which inputs are shown,
 * what the button says and whether the net-amount hint can appear. Gebucht tells the caller
 * whether anything was written, even if the window is closed without a dialog result.
 */
using System.Globalization;
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Core.Model;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

public partial class ZahlungFenster : FluentWindow
{
    /// <summary>
    /// Used both to parse input and to format amounts, so a prefilled value such as "1234,56" reads
    /// back unchanged.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Wurde während des Dialogs mindestens ein Zahlungssatz geschrieben?</summary>
    public bool Gebucht => _gebucht;

    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _beleg;
    private decimal _bezahlt;
    private decimal _offen;
    private bool _gebucht;

    public ZahlungFenster(IDatenzugriff daten, Belegzeile beleg)
    {
        InitializeComponent();
        _daten = daten;
        _beleg = beleg;
        Title = Titelleiste.Title = $"Zahlungen – {Anzeige.Text(beleg.Art)} {beleg.Nummer}";
        (_bezahlt, _offen) = (beleg.Bezahlt, beleg.Offen);
        InfoAnzeigen();
        Datum.SelectedDate = DateTime.Today;
        // Only sent with a booking when Einbehalt is selected.
        FaelligAm.SelectedDate = DateTime.Today.AddYears(2);
        // Prefills the full open amount as a default payment.
        Betrag.Text = _offen.ToString("0.00", De);
        Loaded += async (_, _) => await ListeLadenAsync();
    }

    private void InfoAnzeigen()
    {
        Info.Text = $"Rechnungsbetrag {Anzeige.Euro(_beleg.Zahlbetrag)} (netto {Anzeige.Euro(_beleg.SummeNetto)}) · " +
                    $"bezahlt {Anzeige.Euro(_bezahlt)} · offen {Anzeige.Euro(_offen)}";
    }

    private async Task ListeLadenAsync() => await Meldung.SicherAsync(async () =>
    {
        var zahlungen = await _daten.ZahlungenAsync(_beleg.Id);
        Liste.ItemsSource = zahlungen;
        // Only bookings flagged MindertOffen count, and cash discount counts as paid: with
        // Zahlbetrag 119,00 and a payment of 100,00 plus 2,00 Skonto, _bezahlt is 102,00 and
        // _offen 17,00; an overpayment makes _offen 0 rather than negative.
        _bezahlt = zahlungen.Where(z => z.MindertOffen).Sum(z => z.Betrag + z.Skonto);
        _offen = Math.Max(0, _beleg.Zahlbetrag - _bezahlt);
        InfoAnzeigen();
    });

    /// <summary>
    /// Zahlung is the fallback whenever neither of the other two buttons is checked.
    /// </summary>
    private Zahlungsart Art =>
        ArtEinbehalt.IsChecked == true ? Zahlungsart.Einbehalt :
        ArtAusbuchung.IsChecked == true ? Zahlungsart.Abbuchung : Zahlungsart.Zahlung;

    private void ArtGewechselt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checked can fire on the default radio button while InitializeComponent is still building
        // the tree, before the later elements exist; this guard skips that call.
        if (SkontoBereich is null) return;
        SkontoBereich.Visibility = Art == Zahlungsart.Zahlung ? Visibility.Visible : Visibility.Collapsed;
        FaelligBereich.Visibility = Art == Zahlungsart.Einbehalt ? Visibility.Visible : Visibility.Collapsed;
        BuchenKnopf.Content = Art switch
        {
            Zahlungsart.Einbehalt => "Einbehalt buchen",
            Zahlungsart.Abbuchung => "Ausbuchen",
            _ => "Zahlung buchen"
        };
        ArtHinweis.Text = Art switch
        {
            Zahlungsart.Einbehalt => "Der Kunde behält einen Teil ein (z. B. Sicherheit für Gewährleistung). Der Betrag bleibt offen, wird aber erst ab dem angegebenen Datum angemahnt.",
            Zahlungsart.Abbuchung => "Ausbuchen, wenn der Rest nicht mehr gefordert wird (Kleinbetrag, Forderungsverlust). Die Ausbuchung erscheint im Änderungsprotokoll.",
            _ => "Teilzahlungen einfach mit dem gezahlten Betrag buchen – der Rest bleibt offen und kann unter „Offene Posten“ angemahnt werden."
        };
        // The net-amount hint depends on the booking kind, so it is re-evaluated here.
        BetragGeaendert(sender, e);
    }

    /// <summary>
    /// Liest einen Geldbetrag im deutschen Zahlenformat; ein „€“ und Leerraum
    /// am Rand werden ignoriert.
    /// </summary>
    private static bool Lesen(string text, out decimal wert) =>
        decimal.TryParse(text.Replace("€", "").Trim(), NumberStyles.Number, De, out wert);

    /// <summary>
    /// Weist darauf hin, wenn mit der Zahlung genau der Nettobetrag erreicht wird und
    /// die Umsatzsteuer fehlt. Hinweis statt Sperre: Wer bewusst teilzahlen will,
    /// ignoriert ihn.
    /// </summary>
    private void BetragGeaendert(object sender, System.Windows.RoutedEventArgs e)
    {
        if (NettoHinweis is null) return;
        // Example: SummeNetto 100,00, Zahlbetrag 119,00, nothing paid yet, input 100,00 gives a
        // difference below 0,005, so the hint shows a missing 19,00. Invoices without tax (net
        // equal to gross) and non-payment kinds never show it, and Skonto is not part of the sum.
        var netto = Art == Zahlungsart.Zahlung && Lesen(Betrag.Text, out var wert)
            && _beleg.SummeNetto != _beleg.Zahlbetrag
            && Math.Abs(_bezahlt + wert - _beleg.SummeNetto) < 0.005m;
        NettoHinweis.Visibility = netto ? Visibility.Visible : Visibility.Collapsed;
        if (netto)
            NettoHinweis.Text =
                $"Gezahlt wurde genau der Nettobetrag – die Umsatzsteuer ({Anzeige.Euro(_beleg.Zahlbetrag - _beleg.SummeNetto)}) fehlt. " +
                "Nach dem Buchen bleibt sie offen und kann unter „Offene Posten → Rest anmahnen“ angemahnt werden.";
    }

    private async void Buchen(object sender, System.Windows.RoutedEventArgs e)
    {
        // Both fields must parse before anything is written.
        if (!Lesen(Betrag.Text, out var betrag) || !Lesen(Skonto.Text, out var skonto))
        {
            Meldung.Info("Bitte gültige Beträge eingeben (z. B. 1.234,56).");
            return;
        }
        // Read once so every field of the new record comes from the same booking kind.
        var art = Art;
        // Skonto is zeroed for any kind other than Zahlung, FaelligAm is kept only for Einbehalt,
        // and a blank remark is stored as null.
        var ok = await Meldung.SicherAsync(() => _daten.ZahlungErfassenAsync(_beleg.Id, new Zahlung
        {
            Datum = DateOnly.FromDateTime(Datum.SelectedDate ?? DateTime.Today),
            Betrag = betrag,
            Skonto = art == Zahlungsart.Zahlung ? skonto : 0,
            Art = art,
            FaelligAm = art == Zahlungsart.Einbehalt && FaelligAm.SelectedDate is { } f ? DateOnly.FromDateTime(f) : null,
            Bemerkung = string.IsNullOrWhiteSpace(Bemerkung.Text) ? null : Bemerkung.Text.Trim()
        }));
        if (ok)
        {
            _gebucht = true;
            // Reloading first makes the prefill and the close check below use the updated open
            // amount.
            await ListeLadenAsync();
            Betrag.Text = _offen.ToString("0.00", De);
            Skonto.Text = "0,00";
            Bemerkung.Text = "";
            // Nichts mehr offen: Dialog schließen.
            if (_offen <= 0.005m) DialogResult = true;
        }
    }

    private async void Stornieren(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checks run in order: a selected booking, not yet reversed, a reason given, then
        // confirmation.
        if (Liste.SelectedItem is not Zahlung z)
        {
            Meldung.Info("Bitte die zu stornierende Buchung in der Liste wählen.");
            return;
        }
        if (z.Storniert)
        {
            Meldung.Info("Diese Buchung ist bereits storniert bzw. selbst eine Stornobuchung.");
            return;
        }
        if (string.IsNullOrWhiteSpace(StornoGrund.Text))
        {
            Meldung.Info("Bitte einen Grund für das Storno eingeben.");
            StornoGrund.Focus();
            return;
        }
        if (!Meldung.Frage($"Buchung vom {z.Datum:dd.MM.yyyy} über {Anzeige.Euro(z.Betrag)} stornieren? Es wird eine Gegenbuchung angelegt."))
            return;
        // The trimmed reason goes with the reversal; the form is cleared and the list reloaded
        // only on success.
        if (await Meldung.SicherAsync(() => _daten.ZahlungStornierenAsync(z.Id, StornoGrund.Text.Trim())))
        {
            _gebucht = true;
            StornoGrund.Text = "";
            await ListeLadenAsync();
        }
    }
}
