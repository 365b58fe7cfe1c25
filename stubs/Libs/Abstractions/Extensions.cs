// Small replacement of the outside library Braroro.Elvovia.TC.Libs.Abstractions (extensions), written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Parses an ISO 8601 text into UTC. A text without offset is taken as local time.
        /// Throws on bad text.
        /// </summary>
        public static DateTime FromString(this string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal);
        }

        public static string ToStringUtc(this DateTime value)
        {
            return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        public static string ToStringLocal(this DateTime value)
        {
            return value.ToLocalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// FNV-1a over the characters: the same value on every run and machine, never negative.
        /// </summary>
        public static int GetDeterministicHashCodeAbs(this string value)
        {
            uint hash = 2166136261;
            foreach (char c in value ?? "")
            {
                hash = unchecked((hash ^ c) * 16777619);
            }

            return (int)(hash & 0x7FFFFFFF);
        }

        public static string ToString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }
    }
}
