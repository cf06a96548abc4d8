/*
 * Abstract base for login-related service failures; InvalidCredentialException and
 * UnaffiliatedMemberException derive from it, so one catch handles both kinds.
 */
using System;

namespace SolsaVia.Services
{
    public abstract class AuthenticationException : ServiceException
    {
        protected AuthenticationException() { }

        protected AuthenticationException(string message)
            : base(message) { }

        protected AuthenticationException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
