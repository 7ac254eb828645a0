/*
 * Opens a data folder that holds a SQLite database, an Archiv subfolder and Firma.json, and
 * creates the schema, default tax rates and the current user's row on first use. Each public
 * operation runs on a thread-pool task inside its own connection and transaction through Lauf.
 * Most writes add a protokoll row in that same transaction, so the log entry commits or rolls back
 * with the change. Festschreiben turns a draft into a numbered document, writes its PDF (and XML
 * for invoices and cancellations) to Archiv, and stores SHA-256 hashes that ArchivPruefenAsync
 * later recomputes.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using ERechnung.Anwendung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Export.Pdf;
using MailKit.Net.Smtp;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace ERechnung.Server;

/// <summary>Datenzugriff auf den Datenordner: erechnung.db (SQLite), Archiv/, Firma.json, Exporteinstellungen.json.</summary>
public sealed partial class Datenzugriff : IDatenzugriff
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this on each open leaves an existing database
    /// unchanged. Amounts and rates are TEXT columns that go through DezimalHandler, and dates go
    /// through DatumHandler. beleg.Nummer is UNIQUE but stays NULL for drafts, and SQLite allows
    /// several NULLs in a UNIQUE column.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS benutzer (Name TEXT PRIMARY KEY, Rolle INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS protokoll (Id INTEGER PRIMARY KEY, Zeitpunkt TEXT NOT NULL, Benutzer TEXT NOT NULL,
            Entitaet TEXT NOT NULL, EntitaetId INTEGER NOT NULL, Aktion TEXT NOT NULL, Details TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS kunde (Id INTEGER PRIMARY KEY, Kundennummer TEXT, Firmenname TEXT, Vorname TEXT, Nachname TEXT,
            Strasse TEXT, Plz TEXT, Ort TEXT, Land TEXT, Email TEXT, Telefon TEXT, UstId TEXT);
        CREATE TABLE IF NOT EXISTS artikel (Id INTEGER PRIMARY KEY, Artikelnummer TEXT, Bezeichnung TEXT NOT NULL, Beschreibung TEXT,
            Einheit TEXT NOT NULL, Preis TEXT NOT NULL, Steuersatz TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS steuersatz (Id INTEGER PRIMARY KEY, Bezeichnung TEXT NOT NULL, Satz TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS beleg (Id INTEGER PRIMARY KEY, Art INTEGER NOT NULL, Nummer TEXT UNIQUE, Datum TEXT NOT NULL,
            KundeId INTEGER REFERENCES kunde(Id), Projekt TEXT, Status INTEGER NOT NULL, IstAbo INTEGER NOT NULL DEFAULT 0,
            BezugId INTEGER, Zahlungsziel INTEGER NOT NULL DEFAULT 14, VersendetAm TEXT,
            PdfDatei TEXT, PdfHash TEXT, XmlDatei TEXT, XmlHash TEXT);
        CREATE TABLE IF NOT EXISTS position (Id INTEGER PRIMARY KEY, BelegId INTEGER NOT NULL REFERENCES beleg(Id), Nr INTEGER NOT NULL,
            Bezeichnung TEXT NOT NULL, Menge TEXT NOT NULL, Einheit TEXT NOT NULL, Einzelpreis TEXT NOT NULL, Steuersatz TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS zahlung (Id INTEGER PRIMARY KEY, BelegId INTEGER NOT NULL REFERENCES beleg(Id), Datum TEXT NOT NULL,
            Betrag TEXT NOT NULL, Skonto TEXT NOT NULL, Art INTEGER NOT NULL, FaelligAm TEXT, Bemerkung TEXT,
            Storniert INTEGER NOT NULL DEFAULT 0, StornoGrund TEXT);
        CREATE TABLE IF NOT EXISTS export (Id INTEGER PRIMARY KEY, Zeitpunkt TEXT NOT NULL, Ziel INTEGER NOT NULL, Von TEXT NOT NULL,
            Bis TEXT NOT NULL, Anzahl INTEGER NOT NULL, Summe TEXT NOT NULL, Benutzer TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS export_beleg (ExportId INTEGER NOT NULL REFERENCES export(Id), BelegId INTEGER NOT NULL, Ziel INTEGER NOT NULL);
        """;

    /// <summary>
    /// Indented output, used when the default Firma.json is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _ordner;
    private readonly string _verbindung;

    /// <summary>
    /// Resolved once when the folder is opened; its name goes into every protokoll row.
    /// </summary>
    public Benutzer Benutzer { get; }

    static Datenzugriff()
    {
        // Dapper type handlers are registered globally, so every query in the process maps
        // DateOnly and decimal values through these two handlers.
        SqlMapper.AddTypeHandler(new DatumHandler());
        SqlMapper.AddTypeHandler(new DezimalHandler());
    }

    private Datenzugriff(string ordner, string benutzer)
    {
        _ordner = ordner;
        // Creates the data folder and Archiv together; nothing happens if they already exist.
        Directory.CreateDirectory(Path.Combine(ordner, "Archiv"));
        // With pooling off, disposing a connection really closes the database file; every
        // Verbindung call opens a new one.
        _verbindung = new SqliteConnectionStringBuilder { DataSource = Path.Combine(ordner, "erechnung.db"), Pooling = false }.ToString();
        using var c = Verbindung();
        c.Execute(Schema);
        // Rates are seeded only while the table is empty, so if every rate has been deleted, the
        // three defaults return on the next open.
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM steuersatz") == 0)
            c.Execute("INSERT INTO steuersatz (Bezeichnung, Satz) VALUES (@Bezeichnung, @Satz)", new[]
            {
                new Steuersatz { Bezeichnung = "Regelsatz", Satz = 19m },
                new Steuersatz { Bezeichnung = "ermäßigter Satz", Satz = 7m },
                new Steuersatz { Bezeichnung = "steuerfrei / 0 %", Satz = 0m },
            });
        // A name not yet in benutzer is inserted with the Administrator role. An existing row
        // keeps its stored role.
        var rolle = c.QuerySingleOrDefault<Rolle?>("SELECT Rolle FROM benutzer WHERE Name = @benutzer", new { benutzer });
        if (rolle is null)
        {
            rolle = Rolle.Administrator;
            c.Execute("INSERT INTO benutzer (Name, Rolle) VALUES (@benutzer, @rolle)", new { benutzer, rolle });
        }
        Benutzer = new Benutzer(benutzer, rolle.Value);
        // Default company data is written only when the file is missing; an existing Firma.json is
        // never overwritten here.
        if (!File.Exists(FirmaPfad)) File.WriteAllText(FirmaPfad, JsonSerializer.Serialize(new Firma(), Json));
    }

    /// <summary>Öffnet den Datenordner und legt ihn samt Datenbank an, wo er fehlt.</summary>
    public static Datenzugriff Oeffnen(string ordner, string? benutzer = null) => new(ordner, benutzer ?? Environment.UserName);

    private string FirmaPfad => Path.Combine(_ordner, "Firma.json");
    private string EinstellungenPfad => Path.Combine(_ordner, "Exporteinstellungen.json");

    private SqliteConnection Verbindung()
    {
        // Each caller owns and must dispose the returned connection.
        var c = new SqliteConnection(_verbindung);
        c.Open();
        // SQLite enforces foreign keys per connection and leaves them off by default, so each new
        // connection must switch them on for the REFERENCES clauses in Schema to be checked.
        c.Execute("PRAGMA foreign_keys = ON");
        return c;
    }

    /// <summary>Führt die Arbeit in einer Transaktion aus.</summary>
    private Task<T> Lauf<T>(Func<SqliteConnection, IDbTransaction, T> arbeit) => Task.Run(() =>
    {
        // If arbeit throws, Commit is skipped and disposing the transaction rolls back every
        // write, including protokoll rows. The exception then surfaces through the returned Task.
        using var c = Verbindung();
        using var t = c.BeginTransaction();
        var ergebnis = arbeit(c, t);
        t.Commit();
        return ergebnis;
    });

    /// <summary>
    /// The action is wrapped in a function that returns a dummy 0 so that it reuses the generic
    /// transaction path.
    /// </summary>
    private Task Lauf(Action<SqliteConnection, IDbTransaction> arbeit) => Lauf((c, t) => { arbeit(c, t); return 0; });

    /// <summary>Ein Eintrag im GoBD-Änderungsprotokoll.</summary>
    private void Protokollieren(IDbConnection c, IDbTransaction t, string entitaet, long id, string aktion, string details) =>
        c.Execute("INSERT INTO protokoll (Zeitpunkt, Benutzer, Entitaet, EntitaetId, Aktion, Details) VALUES (@z, @b, @entitaet, @id, @aktion, @details)",
            new { z = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), b = Benutzer.Name, entitaet, id, aktion, details }, t);

    /// <summary>
    /// Log texts use the same amount formatting function as the PDFs.
    /// </summary>
    private static string Euro(decimal d) => BelegPdf.Euro(d);

    // ---- Belege ----

    private sealed class BelegSatz
    {
        /// <summary>
        /// Properties match BelegSql's column names. Kunde is the computed display name, and
        /// VersendetAm stays text because Belege parses it into a DateTime.
        /// </summary>
        public int Id { get; init; }
        public Belegart Art { get; init; }
        public string? Nummer { get; init; }
        public DateOnly Datum { get; init; }
        public int? KundeId { get; init; }
        public string? Kunde { get; init; }
        public string? Projekt { get; init; }
        public Belegstatus Status { get; init; }
        public bool IstAbo { get; init; }
        public int? BezugId { get; init; }
        public int Zahlungsziel { get; init; }
        public string? VersendetAm { get; init; }
        public string? PdfDatei { get; init; }
        public string? PdfHash { get; init; }
        public string? XmlDatei { get; init; }
        public string? XmlHash { get; init; }
    }

    /// <summary>
    /// The display name is Firmenname when it is non-empty; otherwise it is Vorname and Nachname
    /// joined by a space and trimmed. With only a Vorname, the trailing space is trimmed away. The
    /// LEFT JOIN keeps documents without a customer, whose Kunde comes back NULL.
    /// </summary>
    private const string BelegSql = """
        SELECT b.Id, b.Art, b.Nummer, b.Datum, b.KundeId,
               COALESCE(NULLIF(k.Firmenname, ''), TRIM(COALESCE(k.Vorname, '') || ' ' || COALESCE(k.Nachname, ''))) AS Kunde,
               b.Projekt, b.Status, b.IstAbo, b.BezugId, b.Zahlungsziel, b.VersendetAm, b.PdfDatei, b.PdfHash, b.XmlDatei, b.XmlHash
        FROM beleg b LEFT JOIN kunde k ON k.Id = b.KundeId
        """;

    /// <summary>
    /// bedingung is appended verbatim after BelegSql, so callers pass fixed SQL text and supply
    /// values through werte. All positions are loaded in one query whatever the condition is, then
    /// grouped by BelegId in Nr order. The lookup yields an empty list for documents without
    /// positions.
    /// </summary>
    private static List<Beleg> Belege(IDbConnection c, IDbTransaction? t, string bedingung = "", object? werte = null)
    {
        var saetze = c.Query<BelegSatz>(BelegSql + " " + bedingung, werte, t).ToList();
        var positionen = c.Query<(int BelegId, string Bezeichnung, decimal Menge, string Einheit, decimal Einzelpreis, decimal Steuersatz)>(
                "SELECT BelegId, Bezeichnung, Menge, Einheit, Einzelpreis, Steuersatz FROM position ORDER BY BelegId, Nr", transaction: t)
            .ToLookup(p => p.BelegId, p => new Position(p.Bezeichnung, p.Menge, p.Einheit, p.Einzelpreis, p.Steuersatz));
        return saetze.Select(s => new Beleg
        {
            Id = s.Id, Art = s.Art, Nummer = s.Nummer, Datum = s.Datum, KundeId = s.KundeId, Kunde = s.Kunde ?? "", Projekt = s.Projekt,
            Status = s.Status, IstAbo = s.IstAbo, BezugId = s.BezugId, Zahlungsziel = s.Zahlungsziel,
            VersendetAm = s.VersendetAm is null ? null : DateTime.Parse(s.VersendetAm, CultureInfo.InvariantCulture),
            Positionen = positionen[s.Id].ToList(),
        }).ToList();
    }

    /// <summary>
    /// Throws when the id is unknown, so callers never receive null.
    /// </summary>
    private static Beleg Laden(IDbConnection c, IDbTransaction? t, int id) =>
        Belege(c, t, "WHERE b.Id = @id", new { id }).SingleOrDefault() ?? throw new InvalidOperationException($"Beleg {id} gibt es nicht.");

    /// <summary>Bezahlt und Offen wie im Zahlungsfenster: Betrag plus Skonto der Buchungen, die den offenen Betrag mindern.</summary>
    private static Dictionary<int, decimal> Bezahlt(IDbConnection c, IDbTransaction? t) =>
        c.Query<(int BelegId, decimal Betrag, decimal Skonto)>("SELECT BelegId, Betrag, Skonto FROM zahlung WHERE Art <> @e",
                new { e = Zahlungsart.Einbehalt }, t)
            .GroupBy(z => z.BelegId).ToDictionary(g => g.Key, g => g.Sum(z => z.Betrag + z.Skonto));

    /// <summary>
    /// The open amount is 0 for cancelled documents; otherwise it is Zahlbetrag minus payments,
    /// floored at 0. For example, a Zahlbetrag of 119 with 100 paid leaves 19 open, and with 150
    /// paid leaves 0.
    /// </summary>
    private static Belegzeile Zeile(Beleg b, decimal bezahlt) => new(b.Id, b.Art, b.Nummer, b.Datum, b.Kunde, b.Projekt, b.Status,
        b.IstFestgeschrieben, b.SummeNetto, b.SummeBrutto, b.Zahlbetrag, bezahlt, b.Status == Belegstatus.Storniert ? 0 : Math.Max(0, b.Zahlbetrag - bezahlt));

    /// <summary>
    /// Every document is loaded newest first and filtered in memory. A null filter field matches
    /// everything. The trimmed search text is matched case-insensitively against number, customer
    /// and project, and empty or whitespace-only text matches all documents.
    /// </summary>
    public Task<IReadOnlyList<Belegzeile>> BelegeAsync(Belegfilter filter) => Lauf<IReadOnlyList<Belegzeile>>((c, t) =>
    {
        // Documents with no qualifying payment get 0 through GetValueOrDefault.
        var bezahlt = Bezahlt(c, t);
        var such = filter.Suchtext?.Trim();
        return Belege(c, t, "ORDER BY b.Datum DESC, b.Id DESC")
            .Where(b => (filter.Art is null || b.Art == filter.Art) && (filter.Status is null || b.Status == filter.Status)
                        && (filter.Jahr is null || b.Datum.Year == filter.Jahr)
                        && (string.IsNullOrEmpty(such) || new[] { b.Nummer, b.Kunde, b.Projekt }.Any(w => w?.Contains(such, StringComparison.CurrentCultureIgnoreCase) == true)))
            .Select(b => Zeile(b, bezahlt.GetValueOrDefault(b.Id))).ToList();
    });

    public Task<Beleg> BelegLadenAsync(int id) => Lauf((c, t) => Laden(c, t, id));

    private Beleg Anlegen(IDbConnection c, IDbTransaction t, Beleg b, string aktion)
    {
        // The status is forced to Entwurf, and Nummer and the archive columns are not inserted, so
        // every new row starts as an unnumbered draft whatever b carries.
        var id = c.ExecuteScalar<int>("""
            INSERT INTO beleg (Art, Datum, KundeId, Projekt, Status, IstAbo, BezugId, Zahlungsziel)
            VALUES (@Art, @Datum, @KundeId, @Projekt, @Status, @IstAbo, @BezugId, @Zahlungsziel) RETURNING Id
            """, b with { Status = Belegstatus.Entwurf }, t);
        PositionenSchreiben(c, t, id, b.Positionen);
        // The log text uses the customer name carried in b, not a fresh lookup.
        Protokollieren(c, t, "Beleg", id, aktion, $"{BelegPdf.Titel(b.Art)} für {b.Kunde}");
        // The document is reloaded so the caller gets the stored state with its new Id.
        return Laden(c, t, id);
    }

    private static void PositionenSchreiben(IDbConnection c, IDbTransaction t, int belegId, IReadOnlyList<Position> positionen)
    {
        // Positions are replaced as a whole. An empty list leaves the document without positions.
        c.Execute("DELETE FROM position WHERE BelegId = @belegId", new { belegId }, t);
        // Nr is the zero-based index within the list, which Belege's ORDER BY Nr uses to restore
        // the order.
        c.Execute("INSERT INTO position (BelegId, Nr, Bezeichnung, Menge, Einheit, Einzelpreis, Steuersatz) VALUES (@belegId, @nr, @Bezeichnung, @Menge, @Einheit, @Einzelpreis, @Steuersatz)",
            positionen.Select((p, nr) => new { belegId, nr, p.Bezeichnung, p.Menge, p.Einheit, p.Einzelpreis, p.Steuersatz }), t);
    }

    public Task<Beleg> NeuerBelegAsync(Belegart art, int? kundeId) => Lauf((c, t) =>
    {
        // No customer id, or an id without a row, gives an empty display name.
        var kunde = kundeId is null ? "" : c.QuerySingleOrDefault<Kunde>("SELECT * FROM kunde WHERE Id = @kundeId", new { kundeId }, t)?.Anzeigename ?? "";
        return Anlegen(c, t, new Beleg { Art = art, Datum = DateOnly.FromDateTime(DateTime.Today), KundeId = kundeId, Kunde = kunde }, "angelegt");
    });

    private static Beleg Entwurf(IDbConnection c, IDbTransaction t, int id)
    {
        var b = Laden(c, t, id);
        // This is the guard for every change: the state is read from the database, not from a
        // caller's copy.
        return b.IstFestgeschrieben ? throw new InvalidOperationException($"{BelegPdf.Titel(b.Art)} {b.Nummer} ist festgeschrieben und kann nicht mehr geändert werden.") : b;
    }

    public Task<Beleg> BelegSpeichernAsync(Beleg beleg) => Lauf((c, t) =>
    {
        // Only the stored row decides whether editing is allowed. Status is not part of the
        // UPDATE, so saving never changes it.
        Entwurf(c, t, beleg.Id);
        c.Execute("UPDATE beleg SET Art = @Art, Datum = @Datum, KundeId = @KundeId, Projekt = @Projekt, IstAbo = @IstAbo, Zahlungsziel = @Zahlungsziel WHERE Id = @Id", beleg, t);
        PositionenSchreiben(c, t, beleg.Id, beleg.Positionen);
        Protokollieren(c, t, "Beleg", beleg.Id, "gespeichert", $"{beleg.Positionen.Count} Positionen, netto {Euro(beleg.SummeNetto)}");
        return Laden(c, t, beleg.Id);
    });

    public Task BelegLoeschenAsync(int id) => Lauf((c, t) =>
    {
        var b = Entwurf(c, t, id);
        // Positions are deleted first because position.BelegId references beleg, and foreign keys
        // are enforced.
        c.Execute("DELETE FROM position WHERE BelegId = @id; DELETE FROM beleg WHERE Id = @id", new { id }, t);
        Protokollieren(c, t, "Beleg", id, "gelöscht", $"Entwurf {BelegPdf.Titel(b.Art)} für {b.Kunde}");
    });

    public Task<Beleg> DuplizierenAsync(int id) => Lauf((c, t) =>
    {
        var b = Laden(c, t, id);
        // Locked documents can be copied as well. Anlegen resets the copy to an unnumbered draft,
        // and BezugId is cleared so the copy has no link to its source.
        return Anlegen(c, t, b with { Datum = DateOnly.FromDateTime(DateTime.Today), BezugId = null }, $"dupliziert aus {b.Nummer ?? "Entwurf " + id}");
    });

    public Task<Beleg> NeuBearbeitenAsync(int id) => Lauf((c, t) =>
    {
        var b = Laden(c, t, id);
        // A draft is returned as it is and can simply be edited.
        if (!b.IstFestgeschrieben) return b;
        if (b.Status == Belegstatus.Storniert || b.Art == Belegart.Storno)
            throw new InvalidOperationException($"{BelegPdf.Titel(b.Art)} {b.Nummer} ist bereits storniert bzw. selbst ein Storno.");
        // Only invoices get a cancellation document. Other locked types are just marked Storniert
        // before the new draft is made.
        if (b.Art == Belegart.Rechnung)
        {
            // The cancellation copies the invoice with every quantity negated (3 becomes -3) and
            // is locked at once, so it gets its own ST number and archive files. A project P
            // becomes "Storno zu N (P)", and an empty project becomes just "Storno zu N".
            var storno = Anlegen(c, t, b with
            {
                Art = Belegart.Storno, BezugId = b.Id, IstAbo = false, Datum = DateOnly.FromDateTime(DateTime.Today),
                Projekt = $"Storno zu {b.Nummer}" + (b.Projekt is { Length: > 0 } p ? $" ({p})" : ""),
                Positionen = b.Positionen.Select(p => p with { Menge = -p.Menge }).ToList(),
            }, $"Storno zu {b.Nummer}");
            Festschreiben(c, t, storno.Id);
        }
        c.Execute("UPDATE beleg SET Status = @s WHERE Id = @id", new { s = Belegstatus.Storniert, id }, t);
        Protokollieren(c, t, "Beleg", id, "storniert", $"{b.Nummer} zur Neubearbeitung storniert");
        // The replacement draft points back to the cancelled original through BezugId.
        return Anlegen(c, t, b with { Datum = DateOnly.FromDateTime(DateTime.Today), BezugId = b.Id }, $"Neubearbeitung von {b.Nummer}");
    });

    public Task AngebotsstatusAsync(int id, Belegstatus status) => Lauf((c, t) =>
    {
        var b = Laden(c, t, id);
        // Only offers may be set, and only to Angenommen or Abgelehnt. Any other combination
        // throws before anything is written.
        if (b.Art != Belegart.Angebot || status is not (Belegstatus.Angenommen or Belegstatus.Abgelehnt))
            throw new InvalidOperationException("Angenommen oder abgelehnt werden können nur Angebote.");
        c.Execute("UPDATE beleg SET Status = @status WHERE Id = @id", new { status, id }, t);
        Protokollieren(c, t, "Beleg", id, "Angebotsstatus", $"{b.Nummer ?? "Entwurf"}: {status}");
    });

    public Task<Beleg> AboRechnungAsync(int kundeId) => Lauf((c, t) =>
    {
        // The template is the customer's newest subscription invoice by date, then by Id, whether
        // a draft or locked.
        var vorlage = Belege(c, t, "WHERE b.KundeId = @kundeId AND b.IstAbo = 1 AND b.Art = @art ORDER BY b.Datum DESC, b.Id DESC LIMIT 1",
            new { kundeId, art = Belegart.Rechnung }).FirstOrDefault();
        // QuerySingle throws when the customer does not exist, which rolls back the transaction.
        var kunde = c.QuerySingle<Kunde>("SELECT * FROM kunde WHERE Id = @kundeId", new { kundeId }, t);
        // Without a template, the new invoice has no project, no positions and a 14-day payment
        // term.
        return Anlegen(c, t, new Beleg
        {
            Art = Belegart.Rechnung, IstAbo = true, Datum = DateOnly.FromDateTime(DateTime.Today), KundeId = kundeId,
            Kunde = kunde.Anzeigename, Projekt = vorlage?.Projekt, Zahlungsziel = vorlage?.Zahlungsziel ?? 14, Positionen = vorlage?.Positionen ?? [],
        }, vorlage is null ? "Abo-Rechnung angelegt" : $"Abo-Rechnung nach {vorlage.Nummer ?? "Entwurf " + vorlage.Id}");
    });

    // ---- Festschreiben und Archiv ----

    private static readonly Dictionary<Belegart, string> Kuerzel = new()
    {
        [Belegart.Angebot] = "AN", [Belegart.Auftragsbestaetigung] = "AB", [Belegart.Lieferschein] = "LS",
        [Belegart.Rechnung] = "RE", [Belegart.Storno] = "ST",
    };

    /// <summary>
    /// Throws when Firma.json is missing. A file that deserializes to null yields a default Firma.
    /// </summary>
    private Firma FirmaLesen() => JsonSerializer.Deserialize<Firma>(File.ReadAllText(FirmaPfad)) ?? new Firma();

    private static Kunde? KundeLesen(IDbConnection c, IDbTransaction? t, int? id) =>
        id is null ? null : c.QuerySingleOrDefault<Kunde>("SELECT * FROM kunde WHERE Id = @id", new { id }, t);

    private Beleg Festschreiben(IDbConnection c, IDbTransaction t, int id)
    {
        // Entwurf rejects a document that is already locked, so a number is never assigned twice
        // through this path.
        var b = Entwurf(c, t, id);
        if (b.Positionen.Count == 0) throw new InvalidOperationException("Der Beleg hat keine Positionen.");
        if (b.KundeId is null) throw new InvalidOperationException("Der Beleg hat keinen Kunden.");
        // The sequence counts numbered documents of the same type whose stored date starts with
        // the document's year. With two numbered invoices in year Y, the next invoice gets
        // "RE-Y-0003". A type missing from Kuerzel throws KeyNotFoundException.
        var laufend = c.ExecuteScalar<int>("SELECT COUNT(*) FROM beleg WHERE Art = @Art AND Nummer IS NOT NULL AND substr(Datum, 1, 4) = @jahr",
            new { b.Art, jahr = b.Datum.Year.ToString("0000") }, t);
        b = b with { Nummer = $"{Kuerzel[b.Art]}-{b.Datum.Year}-{laufend + 1:0000}", Status = Belegstatus.Festgeschrieben };
        var kunde = KundeLesen(c, t, b.KundeId);
        var firma = FirmaLesen();
        // XML is produced only for invoices and cancellations and is passed to the PDF generator
        // as its last argument.
        var xml = b.Art is Belegart.Rechnung or Belegart.Storno ? XRechnung.Erzeugen(b, kunde, firma) : null;
        var pdf = BelegPdf.Erzeugen(b, kunde, firma, Briefkopf.Vollstaendig, xml);
        var name = Festschreibung.Dateiname(b.Nummer);
        string Ablegen(string datei, byte[] inhalt)
        {
            // FileMode.CreateNew throws when the file already exists, so an archived file is never
            // overwritten.
            using (var s = new FileStream(Path.Combine(_ordner, "Archiv", datei), FileMode.CreateNew)) s.Write(inhalt);
            // The hash is upper-case hex of exactly the bytes written, which ArchivPruefenAsync
            // compares as a string.
            return Convert.ToHexString(SHA256.HashData(inhalt));
        }
        var pdfHash = Ablegen(name + ".pdf", pdf);
        var xmlHash = xml is null ? null : Ablegen(name + ".xml", xml);
        // Number, status, file names and hashes are set in one UPDATE, so a row with PdfDatei
        // always has a Nummer.
        c.Execute("UPDATE beleg SET Nummer = @Nummer, Status = @Status, PdfDatei = @pdfDatei, PdfHash = @pdfHash, XmlDatei = @xmlDatei, XmlHash = @xmlHash WHERE Id = @Id",
            new { b.Nummer, b.Status, pdfDatei = name + ".pdf", pdfHash, xmlDatei = xml is null ? null : name + ".xml", xmlHash, b.Id }, t);
        Protokollieren(c, t, "Beleg", id, "festgeschrieben", $"{b.Nummer}, brutto {Euro(b.SummeBrutto)}, PDF SHA-256 {pdfHash}" + (xmlHash is null ? "" : $", XML SHA-256 {xmlHash}"));
        return Laden(c, t, id);
    }

    public Task<Beleg> FestschreibenAsync(int id) => Lauf((c, t) => Festschreiben(c, t, id));

    /// <summary>
    /// Returns the raw row including the archive columns. QuerySingle throws for an unknown id.
    /// </summary>
    private BelegSatz Satz(IDbConnection c, IDbTransaction? t, int id) =>
        c.QuerySingle<BelegSatz>(BelegSql + " WHERE b.Id = @id", new { id }, t);

    /// <summary>
    /// Returns the stored archive bytes rather than regenerating them, so a later change to
    /// Firma.json does not alter what is sent.
    /// </summary>
    public Task<Archivdateien> ArchivAsync(int id) => Lauf((c, t) =>
    {
        var s = Satz(c, t, id);
        if (s.PdfDatei is null) throw new InvalidOperationException("Der Beleg ist nicht festgeschrieben.");
        return new Archivdateien(File.ReadAllBytes(Path.Combine(_ordner, "Archiv", s.PdfDatei)),
            s.XmlDatei is null ? null : File.ReadAllBytes(Path.Combine(_ordner, "Archiv", s.XmlDatei)));
    });

    /// <summary>
    /// Renders the caller's unsaved copy without XML and writes nothing. The transaction only
    /// serves the customer read.
    /// </summary>
    public Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf) => Lauf((c, t) =>
        BelegPdf.Erzeugen(beleg, KundeLesen(c, t, beleg.KundeId), FirmaLesen(), briefkopf, null));

    public Task<Archivpruefung> ArchivPruefenAsync() => Lauf((c, t) =>
    {
        // Only locked documents have a PdfDatei, so drafts are not checked.
        var saetze = c.Query<BelegSatz>(BelegSql + " WHERE b.PdfDatei IS NOT NULL ORDER BY b.Id", transaction: t).ToList();
        var probleme = new List<string>();
        foreach (var s in saetze)
            foreach (var (datei, hash) in new[] { (s.PdfDatei, s.PdfHash), (s.XmlDatei, s.XmlHash) })
            {
                if (datei is null) continue;
                var pfad = Path.Combine(_ordner, "Archiv", datei);
                // A missing file and a changed file are reported separately; a document without
                // XML skips its second pair.
                if (!File.Exists(pfad)) probleme.Add($"{s.Nummer}: {datei} fehlt");
                else if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pfad))) != hash) probleme.Add($"{s.Nummer}: {datei} wurde verändert");
            }
        // The check itself is logged under entity "Archiv" with id 0.
        Protokollieren(c, t, "Archiv", 0, "geprüft", probleme.Count == 0 ? $"{saetze.Count} Belege in Ordnung" : string.Join("; ", probleme));
        return new Archivpruefung(probleme.Count == 0, saetze.Count, probleme);
    });

    /// <summary>
    /// The mail goes out before the database is updated, in a separate transaction. If sending
    /// fails, VersendetAm stays unchanged.
    /// </summary>
    public async Task SendenAsync(int belegId, string an, string betreff, string text)
    {
        var firma = FirmaLesen();
        if (string.IsNullOrWhiteSpace(firma.SmtpServer)) throw new InvalidOperationException("In Firma.json ist kein Mailserver (SmtpServer) eingetragen.");
        var beleg = await BelegLadenAsync(belegId);
        // Throws for an unlocked document, so nothing is sent for drafts.
        var dateien = await ArchivAsync(belegId);
        var nachricht = new MimeMessage { Subject = betreff };
        nachricht.From.Add(new MailboxAddress(firma.Name, firma.Email));
        nachricht.To.Add(MailboxAddress.Parse(an));
        var inhalt = new BodyBuilder { TextBody = text };
        // Nummer is set whenever ArchivAsync succeeded, because Festschreiben writes it together
        // with PdfDatei.
        var name = Festschreibung.Dateiname(beleg.Nummer!);
        inhalt.Attachments.Add(name + ".pdf", dateien.Pdf, new ContentType("application", "pdf"));
        if (dateien.Xml is not null) inhalt.Attachments.Add(name + ".xml", dateien.Xml, new ContentType("application", "xml"));
        nachricht.Body = inhalt.ToMessageBody();
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync(firma.SmtpServer, firma.SmtpPort, MailKit.Security.SecureSocketOptions.Auto);
            // Authentication happens only when a user name is configured.
            if (firma.SmtpBenutzer.Length > 0) await smtp.AuthenticateAsync(firma.SmtpBenutzer, firma.SmtpKennwort);
            await smtp.SendAsync(nachricht);
            await smtp.DisconnectAsync(true);
        }
        await Lauf((c, t) =>
        {
            // VersendetAm is updated on every send, but only Festgeschrieben moves to Versendet.
            // Other statuses, including Storniert, are kept.
            c.Execute("UPDATE beleg SET VersendetAm = @jetzt, Status = CASE WHEN Status = @f THEN @v ELSE Status END WHERE Id = @belegId",
                new { jetzt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), f = Belegstatus.Festgeschrieben, v = Belegstatus.Versendet, belegId }, t);
            Protokollieren(c, t, "Beleg", belegId, "versendet", $"{beleg.Nummer} per E-Mail an {an}");
        });
    }

    // ---- Zahlungen ----

    public Task<IReadOnlyList<Zahlung>> ZahlungenAsync(int belegId) => Lauf<IReadOnlyList<Zahlung>>((c, t) =>
        c.Query<Zahlung>("SELECT * FROM zahlung WHERE BelegId = @belegId ORDER BY Datum, Id", new { belegId }, t).ToList());

    public Task ZahlungErfassenAsync(int belegId, Zahlung zahlung) => Lauf((c, t) =>
    {
        var b = Laden(c, t, belegId);
        // Requires a locked document with a positive Zahlbetrag, which rules out cancellations
        // with negative totals.
        if (!b.IstFestgeschrieben || b.Zahlbetrag <= 0) throw new InvalidOperationException("Zahlungen gibt es nur zu festgeschriebenen Rechnungen.");
        var id = c.ExecuteScalar<long>("""
            INSERT INTO zahlung (BelegId, Datum, Betrag, Skonto, Art, FaelligAm, Bemerkung) VALUES (@belegId, @Datum, @Betrag, @Skonto, @Art, @FaelligAm, @Bemerkung) RETURNING Id
            """, new { belegId, zahlung.Datum, zahlung.Betrag, zahlung.Skonto, zahlung.Art, zahlung.FaelligAm, zahlung.Bemerkung }, t);
        // The log action depends on the payment type; any type other than Einbehalt and Abbuchung
        // is logged as a plain payment.
        var aktion = zahlung.Art switch { Zahlungsart.Einbehalt => "Einbehalt gebucht", Zahlungsart.Abbuchung => "ausgebucht (Forderung abgeschrieben)", _ => "Zahlung gebucht" };
        Protokollieren(c, t, "Zahlung", id, aktion, $"{b.Nummer}: {Euro(zahlung.Betrag)}" + (zahlung.Skonto != 0 ? $" + Skonto {Euro(zahlung.Skonto)}" : "")
            + (zahlung.FaelligAm is { } f ? $", fällig am {f:dd.MM.yyyy}" : "") + (zahlung.Bemerkung is { } m ? $" ({m})" : ""));
    });

    public Task ZahlungStornierenAsync(int zahlungId, string grund) => Lauf((c, t) =>
    {
        // QuerySingle throws for an unknown booking id.
        var z = c.QuerySingle<Zahlung>("SELECT * FROM zahlung WHERE Id = @zahlungId", new { zahlungId }, t);
        if (z.Storniert) throw new InvalidOperationException("Diese Buchung ist bereits storniert.");
        c.Execute("UPDATE zahlung SET Storniert = 1, StornoGrund = @grund WHERE Id = @zahlungId", new { grund, zahlungId }, t);
        // The counter-booking copies BelegId from the original, negates the amount and discount,
        // and is itself marked cancelled. Bezahlt still sums both rows, so 100 and -100 cancel to
        // 0 for the document. FaelligAm is not carried over.
        var id = c.ExecuteScalar<long>("""
            INSERT INTO zahlung (BelegId, Datum, Betrag, Skonto, Art, Bemerkung, Storniert, StornoGrund)
            SELECT BelegId, @Datum, @Betrag, @Skonto, @Art, @Bemerkung, 1, @grund FROM zahlung WHERE Id = @zahlungId RETURNING Id
            """, new { zahlungId, Datum = DateOnly.FromDateTime(DateTime.Today), Betrag = -z.Betrag, Skonto = -z.Skonto, z.Art,
            Bemerkung = $"Storno der Buchung vom {z.Datum:dd.MM.yyyy}", grund }, t);
        Protokollieren(c, t, "Zahlung", zahlungId, "storniert", $"Gegenbuchung {id} über {Euro(-z.Betrag)}: {grund}");
    });

    // ---- Stammdaten und Import ----

    private static string Tabelle<T>() => typeof(T).Name.ToLowerInvariant();

    /// <summary>
    /// Id is left out, so new rows get fresh ids. A type missing here makes ImportierenAsync throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<Type, string[]> Spalten = new()
    {
        [typeof(Kunde)] = ["Kundennummer", "Firmenname", "Vorname", "Nachname", "Strasse", "Plz", "Ort", "Land", "Email", "Telefon", "UstId"],
        [typeof(Artikel)] = ["Artikelnummer", "Bezeichnung", "Beschreibung", "Einheit", "Preis", "Steuersatz"],
        [typeof(Steuersatz)] = ["Bezeichnung", "Satz"],
    };

    /// <summary>
    /// The table name is the lower-cased type name, for example Kunde becomes kunde.
    /// </summary>
    public Task<IReadOnlyList<T>> ListeAsync<T>() where T : Entitaet => Lauf<IReadOnlyList<T>>((c, t) =>
        c.Query<T>($"SELECT * FROM {Tabelle<T>()} ORDER BY Id", transaction: t).ToList());

    public Task<(int Neu, int Aktualisiert)> ImportierenAsync<T>(IReadOnlyList<T> uebernahme, string quelle) where T : Entitaet => Lauf((c, t) =>
    {
        var spalten = Spalten[typeof(T)];
        var einfuegen = $"INSERT INTO {Tabelle<T>()} ({string.Join(", ", spalten)}) VALUES ({string.Join(", ", spalten.Select(s => "@" + s))})";
        var aendern = $"UPDATE {Tabelle<T>()} SET {string.Join(", ", spalten.Select(s => $"{s} = @{s}"))} WHERE Id = @Id";
        var neu = uebernahme.Where(e => e.Id == 0).ToList();
        var alt = uebernahme.Where(e => e.Id != 0).ToList();
        c.Execute(einfuegen, neu, t);
        c.Execute(aendern, alt, t);
        Protokollieren(c, t, typeof(T).Name, 0, "importiert", $"{quelle}: {neu.Count} neu, {alt.Count} aktualisiert");
        return (neu.Count, alt.Count);
    });

    /// <summary>Datumswerte als Text „yyyy-MM-dd“.</summary>
    private sealed class DatumHandler : SqlMapper.TypeHandler<DateOnly>
    {
        /// <summary>
        /// Only the first ten characters are parsed, so a stored timestamp such as a VersendetAm
        /// value would also read as its date. A shorter string throws.
        /// </summary>
        public override DateOnly Parse(object value) => DateOnly.ParseExact(((string)value)[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        public override void SetValue(IDbDataParameter parameter, DateOnly value) => parameter.Value = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Geldbeträge als Text, damit SQLite sie nicht rundet.</summary>
    private sealed class DezimalHandler : SqlMapper.TypeHandler<decimal>
    {
        public override decimal Parse(object value) => Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Both directions use the invariant culture, so 19.5m is stored as "19.5" in any locale
        /// and read back exactly.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, decimal value) => parameter.Value = value.ToString(CultureInfo.InvariantCulture);
    }
}
