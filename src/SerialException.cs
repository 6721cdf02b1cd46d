/*
 * Carries the two-character property code and the message of a device error reply, and joins both
 * with a comma as the exception text.
 */
using System;

namespace ValveControl
{
    public class SerialException : Exception
    {
        public string Property { get; set; }
        public string ErrorMessage { get; set; }

        public SerialException(string property, string errorMessage) : base(property + ", " + errorMessage)
        {
            Property = property;
            ErrorMessage = errorMessage;
        }
    }
}
