/*
 * List actions on a document that open editor tabs through HauptViewModel and return true only
 * when the stored documents changed. Each one wraps its data calls in Meldung.SicherAsync, so a
 * failure is shown to the user and yields false.
 */
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>Aktionen auf einen Beleg der Liste; jede meldet, ob sich die Liste geändert hat.</summary>
public static class Belegaktionen
{
    public static async Task<bool> DuplizierenAsync(HauptViewModel haupt, Belegzeile z)
    {
        var ok = await Meldung.SicherAsync(async () => await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, await haupt.Daten.DuplizierenAsync(z.Id))));
        // haupt is passed as sender, which is never the Belege page itself, so that page reloads
        // whenever it exists.
        if (ok) haupt.BelegeGeaendert(haupt);
        return ok;
    }

    public static async Task<bool> NeuBearbeitenAsync(HauptViewModel haupt, Belegzeile z)
    {
        // A draft opens unchanged and nothing is stored, so the result is false even when opening
        // succeeded.
        if (!z.IstFestgeschrieben)
        {
            await Meldung.SicherAsync(async () => await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, await haupt.Daten.BelegLadenAsync(z.Id))));
            return false;
        }
        // A Rechnung is cancelled by a separate Storno document, while any other committed type
        // only changes status; the question text follows that split.
        var aufgehoben = z.Art == Belegart.Rechnung ? "wird durch einen Storno-Beleg aufgehoben" : "wird auf storniert gesetzt";
        if (!Meldung.Frage($"{Anzeige.Text(z.Art)} {z.Nummer} {aufgehoben}, und eine Kopie öffnet sich als neuer Entwurf. Fortfahren?"))
            return false;
        var ok = await Meldung.SicherAsync(async () =>
        {
            var entwurf = await haupt.Daten.NeuBearbeitenAsync(z.Id);
            // The original's open tab, if any, is reloaded to show its new state before the draft
            // copy opens in its own tab.
            await haupt.BelegNeuLadenAsync(z.Id);
            await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, entwurf));
        });
        if (ok) haupt.BelegeGeaendert(haupt);
        return ok;
    }

    /// <summary>
    /// Only an Angebot reaches the data call; any other type returns false at once because of the
    /// short-circuit &amp;&amp;.
    /// </summary>
    public static async Task<bool> AngebotsstatusAsync(IDatenzugriff daten, Belegzeile z, Belegstatus status) =>
        z.Art == Belegart.Angebot && await Meldung.SicherAsync(() => daten.AngebotsstatusAsync(z.Id, status));
}
