/*
 * Drops the sub-second part of a DateTime by subtracting the leftover ticks.
 */
using System;

namespace brideTor {
    public static class DateTimeExtensions {
        public static DateTime TruncateMilliseconds(this DateTime dateTime) {
            return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
