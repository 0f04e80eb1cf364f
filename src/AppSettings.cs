/*
 * Keeps two user preferences as indented JSON in a per-user local application data folder. Load
 * falls back to defaults when the file is missing, unreadable or malformed. IntervalOptions lists
 * the choices the settings dialog offers, and 0 means no periodic refresh.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrisaBex;

public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrisaBex", "settings.json");

    public bool ShowNotification { get; set; } = true;
    public int IntervalMinutes { get; set; } = 15;

    public static readonly (string Label, int Value)[] IntervalOptions =
    [
        ("All'accensione", 0),
        ("15 minuti", 15),
        ("30 minuti", 30),
        ("60 minuti", 60),
        ("4 ore", 240),
        ("6 ore", 360),
    ];

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // Deserialize returns null for a JSON "null" document, so defaults are used in
                // that case as well.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch { }
        return new AppSettings();
    }
}
