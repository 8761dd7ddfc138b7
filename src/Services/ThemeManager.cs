/*
 * Keeps the current light or dark theme and replaces the application's merged resource
 * dictionaries with the matching Themes XAML file. Restart relaunches the executable with
 * "--restart" and then shuts this instance down.
 */
using System.Windows;
using System.Diagnostics;
using System.IO;

namespace GarvoLor.Services;

public static class ThemeManager
{
    public const string Light = "light";
    public const string Dark = "dark";
    public static string Current { get; private set; } = Light;
    public static bool IsDark => Current == Dark;

    /// <summary>
    /// Any value other than "dark", ignoring case, becomes light, including null or empty.
    /// </summary>
    public static string Normalize(string? theme)
        => string.Equals(theme, Dark, StringComparison.OrdinalIgnoreCase) ? Dark : Light;

    public static void Apply(string? theme)
    {
        Current = Normalize(theme);
        var uri = new Uri($"pack://application:,,,/GarvoLor;component/Themes/{(IsDark ? "Dark" : "Light")}.xaml");
        var dictionary = new ResourceDictionary { Source = uri };
        var target = Application.Current.Resources.MergedDictionaries;
        // Clear removes every merged dictionary, not only the previous theme, so afterwards the
        // theme file is the only merged one.
        target.Clear();
        target.Add(dictionary);
    }

    /// <summary>
    /// Returns false and leaves the app running when the path is missing or Process.Start throws.
    /// Shutdown is reached only after the new process starts.
    /// </summary>
    public static bool Restart()
    {
        var exe = GarvoLor.Services.UpdateService.CurrentExePath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory,
                Arguments = "--restart"
            });
            Application.Current.Shutdown();
            return true;
        }
        catch { return false; }
    }
}
