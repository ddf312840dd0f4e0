using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// A time span extensions.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Returns string with or without milisecond by TimeSpan value.
        /// </summary>
        public static string ToStringSansMilliseconds(this TimeSpan timeSpan)
        {
            // Days is 0 only for spans under one day. For example, 1 day, 2 h, 3 m and 4 s gives
            // "1.02:03:04". Custom formats show no sign, so minus 5 minutes gives "00:05:00".
            if (timeSpan.Days == 0)
            {
                return timeSpan.ToString(@"hh\:mm\:ss");
            }

            return timeSpan.ToString(@"d\.hh\:mm\:ss");
        }

        /// <summary>
        /// Returns string with or without seconds by TimeSpan value.
        /// </summary>
        public static string ToStringSansSeconds(this TimeSpan timeSpan)
        {
            // Seconds are cut off, not rounded, so 59 seconds gives "00:00".
            if (timeSpan.Days == 0)
            {
                return timeSpan.ToString(@"hh\:mm");
            }

            return timeSpan.ToString(@"d\.hh\:mm");
        }
    }
}
