/*
 * Shared helpers for the WPF side: message boxes with a common caption, an error-catching wrapper
 * for async work, display texts for enums and amounts, opening the manual in the browser, and a
 * converter that inverts a boolean.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;

namespace ERechnung.App.Infrastruktur;

/// <summary>Eine Seite im Hauptfenster; LadenAsync läuft, wenn sie gezeigt wird.</summary>
public interface ISeite
{
    Task LadenAsync();
}

/// <summary>Ein Eintrag einer Auswahlliste: Wert und angezeigter Text.</summary>
public sealed record Auswahlwert(object? Wert, string Text)
{
    /// <summary>
    /// Combo boxes without a display member show ToString, so only Text appears and Wert stays
    /// hidden.
    /// </summary>
    public override string ToString() => Text;
}

public static class Meldung
{
    public static void Info(string text) => MessageBox.Show(text, "ERechnung", MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Frage(string text) =>
        MessageBox.Show(text, "ERechnung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static void Fehler(Exception e) => MessageBox.Show(e.Message, "ERechnung – Fehler", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>Führt die Arbeit aus, zeigt einen Fehler an und meldet, ob sie gelang.</summary>
    public static async Task<bool> SicherAsync(Func<Task> arbeit)
    {
        // Every exception is caught and shown through Fehler, so callers never see it; they use
        // the false result to skip follow-up steps such as setting DialogResult.
        try
        {
            await arbeit();
            return true;
        }
        catch (Exception e)
        {
            Fehler(e);
            return false;
        }
    }
}

public static class Anzeige
{
    /// <summary>
    /// Only Auftragsbestaetigung and Storno get hand-written texts; every other value shows its
    /// enum name unchanged.
    /// </summary>
    public static string Text(Belegart art) => art switch
    {
        Belegart.Auftragsbestaetigung => "Auftragsbestätigung",
        Belegart.Storno => "Storno",
        _ => art.ToString(),
    };

    public static string Text(Belegstatus status) => status.ToString();

    public static string Euro(decimal betrag) => BelegPdf.Euro(betrag);
}

public static class Hilfe
{
    /// <summary>Das Handbuch im Programmordner.</summary>
    public static string Handbuch => Path.Combine(AppContext.BaseDirectory, "Handbuch.html");

    public static void ImBrowserOeffnen(string abschnitt)
    {
        // The manual's path becomes a file URI with the section appended as a fragment, and the
        // shell opens it with the default handler; any exception is shown instead of thrown.
        try { Process.Start(new ProcessStartInfo(new Uri(Handbuch).AbsoluteUri + "#" + abschnitt) { UseShellExecute = true }); }
        catch (Exception e) { Meldung.Fehler(e); }
    }
}

/// <summary>Kehrt einen Wahrheitswert um (z. B. schreibgeschützt → bearbeitbar).</summary>
public sealed class Nicht : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Anything that is not a boxed true, including null or a non-bool value, converts to true;
    /// ConvertBack applies the same inversion.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}
