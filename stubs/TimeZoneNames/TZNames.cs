// Stand-in for the TimeZoneNames NuGet package, which is not served here: only the member the code calls.
using System;
using System.Collections.Generic;

namespace TimeZoneNames
{
    /// <summary>Standard and daylight abbreviations of a zone, e.g. "EST" and "EDT".</summary>
    public class TimeZoneValues
    {
        public string Standard { get; set; }
        public string Daylight { get; set; }
    }

    public static class TZNames
    {
        // US zones by Windows and IANA id: standard and daylight abbreviations.
        private static readonly Dictionary<string, string[]> UsZones = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Eastern Standard Time", new[] { "EST", "EDT" } },
            { "US Eastern Standard Time", new[] { "EST", "EDT" } },
            { "America/New_York", new[] { "EST", "EDT" } },
            { "America/Detroit", new[] { "EST", "EDT" } },
            { "America/Indiana/Indianapolis", new[] { "EST", "EDT" } },
            { "America/Kentucky/Louisville", new[] { "EST", "EDT" } },
            { "US/Eastern", new[] { "EST", "EDT" } },
            { "Central Standard Time", new[] { "CST", "CDT" } },
            { "America/Chicago", new[] { "CST", "CDT" } },
            { "US/Central", new[] { "CST", "CDT" } },
            { "Mountain Standard Time", new[] { "MST", "MDT" } },
            { "America/Denver", new[] { "MST", "MDT" } },
            { "America/Boise", new[] { "MST", "MDT" } },
            { "US/Mountain", new[] { "MST", "MDT" } },
            { "US Mountain Standard Time", new[] { "MST", "MST" } },
            { "America/Phoenix", new[] { "MST", "MST" } },
            { "US/Arizona", new[] { "MST", "MST" } },
            { "Pacific Standard Time", new[] { "PST", "PDT" } },
            { "America/Los_Angeles", new[] { "PST", "PDT" } },
            { "US/Pacific", new[] { "PST", "PDT" } },
            { "Alaskan Standard Time", new[] { "AKST", "AKDT" } },
            { "America/Anchorage", new[] { "AKST", "AKDT" } },
            { "US/Alaska", new[] { "AKST", "AKDT" } },
            { "Hawaiian Standard Time", new[] { "HST", "HST" } },
            { "Pacific/Honolulu", new[] { "HST", "HST" } },
            { "US/Hawaii", new[] { "HST", "HST" } },
        };

        /// <summary>
        /// The abbreviations of the zone with this Windows or IANA id. The culture is not used:
        /// US zones get their usual English abbreviations, other zones their UTC offsets
        /// ("UTC-03"), and an unknown id gives null abbreviations.
        /// </summary>
        public static TimeZoneValues GetAbbreviationsForTimeZone(string timeZoneId, string language)
        {
            if (string.IsNullOrEmpty(timeZoneId))
                return new TimeZoneValues();

            if (UsZones.TryGetValue(timeZoneId, out var names))
                return new TimeZoneValues { Standard = names[0], Daylight = names[1] };

            // Other ids of the same US zones, e.g. "America/Indiana/Knox" for Central.
            if ((TimeZoneInfo.TryConvertIanaIdToWindowsId(timeZoneId, out var windowsId) && UsZones.TryGetValue(windowsId, out names))
                || (TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, out var ianaId) && UsZones.TryGetValue(ianaId, out names)))
                return new TimeZoneValues { Standard = names[0], Daylight = names[1] };

            TimeZoneInfo zone;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (Exception)
            {
                return new TimeZoneValues();
            }

            // The daylight offset is the one of January or July (whichever differs from the base).
            var year = DateTime.UtcNow.Year;
            var january = zone.GetUtcOffset(new DateTime(year, 1, 15, 12, 0, 0, DateTimeKind.Utc));
            var july = zone.GetUtcOffset(new DateTime(year, 7, 15, 12, 0, 0, DateTimeKind.Utc));
            var standard = Offset(zone.BaseUtcOffset);
            var daylight = Offset(january != zone.BaseUtcOffset ? january : july);
            return new TimeZoneValues { Standard = standard, Daylight = daylight };
        }

        /// <summary>"UTC", "UTC-03", "UTC+05:30".</summary>
        private static string Offset(TimeSpan offset)
        {
            if (offset == TimeSpan.Zero) return "UTC";
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            var abs = offset.Duration();
            return abs.Minutes == 0 ? $"UTC{sign}{abs.Hours:00}" : $"UTC{sign}{abs.Hours:00}:{abs.Minutes:00}";
        }
    }
}
