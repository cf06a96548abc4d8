/*
 * Base for every service error here, plus a factory that turns the server's exception type name
 * into a local subclass. CreateException tests the name against known suffixes in a fixed order
 * and returns the first match, keeping the message and inner exception. A blank or unrecognized
 * name yields a plain ServiceException.
 */
using System;

namespace SolsaVia.Services
{
    public class ServiceException : Exception
    {
        public ServiceException() { }

        public ServiceException(string message)
            : base(message) { }

        public ServiceException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Matching uses suffixes with an ordinal, case-sensitive comparison, so
        /// namespace-qualified names match. "Remote.Errors.InvalidUsernameOrPasswordException"
        /// becomes InvalidCredentialException, while "invalidusernameorpasswordexception" falls
        /// through to a plain ServiceException.
        /// </summary>
        internal static ServiceException CreateException(string message, string remoteExceptionType, Exception innerException)
        {
            if (String.IsNullOrWhiteSpace(remoteExceptionType))
                return new ServiceException(message, innerException);

            if (remoteExceptionType.EndsWith("AffiliatedMembersOnlyException", StringComparison.Ordinal))
                return new UnaffiliatedMemberException(message, innerException);

            if (remoteExceptionType.EndsWith("AutoBookingValidationException", StringComparison.Ordinal))
                return new AutoBookingRejectedException(message, innerException);

            if (remoteExceptionType.EndsWith("InvalidUsernameOrPasswordException", StringComparison.Ordinal))
                return new InvalidCredentialException(message, innerException);

            if (remoteExceptionType.EndsWith("MaxFreeBookingsLimitExceededException", StringComparison.Ordinal))
                return new BookingLimitExceededException(message, innerException);

            // Two remote names map to one local type, so callers cannot tell a refused deletion
            // from a missing auto-booking by exception type alone.
            if (remoteExceptionType.EndsWith("NotAllowedToDeleteAutoBookingException", StringComparison.Ordinal) ||
                remoteExceptionType.EndsWith("AutoBookingNotFoundException", StringComparison.Ordinal))
                return new AutoBookingDeleteException(message, innerException);

            if (remoteExceptionType.EndsWith("PlayerRestrictedException", StringComparison.Ordinal))
                return new PlayerNotAllowedException(message, innerException);

            if (remoteExceptionType.EndsWith("TimeSlotsLockFailedException", StringComparison.Ordinal))
                return new TimeslotLockException(message, innerException);

            return new ServiceException(message, innerException);
        }
    }
}
