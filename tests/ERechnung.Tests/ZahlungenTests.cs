/*
 * Tests payment bookings against a finalised invoice with a total of 291.50. The tests cover
 * partial payment with cash discount, reversal, overpayment, retention, write-off and rejection on
 * quotes. The helpers create and finalise a draft and build bookings with a fixed date. They read
 * the paid and open amounts from the document list.
 */
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class ZahlungenTests : IDisposable
{
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();

    private async Task<int> RechnungAsync() => (await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id)).Id;

    private async Task<(decimal Bezahlt, decimal Offen)> StandAsync(int id)
    {
        // Loads the list with a default filter and picks the invoice by id, so Bezahlt and Offen
        // come from the list view.
        var z = (await _o.Daten.BelegeAsync(new())).Single(b => b.Id == id);
        return (z.Bezahlt, z.Offen);
    }

    private static Zahlung Buchung(Zahlungsart art, decimal betrag, decimal skonto = 0) =>
        new() { Datum = new DateOnly(2026, 1, 10), Art = art, Betrag = betrag, Skonto = skonto };

    [Fact]
    public async Task TeilzahlungMitSkontoUndStornoStelltOffenenBetragWiederHer()
    {
        var id = await RechnungAsync();
        await _o.Daten.ZahlungErfassenAsync(id, Buchung(Zahlungsart.Zahlung, 200m, 5m));
        // The cash discount counts as paid: 200 + 5 = 205, and 291.50 − 205 = 86.50 stays open.
        Assert.Equal((205m, 86.50m), await StandAsync(id));

        var zahlung = Assert.Single(await _o.Daten.ZahlungenAsync(id));
        await _o.Daten.ZahlungStornierenAsync(zahlung.Id, "falscher Betrag");
        Assert.Equal((0m, 291.50m), await StandAsync(id));
        var buchungen = await _o.Daten.ZahlungenAsync(id);
        Assert.Equal(2, buchungen.Count);
        Assert.All(buchungen, b => Assert.True(b.Storniert));
        // A reversal adds a −200 counter-booking, and both it and the original are marked
        // reversed, so a second reversal is refused.
        Assert.Equal(-200m, buchungen[1].Betrag);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.ZahlungStornierenAsync(zahlung.Id, "nochmal"));

        await _o.Daten.ZahlungErfassenAsync(id, Buchung(Zahlungsart.Zahlung, 400m));
        // Paying 400 on 291.50 shows Offen as 0 rather than −108.50.
        Assert.Equal((400m, 0m), await StandAsync(id));
    }

    [Fact]
    public async Task EinbehaltBleibtOffenAusbuchungSchliesstUndStehtImProtokoll()
    {
        var id = await RechnungAsync();
        await _o.Daten.ZahlungErfassenAsync(id, Buchung(Zahlungsart.Zahlung, 261.50m));
        await _o.Daten.ZahlungErfassenAsync(id, Buchung(Zahlungsart.Einbehalt, 30m) with { FaelligAm = new DateOnly(2028, 1, 10) });
        // A retention with a due date does not count as paid: 261.50 + 30 keeps 30 open.
        Assert.Equal((261.50m, 30m), await StandAsync(id));
        Assert.False((await _o.Daten.ZahlungenAsync(id))[1].MindertOffen);

        await _o.Daten.ZahlungErfassenAsync(id, Buchung(Zahlungsart.Abbuchung, 30m));
        // The 30 write-off closes the invoice and counts as paid: 261.50 + 30 = 291.50. The log
        // entry shows the amount in German currency format.
        Assert.Equal((291.50m, 0m), await StandAsync(id));
        Assert.Contains(await _o.Daten.ProtokollAsync(new(null, null, "ausgebucht", 10)), p => p.Entitaet == "Zahlung" && p.Details.Contains("30,00 €"));
        var angebot = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync(Belegart.Angebot)).Id);
        // A finalised quote accepts no payment of any kind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.ZahlungErfassenAsync(angebot.Id, Buchung(Zahlungsart.Zahlung, 1m)));
    }
}
