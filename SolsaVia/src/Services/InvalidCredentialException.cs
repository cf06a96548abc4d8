/*
 * Built by CreateException for a remote InvalidUsernameOrPasswordException; deriving from
 * AuthenticationException lets callers handle it together with other login failures.
 */
using System;

namespace SolsaVia.Services
{
    public class InvalidCredentialException : AuthenticationException
    {
        public InvalidCredentialException() { }

        public InvalidCredentialException(string message)
            : base(message) { }

        public InvalidCredentialException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
