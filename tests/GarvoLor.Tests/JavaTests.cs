using GarvoLor.Services;
using StandIns;

namespace GarvoLor.Tests;

/// <summary>Finding Java on the machine, and downloading a JDK from Adoptium when none fits.</summary>
public sealed class JavaTests : IDisposable
{
    private readonly Adoptium _adoptium = Adoptium.Serve();
    private readonly string? _javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
    private readonly List<string> _cleanup = [];

    public JavaTests()
    {
        // EnsureAsync takes any Java JAVA_HOME points at that is new enough, so none is offered.
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        JavaScanner.Invalidate();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("JAVA_HOME", _javaHome);
        JavaScanner.Invalidate();
        // A JDK left under runtime would satisfy a later case asking for a lower version.
        foreach (var dir in _cleanup.Where(Directory.Exists))
            Directory.Delete(dir, true);
    }

    private string Provisioned(int major)
    {
        var dir = Path.Combine(DataPaths.Jre, $"jdk-{major}");
        _cleanup.Add(dir);
        return dir;
    }

    private static string CachedZip(int major) => Path.Combine(DataPaths.Downloads, $"jdk-{major}.zip");

    [Fact]
    public async Task Provision_DownloadsChecksAndUnpacksJdk()
    {
        var home = Provisioned(22);

        var java = await JavaProvisioner.EnsureAsync(22, null, CancellationToken.None);

        Assert.Equal(Path.Combine(home, "bin", "java.exe"), java);
        Assert.Equal(22, JavaScanner.MajorVersion(java));
        Assert.False(File.Exists(CachedZip(22)));
        Assert.Equal([$"{Adoptium.Mirror}/Adoptium/22/jdk/x64/windows/{Adoptium.Name(22)}"], _adoptium.Downloads);
        Assert.Empty(Directory.EnumerateDirectories(DataPaths.Jre, ".extract-*"));
    }

    [Fact]
    public async Task Provision_FallsBackToReleaseLink_AndRefusesChecksumMismatch()
    {
        // The mirror is down: the release link serves the JDK.
        var home = Provisioned(23);
        _adoptium.MirrorDown = true;
        var java = await JavaProvisioner.EnsureAsync(23, null, CancellationToken.None);
        Assert.Equal(Path.Combine(home, "bin", "java.exe"), java);
        Assert.Equal([Adoptium.Mirror, Adoptium.Releases], _adoptium.Downloads.Select(d => d.Split('/')[0]));

        // Both sources serve bytes other than the announced SHA-256: nothing is installed or kept.
        home = Provisioned(24);
        _adoptium.MirrorDown = false;
        _adoptium.WrongBytes = true;
        _adoptium.Downloads.Clear();
        await Assert.ThrowsAsync<InvalidOperationException>(() => JavaProvisioner.EnsureAsync(24, null, CancellationToken.None));
        Assert.Equal([Adoptium.Mirror, Adoptium.Releases], _adoptium.Downloads.Select(d => d.Split('/')[0]));
        Assert.False(Directory.Exists(home));
        Assert.False(File.Exists(CachedZip(24)));
        Assert.Null(JavaProvisioner.FindSuitable(24));
    }

    [Fact]
    public void Scan_FindsJdkUnderJavaHome_AndReadsMajorVersions()
    {
        var root = Path.Combine(Path.GetTempPath(), "garvolor-java-" + Guid.NewGuid().ToString("N"));
        _cleanup.Add(root);
        var home = Path.Combine(root, "jdk-17");
        var java = StandInJdk.Create(home, 17);
        Environment.SetEnvironmentVariable("JAVA_HOME", home);
        JavaScanner.Invalidate();

        Assert.Contains(new JavaScanner.JavaRuntime(home, "17.0.5"), JavaScanner.Scan());
        Assert.Equal(17, JavaScanner.MajorVersion(java));

        // Java 8 still names itself 1.8, so the major is the second number.
        var legacy = StandInJdk.Create(Path.Combine(root, "jdk8"), 8);
        File.WriteAllText(Path.Combine(root, "jdk8", "release"), "JAVA_VERSION=\"1.8.0_392\"\n");
        Assert.Equal(8, JavaScanner.MajorVersion(legacy));
    }
}
