/*
 * CreateException maps a remote PlayerRestrictedException to this type and keeps its message and
 * inner exception; otherwise it is a plain ServiceException subclass.
 */
using System;

namespace SolsaVia.Services
{
    public class PlayerNotAllowedException : ServiceException
    {
        public PlayerNotAllowedException() { }

        public PlayerNotAllowedException(string message)
            : base(message) { }

        public PlayerNotAllowedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
