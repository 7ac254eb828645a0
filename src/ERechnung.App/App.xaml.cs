/*
 * Starts the WPF application: bindings format numbers and dates as German, the start configuration
 * is loaded, data access is opened on its folder, and the main window is shown. Any failure along
 * the way is reported and ends the process with exit code 1.
 */
using System.Windows;
using System.Windows.Markup;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Client;
using ERechnung.Server;

namespace ERechnung.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Zahlen und Datumswerte in Bindungen deutsch formatieren.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("de-DE")));
        try
        {
            var konfig = StartKonfig.Laden();
            var daten = Datenzugriff.Oeffnen(konfig.Datenordner);
            MainWindow = new MainWindow(new HauptViewModel(daten));
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            Meldung.Fehler(ex);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }
}
