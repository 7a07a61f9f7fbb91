/*
 * Exception type with no extra data, built with or without a message.
 */
using System;

namespace zentenix.http.Http
{
    public class TerminateSessionException : Exception
    {
        public TerminateSessionException() : base() { }
        public TerminateSessionException(string message) : base(message) { }
    }
}
