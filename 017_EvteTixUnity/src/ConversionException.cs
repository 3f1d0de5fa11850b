/*
 * Exception for conversion failures that carries a read-only list of diagnostic strings alongside
 * the message.
 */
using System;
using System.Collections.Generic;

namespace EvteTix.Unity
{
    /// <summary>
    /// Exception thrown when conversion validation fails.
    /// </summary>
    public class ConversionException : Exception
    {
        public IReadOnlyList<string> Diagnostics { get; }

        public ConversionException(string message, IReadOnlyList<string>? diagnostics = null)
            : base(message)
        {
            // A null list becomes an empty array, so no constructor leaves Diagnostics null.
            Diagnostics = diagnostics ?? Array.Empty<string>();
        }

        public ConversionException(string message, string diagnostic)
            : base(message)
        {
            Diagnostics = new string[] { diagnostic };
        }

        public ConversionException(string message, Exception innerException)
            : base(message, innerException)
        {
            Diagnostics = Array.Empty<string>();
        }
    }
}
