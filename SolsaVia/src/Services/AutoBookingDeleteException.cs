/*
 * Returned by ServiceException.CreateException when the remote type name ends with
 * NotAllowedToDeleteAutoBookingException or AutoBookingNotFoundException, so both surface as this
 * one type.
 */
using System;

namespace SolsaVia.Services
{
    public class AutoBookingDeleteException : ServiceException
    {
        public AutoBookingDeleteException() { }

        public AutoBookingDeleteException(string message)
            : base(message) {  }

        public AutoBookingDeleteException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
