/*
 * Inside SolsaVia.Services this name hides System.UnauthorizedAccessException, so an unqualified
 * reference here means this ServiceException subtype, not the framework one.
 */
using System;

namespace SolsaVia.Services
{
    public class UnauthorizedAccessException : ServiceException
    {
        public UnauthorizedAccessException() { }

        public UnauthorizedAccessException(string message)
            : base(message) { }

        public UnauthorizedAccessException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
