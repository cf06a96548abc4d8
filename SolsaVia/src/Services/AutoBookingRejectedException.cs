/*
 * Stands for a remote AutoBookingValidationException; CreateException returns it for that suffix
 * and passes the server message and inner exception through unchanged.
 */
using System;

namespace SolsaVia.Services
{
    public class AutoBookingRejectedException : ServiceException
    {
        public AutoBookingRejectedException() { }

        public AutoBookingRejectedException(string message)
            : base(message) { }

        public AutoBookingRejectedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
