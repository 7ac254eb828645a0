/*
 * Reads the manual file, turns its parsed blocks into a read-only FlowDocument shown in the
 * RichTextBox, and records every heading that has an id as a jump target. Headings of level 2 and
 * 3 also fill the table-of-contents list. Jumps from that list, from "#" links and from the static
 * Zeigen all go through Springen, which syncs the list selection and scrolls the block near the
 * top. Search builds a per-paragraph text index for each new term, maps string offsets back to
 * TextPointers, and steps through the hits with wrap-around, highlighting one at a time. A static
 * field holds the single window instance, which is reused while open and cleared on Closed.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Texte;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Das Hilfefenster. Es zeigt das Handbuch aus dem Programmordner mit Inhaltsverzeichnis und Suche.
/// </summary>
public partial class HilfeFenster : FluentWindow
{
    /// <summary>
    /// Shared static brushes for links, code and header-cell backgrounds, borders, note paragraphs
    /// and the search highlight; they are created once per process, not per window.
    /// </summary>
    private static readonly Brush Akzent = new SolidColorBrush(Color.FromRgb(0x0A, 0x5E, 0xC2));
    private static readonly Brush Flaeche = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80));
    private static readonly Brush Rand = new SolidColorBrush(Color.FromArgb(0x55, 0x80, 0x80, 0x80));
    private static readonly Brush Hinweisflaeche = new SolidColorBrush(Color.FromArgb(0x30, 0xF5, 0x9E, 0x0B));
    private static readonly Brush Hinweisrand = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly Brush Markierung = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x3D));

    /// <summary>Immer höchstens ein Hilfefenster. Ein zweiter Druck auf F1 holt das offene nach vorne statt ein zweites aufzumachen.</summary>
    private static HilfeFenster? _offen;

    /// <summary>
    /// Folder of the manual file; image sources and relative link targets are resolved against it.
    /// </summary>
    private readonly string _ordner;
    /// <summary>
    /// Heading id to rendered block, compared case-insensitively; TryAdd keeps the first block when
    /// an id appears twice.
    /// </summary>
    private readonly Dictionary<string, Block> _marken = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Search index: each paragraph with its concatenated text and its runs, each run paired with
    /// its start offset in that text. Only Suchen fills it.
    /// </summary>
    private readonly List<(Paragraph Absatz, string Text, List<(Run Lauf, int Anfang)> Laeufe)> _absaetze = new();
    /// <summary>
    /// Hits as pointer pairs for the term in _gesucht; _aktuell is the shown hit, -1 before the
    /// first step.
    /// </summary>
    private List<(TextPointer Anfang, TextPointer Ende)> _treffer = new();
    private string _gesucht = "";
    private int _aktuell = -1;
    /// <summary>
    /// Last section jumped to; BrowserKlick hands it on, so before any jump it holds this default.
    /// </summary>
    private string _abschnitt = "erste-schritte";

    /// <summary>
    /// Zeigt die Hilfe an der Stelle <paramref name="abschnitt"/>. Ist schon ein Hilfefenster offen, springt es dorthin.
    /// </summary>
    public static void Zeigen(string abschnitt, Window? besitzer = null)
    {
        // The first call creates and shows the window, and later calls only bring the open one
        // forward.
        if (_offen is null)
        {
            _offen = new HilfeFenster();
            // Als Besitzer nur, wenn er noch zu sehen ist.
            if (besitzer is not null && besitzer.IsVisible)
            {
                _offen.Owner = besitzer;
            }
            _offen.Show();
        }
        else
        {
            // Activate alone leaves a minimized window minimized, so the window is restored first.
            if (_offen.WindowState == WindowState.Minimized) { _offen.WindowState = WindowState.Normal; }
            _offen.Activate();
        }
        // Das Springen erst, wenn das Fenster geladen ist – der Anker-Sprung arbeitet an der
        // tatsächlichen Lage des Abschnitts.
        _offen.Dispatcher.BeginInvoke(new Action(() => _offen?.Springen(abschnitt)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private HilfeFenster()
    {
        InitializeComponent();
        // Hilfe.Handbuch is used as a file path here; the null-forgiving operator relies on it
        // having a directory part.
        _ordner = Path.GetDirectoryName(Hilfe.Handbuch)!;
        // Runs before Show, so _marken is complete by the time the queued jump from Zeigen
        // executes. A read failure throws out of the constructor and leaves _offen null.
        Laden();
        // Beim Schließen räumt Closed den Verweis auf das offene Fenster auf.
        Closed += (_, _) => _offen = null;
    }

    // ───────────────────────────── Laden und Aufbau ─────────────────────────────

    /// <summary>
    /// Stellt das Handbuch dar und baut aus den Überschriften mit Kennung die Sprungmarken
    /// und das Inhaltsverzeichnis.
    /// </summary>
    private void Laden()
    {
        var dokument = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(0),
            LineHeight = 21,
            TextAlignment = TextAlignment.Left,
        };

        // Reads the whole manual synchronously; Handbuch.Lesen turns the text into the typed
        // blocks handled by Erzeugen.
        var blöcke = Handbuch.Lesen(File.ReadAllText(Hilfe.Handbuch));
        var inhalt = new List<Inhaltseintrag>();
        foreach (var block in blöcke)
        {
            // Unknown block kinds and images that yield nothing come back null and are left out;
            // headings always produce a block.
            var darstellung = Erzeugen(block);
            if (darstellung is null)
            {
                continue;
            }
            dokument.Blocks.Add(darstellung);

            // Überschriften mit Kennung werden Sprungmarken.
            if (block is Hilfeueberschrift ueberschrift)
            {
                // Only headings with a non-empty id become jump targets. Levels 1 and 4+ can be
                // jumped to but get no list entry; a level-3 entry is indented 16 units under its
                // level-2 parent.
                if (ueberschrift.Id is { Length: > 0 })
                {
                    _marken.TryAdd(ueberschrift.Id, darstellung);
                    if (ueberschrift.Ebene is 2 or 3)
                    {
                        inhalt.Add(new Inhaltseintrag(ueberschrift.Text, ueberschrift.Id,
                            new Thickness(ueberschrift.Ebene == 3 ? 16 : 0, 2, 0, 2)));
                    }
                }
            }
        }

        // ItemsSource is a List of Inhaltseintrag, which Springen relies on when it casts it back
        // to look up the entry for an id.
        Anzeige.Document = dokument;
        Inhalt.ItemsSource = inhalt;
    }

    /// <summary>
    /// Maps each parsed block kind to a FlowDocument block and returns null for kinds it does not
    /// know.
    /// </summary>
    private Block? Erzeugen(Hilfeblock block)
    {
        switch (block)
        {
            case Hilfeueberschrift u:
                // Font size by level is 1→26, 2→21, 3→17, else 15. Levels up to 2 are SemiBold,
                // deeper ones Bold, and only level 2 gets the extra top margin and a bottom rule.
                // The text is one plain Run, so headings carry no inline styling.
                return new Paragraph(new Run(u.Text))
                {
                    FontSize = u.Ebene switch { 1 => 26, 2 => 21, 3 => 17, _ => 15 },
                    FontWeight = u.Ebene <= 2 ? FontWeights.SemiBold : FontWeights.Bold,
                    Margin = new Thickness(0, u.Ebene == 1 ? 0 : u.Ebene == 2 ? 26 : 16, 0, 6),
                    BorderBrush = u.Ebene == 2 ? Rand : null,
                    BorderThickness = u.Ebene == 2 ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                    Padding = new Thickness(0, 0, 0, u.Ebene == 2 ? 4 : 0),
                };

            case Hilfeabsatz a:
                var absatz = Absatz(a.Teile);
                absatz.Margin = new Thickness(0, 4, 0, 8);
                // Notes get a tinted background and a 4-unit left bar, with padding so the text
                // clears the bar.
                if (a.Hinweis)
                {
                    absatz.Background = Hinweisflaeche;
                    absatz.BorderBrush = Hinweisrand;
                    absatz.BorderThickness = new Thickness(4, 0, 0, 0);
                    absatz.Padding = new Thickness(12, 8, 12, 8);
                }
                return absatz;

            case Hilfeliste l:
                var liste = new Section { Margin = new Thickness(0, 2, 0, 8) };
                foreach (var p in l.Punkte)
                {
                    var pa = Absatz(p.Teile);
                    // The marker is "n." for numbered items, otherwise a filled bullet at level 0
                    // and a hollow one deeper, followed by an en space. InsertBefore needs an
                    // existing first inline, so each item is expected to have at least one text
                    // piece.
                    var aufzählung = p.Nummer is { } n ? $"{n}." : p.Ebene == 0 ? "•" : "◦";
                    pa.Inlines.InsertBefore(pa.Inlines.FirstInline!, new Run(aufzählung + "\u2002"));
                    // Hanging indent: the left margin grows 22 per level and TextIndent -14 pulls
                    // the first line back so the marker hangs. At level 1 the margin is 40, so the
                    // marker starts at 26 and wrapped lines at 40.
                    pa.Margin = new Thickness(18 + p.Ebene * 22, 1, 0, 3);
                    pa.TextIndent = -14;
                    liste.Blocks.Add(pa);
                }
                return liste;

            case Hilfetabelle t:
                // The table draws only its top and left borders and each cell its right and
                // bottom, so inner lines are never doubled.
                var tabelle = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 12), BorderBrush = Rand, BorderThickness = new Thickness(1, 1, 0, 0) };
                // The column count is taken from the widest row, and shorter rows simply leave
                // trailing columns empty. Max needs at least one row.
                var spalten = t.Zeilen.Max(z => z.Count);
                for (var i = 0; i < spalten; i++)
                {
                    tabelle.Columns.Add(new TableColumn());
                }
                var gruppe = new TableRowGroup();
                foreach (var zeile in t.Zeilen)
                {
                    var reihe = new TableRow();
                    foreach (var zelle in zeile)
                    {
                        var absatzZelle = Absatz(zelle.Teile);
                        absatzZelle.Margin = new Thickness(0);
                        if (zelle.Kopf)
                        {
                            absatzZelle.FontWeight = FontWeights.SemiBold;
                        }
                        reihe.Cells.Add(new TableCell(absatzZelle)
                        {
                            Padding = new Thickness(8, 4, 8, 4),
                            BorderBrush = Rand,
                            BorderThickness = new Thickness(0, 0, 1, 1),
                            Background = zelle.Kopf ? Flaeche : null,
                        });
                    }
                    gruppe.Rows.Add(reihe);
                }
                tabelle.RowGroups.Add(gruppe);
                return tabelle;

            case Hilfebild b:
                // Forward slashes in the source are turned into the platform separator before the
                // path is combined with the manual folder and normalized.
                var pfad = Path.GetFullPath(Path.Combine(_ordner, b.Quelle.Replace('/', Path.DirectorySeparatorChar)));
                // A missing file becomes an italic "[Bild: …]" placeholder when alt text exists,
                // otherwise nothing.
                if (!File.Exists(pfad))
                {
                    // Ein fehlendes Bild lässt das Fenster nicht liegen.
                    return string.IsNullOrWhiteSpace(b.Text)
                        ? null
                        : new Paragraph(new Italic(new Run("[Bild: " + b.Text + "]")));
                }
                try
                {
                    var bild = new BitmapImage();
                    bild.BeginInit();
                    // OnLoad reads the whole file at EndInit, so the file is not held open
                    // afterwards. Decoding errors surface there and are caught below, which drops
                    // the image.
                    bild.CacheOption = BitmapCacheOption.OnLoad;
                    bild.UriSource = new Uri(pfad);
                    bild.EndInit();
                    return new BlockUIContainer(new System.Windows.Controls.Image
                    {
                        Source = bild,
                        Stretch = Stretch.Uniform,
                        MaxWidth = bild.PixelWidth,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        ToolTip = b.Text,
                    }) { Margin = new Thickness(0, 6, 0, 12) };
                }
                catch
                {
                    return null;
                }
        }
        return null;
    }

    /// <summary>Der Absatz mit seinem Textstil; ein Verweis wird ein Link.</summary>
    private Paragraph Absatz(IReadOnlyList<Textstueck> teile)
    {
        // Each piece is wrapped in the fixed order code span, italic, bold, hyperlink, so a link
        // is always outermost. Italic, Bold and Hyperlink are Spans, so Laeufe still reaches the
        // Run inside.
        var absatz = new Paragraph();
        foreach (var stueck in teile)
        {
            Inline lauf = new Run(stueck.Text);
            if (stueck.Code)
            {
                lauf = new Span(lauf) { FontFamily = new FontFamily("Consolas"), Background = Flaeche };
            }
            if (stueck.Kursiv)
            {
                lauf = new Italic(lauf);
            }
            if (stueck.Fett)
            {
                lauf = new Bold(lauf);
            }
            if (stueck.Verweis is { Length: > 0 } ziel)
            {
                var link = new Hyperlink(lauf)
                {
                    Foreground = Akzent,
                    Cursor = Cursors.Hand,
                    ToolTip = ziel,
                };
                // Each handler captures its own target string, which Verweis receives on click.
                link.Click += (_, _) => Verweis(ziel);
                lauf = link;
            }
            absatz.Inlines.Add(lauf);
        }
        return absatz;
    }

    /// <summary>
    /// Ein Verweis mit # springt zum Abschnitt. Eine Adresse geht an den Browser,
    /// eine Datei im Ordner des Handbuchs an ihr Programm.
    /// </summary>
    private void Verweis(string ziel)
    {
        // "#kapitel" jumps to id "kapitel"; an unknown id is ignored by Springen.
        if (ziel.StartsWith('#'))
        {
            Springen(ziel[1..]);
            return;
        }
        try
        {
            // Absolute URIs are passed on as they are, anything else is treated as a path relative
            // to the manual folder. The shell opens either one with its default handler, and any
            // failure is reported through Meldung.Fehler.
            var ort = Uri.TryCreate(ziel, UriKind.Absolute, out var anschrift)
                ? anschrift.ToString()
                : Path.GetFullPath(Path.Combine(_ordner, ziel));
            Process.Start(new ProcessStartInfo(ort) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Meldung.Fehler(e);
        }
    }

    // ───────────────────────────── Blättern und Suchen ─────────────────────────────

    /// <summary>Scrollt zum Abschnitt <paramref name="abschnitt"/> und wählt ihn im Inhaltsverzeichnis aus.</summary>
    private void Springen(string abschnitt)
    {
        // An unknown id changes nothing, not even _abschnitt.
        if (!_marken.TryGetValue(abschnitt, out var block))
        {
            return;
        }
        _abschnitt = abschnitt;
        // The flag keeps InhaltGewaehlt from calling Springen again when the selection changes. An
        // id without a list entry, such as a level-1 heading, clears the selection.
        _inhaltWirdGesetzt = true;
        Inhalt.SelectedItem = (Inhalt.ItemsSource as IEnumerable<Inhaltseintrag>)?.FirstOrDefault(e => string.Equals(e.Id, abschnitt, StringComparison.OrdinalIgnoreCase));
        if (Inhalt.SelectedItem is not null)
        {
            Inhalt.ScrollIntoView(Inhalt.SelectedItem);
        }
        _inhaltWirdGesetzt = false;
        Zeigen(block.ContentStart, oben: true);
    }

    /// <summary>Scrollt die Anzeige so, dass die Stelle im sichtbaren Bereich ist, <paramref name="oben"/> nahe am oberen Rand.</summary>
    private void Zeigen(TextPointer stelle, bool oben)
    {
        // UpdateLayout makes the character rect reflect the current layout, which matters right
        // after loading. An empty rect means no position is available, and then nothing scrolls.
        Anzeige.UpdateLayout();
        var lage = stelle.GetCharacterRect(LogicalDirection.Forward);
        if (lage.IsEmpty)
        {
            return;
        }
        // The rect is relative to the visible area, so the current offset is added. With offset
        // 500 and top 300, a jump target lands at 792 (8 below the top edge), while a search hit
        // is placed a third of the viewport down. Negative results are clamped to 0.
        var versatz = Anzeige.VerticalOffset + lage.Top - (oben ? 8 : Anzeige.ViewportHeight / 3);
        Anzeige.ScrollToVerticalOffset(Math.Max(0, versatz));
    }

    private bool _inhaltWirdGesetzt;   // ein von Springen gesetzter Eintrag löst keinen weiteren Sprung aus

    /// <summary>
    /// Only selections made by the user trigger a jump; those set by Springen are skipped through
    /// the flag.
    /// </summary>
    private void InhaltGewaehlt(object sender, SelectionChangedEventArgs e)
    {
        if (!_inhaltWirdGesetzt && Inhalt.SelectedItem is Inhaltseintrag eintrag)
        {
            Springen(eintrag.Id);
        }
    }

    /// <summary>
    /// Collects every Paragraph in document order, descending into Sections (lists) and table
    /// cells, so hits come out in reading order. Image containers contribute nothing.
    /// </summary>
    private void AbsaetzeSammeln(BlockCollection bloecke)
    {
        foreach (var block in bloecke)
        {
            switch (block)
            {
                case Paragraph a:
                    var laeufe = new List<(Run Lauf, int Anfang)>();
                    var text = new StringBuilder();
                    Laeufe(a.Inlines, laeufe, text);
                    _absaetze.Add((a, text.ToString(), laeufe));
                    break;
                case Section s:
                    AbsaetzeSammeln(s.Blocks);
                    break;
                case Table t:
                    foreach (var gruppe in t.RowGroups)
                    {
                        foreach (var zeile in gruppe.Rows)
                        {
                            foreach (var zelle in zeile.Cells)
                            {
                                AbsaetzeSammeln(zelle.Blocks);
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>Alle Texte eines Absatzes in einer Folge – der Text läuft in jedem Absatz weiter, auch über das, was darin durch Verweise gebrochen wird.</summary>
    private static void Laeufe(InlineCollection inlines, List<(Run Lauf, int Anfang)> laeufe, StringBuilder text)
    {
        // Each Run records where it starts in the paragraph text; Spans are walked recursively and
        // other inlines add no text. "Siehe " plus a link "Kapitel 2" gives runs at 0 and 6 and
        // the text "Siehe Kapitel 2".
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run r:
                    laeufe.Add((r, text.Length));
                    text.Append(r.Text);
                    break;
                case Span s:
                    Laeufe(s.Inlines, laeufe, text);
                    break;
            }
        }
    }

    /// <summary>
    /// Searches backwards for the last run that starts at or before the position and offsets into
    /// it, clamped to the run length. With runs at 0 and 6, position 8 lands 2 characters into the
    /// second run, and the end position 15 lands at its end. Because the first run starts at 0, a
    /// non-negative position always matches inside the loop.
    /// </summary>
    private static TextPointer Stelle(List<(Run Lauf, int Anfang)> laeufe, int position)
    {
        for (var i = laeufe.Count - 1; i >= 0; i--)
        {
            if (laeufe[i].Anfang <= position)
            {
                return laeufe[i].Lauf.ContentStart.GetPositionAtOffset(Math.Min(position - laeufe[i].Anfang, laeufe[i].Lauf.Text.Length))!;
            }
        }
        return laeufe[0].Lauf.ContentStart;
    }

    /// <summary>
    /// The single highlighted range; Markieren clears it before setting a new one, so at most one
    /// hit is tinted.
    /// </summary>
    private TextRange? _markiert;

    private void Markieren(TextPointer? von, TextPointer? bis)
    {
        // Applying a property to a TextRange can split Runs, which is why Suchen clears the
        // highlight first and then rebuilds the index from the current document.
        _markiert?.ApplyPropertyValue(TextElement.BackgroundProperty, null);
        _markiert = null;
        if (von is null || bis is null)
        {
            return;
        }
        _markiert = new TextRange(von, bis);
        _markiert.ApplyPropertyValue(TextElement.BackgroundProperty, Markierung);
    }

    /// <summary>
    /// Resets all search state and finds every non-overlapping match within a paragraph, ignoring
    /// case under the current culture. Matches never span two paragraphs. "aa" in "aaaa" gives hits
    /// at 0 and 2, because the search resumes after each match.
    /// </summary>
    private void Suchen(string begriff)
    {
        Markieren(null, null);
        _gesucht = begriff;
        _treffer = new List<(TextPointer, TextPointer)>();
        _aktuell = -1;
        if (begriff.Length == 0)
        {
            return;
        }
        _absaetze.Clear();
        AbsaetzeSammeln(Anzeige.Document.Blocks);
        foreach (var (absatz, text, laeufe) in _absaetze)
        {
            // Stelle needs at least one run, so paragraphs without text are skipped.
            if (laeufe.Count == 0)
            {
                continue;
            }
            var position = text.IndexOf(begriff, StringComparison.CurrentCultureIgnoreCase);
            while (position >= 0)
            {
                _treffer.Add((Stelle(laeufe, position), Stelle(laeufe, position + begriff.Length)));
                position = text.IndexOf(begriff, position + begriff.Length, StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }

    /// <summary>
    /// A term that differs from _gesucht, ignoring case, is searched again and starts at the first
    /// hit going forward or the last hit going back. The same term steps by one and wraps: with 3
    /// hits and _aktuell at 2, forward gives 0 and " – wieder am Anfang".
    /// </summary>
    private void Weiter(int richtung)
    {
        var begriff = Suchfeld.Text.Trim();
        if (begriff.Length == 0)
        {
            Trefferanzeige.Text = "Bitte einen Begriff eingeben.";
            Suchfeld.Focus();
            return;
        }
        var neu = !string.Equals(begriff, _gesucht, StringComparison.CurrentCultureIgnoreCase);
        if (neu)
        {
            Suchen(begriff);
        }
        // Suchen has already stored the term, so pressing again with an unchanged term reports
        // "nicht gefunden" without searching again.
        if (_treffer.Count == 0)
        {
            Trefferanzeige.Text = "„" + begriff + "“ nicht gefunden.";
            return;
        }
        var umgebrochen = false;
        if (neu)
        {
            _aktuell = richtung > 0 ? 0 : _treffer.Count - 1;
        }
        else
        {
            _aktuell += richtung;
            if (_aktuell >= _treffer.Count)
            {
                _aktuell = 0;
                umgebrochen = true;
            }
            if (_aktuell < 0)
            {
                _aktuell = _treffer.Count - 1;
                umgebrochen = true;
            }
        }
        // The hit is highlighted and scrolled to about a third of the way down the view, and the
        // counter shows its 1-based position.
        var (anfang, ende) = _treffer[_aktuell];
        Markieren(anfang, ende);
        Zeigen(anfang, oben: false);
        Trefferanzeige.Text = $"Fundstelle {_aktuell + 1} von {_treffer.Count}"
            + (umgebrochen ? richtung > 0 ? " – wieder am Anfang" : " – wieder am Ende" : "");
    }

    private void WeiterKlick(object sender, RoutedEventArgs e) => Weiter(1);

    private void ZurueckKlick(object sender, RoutedEventArgs e) => Weiter(-1);

    /// <summary>
    /// Enter steps forward and Shift+Enter steps back; marking the key handled keeps the event from
    /// being processed further.
    /// </summary>
    private void SuchfeldTaste(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
        {
            return;
        }
        Weiter(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
        e.Handled = true;
    }

    /// <summary>
    /// Typing only clears an outdated counter; the search itself waits for Enter, F3 or the
    /// buttons.
    /// </summary>
    private void SuchtextGeaendert(object sender, TextChangedEventArgs e)
    {
        if (!string.Equals(Suchfeld.Text.Trim(), _gesucht, StringComparison.CurrentCultureIgnoreCase))
        {
            Trefferanzeige.Text = "";
        }
    }

    /// <summary>
    /// Handled as PreviewKeyDown on the window, so Ctrl+F, F3 and Escape work whichever control has
    /// focus. Closing through Escape also resets _offen through the Closed handler.
    /// </summary>
    private void Taste(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Suchfeld.Focus();
            Suchfeld.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            Weiter(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    // ───────────────────────────── Im Browser ─────────────────────────────

    private void BrowserKlick(object sender, RoutedEventArgs e)
    {
        // Hands on the last section jumped to, not whatever the user has scrolled to since.
        Hilfe.ImBrowserOeffnen(_abschnitt);
    }

    /// <summary>Ein Eintrag im Inhaltsverzeichnis.</summary>
    public sealed record Inhaltseintrag(string Text, string Id, Thickness Einzug);
}
