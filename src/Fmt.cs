/*
 * Turns a ProgressSnapshot into a single progress line with a 20-slot bar, percentage, file
 * counts, megabytes, rate and ETA. Megabytes use the invariant culture, so the decimal point does
 * not depend on locale.
 */
using System.Globalization;

namespace BrareRix;

/// <summary>Formatação de mostrador (MB, taxa, ETA e a linha ASCII).</summary>
internal static class Fmt
{
    public static string Mb(long b) => (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);

    public static string Eta(ProgressSnapshot s)
    {
        // With a rate under 1 byte/s, or nothing left to fetch, the ETA is shown as unknown.
        if (s.BytesPerSec < 1 || s.BytesTotal <= s.BytesDone) return "--:--";
        var t = TimeSpan.FromSeconds((s.BytesTotal - s.BytesDone) / s.BytesPerSec);
        // 3725 s remaining gives "1:02:05", and 125 s gives "02:05".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>Linha única, ASCII.</summary>
    public static string Line(ProgressSnapshot s)
    {
        // A zero total counts as 100%, and the value is capped at 100. For example, 50 of 200
        // bytes gives 25%, which fills 5 of the 20 slots.
        var pct = s.BytesTotal > 0 ? (int)Math.Min(100, s.BytesDone * 100 / s.BytesTotal) : 100;
        var filled = pct * 20 / 100;
        return $"[{new string('#', filled)}{new string('-', 20 - filled)}] {pct,3}%  " +
               $"{s.FilesDone}/{s.FilesTotal} arq  {Mb(s.BytesDone)}/{Mb(s.BytesTotal)} MB  {Mb((long)s.BytesPerSec)} MB/s  ETA {Eta(s)}";
    }
}
