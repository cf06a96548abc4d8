/*
 * CreateException returns this for a remote TimeSlotsLockFailedException and carries over the
 * server message and inner exception.
 */
using System;

namespace SolsaVia.Services
{
    public class TimeslotLockException : ServiceException
    {
        public TimeslotLockException() { }

        public TimeslotLockException(string message)
            : base(message) { }

        public TimeslotLockException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
