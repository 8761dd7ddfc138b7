/*
 * Compares version strings as lists of numbers split on dot, dash, plus and underscore; IsLower
 * and Equivalent are built on Compare.
 */
using System.Globalization;

namespace GarvoLor.Services;

/// <summary>点分版本号比较，越大越新。</summary>
public static class VersionCompare
{
    /// <summary>a 小于 b 时返回负数，相等为 0，大于为正数（按点分段逐段数值比较）。</summary>
    public static int Compare(string? a, string? b)
    {
        var x = Split(a);
        var y = Split(b);
        var n = Math.Max(x.Length, y.Length);
        for (var i = 0; i < n; i++)
        {
            // Missing segments count as 0 and segments compare numerically, so 1.2 equals 1.2.0
            // and 1.10 is newer than 1.9.
            var left = i < x.Length ? x[i] : 0;
            var right = i < y.Length ? y[i] : 0;
            if (left != right) return left.CompareTo(right);
        }
        return 0;
    }

    /// <summary>版本号严格小于最低要求版本。</summary>
    public static bool IsLower(string? version, string? min) => Compare(version, min) < 0;

    /// <summary>两个版本号是否等价；任一为空时按文本比较。</summary>
    public static bool Equivalent(string? a, string? b)
    {
        // Blank input skips the numeric rules: "" against "0" compares as text and is not
        // equivalent, though Compare returns 0.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        return Compare(a, b) == 0;
    }

    /// <summary>按分隔符分割并只保留每段开头的数字。</summary>
    private static long[] Split(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return [];
        var parts = version.Split(['.', '-', '+', '_']);
        var list = new List<long>(parts.Length);
        foreach (var p in parts)
        {
            var digits = new string(p.TakeWhile(char.IsDigit).ToArray());
            // Only leading digits count, so "2rc1" is 2 and "beta" is 0; a digit run too large for
            // long also yields 0.
            list.Add(long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0);
        }
        return [.. list];
    }
}
