/*
 * Decides whether an announcement was already acknowledged by reducing it to a SHA-256 fingerprint
 * and comparing that with the one fingerprint saved in announcement-state.json. Callers take the
 * key from BuildKey, check IsConfirmed before showing, and call MarkConfirmed after
 * acknowledgement; saving a new key replaces the old one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using GarvoLor.Models;

namespace GarvoLor.Services;

// 公告内容指纹门禁：公告未变就不再弹窗打断；一旦标题/级别/正文/链接/更新时间任一改变，
// 指纹即变、再次弹出

public static class AnnouncementGate
{
    private static readonly string StatePath = Path.Combine(DataPaths.Config, "announcement-state.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class State
    {
        public string LastKey { get; set; } = "";
        public string LastTitle { get; set; } = "";
        public string ConfirmedAt { get; set; } = "";
    }

    public static string BuildKey(AnnouncementInfo ann)
    {
        // Fields are trimmed, Level is lowercased and Body is left as is, so whitespace or level
        // casing changes keep the same key while any body edit changes it.
        var joined = string.Join('\n',
            ann?.Title?.Trim() ?? "",
            ann?.Level?.Trim().ToLowerInvariant() ?? "",
            ann?.Body ?? "",
            ann?.LinkText?.Trim() ?? "",
            ann?.LinkUrl?.Trim() ?? "",
            ann?.UpdatedAt?.Trim() ?? "");
        // Yields 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined))).ToLowerInvariant();
    }

    public static bool IsConfirmed(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // A missing, unreadable or invalid state file loads as an empty State, so the announcement
        // counts as unconfirmed.
        return string.Equals(Load().LastKey, key, StringComparison.OrdinalIgnoreCase);
    }

    public static void MarkConfirmed(string key, AnnouncementInfo ann)
    {
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            Directory.CreateDirectory(DataPaths.Config);
            var state = new State
            {
                LastKey = key,
                LastTitle = ann?.Title?.Trim() ?? "",
                ConfirmedAt = DateTime.Now.ToString("o")
            };
            // Writing a temporary file and then moving it over the old one means a failed write
            // leaves the previous state file intact.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Save failures are appended to a log and logging failures are swallowed, so neither
            // reaches the caller.
            try
            {
                Directory.CreateDirectory(DataPaths.Logs);
                File.AppendAllText(Path.Combine(DataPaths.Logs, "announcement-error.log"),
                    $"{DateTime.Now:s} {ex.Message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    private static State Load()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));
                if (state != null) return state;
            }
        }
        catch { }
        return new State();
    }
}
