/*
 * Export side of the data access. It loads company data and export settings from JSON files,
 * gathers the finalised invoices and cancellations of a period, and records each export.
 * ExportierenAsync runs the same gathering and preview as ExportVorschauAsync. It then produces
 * the files, stores one export row plus one export_beleg row per included document, and writes a
 * log entry, all on the connection and transaction Lauf passes in.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Server;

public sealed partial class Datenzugriff
{
    public Task<Firma> FirmaAsync() => Task.FromResult(FirmaLesen());

    public Task<Exporteinstellungen> ExporteinstellungenAsync() => Task.FromResult(EinstellungenLesen());

    /// <summary>
    /// A missing file or a JSON null yields default settings.
    /// </summary>
    private Exporteinstellungen EinstellungenLesen() => File.Exists(EinstellungenPfad)
        ? JsonSerializer.Deserialize<Exporteinstellungen>(File.ReadAllText(EinstellungenPfad)) ?? new()
        : new();

    public Task ExporteinstellungenSpeichernAsync(Exporteinstellungen einstellungen) => Lauf((c, t) =>
    {
        File.WriteAllText(EinstellungenPfad, JsonSerializer.Serialize(einstellungen, Json));
        Protokollieren(c, t, "Einstellungen", 0, "Exporteinstellungen gespeichert", JsonSerializer.Serialize(einstellungen));
    });

    public Task DatevKennungenSpeichernAsync(DatevKennungen k) => Lauf((c, t) =>
    {
        // Re-reads the company file and overwrites only the five accounting fields, so all other
        // company data is written back unchanged.
        File.WriteAllText(FirmaPfad, JsonSerializer.Serialize(FirmaLesen() with
        {
            DatevBeraternummer = k.Beraternummer, DatevMandantennummer = k.Mandantennummer, WirtschaftsjahrBeginnMonat = k.WirtschaftsjahrBeginnMonat,
            Sachkontenlaenge = k.Sachkontenlaenge, Kontenrahmen = k.Kontenrahmen,
        }, Json));
        Protokollieren(c, t, "Einstellungen", 0, "DATEV-Kennungen gespeichert",
            $"Berater {k.Beraternummer}, Mandant {k.Mandantennummer}, WJ-Beginn {k.WirtschaftsjahrBeginnMonat}, Sachkontenlänge {k.Sachkontenlaenge}, {k.Kontenrahmen}");
    });

    /// <summary>Die festgeschriebenen Rechnungen und Stornos des Zeitraums.</summary>
    private List<Exportbeleg> Exportbelege(IDbConnection c, IDbTransaction t, Exportauftrag a)
    {
        // Previous exports count per target: a document sent to one Ziel is still unmarked for
        // another. Dapper takes @Ziel from the Exportauftrag's property.
        var exportiert = c.Query<int>("SELECT BelegId FROM export_beleg WHERE Ziel = @Ziel", a, t).ToHashSet();
        var kunden = c.Query<Kunde>("SELECT * FROM kunde", transaction: t).ToDictionary(k => k.Id);
        var pdfs = c.Query<(int Id, string Datei)>("SELECT Id, PdfDatei FROM beleg WHERE PdfDatei IS NOT NULL", transaction: t).ToDictionary(x => x.Id, x => x.Datei);
        // Only numbered invoices and cancellations qualify. BETWEEN includes both Von and Bis.
        return Belege(c, t, "WHERE b.Nummer IS NOT NULL AND b.Art IN (@r, @s) AND b.Datum BETWEEN @Von AND @Bis ORDER BY b.Datum, b.Nummer",
                new { r = Belegart.Rechnung, s = Belegart.Storno, a.Von, a.Bis })
            .Select(b =>
            {
                // A customer id without a matching record gives null, and a PDF missing from the
                // Archiv folder gives null bytes instead of an error.
                var pdf = Path.Combine(_ordner, "Archiv", pdfs[b.Id]);
                return new Exportbeleg(b, b.KundeId is { } id ? kunden.GetValueOrDefault(id) : null,
                    File.Exists(pdf) ? File.ReadAllBytes(pdf) : null, exportiert.Contains(b.Id));
            }).ToList();
    }

    public Task<Exportvorschau> ExportVorschauAsync(Exportauftrag auftrag) => Lauf((c, t) =>
        Exportdateien.Vorschau(auftrag, Exportbelege(c, t, auftrag), FirmaLesen(), EinstellungenLesen()));

    public Task<Exportergebnis> ExportierenAsync(Exportauftrag auftrag) => Lauf((c, t) =>
    {
        var belege = Exportbelege(c, t, auftrag);
        var firma = FirmaLesen();
        var einstellungen = EinstellungenLesen();
        var vorschau = Exportdateien.Vorschau(auftrag, belege, firma, einstellungen);
        // The files are built from the preview, so its Enthalten flags also decide which documents
        // are marked below.
        var ergebnis = Exportdateien.Erzeugen(auftrag, vorschau, belege, firma, einstellungen, DateTime.Now, Benutzer.Name);
        var id = c.ExecuteScalar<long>("""
            INSERT INTO export (Zeitpunkt, Ziel, Von, Bis, Anzahl, Summe, Benutzer) VALUES (@z, @Ziel, @Von, @Bis, @Anzahl, @Summe, @b) RETURNING Id
            """, new { z = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), auftrag.Ziel, auftrag.Von, auftrag.Bis, ergebnis.Anzahl, ergebnis.Summe, b = Benutzer.Name }, t);
        var enthalten = vorschau.Zeilen.Where(z => z.Enthalten).ToList();
        // Dapper runs the insert once per included line. The stored Ziel makes these documents
        // show as already exported in the next Exportbelege call for the same target.
        c.Execute("INSERT INTO export_beleg (ExportId, BelegId, Ziel) VALUES (@id, @BelegId, @ziel)",
            enthalten.Select(z => new { id, z.BelegId, ziel = auftrag.Ziel }), t);
        Protokollieren(c, t, "Export", id, "exportiert", $"{auftrag.Ziel}{(auftrag.SimbaAlsExtf ? " (EXTF)" : "")} {auftrag.Von:dd.MM.yyyy}–{auftrag.Bis:dd.MM.yyyy}: " +
            $"{ergebnis.Anzahl} Belege, {Euro(ergebnis.Summe)}: {string.Join(", ", enthalten.Select(z => z.Nummer))}" + (ergebnis.Ausgelassen > 0 ? $", {ergebnis.Ausgelassen} fehlerhafte ausgelassen" : ""));
        return ergebnis;
    });

    /// <summary>
    /// Newest exports come first. Zeitpunkt is stored as yyyy-MM-dd HH:mm:ss text and parsed back
    /// with the invariant culture.
    /// </summary>
    public Task<IReadOnlyList<Exportprotokoll>> ExportprotokolleAsync() => Lauf<IReadOnlyList<Exportprotokoll>>((c, t) =>
        c.Query<(long Id, string Zeitpunkt, Exportziel Ziel, DateOnly Von, DateOnly Bis, int Anzahl, decimal Summe, string Benutzer)>(
            "SELECT Id, Zeitpunkt, Ziel, Von, Bis, Anzahl, Summe, Benutzer FROM export ORDER BY Id DESC", transaction: t)
            .Select(e => new Exportprotokoll(e.Id, DateTime.Parse(e.Zeitpunkt, System.Globalization.CultureInfo.InvariantCulture), e.Ziel, e.Von, e.Bis, e.Anzahl, e.Summe, e.Benutzer)).ToList());
}
