/*
 * Turns timestamps into short English labels relative to a caller-supplied now: Format labels past
 * moments in coarser units as they age, and Deadline labels due dates. Day comparisons use
 * local-time calendar dates, and month names use the invariant culture.
 */
using System.Globalization;

using RalvoVo.ViewModels.Common;

namespace RalvoVo.ViewModels.Common;

/// <summary>Human-readable relative timestamps for change rows and deadlines.</summary>
internal static class RelativeTime
{
    /// <summary>A timestamp as a past-tense label ("2 h ago", "yesterday").</summary>
    public static string Format ( DateTimeOffset? at, DateTimeOffset now )
    {
        if (at is not { } timestamp)
        {
            return "";
        }

        TimeSpan age = now - timestamp;

        // A timestamp later than now gives a negative age, so it also reads as just now.
        if (age < TimeSpan.FromMinutes ( 1 ))
        {
            return "just now";
        }

        if (age < TimeSpan.FromHours ( 1 ))
        {
            return $"{(int) age.TotalMinutes} min ago";
        }

        // The same-day test sends late-evening times to the next branch: 23:30 seen at 01:00 is
        // 1.5 h old but reads yesterday.
        if (age < TimeSpan.FromHours ( 24 ) && timestamp.ToLocalTime ().Date == now.ToLocalTime ().Date)
        {
            return $"{(int) age.TotalHours} h ago";
        }

        if (timestamp.ToLocalTime ().Date == now.ToLocalTime ().Date.AddDays ( -1 ))
        {
            return "yesterday";
        }

        return timestamp.ToLocalTime ().ToString ( timestamp.Year == now.Year ? "MMM d" : "MMM d, yyyy",
                                                   CultureInfo.InvariantCulture );
    }

    /// <summary>A forward-looking deadline ("Fix by May 23"); overdue reads as such.</summary>
    public static string Deadline ( DateTimeOffset deadline, DateTimeOffset now )
    {
        DateTime fixByDate = deadline.ToLocalTime ().Date;
        DateTime today     = now.ToLocalTime ().Date;

        // This is checked before the day tests, so a deadline that passed earlier today reads
        // Overdue rather than Fix by today.
        if (deadline < now)
        {
            return "Overdue";
        }

        if (fixByDate == today)
        {
            return "Fix by today";
        }

        if (fixByDate == today.AddDays ( 1 ))
        {
            return "Fix by tomorrow";
        }

        return "Fix by " + deadline.ToLocalTime ().ToString ( "MMM d", CultureInfo.InvariantCulture );
    }
}
