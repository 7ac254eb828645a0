/*
 * Immutable domain records for customers, articles, tax rates, documents, payments, log entries
 * and company data, all set through init-only properties. Beleg stores no totals: it derives every
 * sum from its Positionen on each access. Amounts are decimals rounded to cents away from zero,
 * first per line and then per tax-rate group.
 */
namespace ERechnung.Core.Model;

public enum Belegart { Angebot, Auftragsbestaetigung, Lieferschein, Rechnung, Storno }

public enum Belegstatus { Entwurf, Festgeschrieben, Versendet, Angenommen, Abgelehnt, Storniert }

public enum Zahlungsart { Zahlung, Einbehalt, Abbuchung }

public enum Kontenrahmen { SKR03, SKR04 }

/// <summary>Stammdatensatz mit Datenbank-Id (0 = neu).</summary>
public abstract record Entitaet
{
    public int Id { get; init; }
}

public sealed record Kunde : Entitaet
{
    public string? Kundennummer { get; init; }
    public string? Firmenname { get; init; }
    public string? Vorname { get; init; }
    public string? Nachname { get; init; }
    public string? Strasse { get; init; }
    public string? Plz { get; init; }
    public string? Ort { get; init; }
    public string? Land { get; init; }
    public string? Email { get; init; }
    public string? Telefon { get; init; }
    public string? UstId { get; init; }
    /// <summary>
    /// A non-empty Firmenname always wins. Otherwise first and last name are joined with a space
    /// and trimmed, so one missing part leaves no stray space and two missing parts give an empty
    /// string.
    /// </summary>
    public string Anzeigename => Firmenname is { Length: > 0 } f ? f : $"{Vorname} {Nachname}".Trim();
    public override string ToString() => Anzeigename;
}

public sealed record Artikel : Entitaet
{
    public string? Artikelnummer { get; init; }
    public string Bezeichnung { get; init; } = "";
    public string? Beschreibung { get; init; }
    public string Einheit { get; init; } = "Stück";
    public decimal Preis { get; init; }
    /// <summary>
    /// New articles default to the unit Stück and a rate of 19, given in percent as Beleg's
    /// division by 100 expects.
    /// </summary>
    public decimal Steuersatz { get; init; } = 19m;
    public override string ToString() => Bezeichnung;
}

public sealed record Steuersatz : Entitaet
{
    public string Bezeichnung { get; init; } = "";
    public decimal Satz { get; init; }
}

public sealed record Position(string Bezeichnung, decimal Menge, string Einheit, decimal Einzelpreis, decimal Steuersatz)
{
    /// <summary>
    /// Rounds the line total to cents away from zero: 3 × 0.335 = 1.005 becomes 1.01, where
    /// banker's rounding would give 1.00.
    /// </summary>
    public decimal Netto => Math.Round(Menge * Einzelpreis, 2, MidpointRounding.AwayFromZero);
}

public sealed record Steuerbetrag(decimal Satz, decimal Netto, decimal Steuer);

public sealed record Beleg
{
    public int Id { get; init; }
    public Belegart Art { get; init; }
    public string? Nummer { get; init; }
    public DateOnly Datum { get; init; }
    public int? KundeId { get; init; }
    public string Kunde { get; init; } = "";
    public string? Projekt { get; init; }
    public Belegstatus Status { get; init; }
    public bool IstAbo { get; init; }
    /// <summary>Beim Storno: der stornierte Beleg.</summary>
    public int? BezugId { get; init; }
    public int Zahlungsziel { get; init; } = 14;
    public DateTime? VersendetAm { get; init; }
    public IReadOnlyList<Position> Positionen { get; init; } = [];

    /// <summary>
    /// A document counts as finalised as soon as it has a number, whatever its Status says.
    /// </summary>
    public bool IstFestgeschrieben => Nummer is not null;
    public decimal SummeNetto => Positionen.Sum(p => p.Netto);
    /// <summary>
    /// Groups lines by rate in ascending order and rounds tax once per group, not per line: lines
    /// of 10.00 and 0.05 at 19 give a base of 10.05 and a tax of 1.9095, rounded to 1.91.
    /// </summary>
    public IReadOnlyList<Steuerbetrag> Steuern => Positionen.GroupBy(p => p.Steuersatz).OrderBy(g => g.Key)
        .Select(g => new Steuerbetrag(g.Key, g.Sum(p => p.Netto), Math.Round(g.Sum(p => p.Netto) * g.Key / 100m, 2, MidpointRounding.AwayFromZero))).ToList();
    /// <summary>
    /// Gross is net plus the already rounded per-rate taxes, so it matches the sum of the tax lines
    /// shown.
    /// </summary>
    public decimal SummeBrutto => SummeNetto + Steuern.Sum(s => s.Steuer);
    /// <summary>Was der Kunde schuldet: nur Rechnungen und Stornos.</summary>
    public decimal Zahlbetrag => Art is Belegart.Rechnung or Belegart.Storno ? SummeBrutto : 0m;
}

public sealed record Zahlung
{
    public int Id { get; init; }
    public DateOnly Datum { get; init; }
    public decimal Betrag { get; init; }
    public decimal Skonto { get; init; }
    public Zahlungsart Art { get; init; }
    public DateOnly? FaelligAm { get; init; }
    public string? Bemerkung { get; init; }
    public bool Storniert { get; init; }
    /// <summary>Zahlung und Abbuchung mindern den offenen Betrag, ein Einbehalt nicht.</summary>
    public bool MindertOffen => Art != Zahlungsart.Einbehalt;
}

public sealed record Protokolleintrag(long Id, DateTime Zeitpunkt, string Benutzer, string Entitaet, long EntitaetId, string Aktion, string Details);

/// <summary>Firmenstammdaten aus Firma.json.</summary>
public sealed record Firma
{
    public string Name { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Land { get; init; } = "DE";
    public string UstId { get; init; } = "";
    public string Steuernummer { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";
    public string Bank { get; init; } = "";
    public string Iban { get; init; } = "";
    public string Bic { get; init; } = "";
    public string SmtpServer { get; init; } = "";
    public int SmtpPort { get; init; } = 587;
    public string SmtpBenutzer { get; init; } = "";
    public string SmtpKennwort { get; init; } = "";
    public int? DatevBeraternummer { get; init; }
    public int? DatevMandantennummer { get; init; }
    /// <summary>
    /// Without stored values, the fiscal year starts in month 1, account numbers have length 4, and
    /// Kontenrahmen is SKR03 as the first enum member.
    /// </summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
    public int Sachkontenlaenge { get; init; } = 4;
    public Kontenrahmen Kontenrahmen { get; init; }
}
