using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// A DateTime extensions.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The start of the service's millisecond timestamps.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the milliseconds since the epoch, in UTC; the inverse of Int64Extensions.ToDateTime.
        /// </summary>
        public static long ToMilliseconds(this DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Returns the local date and time in the current culture's short form.
        /// </summary>
        public static string ToStringFormattedLocalDateTime(this DateTime dateTime)
        {
            return dateTime.ToLocalTime().ToString("g");
        }
    }
}
