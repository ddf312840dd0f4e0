using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// An Int64 extensions.
    /// </summary>
    public static class Int64Extensions
    {
        /// <summary>
        /// Despite the name, each unit step divides by 1024, not 1000.
        /// </summary>
        public const int ThousandthMarker = 1024;

        /// <summary>
        /// Returns corresponding DateTime for specified long with miliseconds.
        /// </summary>
        /// <param name="millis">Input long with miliseconds.</param>
        /// <returns>Corresponding DateTime.</returns>
        public static DateTime ToDateTime(this long millis)
        {
            // Unless the epoch is of Local kind, ToLocalTime treats the sum as UTC and shifts it
            // to the machine's time zone.
            var result = DateTimeExtensions.Epoch;
            result = result.AddMilliseconds(millis);
            return result.ToLocalTime();
        }

        /// <summary>
        /// Divides until the value is below 1024 or the last unit is reached, so sizes beyond GB
        /// stay in GB. Zero and negative values keep the first unit. For example, 1536 gives "1.5
        /// KB", or "002 KB" with zeroDecimalPlaces, because "000" pads to three digits and rounds.
        /// </summary>
        private static string UnitFormatting(long fileSize, string[] units, bool zeroDecimalPlaces)
        {
            int unitIndex = 0;
            var refinedSize = (float)fileSize;
            
            while (refinedSize >= ThousandthMarker && unitIndex + 1 < units.Length)
            {
                unitIndex++;
                refinedSize /= ThousandthMarker;
            }

            if (zeroDecimalPlaces)
            {
                return string.Format("{0:000} {1}", refinedSize, units[unitIndex]);
            }

            // Up to two decimals with trailing zeros dropped: 1048576 gives "1 MB". The decimal
            // separator follows the current culture.
            return string.Format("{0:0.##} {1}", refinedSize, units[unitIndex]);
        }

        /// <summary>
        /// Returns a string indicating the number of bytes transferred, preceded by a suffix to indicate the next increment of thousand (KB/MB/GB).
        /// </summary>
        /// <param name="bytesTransferred">The fileSize to be represented.</param>
        public static string ToStringThousandthBytesPerSecond(this long bytesTransferred, bool zeroDecimalPlaces = false)
        {
            var units = new[] { "B/S", "KB/S", "MB/S", "GB/S" };

            return UnitFormatting(bytesTransferred, units, zeroDecimalPlaces);
        }

        /// <summary>
        /// Returns a string indicating the size as if it were a file length, preceded by a suffix to indicate the next increment of thousand (KB/MB/GB).
        /// </summary>
        /// <param name="fileSize">The fileSize to be represented.</param>
        public static string ToStringThousandthByte(this long fileSize, bool zeroDecimalPlaces = false)
        {
            var units = new[] { "B", "KB", "MB", "GB" };

            return UnitFormatting(fileSize, units, zeroDecimalPlaces);
        }
    }
}
