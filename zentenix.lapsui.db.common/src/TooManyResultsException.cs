/*
 * A plain Exception subclass with the three standard constructors, adding no data of its own.
 */
using System;

namespace zentenix.lapsui.db.common
{
    public class TooManyResultsException : Exception
    {
        public TooManyResultsException() : base() { }
        public TooManyResultsException(string message) : base(message) { }
        public TooManyResultsException(string message, Exception innerException) : base(message, innerException) { }
    }
}
