/*
 * Checks two parsers: SerialDatum.ToSerialDatum, which splits a valve reply into a property name
 * and a typed value or throws SerialException for an error reply, and
 * ValveConfiguration.FromConfigurationIndex, which maps indexes 0 to 4 to valve layouts.
 */
using System;
using System.Linq;
using ValveControl;
using Xunit;

namespace ValveControl.Tests
{
    public class SerialDatumTests
    {
        [Fact]
        public void ReadsIntStringAndErrorReplies()
        {
            // An = after the property name marks a number, so Data compares equal to the int -2.
            var number = SerialDatum.ToSerialDatum("<1 B1=-2\r");
            Assert.Equal("B1", number.Property);
            Assert.Equal(-2, number.Data);

            // A # marks quoted text, and the quotes are dropped, leaving "3".
            var text = SerialDatum.ToSerialDatum("<1 A7#\"3\"\r");
            Assert.Equal("A7", text.Property);
            Assert.Equal("3", text.Data);

            // A ! marks an error, and the text after it becomes ErrorMessage, even with no
            // trailing carriage return.
            var error = Assert.Throws<SerialException>(() => SerialDatum.ToSerialDatum("<1 B1!position out of range"));
            Assert.Equal("B1", error.Property);
            Assert.Equal("position out of range", error.ErrorMessage);
        }

        [Fact]
        public void MapsConfigurationIndexesZeroToFour()
        {
            Assert.Equal(new[] { 2, 5, 5, 5, 6 }, new[] { 0, 1, 2, 3, 4 }
                .Select(index => ValveConfiguration.FromConfigurationIndex(index).MaxPosition));
            Assert.Equal("6 ring ports, 1 center port, 3 grooves, 5 positions", ValveConfiguration.FromConfigurationIndex(2).ConfigurationString);
            // The indexes just outside the range 0 to 4 are both rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => ValveConfiguration.FromConfigurationIndex(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ValveConfiguration.FromConfigurationIndex(5));
        }
    }
}
