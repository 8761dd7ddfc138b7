using System;
using System.IO;

namespace GarvoLor.Services
{
    /// <summary>
    /// Single source of truth for where launcher data lives on disk.
    ///
    /// Resolution order:
    ///   1. Base = the folder containing the launcher ("portable" layout).
    ///   2. If that folder is read-only, fall back to
    ///      %APPDATA%\GarvoLorPortable.
    ///
    /// Layout:
    ///   ┌ .minecraft                  ← Vanilla-compatible game root
    ///   │   ├ versions/ libraries/ assets/
    ///   │   ├ mods/ saves/ resourcepacks/ shaderpacks/ screenshots/ logs/
    ///   │   └ instances/<id>/        ← one folder per instance
    ///   └ GarvoLor               ← Launcher-owned data (NOT game data)
    ///       └ config/ · cache/downloads · runtime · logs/
    /// </summary>
    public static class DataPaths
    {
        /// <summary>
        /// Initialized before every other field because they all combine from it; static fields
        /// initialize in textual order, so this one must stay first.
        /// </summary>
        public static readonly string BaseDir = ResolveBase();

        // Vanilla-compatible game root.
        public static readonly string GameRoot       = Path.Combine(BaseDir, ".minecraft");
        // Everything else owned by the launcher (kept apart from game data).
        public static readonly string LauncherRoot   = Path.Combine(BaseDir, "GarvoLor");

        /// <summary>
        /// Compatibility alias: equals <see cref="GameRoot"/> (the `.minecraft`
        /// directory).
        /// </summary>
        public static readonly string Root           = GameRoot;

        public static readonly string Versions       = Path.Combine(GameRoot, "versions");
        public static readonly string Instances      = Path.Combine(GameRoot, "instances");
        public static readonly string Libraries      = Path.Combine(GameRoot, "libraries");
        public static readonly string Assets         = Path.Combine(GameRoot, "assets");
        public static readonly string Mods           = Path.Combine(GameRoot, "mods");
        public static readonly string Saves          = Path.Combine(GameRoot, "saves");
        public static readonly string Resourcepacks  = Path.Combine(GameRoot, "resourcepacks");
        public static readonly string Shaderpacks    = Path.Combine(GameRoot, "shaderpacks");
        public static readonly string Screenshots    = Path.Combine(GameRoot, "screenshots");
        public static readonly string GameLogs       = Path.Combine(GameRoot, "logs");

        // Launcher-owned.
        public static readonly string Logs           = Path.Combine(LauncherRoot, "logs");
        /// <summary>
        /// Two levels deep, so CreateDirectory also creates the intermediate cache folder.
        /// </summary>
        public static readonly string Downloads      = Path.Combine(LauncherRoot, "cache", "downloads");
        public static readonly string Jre            = Path.Combine(LauncherRoot, "runtime");
        public static readonly string Config         = Path.Combine(LauncherRoot, "config");

        /// <summary>True when the launcher is using the AppData fallback
        /// instead of the exe-adjacent directory.</summary>
        public static bool IsFallback { get; private set; }

        /// <summary>
        /// Runs after all field initializers, so every path EnsureCreated lists is already set.
        /// </summary>
        static DataPaths()
        {
            EnsureCreated();
        }

        private static string ResolveBase()
        {
            // Strip the trailing separator so `Path.Combine` builds
            // predictable absolute paths per call site.
            string exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // When the exe folder fails the write probe, everything moves under the roaming
            // AppData folder, and IsFallback stays true for the rest of the process.
            if (IsWritable(exeDir))
            {
                return exeDir;
            }
            IsFallback = true;
            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarvoLorPortable");
            // Unlike EnsureCreated, this is not wrapped, so a failure here escapes the type
            // initializer.
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        /// <summary>
        /// Probes whether `dir` is writable by dropping a tiny file.
        /// </summary>
        private static bool IsWritable(string dir)
        {
            // Any exception, including access denied or a missing folder, counts as not writable.
            try
            {
                string probe = Path.Combine(dir, ".bravelio-write-probe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureCreated()
        {
            string[] all =
            {
                GameRoot, Versions, Instances, Libraries, Assets,
                Mods, Saves, Resourcepacks, Shaderpacks, Screenshots, GameLogs,
                LauncherRoot, Logs, Downloads, Jre, Config,
            };
            // Each folder is tried on its own, so one failure does not stop the rest; callers
            // cannot assume every folder exists.
            foreach (string dir in all)
            {
                try { Directory.CreateDirectory(dir); }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Dedicated per-instance directory; each instance id gets its own
        /// folder.
        /// </summary>
        public static string InstanceDir(string id)
        {
            // The id is sanitized, not checked with IsSafeId, so an id that IsSafeId rejects still
            // maps to a folder. For example, "a/b" becomes "a_b".
            return Path.Combine(Instances, Sanitize(id));
        }

        /// <summary>
        /// True when `id` is safe to use as an instance-directory name: 1-128
        /// letters/digits/`-`/`.`/`_`, and not `.` or `..`.
        /// </summary>
        public static bool IsSafeId(string id)
        {
            // Length limits apply after trimming, so "  x  " counts as length 1.
            string value = (id ?? "").Trim();
            if (value.Length > 128) return false;
            if (value.Length == 0) return false;
            if (value == "." || value == "..") return false;
            foreach (char c in value)
            {
                // IsLetterOrDigit accepts any Unicode letter, not only ASCII.
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Path to the per-instance metadata file.</summary>
        public static string InstanceFile(string id)
        {
            return Path.Combine(InstanceDir(id), "instance.json");
        }

        public static string DownloadCache(string id, string version)
        {
            // Each part is sanitized separately, so a separator inside id or version cannot escape
            // Downloads. For id "pack" and version "1.2", the result is "pack-1.2.zip".
            string sanitizedId = Sanitize(id);
            string sanitizedVersion = Sanitize(version);
            return Path.Combine(Downloads, sanitizedId + "-" + sanitizedVersion + ".zip");
        }

        private static string Sanitize(string name)
        {
            // Runs of invalid characters collapse into one "_" because empty entries are dropped.
            // For example, "a//b" becomes "a_b", and "/a" becomes "a".
            string[] parts = (name ?? "").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries);
            string value = string.Join("_", parts).Trim();
            if (value.Length == 0)
            {
                // Null, empty or all-invalid input still yields a usable folder name.
                return "_";
            }
            if (value == "." || value == "..")
            {
                // A bare "." or ".." would otherwise point at the current or parent folder.
                return "_" + value;
            }
            return value;
        }
    }
}
