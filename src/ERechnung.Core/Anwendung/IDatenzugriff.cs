/*
 * Contract between the user interface and data storage, plus the records it passes around. Single
 * documents are loaded and saved as whole Beleg values by id, while list views work with flat
 * Belegzeile rows. Committing, archive, sending, payments, master-data lists, export and the audit
 * log each have their own calls.
 */
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Export.Pdf;

namespace ERechnung.Anwendung;

/// <summary>Alles, was die Oberfläche von den Daten braucht.</summary>
public interface IDatenzugriff
{
    Benutzer Benutzer { get; }

    Task<IReadOnlyList<Belegzeile>> BelegeAsync(Belegfilter filter);
    Task<Beleg> NeuerBelegAsync(Belegart art, int? kundeId);
    Task<Beleg> BelegLadenAsync(int id);
    Task<Beleg> BelegSpeichernAsync(Beleg beleg);
    Task BelegLoeschenAsync(int id);
    Task<Beleg> DuplizierenAsync(int id);
    /// <summary>Festgeschrieben: Storno-Beleg festschreiben und Entwurfskopie anlegen; Entwurf: unverändert.</summary>
    Task<Beleg> NeuBearbeitenAsync(int id);
    Task AngebotsstatusAsync(int id, Belegstatus status);
    Task<Beleg> AboRechnungAsync(int kundeId);

    Task<Beleg> FestschreibenAsync(int id);
    Task<Archivdateien> ArchivAsync(int id);
    Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf);
    Task<Archivpruefung> ArchivPruefenAsync();
    Task SendenAsync(int belegId, string an, string betreff, string text);

    Task<IReadOnlyList<Zahlung>> ZahlungenAsync(int belegId);
    Task ZahlungErfassenAsync(int belegId, Zahlung zahlung);
    Task ZahlungStornierenAsync(int zahlungId, string grund);

    /// <summary>
    /// Generic over Entitaet, so one method serves the Kunde, Artikel and Steuersatz lists the
    /// editors load.
    /// </summary>
    Task<IReadOnlyList<T>> ListeAsync<T>() where T : Entitaet;
    /// <summary>
    /// The tuple reports how many entries were added and how many were updated.
    /// </summary>
    Task<(int Neu, int Aktualisiert)> ImportierenAsync<T>(IReadOnlyList<T> uebernahme, string quelle) where T : Entitaet;

    Task<Firma> FirmaAsync();
    Task<Exporteinstellungen> ExporteinstellungenAsync();
    Task ExporteinstellungenSpeichernAsync(Exporteinstellungen einstellungen);
    Task DatevKennungenSpeichernAsync(DatevKennungen kennungen);
    Task<Exportvorschau> ExportVorschauAsync(Exportauftrag auftrag);
    Task<Exportergebnis> ExportierenAsync(Exportauftrag auftrag);
    Task<IReadOnlyList<Exportprotokoll>> ExportprotokolleAsync();

    Task<IReadOnlyList<Protokolleintrag>> ProtokollAsync(Protokollfilter filter);
    Task<byte[]> PrueferexportAsync(DateOnly von, DateOnly bis, bool mitArchiv);
}

/// <summary>
/// A flat list row; Kunde is a display string, which ProjektBelegFenster compares with
/// Kunde.Anzeigename.
/// </summary>
public sealed record Belegzeile(int Id, Belegart Art, string? Nummer, DateOnly Datum, string Kunde, string? Projekt, Belegstatus Status,
    bool IstFestgeschrieben, decimal SummeNetto, decimal SummeBrutto, decimal Zahlbetrag, decimal Bezahlt, decimal Offen);

/// <summary>
/// Every criterion defaults to null; ProjektBelegFenster passes a new instance unchanged to get the
/// rows it searches.
/// </summary>
public sealed record Belegfilter
{
    public Belegart? Art { get; init; }
    public Belegstatus? Status { get; init; }
    public int? Jahr { get; init; }
    public string? Suchtext { get; init; }
}

/// <summary>
/// Pdf is always present, while Xml is nullable.
/// </summary>
public sealed record Archivdateien(byte[] Pdf, byte[]? Xml);

public sealed record Archivpruefung(bool InOrdnung, int Geprueft, IReadOnlyList<string> Probleme);

/// <summary>
/// Max is the only criterion that cannot be null.
/// </summary>
public sealed record Protokollfilter(DateOnly? Von, DateOnly? Bis, string? Suche, int Max);
