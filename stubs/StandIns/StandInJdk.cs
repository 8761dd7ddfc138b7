// Stand-in for a JDK, and through it for the game: a folder with a release file and a
// bin/java.exe that is a shell script. Started as the game, it writes the arguments it was given
// to its output, logs "Setting user: <name>" to <gameDir>/logs/latest.log as the game does once
// its window is up, and exits 0.
using System.IO.Compression;

namespace StandIns;

public static class StandInJdk
{
    private const string Script = """
        #!/bin/sh
        printf '%s\n' "$@"
        user=""
        dir="."
        while [ $# -gt 0 ]; do
          case "$1" in
            --username) user="$2"; shift ;;
            --gameDir) dir="$2"; shift ;;
          esac
          shift
        done
        mkdir -p "$dir/logs"
        echo "[Render thread/INFO]: Setting user: $user" > "$dir/logs/latest.log"
        exit 0

        """;

    /// <summary>Lays out a JDK of the given major version at home; returns its bin/java.exe.</summary>
    public static string Create(string home, int major)
    {
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        File.WriteAllText(Path.Combine(home, "release"), $"IMPLEMENTOR=\"Stand-in\"\nJAVA_VERSION=\"{major}.0.5\"\n");
        var java = Path.Combine(home, "bin", "java.exe");
        File.WriteAllText(java, Script.ReplaceLineEndings("\n"));
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return java;
    }

    /// <summary>A JDK archive as Adoptium ships it: one top folder holding the JDK.</summary>
    public static byte[] Zip(int major)
    {
        var work = Path.Combine(Path.GetTempPath(), "standin-jdk-" + Guid.NewGuid().ToString("N"));
        try
        {
            Create(Path.Combine(work, $"jdk-{major}.0.5+11"), major);
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(work, zip);
            return zip.ToArray();
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}
