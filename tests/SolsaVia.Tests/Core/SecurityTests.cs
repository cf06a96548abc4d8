/*
 * Tests how ServiceException maps remote exception type names to local exception types, and that
 * an identity counts as authenticated only while its token is unexpired. Also holds the token
 * builder that SecurityManagerTests reuses.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using SolsaVia.Security;
using SolsaVia.Services;
using Xunit;

namespace SolsaVia.Tests.Core
{
    public class SecurityTests
    {
        /// <summary>
        /// Null and unknown names fall back to ServiceException, and two different remote names
        /// both map to AutoBookingDeleteException.
        /// </summary>
        [Theory]
        [InlineData(null, typeof(ServiceException))]
        [InlineData("SolsaVia.AffiliatedMembersOnlyException", typeof(UnaffiliatedMemberException))]
        [InlineData("SolsaVia.AutoBookingValidationException", typeof(AutoBookingRejectedException))]
        [InlineData("SolsaVia.InvalidUsernameOrPasswordException", typeof(InvalidCredentialException))]
        [InlineData("SolsaVia.MaxFreeBookingsLimitExceededException", typeof(BookingLimitExceededException))]
        [InlineData("SolsaVia.NotAllowedToDeleteAutoBookingException", typeof(AutoBookingDeleteException))]
        [InlineData("SolsaVia.AutoBookingNotFoundException", typeof(AutoBookingDeleteException))]
        [InlineData("SolsaVia.PlayerRestrictedException", typeof(PlayerNotAllowedException))]
        [InlineData("SolsaVia.TimeSlotsLockFailedException", typeof(TimeslotLockException))]
        [InlineData("SolsaVia.SomethingElseException", typeof(ServiceException))]
        public void RemoteExceptionTypesMapToTheirExceptions(string remoteType, Type expected)
        {
            var inner = new Exception();
            var exception = ServiceException.CreateException("message", remoteType, inner);

            // Whatever type is chosen, the message and inner exception are passed through.
            Assert.IsType(expected, exception);
            Assert.Equal("message", exception.Message);
            Assert.Same(inner, exception.InnerException);
        }

        /// <summary>
        /// Unsigned, with no issuer or audience, carrying a passport id claim and a validity window
        /// that opens two hours before expires.
        /// </summary>
        internal static string Token(DateTime expires) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("passportId", "42") }, notBefore: expires.AddHours(-2), expires: expires));

        [Fact]
        public void IdentityIsAuthenticatedUntilItsTokenExpires()
        {
            var identity = SolsaViaIdentity.Create("1001", Token(DateTime.UtcNow.AddHours(1)));

            Assert.True(identity.IsAuthenticated);
            // A token that expired a minute ago leaves the identity unauthenticated, as does a
            // default-constructed identity.
            Assert.False(SolsaViaIdentity.Create("1001", Token(DateTime.UtcNow.AddMinutes(-1))).IsAuthenticated);
            Assert.False(new SolsaViaIdentity().IsAuthenticated);
        }
    }
}
