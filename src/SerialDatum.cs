/*
 * Parses one reply line into a two-character property code and its value. The value is a string
 * when the line holds a double quote and an integer after '=' otherwise. A line that holds '!' is
 * thrown as a SerialException instead.
 */
using ReactiveUI;
using System;

namespace ValveControl
{
    public class SerialDatum
    {
        public string Property { get; set; }
        public object Data { get; set; }

        public static SerialDatum ToSerialDatum(string dataString)
        {
            int errorIndex = dataString.IndexOf('!');
            if (errorIndex != -1)
            {
                // The two characters before '!' are the code and the rest is the message; "<1
                // A0!oops" gives A0 and oops.
                throw new SerialException(dataString.Substring(errorIndex - 2, 2), dataString.Substring(errorIndex + 1, dataString.Length - (errorIndex + 1)));
            }
            int stringStart = dataString.IndexOf('"');
            if (stringStart != -1)
            {
                // The code sits three characters before the quote, and the two trailing characters
                // are cut off; "<1 A0#\"abc\"\r" gives A0 and abc.
                return new SerialDatum
                {
                    Property = dataString.Substring(stringStart - 3, 2),
                    Data = dataString.Substring(stringStart + 1, dataString.Length - (stringStart + 3))
                };
            }

            // With no '=', equalsIndex is -1 and Substring throws; "<1 B2=3\r" gives B2 and 3,
            // since int.Parse accepts the trailing carriage return as white space.
            int equalsIndex = dataString.IndexOf('=');
            return new SerialDatum
            {
                Property = dataString.Substring(equalsIndex - 2, 2),
                Data = int.Parse(dataString.Substring(equalsIndex + 1, dataString.Length - (equalsIndex + 1)))
            };
        }
    }
}
