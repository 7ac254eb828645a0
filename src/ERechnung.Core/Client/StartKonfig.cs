/*
 * Start settings kept as indented JSON in an ERechnung folder under the user's local application
 * data; the data folder defaults to a Daten subfolder there.
 */
using System.Text.Json;

namespace ERechnung.Client;

/// <summary>Startwerte im lokalen Anwendungsdatenordner des Benutzers.</summary>
public sealed class StartKonfig
{
    private static readonly string Pfad = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ERechnung", "StartKonfig.json");

    public string Datenordner { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ERechnung", "Daten");
    public string? BelegeSpeicherordner { get; set; }

    public static StartKonfig Laden() =>
        File.Exists(Pfad) ? JsonSerializer.Deserialize<StartKonfig>(File.ReadAllText(Pfad)) ?? new() : new();

    public void Speichern()
    {
        // The folder is created first, since writing the file fails when the folder does not
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Pfad)!);
        File.WriteAllText(Pfad, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
