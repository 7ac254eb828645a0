/*
 * Two immutable records: a selectable field that shows its Text, and the result of one imported
 * row.
 */
namespace ERechnung.App.Fenster;

public sealed record Feldwahl(string Feld, string Text, string Beschreibung)
{
    /// <summary>
    /// Controls without an item template show Text instead of the record's generated ToString
    /// output.
    /// </summary>
    public override string ToString() => Text;
}

public sealed record Ergebniszeile(
    int Zeile,
    string Aktion,
    string Beschreibung,
    string Meldungen,
    bool IstFehler,
    bool Auffaellig,
    bool Ausgelassen);
