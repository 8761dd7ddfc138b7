/*
 * Checks the state the launcher keeps between starts. SettingsStore must round-trip saved settings
 * and return defaults when the file cannot be parsed. AnnouncementGate keys a confirmation on the
 * announcement's content. VersionCompare decides whether the minimum version forces an update.
 */
using GarvoLor.Models;
using GarvoLor.Services;

namespace GarvoLor.Tests;

/// <summary>What the launcher keeps between starts and checks at start: settings, the announcement shown once, the minimum version.</summary>
public class StartupStateTests
{
    private static readonly string SettingsFile = Path.Combine(DataPaths.LauncherRoot, "settings.json");

    [Fact]
    public void Settings_SavedThenLoaded_MalformedFileGivesDefaults()
    {
        try
        {
            var saved = new LauncherSettings { MemoryMb = 6144, JavaPath = "/jdk/bin/java.exe", McVersion = "1.21.1", AccountName = "Alice", AgreementAccepted = true };
            Assert.True(SettingsStore.Save(saved));
            var loaded = SettingsStore.Load();
            Assert.Equal((6144, "/jdk/bin/java.exe", "1.21.1", "Alice", true),
                (loaded.MemoryMb, loaded.JavaPath, loaded.McVersion, loaded.AccountName, loaded.AgreementAccepted));

            // Truncated JSON: Load returns a fresh LauncherSettings, so JavaPath and AccountName
            // are empty and AgreementAccepted is false.
            File.WriteAllText(SettingsFile, "{\"MemoryMb\": ");
            var defaults = new LauncherSettings();
            loaded = SettingsStore.Load();
            Assert.Equal((defaults.MemoryMb, "", defaults.McVersion, "", false),
                (loaded.MemoryMb, loaded.JavaPath, loaded.McVersion, loaded.AccountName, loaded.AgreementAccepted));
        }
        finally
        {
            // Deleted so other tests start without saved settings.
            File.Delete(SettingsFile);
        }
    }

    [Fact]
    public void Announcement_ConfirmedOnce_ShownAgainWhenBodyChanges()
    {
        var ann = new AnnouncementInfo { Enabled = true, Title = "维护", Body = "今晚 22 点维护" };
        AnnouncementGate.MarkConfirmed(AnnouncementGate.BuildKey(ann), ann);
        Assert.True(AnnouncementGate.IsConfirmed(AnnouncementGate.BuildKey(ann)));

        // The key is built from the body as well, so changed text gives a key that was never
        // confirmed.
        ann.Body = "维护改到 23 点";
        Assert.False(AnnouncementGate.IsConfirmed(AnnouncementGate.BuildKey(ann)));
    }

    [Fact]
    public void MinimumVersion_OnlyAHigherOneForcesTheUpdate()
    {
        // The comparison is by number, component by component: 1.10.0 is above the current version
        // even though the string "1.10.0" sorts before "1.4.0".
        Assert.True(VersionCompare.IsLower(UpdateService.CurrentVersion, "1.10.0"));
        Assert.False(VersionCompare.IsLower(UpdateService.CurrentVersion, "1.4.0"));
        // An empty minimum never counts as higher.
        Assert.False(VersionCompare.IsLower(UpdateService.CurrentVersion, ""));
    }
}
