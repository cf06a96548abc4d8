/*
 * Stands for a remote MaxFreeBookingsLimitExceededException; ServiceException.CreateException
 * builds it from that type-name suffix with the given message and inner exception.
 */
using System;

namespace SolsaVia.Services
{
    public class BookingLimitExceededException : ServiceException
    {
        public BookingLimitExceededException() { }

        public BookingLimitExceededException(string message)
            : base(message) { }

        public BookingLimitExceededException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
