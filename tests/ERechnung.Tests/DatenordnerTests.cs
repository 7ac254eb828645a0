/*
 * Checks how Datenzugriff.Oeffnen sets up and reopens a data folder, and checks the role-to-right
 * table in Rechte. The first test creates a folder and changes the user's role directly through a
 * raw SQLite connection. It then reopens the folder to see that stored data survive, that the
 * stored role is read back and that the initial setup is not repeated.
 */
using Dapper;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Server;
using Microsoft.Data.Sqlite;

namespace ERechnung.Tests;

public class DatenordnerTests
{
    [Fact]
    public async Task NeuerOrdnerLegtTabellenUndBenutzerAnUndBehaeltDatenBeimZweitenOeffnen()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "erechnung-" + Guid.NewGuid());
        var daten = Datenzugriff.Oeffnen(ordner, "anna");
        // The first user to open a new folder is expected to become Administrator.
        Assert.Equal(new Benutzer("anna", Rolle.Administrator), daten.Benutzer);
        Assert.True(File.Exists(Path.Combine(ordner, "erechnung.db")));
        Assert.True(Directory.Exists(Path.Combine(ordner, "Archiv")));
        Assert.True(File.Exists(Path.Combine(ordner, "Firma.json")));
        Assert.Equal([0m, 7m, 19m], (await daten.ListeAsync<Steuersatz>()).Select(s => s.Satz).Order());
        await daten.NeuerBelegAsync(Belegart.Angebot, null);

        // Pooling=False makes the connection release the database file on dispose, so the folder
        // can be deleted at the end.
        using (var c = new SqliteConnection($"Data Source={Path.Combine(ordner, "erechnung.db")};Pooling=False"))
            c.Execute("UPDATE benutzer SET Rolle = @r WHERE Name = 'anna'", new { r = Rolle.Lesen });
        var wieder = Datenzugriff.Oeffnen(ordner, "anna");
        Assert.Equal(Rolle.Lesen, wieder.Benutzer.Rolle);
        Assert.Single(await wieder.BelegeAsync(new()));
        // Reopening must not seed the three default tax rates a second time.
        Assert.Equal(3, (await wieder.ListeAsync<Steuersatz>()).Count);
        Assert.Contains(await wieder.ProtokollAsync(new(null, null, "angelegt", 10)), p => p.Benutzer == "anna" && p.Entitaet == "Beleg");
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// Only Administrator and Buchhaltung may export; Vertrieb may edit but not export; Lesen may
    /// do neither.
    /// </summary>
    [Theory]
    [InlineData(Rolle.Administrator, true, true)]
    [InlineData(Rolle.Buchhaltung, true, true)]
    [InlineData(Rolle.Vertrieb, true, false)]
    [InlineData(Rolle.Lesen, false, false)]
    public void RechteJeRolle(Rolle rolle, bool bearbeiten, bool exportieren)
    {
        Assert.Equal(bearbeiten, Rechte.Darf(rolle, Recht.BelegeBearbeiten));
        Assert.Equal(exportieren, Rechte.Darf(rolle, Recht.Exportieren));
    }
}
