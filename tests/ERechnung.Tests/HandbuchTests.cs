/*
 * Checks Handbuch.Lesen, which turns HTML into a flat list of help blocks: headings, paragraphs of
 * styled text pieces, lists, tables and images. The first test reads the manual copied next to the
 * test binaries, and the second reads a small page that uses every element it handles.
 */
using ERechnung.Core.Texte;

namespace ERechnung.Tests;

public class HandbuchTests
{
    [Fact]
    public void MitgeliefertesHandbuchHatDieAbschnitteDesProgramms()
    {
        var bloecke = Handbuch.Lesen(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Handbuch.html")));
        // Maps heading ids to their levels, so chapter structure can be checked by id.
        var ids = bloecke.OfType<Hilfeueberschrift>().ToDictionary(u => u.Id!, u => u.Ebene);
        foreach (var id in new[] { "erste-schritte", "belege", "export", "gobd" }) Assert.Equal(2, ids[id]);
        Assert.Equal(3, ids["beleg-bearbeiten"]);
        // The manual must contain at least one note paragraph and one table.
        Assert.Contains(bloecke, b => b is Hilfeabsatz { Hinweis: true });
        Assert.Contains(bloecke, b => b is Hilfetabelle);
    }

    [Fact]
    public void LiestAlleBlockartenUndTextstile()
    {
        var bloecke = Handbuch.Lesen("""
            <html><body>
            <h1 id="a">Titel</h1><h3>Ohne   Kennung</h3>
            <p>Mit <code>F1</code>, <strong>fett <em>und kursiv</em></strong> und <a href="#a">Link</a>.</p>
            <p class="hinweis">Achtung</p>
            <ul><li>Eins<ul><li>Unter</li></ul></li><li>Zwei</li></ul>
            <ol><li>Erst</li><li>Dann</li></ol>
            <table><tr><th>Kopf</th><th>B</th></tr><tr><td>Zelle</td></tr></table>
            <p><img src="bild.png" alt="Ein Bild"/></p>
            </body></html>
            """);
        Assert.Equal(new Hilfeueberschrift(1, "Titel", "a"), bloecke[0]);
        // Runs of whitespace collapse to one space, and a heading without an id gets null.
        Assert.Equal(new Hilfeueberschrift(3, "Ohne Kennung", null), bloecke[1]);
        var absatz = Assert.IsType<Hilfeabsatz>(bloecke[2]);
        Assert.False(absatz.Hinweis);
        // Nested strong and em combine, so "und kursiv" is both bold and italic, and a link keeps
        // its href in Verweis.
        Assert.Equal([new("Mit "), new("F1", Code: true), new(", "), new("fett ", Fett: true), new("und kursiv", Kursiv: true, Fett: true), new(" und "), new("Link", Verweis: "#a"), new Textstueck(".")],
            absatz.Teile);
        Assert.True(Assert.IsType<Hilfeabsatz>(bloecke[3]).Hinweis);
        // The nested list flattens into one list in which inner points have Ebene 1, and unordered
        // points have no Nummer.
        Assert.Equal([(null, 0, "Eins"), (null, 1, "Unter"), (null, 0, "Zwei")], Assert.IsType<Hilfeliste>(bloecke[4]).Punkte.Select(p => (p.Nummer, p.Ebene, p.Teile.Single().Text)));
        // Ordered points are numbered from 1.
        Assert.Equal([1, 2], Assert.IsType<Hilfeliste>(bloecke[5]).Punkte.Select(p => p.Nummer));
        var tabelle = Assert.IsType<Hilfetabelle>(bloecke[6]);
        // th cells are Kopf, and rows may differ in length.
        Assert.Equal([[true, true], [false]], tabelle.Zeilen.Select(z => z.Select(c => c.Kopf)));
        // A paragraph holding only an image becomes a Hilfebild block instead of a paragraph.
        Assert.Equal(new Hilfebild("bild.png", "Ein Bild"), bloecke[7]);
        // Whitespace between elements produces no blocks.
        Assert.Equal(8, bloecke.Count);
    }
}
