using ERechnung.Core.Export;

namespace ERechnung.App.ViewModels;

/// <summary>Eine der fünf Exportarten der Auswahl.</summary>
public sealed class Exportart(string name, Exportziel ziel, bool simbaAlsExtf, string erklaerung)
{
    public string Name { get; } = name;
    public Exportziel Ziel { get; } = ziel;
    public bool SimbaAlsExtf { get; } = simbaAlsExtf;
    public string Erklaerung { get; } = erklaerung;
    public override string ToString() => Name;
}

/// <summary>Ein Zeitraum der Auswahl; ohne Berechne wird er frei eingegeben.</summary>
public sealed record Zeitraumwahl(string Name, Func<DateOnly, (DateOnly, DateOnly)>? Berechne = null)
{
    public override string ToString() => Name;
}
