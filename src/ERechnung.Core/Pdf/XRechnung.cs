/*
 * Builds the invoice as Cross Industry Invoice XML with LINQ to XML and returns it as indented
 * UTF-8 bytes without a byte-order mark. Erzeugen first flips the quantities of a cancellation. It
 * then assembles seller, buyer, line items, a per-rate tax breakdown, payment means and header
 * totals, all from the Beleg's derived sums, so the figures match the PDF of the same document.
 * Einheitencode turns free-text units into unit codes.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ERechnung.Core.Model;

namespace ERechnung.Export.Pdf;

/// <summary>E-Rechnung nach EN 16931 (UN/CEFACT CII, XRechnung 3.0).</summary>
public static class XRechnung
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    public static byte[] Erzeugen(Beleg b, Kunde? k, Firma f)
    {
        // Eine Storno-Rechnung (381) trägt positive Beträge.
        if (b.Art == Belegart.Storno) b = b with { Positionen = b.Positionen.Select(p => p with { Menge = -p.Menge }).ToList() };
        // Amounts use the invariant culture with a point and exactly two decimals: 1234.5 gives
        // 1234.50.
        static string Betrag(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
        static XElement Datum(XName name, DateOnly d) =>
            new(name, new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), d.ToString("yyyyMMdd")));
        // An empty country falls back to DE. Missing customer fields reach this helper as empty
        // strings.
        static XElement Anschrift(string plz, string strasse, string ort, string land) => new(Ram + "PostalTradeAddress",
            new XElement(Ram + "PostcodeCode", plz), new XElement(Ram + "LineOne", strasse),
            new XElement(Ram + "CityName", ort), new XElement(Ram + "CountryID", string.IsNullOrEmpty(land) ? "DE" : land));
        // Elements passed in vorne go before TypeCode, which is how the header breakdown puts
        // CalculatedAmount first.
        static XElement Steuer(string kategorie, decimal satz, params XElement[] vorne) => new(Ram + "ApplicableTradeTax",
            vorne, new XElement(Ram + "TypeCode", "VAT"), new XElement(Ram + "CategoryCode", kategorie),
            new XElement(Ram + "RateApplicablePercent", Betrag(satz)));
        // Rate 0 yields category Z and any other rate S; no other category is produced.
        static string Kategorie(decimal satz) => satz == 0 ? "Z" : "S";

        var verkaeufer = new XElement(Ram + "SellerTradeParty", new XElement(Ram + "Name", f.Name),
            new XElement(Ram + "DefinedTradeContact", new XElement(Ram + "PersonName", f.Name),
                new XElement(Ram + "TelephoneUniversalCommunication", new XElement(Ram + "CompleteNumber", f.Telefon)),
                new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", f.Email))),
            Anschrift(f.Plz, f.Strasse, f.Ort, f.Land),
            new XElement(Ram + "URIUniversalCommunication", new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), f.Email)));
        // Registrations are added only for non-empty identifiers, the VAT ID before the tax
        // number.
        if (f.UstId.Length > 0) verkaeufer.Add(new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), f.UstId)));
        if (f.Steuernummer.Length > 0) verkaeufer.Add(new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "FC"), f.Steuernummer)));
        // Without a customer record, the free-text name is used and every address part is empty.
        var kaeufer = new XElement(Ram + "BuyerTradeParty", new XElement(Ram + "Name", k?.Anzeigename ?? b.Kunde),
            Anschrift(k?.Plz ?? "", k?.Strasse ?? "", k?.Ort ?? "", k?.Land ?? ""));
        if (k?.Email is { Length: > 0 } mail) kaeufer.Add(new XElement(Ram + "URIUniversalCommunication", new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), mail)));
        if (k?.UstId is { Length: > 0 } ust) kaeufer.Add(new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), ust)));

        // LineID counts from 1 in list order. Unit prices keep two to four decimals (12.5 gives
        // 12.50, 0.125 gives 0.125), and quantities drop trailing zeros (2 gives 2).
        var positionen = b.Positionen.Select((p, i) => new XElement(Ram + "IncludedSupplyChainTradeLineItem",
            new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", i + 1)),
            new XElement(Ram + "SpecifiedTradeProduct", new XElement(Ram + "Name", p.Bezeichnung)),
            new XElement(Ram + "SpecifiedLineTradeAgreement", new XElement(Ram + "NetPriceProductTradePrice", new XElement(Ram + "ChargeAmount", p.Einzelpreis.ToString("0.00##", CultureInfo.InvariantCulture)))),
            new XElement(Ram + "SpecifiedLineTradeDelivery", new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", Einheitencode(p.Einheit)), p.Menge.ToString("0.####", CultureInfo.InvariantCulture))),
            new XElement(Ram + "SpecifiedLineTradeSettlement", Steuer(Kategorie(p.Steuersatz), p.Steuersatz),
                new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", new XElement(Ram + "LineTotalAmount", Betrag(p.Netto))))));

        var steuern = b.Steuern.Select(s => Steuer(Kategorie(s.Satz), s.Satz,
            new XElement(Ram + "CalculatedAmount", Betrag(s.Steuer)))).ToList();
        // Places BasisAmount directly after TypeCode, giving CalculatedAmount, TypeCode,
        // BasisAmount, CategoryCode, RateApplicablePercent. Zip pairs groups and elements
        // correctly because Steuern is recomputed in the same ascending rate order on every
        // access.
        foreach (var (s, e) in b.Steuern.Zip(steuern)) e.Element(Ram + "TypeCode")!.AddAfterSelf(new XElement(Ram + "BasisAmount", Betrag(s.Netto)));

        // Spaces are stripped from the IBAN, so grouped input becomes one continuous string.
        var zahlung = new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans", new XElement(Ram + "TypeCode", "58"),
            new XElement(Ram + "PayeePartyCreditorFinancialAccount", new XElement(Ram + "IBANID", f.Iban.Replace(" ", ""))));
        // A document without a number gets the ID Entwurf, and a missing Kundennummer gives the
        // literal buyer reference n/a. The delivery date is the invoice date, and the due date is
        // Datum plus Zahlungsziel. The tax total is Brutto minus Netto, which equals the sum of
        // the per-rate rounded taxes, so header and breakdown agree.
        var doc = new XDocument(new XElement(Rsm + "CrossIndustryInvoice",
            new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram), new XAttribute(XNamespace.Xmlns + "udt", Udt),
            new XElement(Rsm + "ExchangedDocumentContext",
                new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter", new XElement(Ram + "ID", "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0")),
                new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"))),
            new XElement(Rsm + "ExchangedDocument", new XElement(Ram + "ID", b.Nummer ?? "Entwurf"),
                new XElement(Ram + "TypeCode", b.Art == Belegart.Storno ? "381" : "380"), Datum(Ram + "IssueDateTime", b.Datum)),
            new XElement(Rsm + "SupplyChainTradeTransaction", positionen,
                new XElement(Ram + "ApplicableHeaderTradeAgreement", new XElement(Ram + "BuyerReference", k?.Kundennummer is { Length: > 0 } kn ? kn : "n/a"), verkaeufer, kaeufer),
                new XElement(Ram + "ApplicableHeaderTradeDelivery", new XElement(Ram + "ActualDeliverySupplyChainEvent", Datum(Ram + "OccurrenceDateTime", b.Datum))),
                new XElement(Ram + "ApplicableHeaderTradeSettlement", new XElement(Ram + "InvoiceCurrencyCode", "EUR"), zahlung, steuern,
                    new XElement(Ram + "SpecifiedTradePaymentTerms", new XElement(Ram + "Description", $"Zahlbar ohne Abzug innerhalb von {b.Zahlungsziel} Tagen."),
                        Datum(Ram + "DueDateDateTime", b.Datum.AddDays(b.Zahlungsziel))),
                    new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                        new XElement(Ram + "LineTotalAmount", Betrag(b.SummeNetto)),
                        new XElement(Ram + "TaxBasisTotalAmount", Betrag(b.SummeNetto)),
                        new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", "EUR"), Betrag(b.SummeBrutto - b.SummeNetto)),
                        new XElement(Ram + "GrandTotalAmount", Betrag(b.SummeBrutto)),
                        new XElement(Ram + "DuePayableAmount", Betrag(b.SummeBrutto)))))));
        using var ziel = new MemoryStream();
        // The writer is disposed in its own block before ToArray, so all buffered output reaches
        // the stream first.
        using (var w = System.Xml.XmlWriter.Create(ziel, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            doc.Save(w);
        return ziel.ToArray();
    }

    /// <summary>UN/ECE-Rec.-20-Code der Einheit (C62 = Stück).</summary>
    private static string Einheitencode(string einheit) => einheit.Trim().ToLowerInvariant() switch
    {
        "std" or "std." or "stunde" or "stunden" or "h" => "HUR",
        "tag" or "tage" => "DAY",
        "monat" or "monate" => "MON",
        "kg" => "KGM",
        "m" => "MTR",
        "m²" or "qm" => "MTK",
        "l" or "liter" => "LTR",
        "pauschal" or "psch" or "pauschale" => "LS",
        _ => "C62",
    };
}
