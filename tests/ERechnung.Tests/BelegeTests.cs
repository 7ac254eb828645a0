/*
 * Exercises the document workflow of Datenzugriff on a fresh data folder: creating drafts,
 * filtering the list, totals, deletion, duplication, re-editing with cancellation, offer status
 * and recurring invoices. Each test builds documents through the fixture's EntwurfAsync, which
 * fills two positions at 19 % and 7 %. It then drives state changes such as FestschreibenAsync and
 * asserts on BelegeAsync rows, loaded documents or the protocol. xUnit creates a new class
 * instance, and so a new Datenordner, for every test, so ids and numbers start fresh each time.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class BelegeTests : IDisposable
{
    /// <summary>
    /// Disposed by xUnit after every test through IDisposable, which removes the temporary folder.
    /// </summary>
    private readonly Datenordner _o = new();
    public void Dispose() => _o.Dispose();

    [Fact]
    public async Task AnlegenFiltertUndSuchtNachArtStatusJahrUndText()
    {
        var rechnung = await _o.EntwurfAsync(projekt: "Umbau Nord");
        var angebot = await _o.EntwurfAsync(Belegart.Angebot, _o.Kunde2);
        // Moving the offer to 2020 gives the Jahr filter below something that only it matches.
        await _o.Daten.BelegSpeichernAsync(angebot with { Datum = new DateOnly(2020, 5, 1) });
        // Locking gives the invoice a number with the RE- prefix, which the last text search
        // relies on; the offer stays an unnumbered draft.
        await _o.Daten.FestschreibenAsync(rechnung.Id);

        // Reduces the list rows to their ids so the order and content of each filter result can be
        // compared directly.
        async Task<int[]> Ids(Belegfilter f) => (await _o.Daten.BelegeAsync(f)).Select(z => z.Id).ToArray();
        Assert.Equal([rechnung.Id, angebot.Id], await Ids(new()));
        Assert.Equal([angebot.Id], await Ids(new() { Art = Belegart.Angebot }));
        Assert.Equal([rechnung.Id], await Ids(new() { Status = Belegstatus.Festgeschrieben }));
        Assert.Equal([angebot.Id], await Ids(new() { Jahr = 2020 }));
        // The search is case-insensitive: lower-case nord finds the project Umbau Nord.
        Assert.Equal([rechnung.Id], await Ids(new() { Suchtext = "nord" }));
        // The text search also reaches the customer, whose surname is Beispiel for Kunde2.
        Assert.Equal([angebot.Id], await Ids(new() { Suchtext = "Beispiel" }));
        Assert.Equal([rechnung.Id], await Ids(new() { Suchtext = "RE-" }));
        // Saving a draft leaves a gespeichert entry in the protocol for that document.
        Assert.Contains(await _o.Daten.ProtokollAsync(new(null, null, null, 100)), p => p.EntitaetId == rechnung.Id && p.Aktion == "gespeichert");
    }

    [Fact]
    public async Task SummenMitZweiSteuersaetzenUndZahlbetragNurBeiRechnungen()
    {
        var b = await _o.EntwurfAsync();
        // Worked totals: 2 × 100 at 19 % gives 200 net and 38 tax, 1 × 50 at 7 % gives 50 and
        // 3.50, so 250 net.
        Assert.Equal(250m, b.SummeNetto);
        // There is one tax line per rate, and the 7 % line comes first.
        Assert.Equal([new Steuerbetrag(7m, 50m, 3.50m), new Steuerbetrag(19m, 200m, 38m)], b.Steuern);
        Assert.Equal(291.50m, b.SummeBrutto);
        Assert.Equal(291.50m, b.Zahlbetrag);
        var zeile = Assert.Single(await _o.Daten.BelegeAsync(new()));
        // With no payment recorded, the open amount in the list equals the gross total.
        Assert.Equal((250m, 291.50m, 291.50m), (zeile.SummeNetto, zeile.SummeBrutto, zeile.Offen));
        // A Lieferschein has the same positions but nothing to pay.
        Assert.Equal(0m, (await _o.EntwurfAsync(Belegart.Lieferschein)).Zahlbetrag);
    }

    [Fact]
    public async Task NurEntwuerfeLassenSichLoeschen()
    {
        var entwurf = await _o.EntwurfAsync();
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync()).Id);
        await _o.Daten.BelegLoeschenAsync(entwurf.Id);
        // A locked document refuses both deletion and saving with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.BelegLoeschenAsync(fest.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.BelegSpeichernAsync(fest with { Projekt = "x" }));
        // Only the deleted draft is gone; the locked document remains in the list.
        Assert.Equal([fest.Id], (await _o.Daten.BelegeAsync(new())).Select(z => z.Id));
    }

    [Fact]
    public async Task DuplizierenErgibtEntwurfMitGleichemKundenUndPositionen()
    {
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync(kunde: _o.Kunde2)).Id);
        // The copy is a new draft without a number that keeps customer, type and positions.
        var kopie = await _o.Daten.DuplizierenAsync(fest.Id);
        Assert.NotEqual(fest.Id, kopie.Id);
        Assert.Null(kopie.Nummer);
        Assert.Equal((fest.KundeId, fest.Art), (kopie.KundeId, kopie.Art));
        Assert.Equal(fest.Positionen, kopie.Positionen);
    }

    [Fact]
    public async Task NeuBearbeitenStorniertFestgeschriebeneRechnungUndOeffnetKopie()
    {
        var entwurf = await _o.EntwurfAsync();
        // Re-editing a draft changes nothing and returns the same document.
        Assert.Equal(entwurf.Id, (await _o.Daten.NeuBearbeitenAsync(entwurf.Id)).Id);
        var fest = await _o.Daten.FestschreibenAsync(entwurf.Id);
        // Re-editing a locked invoice cancels it and opens an unnumbered copy.
        var neu = await _o.Daten.NeuBearbeitenAsync(fest.Id);

        Assert.Null(neu.Nummer);
        Assert.Equal(fest.Positionen, neu.Positionen);
        // The cancelled original keeps its row in the list but shows 0 open.
        Assert.Equal(0m, (await _o.Daten.BelegeAsync(new() { Status = Belegstatus.Storniert })).Single().Offen);
        var storno = (await _o.Daten.BelegeAsync(new() { Art = Belegart.Storno })).Single();
        Assert.True(storno.IstFestgeschrieben);
        // The Storno is itself locked and mirrors the original with a negated gross, here -291.50.
        // It points back to the original through BezugId.
        Assert.Equal(-fest.SummeBrutto, storno.SummeBrutto);
        Assert.Equal(fest.Id, (await _o.Daten.BelegLadenAsync(storno.Id)).BezugId);
        // An invoice that is already cancelled cannot be reopened a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.NeuBearbeitenAsync(fest.Id));
    }

    [Fact]
    public async Task NeuBearbeitenEinesAngebotsOhneStornobeleg()
    {
        var fest = await _o.Daten.FestschreibenAsync((await _o.EntwurfAsync(Belegart.Angebot)).Id);
        var neu = await _o.Daten.NeuBearbeitenAsync(fest.Id);
        // For an offer the new draft stays an Angebot and refers to the original through BezugId.
        Assert.Equal((Belegart.Angebot, fest.Id), (neu.Art, neu.BezugId));
        Assert.Equal(Belegstatus.Storniert, (await _o.Daten.BelegLadenAsync(fest.Id)).Status);
        // Unlike invoices, a cancelled offer produces no Storno document.
        Assert.Empty(await _o.Daten.BelegeAsync(new() { Art = Belegart.Storno }));
        var heute = DateOnly.FromDateTime(DateTime.Today);
        // The locked and cancelled offer does not show up in today's CSV export preview.
        Assert.Empty((await _o.Daten.ExportVorschauAsync(new Exportauftrag(Exportziel.Csv, heute, heute))).Zeilen);
    }

    [Fact]
    public async Task AngebotsstatusNurFuerAngebote()
    {
        var angebot = await _o.EntwurfAsync(Belegart.Angebot);
        await _o.Daten.AngebotsstatusAsync(angebot.Id, Belegstatus.Angenommen);
        Assert.Equal(Belegstatus.Angenommen, (await _o.Daten.BelegLadenAsync(angebot.Id)).Status);
        var rechnung = await _o.EntwurfAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => _o.Daten.AngebotsstatusAsync(rechnung.Id, Belegstatus.Abgelehnt));
    }

    [Fact]
    public async Task AboRechnungUebernimmtPositionenDerLetztenAboRechnung()
    {
        // The first recurring invoice for a customer has no positions to take over yet.
        var erste = await _o.Daten.AboRechnungAsync(_o.Kunde1);
        Assert.True(erste.IstAbo);
        Assert.Empty(erste.Positionen);
        await _o.Daten.BelegSpeichernAsync(erste with { Positionen = [new Position("Wartung", 1, "Monat", 80m, 19m)] });
        // The second one copies the positions saved on the last recurring invoice of the same
        // customer.
        var zweite = await _o.Daten.AboRechnungAsync(_o.Kunde1);
        Assert.Equal((Belegart.Rechnung, true), (zweite.Art, zweite.IstAbo));
        Assert.Equal("Wartung", Assert.Single(zweite.Positionen).Bezeichnung);
    }
}
