/*
 * Code-behind for a dialog that builds one label and one text box per import field at run time,
 * prefilled with the file's value, and lists the row's validation messages above them. On confirm,
 * only fields whose text differs from the file value are copied into Werte under the field's Name.
 * The skip button also closes with DialogResult true, so the caller must read Auslassen to tell
 * the two outcomes apart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Import;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace ERechnung.App.Fenster;

/// <summary>
/// Dialog zum Ergänzen einer unvollständigen Import-Zeile.
/// </summary>
public partial class ZeileErgaenzenFenster : FluentWindow
{
    public Dictionary<string, string> Werte { get; } = [];

    /// <summary>Zeile nicht importieren.</summary>
    public bool Auslassen { get; private set; }

    /// <summary>
    /// The file value is kept beside each box so Uebernehmen can detect edits.
    /// </summary>
    private readonly List<(Importfeld Feld, string Original, TextBox Box)> _eingaben = [];

    /// <param name="zeile">Zeilennummer in der eingelesenen Datei.</param>
    /// <param name="felder">Die zu ergänzenden Felder samt Wert aus der Datei.</param>
    /// <param name="meldungen">Die Validierungsmeldungen zur Zeile (oben angezeigt).</param>
    public ZeileErgaenzenFenster(int zeile, IReadOnlyList<(Importfeld Feld, string Wert)> felder, IReadOnlyList<string> meldungen)
    {
        InitializeComponent();
        Title = Titelleiste.Title = $"Zeile {zeile} ergänzen";
        Meldungen.Text = string.Join("\n", meldungen);
        Meldungen.Visibility = meldungen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (feld, wert) in felder)
        {
            // The count before adding is the index of the new row, so each field lands on its own
            // row.
            var zeileIndex = Felder.RowDefinitions.Count;
            Felder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = feld.Pflicht ? $"{feld.Anzeige} *" : feld.Anzeige,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 12, 4),
                TextWrapping = TextWrapping.Wrap,
                ToolTip = feld.Beschreibung
            };
            var box = new TextBox
            {
                Text = wert,
                Margin = new Thickness(0, 4, 0, 4),
                ToolTip = feld.Beschreibung
            };
            // Required fields that are empty in the file are marked once, at construction; the
            // border does not change as the user types.
            if (string.IsNullOrWhiteSpace(wert) && feld.Pflicht)
                box.BorderBrush = Brushes.IndianRed;

            Grid.SetRow(label, zeileIndex);
            Grid.SetRow(box, zeileIndex);
            Grid.SetColumn(box, 1);
            Felder.Children.Add(label);
            Felder.Children.Add(box);
            _eingaben.Add((feld, wert, box));
        }

        // Focuses the first empty required box, otherwise the first box; with no fields
        // FirstOrDefault yields a default tuple whose Box is null, and ?. skips the focus call.
        Loaded += (_, _) =>
            (_eingaben.FirstOrDefault(e => string.IsNullOrWhiteSpace(e.Box.Text) && e.Feld.Pflicht).Box
                ?? _eingaben.FirstOrDefault().Box)?.Focus();
    }

    private void Uebernehmen(object sender, RoutedEventArgs e)
    {
        foreach (var (feld, original, box) in _eingaben)
            if (box.Text != original) Werte[feld.Name] = box.Text;
        DialogResult = true;
    }

    private void NichtImportieren(object sender, RoutedEventArgs e)
    {
        Auslassen = true;
        DialogResult = true;
    }
}
