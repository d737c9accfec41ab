/*
 * Stores user preferences as indented JSON in the platform data directory. Load deserializes that
 * file and falls back to a fresh default instance when the file is missing, unreadable or
 * deserializes to null. Save writes a temporary file and moves it over the real one. AddRecent
 * keeps a most-recent-first list and saves at once. Property initializers supply the values for
 * any keys the JSON lacks.
 */
using System.Text.Json;
using VectorSlate.App.Render;

namespace VectorSlate.App.Services;

/// <summary>Eine kürzlich geöffnete Datei: Pfad oder Lesezeichen für den Zugriff,
/// dazu der Zeitpunkt des Öffnens.</summary>
public sealed class RecentFile
{
    public string? Path { get; set; }
    public string? Bookmark { get; set; }
    public string Name { get; set; } = "";
    public DateTime OpenedAt { get; set; }
}

/// <summary>Bescheidene, robuste JSON-Einstellungen im Anwendungsdatenordner.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Named floating-point literals let NaN or Infinity in double properties such as PolarStep be
    /// written and read as strings instead of making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private static string FilePath
        => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    public static AppSettings Load()
    {
        try
        {
            // Any read or parse exception is swallowed, so a corrupt file gives default settings
            // rather than a startup failure.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options)
                       ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            // The old settings file is replaced only after the full new content exists in the
            // sibling .tmp file; if writing throws, the exception is swallowed and the previous
            // file stays as it was.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    public string Theme { get; set; } = "";
    public bool SnapOn { get; set; }
    public bool OrthoOn { get; set; }
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public string? SkippedUpdate { get; set; }
    public bool Monochrome { get; set; }
    public bool GridOn { get; set; } = true;
    public bool PolarOn { get; set; } = true;
    public bool OsnapOn { get; set; } = true;
    public bool ShowLineweights { get; set; } = true;
    public int SnapModes { get; set; } = 831;
    public double PolarStep { get; set; } = 15;
    public bool ShowSidePanel { get; set; } = true;
    public bool ShowCommandLine { get; set; } = true;
    public string Paper { get; set; } = "A4";
    public bool Landscape { get; set; } = true;
    public string PlotScale { get; set; } = "Einpassen";
    public bool TitleBlock { get; set; } = true;
    public string AuthorName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public int PngDpi { get; set; } = 200;
    public List<RecentFile> Recent { get; set; } = new();

    public void AddRecent(RecentFile file)
    {
        // A new entry replaces any older entry with the same path or the same bookmark. A null
        // field on the new entry matches nothing, so a bookmark-only entry never removes entries
        // by path. Example: re-adding "a.dxf" drops its old entry before it is reinserted at index
        // 0.
        Recent.RemoveAll(r => (file.Path != null && r.Path == file.Path)
                           || (file.Bookmark != null && r.Bookmark == file.Bookmark));
        file.OpenedAt = DateTime.Now;
        Recent.Insert(0, file);
        // Caps the list at 12 entries; with 13 after the insert, RemoveRange(12, 1) drops the
        // oldest.
        if (Recent.Count > 12) Recent.RemoveRange(12, Recent.Count - 12);
        Save();
    }
    public double WindowWidth { get; set; } = 1440;
    public double WindowHeight { get; set; } = 900;

    public bool WindowMaximized { get; set; }
}
