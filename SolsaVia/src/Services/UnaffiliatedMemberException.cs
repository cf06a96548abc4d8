/*
 * Built from a remote AffiliatedMembersOnlyException by CreateException. As an
 * AuthenticationException, it is caught together with invalid-credential failures.
 */
using System;

namespace SolsaVia.Services
{
    public class UnaffiliatedMemberException : AuthenticationException
    {
        public UnaffiliatedMemberException() { }

        public UnaffiliatedMemberException(string message)
            : base(message) { }

        public UnaffiliatedMemberException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
