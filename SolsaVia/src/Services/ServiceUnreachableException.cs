/*
 * A ServiceException subtype with the usual three constructors. CreateException never returns it,
 * so code must construct it directly.
 */
using System;

namespace SolsaVia.Services
{
    public class ServiceUnreachableException : ServiceException
    {
        public ServiceUnreachableException() { }

        public ServiceUnreachableException(string message)
            : base(message) { }

        public ServiceUnreachableException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
