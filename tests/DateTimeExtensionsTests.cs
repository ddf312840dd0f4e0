/*
 * Checks that a millisecond count converts to a local DateTime and back unchanged, and that the
 * Epoch value converts to zero milliseconds.
 */
using System;
using SpacesLib.Utilities;
using Xunit;

namespace Express.Tests
{
    public class DateTimeExtensionsTests
    {
        [Fact]
        public void MillisecondsRoundTripThroughToDateTime()
        {
            long millis = 1700000000123;

            DateTime date = millis.ToDateTime();

            Assert.Equal(DateTimeKind.Local, date.Kind);
            Assert.Equal(millis, date.ToMilliseconds());
            Assert.Equal(0, DateTimeExtensions.Epoch.ToMilliseconds());
        }
    }
}
