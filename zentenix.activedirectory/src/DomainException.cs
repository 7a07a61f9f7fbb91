using System;

namespace zentenix.activedirectory
{
    /// <summary>
    /// Thrown by the domain query classes when a directory lookup fails; the directory's own error
    /// is kept as the inner exception.
    /// </summary>
    public class DomainException : Exception
    {
        public DomainException(string message) : base(message)
        {
        }

        public DomainException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
