/*
 * Provides the shared fixture: a temporary data folder opened as user pruefer, with company data
 * and two imported customers, plus a helper that creates a draft with two positions. Tests create
 * one per instance and dispose it afterwards.
 */
using ERechnung.Core.Model;
using ERechnung.Server;

namespace ERechnung.Tests;

/// <summary>Ein frischer Datenordner je Test, mit Firma und zwei Kunden.</summary>
public sealed class Datenordner : IDisposable
{
    /// <summary>
    /// A new, uniquely named folder below the system temp path for each instance.
    /// </summary>
    public string Pfad { get; } = Directory.CreateTempSubdirectory("erechnung-test-").FullName;
    public Datenzugriff Daten { get; }
    public int Kunde1 { get; }
    public int Kunde2 { get; }

    public Datenordner()
    {
        // Firma.json is written after Oeffnen and replaces the file Oeffnen creates, so the
        // company data are known.
        Daten = Datenzugriff.Oeffnen(Pfad, "pruefer");
        File.WriteAllText(Path.Combine(Pfad, "Firma.json"), """
            {"Name":"Beispiel GmbH","Strasse":"Markt 1","Plz":"12345","Ort":"Musterstadt","UstId":"DE999999999","Steuernummer":"12/345/67890",
             "Email":"buero@beispiel.test","Iban":"DE02120300000000202051","Bic":"BYLADEM1001","Bank":"Testbank"}
            """);
        // A constructor cannot await, so the import is waited on synchronously.
        Daten.ImportierenAsync(new[]
        {
            new Kunde { Kundennummer = "K1", Firmenname = "Alpha AG", Strasse = "Weg 2", Plz = "10115", Ort = "Berlin", Email = "alpha@kunde.test" },
            new Kunde { Kundennummer = "K2", Vorname = "Berta", Nachname = "Beispiel", Plz = "80331", Ort = "München" },
        }, "test.csv").Wait();
        // Kunde1 and Kunde2 take the first two listed ids, which the tests treat as the K1 and K2
        // customers.
        var kunden = Daten.ListeAsync<Kunde>().Result;
        (Kunde1, Kunde2) = (kunden[0].Id, kunden[1].Id);
    }

    /// <summary>Ein Entwurf mit Positionen zu 19 % und 7 %.</summary>
    public async Task<Beleg> EntwurfAsync(Belegart art = Belegart.Rechnung, int? kunde = null, string? projekt = null)
    {
        var b = await Daten.NeuerBelegAsync(art, kunde ?? Kunde1);
        // Gives 250 net, 41.50 tax and 291.50 gross: 2 × 100 at 19 % plus 1 × 50 at 7 %.
        return await Daten.BelegSpeichernAsync(b with
        {
            Projekt = projekt,
            Positionen = [new Position("Beratung", 2, "Std.", 100m, 19m), new Position("Buch", 1, "Stück", 50m, 7m)],
        });
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open; clearing them lets the folder be
        // deleted, and a remaining IOException is ignored so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pfad, true); } catch (IOException) { }
    }
}
