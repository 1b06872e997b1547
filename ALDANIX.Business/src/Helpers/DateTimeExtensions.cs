using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace ALDANIX.Business.Helpers
{
    /// <summary>
    /// Moves UTC times to and from the user's zone and the US Eastern, Central and Pacific zones.
    /// The user's zone is given either as the user's local time text kept on sessions and orders
    /// (a date with its UTC offset, possibly wrapped in single quotes) or as a zone id, Windows
    /// ("Eastern Standard Time") or IANA ("America/New_York").
    /// </summary>
    public static class DateTimeExtensions
    {
        private static readonly ConcurrentDictionary<string, TimeZoneInfo> Zones =
            new ConcurrentDictionary<string, TimeZoneInfo>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeZoneInfo Eastern = FindZone("America/New_York");
        private static readonly TimeZoneInfo Central = FindZone("America/Chicago");
        private static readonly TimeZoneInfo Pacific = FindZone("America/Los_Angeles");

        /// <summary>The UTC time in the user's zone; unchanged when the zone cannot be told.</summary>
        public static DateTime ToUserTimeZone(this DateTime utc, string userZone)
        {
            var value = Unquote(userZone);
            if (string.IsNullOrEmpty(value)) return utc;

            if (TryParseOffset(value, out var offset))
                return DateTime.SpecifyKind(Shift(AsUtc(utc), offset), DateTimeKind.Unspecified);

            var zone = FindZone(value);
            return zone != null ? FromUtc(utc, zone) : utc;
        }

        /// <summary>
        /// The user's local time moved to UTC (the reverse of ToUserTimeZone); unchanged when the
        /// zone cannot be told.
        /// </summary>
        public static DateTime AdjustUserTimeZone(this DateTime local, string userZone)
        {
            var value = Unquote(userZone);
            if (string.IsNullOrEmpty(value)) return local;

            if (TryParseOffset(value, out var offset))
                return DateTime.SpecifyKind(Shift(local, -offset), DateTimeKind.Utc);

            var zone = FindZone(value);
            if (zone == null) return local;

            var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            // A time skipped by the spring change does not exist in the zone: the standard offset is used.
            if (zone.IsInvalidTime(unspecified))
                return DateTime.SpecifyKind(Shift(unspecified, -zone.BaseUtcOffset), DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, zone);
        }

        public static DateTime ToESTTimeZone(this DateTime utc) => FromUtc(utc, Eastern);

        public static DateTime ToCSTTimeZone(this DateTime utc) => FromUtc(utc, Central);

        public static DateTime ToPSTTimeZone(this DateTime utc) => FromUtc(utc, Pacific);

        private static DateTime FromUtc(DateTime utc, TimeZoneInfo zone)
        {
            if (zone == null) return utc;
            return TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc), zone);
        }

        /// <summary>The time moved by the offset, kept at DateTime.MinValue/MaxValue instead of overflowing.</summary>
        private static DateTime Shift(DateTime value, TimeSpan offset)
        {
            if (offset < TimeSpan.Zero && value.Ticks < -offset.Ticks) return DateTime.MinValue;
            if (offset > TimeSpan.Zero && DateTime.MaxValue.Ticks - value.Ticks < offset.Ticks) return DateTime.MaxValue;
            return value.Add(offset);
        }

        /// <summary>Times of unspecified kind are taken as UTC, local ones are converted.</summary>
        private static DateTime AsUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>The zone with this Windows or IANA id, or null; each id is looked up once.</summary>
        private static TimeZoneInfo FindZone(string id) => Zones.GetOrAdd(id, key =>
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(key);
            }
            catch (Exception)
            {
                return null;
            }
        });

        private static bool TryParseOffset(string value, out TimeSpan offset)
        {
            offset = TimeSpan.Zero;
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                && !DateTimeOffset.TryParse(value, out parsed))
                return false;
            offset = parsed.Offset;
            return true;
        }

        private static string Unquote(string value) => value?.Replace("'", "").Trim();
    }
}
