/*
 * Holds the launcher's user settings as a plain object and stores them as indented JSON in
 * settings.json under DataPaths.LauncherRoot. Load never throws: a missing, unreadable, malformed
 * or null file yields a fresh object with default values. Save writes a temporary file and then
 * moves it over the real one, and it reports failure by returning false after appending the error
 * to settings-error.log.
 */
using System.Text.Json;

namespace GarvoLor.Services;

/// <summary>
/// Keys absent from the JSON keep the initializer values below, because System.Text.Json creates
/// the object first and then sets only the properties it finds.
/// </summary>
public class LauncherSettings
{
    public int JavaMajor { get; set; }
    public string JavaPath { get; set; } = "";
    public int MemoryMb { get; set; } = 2048;
    public bool Fullscreen { get; set; }
    public string Resolution { get; set; } = "1280 × 720";
    public string JvmArgs { get; set; } = "";
    public bool OptimizeMemoryBeforeLaunch { get; set; }
    public bool AutoConnect { get; set; } = true;
    public string AccountName { get; set; } = "";
    public string AccountType { get; set; } = "msa";
    public string AccountUuid { get; set; } = "";
    public string AccountXuid { get; set; } = "0";
    public string GameVersion { get; set; } = "26.3";
    public string McVersion { get; set; } = "26.3";
    public string Loader { get; set; } = "vanilla";
    public string LoaderVersion { get; set; } = "";
    public string InstanceId { get; set; } = "default";
    public bool AgreementAccepted { get; set; }
    public string AgreementAcceptedAt { get; set; } = "";
    public string LastLaunchAt { get; set; } = "";
    public string Theme { get; set; } = "light";
    public bool UseRustCore { get; set; } = true;
    public bool ReduceMotion { get; set; }
    public bool AlwaysOnTop { get; set; }
}

public static class SettingsStore
{
    private static readonly string Dir = DataPaths.LauncherRoot;
    private static readonly string FilePath = System.IO.Path.Combine(Dir, "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static LauncherSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(FilePath))
            {
                // These are the default serializer options, so property names match
                // case-sensitively. That fits Save, which writes the PascalCase names unchanged.
                var settings = JsonSerializer.Deserialize<LauncherSettings>(System.IO.File.ReadAllText(FilePath));
                // A file holding only the JSON literal null deserializes to null and falls through
                // to the defaults.
                if (settings is not null)
                {
                    return settings;
                }
            }
        }
        catch
        {
        }
        // A corrupt file gives defaults here, and the next Save replaces it.
        return new LauncherSettings();
    }

    public static bool Save(LauncherSettings settings)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Dir);
            // Writing to .tmp first and moving it with overwrite means a failed write leaves the
            // previous settings.json intact.
            var tmp = FilePath + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            System.IO.File.Move(tmp, FilePath, true);
            return true;
        }
        catch (Exception error)
        {
            // Logging has its own guard, so a failing log write still ends in a false return
            // rather than an exception.
            try
            {
                System.IO.Directory.CreateDirectory(DataPaths.Logs);
                System.IO.File.AppendAllText(System.IO.Path.Combine(DataPaths.Logs, "settings-error.log"), $"{DateTime.Now:s} {error.Message}{Environment.NewLine}");
            }
            catch
            {
            }
            return false;
        }
    }
}
