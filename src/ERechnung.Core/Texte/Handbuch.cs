/*
 * Turns a well-formed XHTML help page into a flat list of block records for display. Lesen parses
 * the page as XML and starts at a direct body child, or at the root if there is none. Bloecke
 * walks elements recursively and maps headings, paragraphs, images, lists and tables to blocks.
 * Teile and Inline collect each block's text as runs whose style flags are inherited down nested
 * inline elements.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ERechnung.Core.Texte;

public abstract record Hilfeblock;
public sealed record Hilfeueberschrift(int Ebene, string Text, string? Id) : Hilfeblock;
public sealed record Hilfeabsatz(IReadOnlyList<Textstueck> Teile, bool Hinweis) : Hilfeblock;
/// <summary>
/// Ebene is the nesting depth starting at 0. Nummer is set only for items of an ol and counts from
/// 1 within that one list.
/// </summary>
public sealed record Hilfepunkt(IReadOnlyList<Textstueck> Teile, int? Nummer, int Ebene);
public sealed record Hilfeliste(IReadOnlyList<Hilfepunkt> Punkte) : Hilfeblock;
public sealed record Hilfezelle(IReadOnlyList<Textstueck> Teile, bool Kopf);
public sealed record Hilfetabelle(IReadOnlyList<IReadOnlyList<Hilfezelle>> Zeilen) : Hilfeblock;
public sealed record Hilfebild(string Quelle, string Text) : Hilfeblock;
/// <summary>
/// Each flag is switched on by an enclosing element and stays on for everything nested inside it.
/// </summary>
public sealed record Textstueck(string Text, bool Code = false, bool Kursiv = false, bool Fett = false, string? Verweis = null);

/// <summary>Liest das Handbuch (wohlgeformtes HTML) in Blöcke.</summary>
public static partial class Handbuch
{
    public static IReadOnlyList<Hilfeblock> Lesen(string text)
    {
        // XDocument.Parse throws on markup that is not well-formed XML, such as unclosed tags.
        var wurzel = XDocument.Parse(text).Root!;
        var body = wurzel.Elements().FirstOrDefault(e => e.Name.LocalName == "body") ?? wurzel;
        var bloecke = new List<Hilfeblock>();
        Bloecke(body, bloecke);
        return bloecke;
    }

    private static void Bloecke(XElement eltern, List<Hilfeblock> bloecke)
    {
        foreach (var e in eltern.Elements())
        {
            switch (e.Name.LocalName)
            {
                case "h1" or "h2" or "h3" or "h4":
                    // The level is the digit in the tag name, so "h3" gives '3' - '0' = 3.
                    // Whitespace runs in the heading collapse to single spaces.
                    bloecke.Add(new Hilfeueberschrift(e.Name.LocalName[1] - '0', Leer().Replace(e.Value, " ").Trim(), (string?)e.Attribute("id")));
                    break;
                // A paragraph that holds only one img and no text is unwrapped, so the image
                // becomes its own Hilfebild instead of an empty paragraph. This case must precede
                // the plain "p" case.
                case "p" when e.Elements().Count() == 1 && e.Elements().Single().Name.LocalName == "img" && e.Value.Trim().Length == 0:
                    Bloecke(e, bloecke);
                    break;
                case "p":
                    // Any class attribute containing the substring "hinweis" marks the paragraph
                    // as a note.
                    bloecke.Add(new Hilfeabsatz(Teile(e), ((string?)e.Attribute("class"))?.Contains("hinweis") == true));
                    break;
                case "img":
                    bloecke.Add(new Hilfebild((string?)e.Attribute("src") ?? "", (string?)e.Attribute("alt") ?? ""));
                    break;
                case "ul" or "ol":
                    var punkte = new List<Hilfepunkt>();
                    Liste(e, 0, punkte);
                    bloecke.Add(new Hilfeliste(punkte));
                    break;
                case "table":
                    // Every tr descendant is collected, including rows inside thead or tbody. Each
                    // th cell is flagged as a header.
                    bloecke.Add(new Hilfetabelle(e.Descendants().Where(d => d.Name.LocalName == "tr").Select(tr => (IReadOnlyList<Hilfezelle>)tr.Elements()
                        .Where(z => z.Name.LocalName is "td" or "th").Select(z => new Hilfezelle(Teile(z), z.Name.LocalName == "th")).ToList()).ToList()));
                    break;
                default:
                    // Wrapper elements are descended into. Text lying directly in them is dropped,
                    // because only child elements are visited.
                    Bloecke(e, bloecke);
                    break;
            }
        }
    }

    /// <summary>
    /// Nested lists are flattened depth-first. Each sub-list comes right after its parent item with
    /// ebene + 1, and the numbering restarts for every list.
    /// </summary>
    private static void Liste(XElement liste, int ebene, List<Hilfepunkt> punkte)
    {
        var nummer = 0;
        foreach (var li in liste.Elements().Where(e => e.Name.LocalName == "li"))
        {
            nummer++;
            // mitListen: false keeps nested list text out of the item's own text, because that
            // text is emitted as separate items.
            punkte.Add(new Hilfepunkt(Teile(li, mitListen: false), liste.Name.LocalName == "ol" ? nummer : null, ebene));
            foreach (var unter in li.Elements().Where(e => e.Name.LocalName is "ul" or "ol")) Liste(unter, ebene + 1, punkte);
        }
    }

    private static List<Textstueck> Teile(XElement e, bool mitListen = true)
    {
        var teile = new List<Textstueck>();
        Inline(e, new Textstueck(""), teile, mitListen);
        if (teile.Count > 0)
        {
            // Only the outer edges are trimmed. If the first run is whitespace only, it becomes
            // empty and is removed, but a leading space on the next run stays.
            teile[0] = teile[0] with { Text = teile[0].Text.TrimStart() };
            teile[^1] = teile[^1] with { Text = teile[^1].Text.TrimEnd() };
        }
        teile.RemoveAll(t => t.Text.Length == 0);
        return teile;
    }

    private static void Inline(XElement e, Textstueck stil, List<Textstueck> teile, bool mitListen)
    {
        foreach (var knoten in e.Nodes())
        {
            // Whitespace inside text nodes collapses to single spaces, while spaces between runs
            // are kept.
            if (knoten is XText t) teile.Add(stil with { Text = Leer().Replace(t.Value, " ") });
            else if (knoten is XElement k && (mitListen || k.Name.LocalName is not ("ul" or "ol")))
                Inline(k, k.Name.LocalName switch
                {
                    "code" => stil with { Code = true },
                    "em" or "i" => stil with { Kursiv = true },
                    "strong" or "b" => stil with { Fett = true },
                    "a" => stil with { Verweis = (string?)k.Attribute("href") },
                    _ => stil,
                }, teile, mitListen);
        }
    }

    /// <summary>
    /// Matches any run of whitespace, including line breaks, for collapsing.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Leer();
}
