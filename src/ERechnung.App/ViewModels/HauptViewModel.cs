/*
 * Main window state: a fixed navigation list whose pages are created lazily and cached, plus the
 * open editor tabs. Aktuell is what the content area shows. Choosing a navigation entry clears the
 * tab selection and choosing a tab clears the navigation selection. Each handler ignores the null
 * set by the other, so they do not loop. Editors and list actions report stored changes back
 * through BelegeGeaendert.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

/// <summary>Hält die Seiten und Editor-Tabs des Hauptfensters.</summary>
public partial class HauptViewModel : ObservableObject
{
    public IDatenzugriff Daten { get; }
    public IReadOnlyList<NavEintrag> Navigation { get; }
    public ObservableCollection<BelegEditorViewModel> Editoren { get; } = [];
    /// <summary>
    /// Keeps each page built by an entry's factory, so switching back reuses the same instance and
    /// its state.
    /// </summary>
    private readonly Dictionary<NavEintrag, object> _seiten = [];

    [ObservableProperty] private object? _aktuell;
    [ObservableProperty] private NavEintrag? _navAuswahl;
    [ObservableProperty] private BelegEditorViewModel? _editorAuswahl;

    public HauptViewModel(IDatenzugriff daten)
    {
        Daten = daten;
        // Navigation[0] is the Belege entry; BelegTabEntfernen and BelegeGeaendert rely on that
        // position.
        Navigation =
        [
            new("Belege", SymbolRegular.DocumentText24, () => new BelegeViewModel(this)),
            new("Export", SymbolRegular.ArrowExport24, () => new ExportViewModel(this)),
            new("GoBD", SymbolRegular.ShieldCheckmark24, () => new GoBDViewModel(daten)),
        ];
    }

    partial void OnNavAuswahlChanged(NavEintrag? value)
    {
        if (value is null) return;
        EditorAuswahl = null;
        // The page is created only on first selection; OeffnenAsync then calls LadenAsync on every
        // selection.
        if (!_seiten.TryGetValue(value, out var seite)) _seiten[value] = seite = value.Erzeugen();
        _ = Meldung.SicherAsync(() => OeffnenAsync(seite));
    }

    partial void OnEditorAuswahlChanged(BelegEditorViewModel? value)
    {
        if (value is null) return;
        NavAuswahl = null;
        Aktuell = value;
    }

    /// <summary>Zeigt eine Seite; ein Editor bekommt einen Tab (ein schon offener Beleg wird nur gewählt).</summary>
    public async Task OeffnenAsync(object seite)
    {
        if (seite is BelegEditorViewModel editor)
        {
            // At most one tab per document id: a second editor for an already open document is
            // dropped, and the existing tab is selected instead.
            if (OffenerEditor(editor.Beleg.Id) is { } offen) editor = offen;
            else Editoren.Add(editor);
            EditorAuswahl = editor;
            return;
        }
        Aktuell = seite;
        // Only pages implementing ISeite load data; they are shown before loading finishes.
        if (seite is ISeite s) await s.LadenAsync();
    }

    public BelegEditorViewModel? OffenerEditor(int belegId) => Editoren.FirstOrDefault(e => e.Beleg.Id == belegId);

    public async Task BelegNeuLadenAsync(int belegId)
    {
        if (OffenerEditor(belegId) is { } editor) await editor.NeuLadenAsync();
    }

    public void BelegTabEntfernen(int belegId)
    {
        if (OffenerEditor(belegId) is not { } editor) return;
        Editoren.Remove(editor);
        // If the closed tab was on screen, the view falls back to the Belege page.
        if (Aktuell == editor) NavAuswahl = Navigation[0];
    }

    /// <summary>Belege haben sich geändert: die Belegliste neu laden, wenn nicht sie selbst die Änderung meldet.</summary>
    public void BelegeGeaendert(object sender)
    {
        // Nothing happens until the Belege page has been created once, and the page does not
        // reload itself when it is the sender.
        if (_seiten.GetValueOrDefault(Navigation[0]) is BelegeViewModel belege && belege != sender)
            _ = Meldung.SicherAsync(belege.LadenAsync);
    }

    /// <summary>Die nächste Abo-Rechnung des Kunden in einem Editor-Tab.</summary>
    public async Task AboRechnungNeuAsync(int kundeId) =>
        await Meldung.SicherAsync(async () => await OeffnenAsync(new BelegEditorViewModel(this, await Daten.AboRechnungAsync(kundeId))));
}
