/*
 * Claims identity built from a JWT access token. Create parses the token's claims into the
 * identity, keeps the parsed token as BootstrapContext for AccessToken to return, and adds the
 * user name as a claim. Whether it counts as authenticated depends on the token's expiry as well
 * as on the base rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;

namespace SolsaVia.Security
{
    public class SolsaViaIdentity : ClaimsIdentity
    {
        public static SolsaViaIdentity Create(string userName, string accessToken)
        {
            if (userName == null)
                throw new ArgumentNullException(nameof(userName));
            if (accessToken == null)
                throw new ArgumentNullException(nameof(accessToken));

            var handler = new JwtSecurityTokenHandler();

            JwtSecurityToken token = handler.ReadJwtToken(accessToken);
            var identity = new SolsaViaIdentity(token.Claims, "SolsaVia", ClaimTypes.UserName)
            {
                BootstrapContext = token
            };
            // Adding this claim makes Name return userName, because ClaimTypes.UserName was passed
            // as the name claim type.
            identity.AddClaim(new Claim(ClaimTypes.UserName, userName, ClaimValueTypes.Integer64));

            return identity;
        }

        /// <summary>
        /// False when no token is held (a null ValidTo compares false) or when ValidTo is not after
        /// now. The base check also needs an authentication type, so an identity from the
        /// parameterless constructor is never authenticated.
        /// </summary>
        public override bool IsAuthenticated => AccessToken?.ValidTo > DateTime.UtcNow && base.IsAuthenticated;

        public SolsaViaIdentity()
        {
        }

        public SolsaViaIdentity(IEnumerable<Claim> claims)
            : base(claims)
        {
        }

        [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "<Pending>")]
        public SolsaViaIdentity(IEnumerable<Claim> claims, string authenticationType)
            : base(claims, authenticationType)
        {
        }

        [SuppressMessage("Usage", "CA2208:Instantiate argument exceptions correctly", Justification = "<Pending>")]
        public SolsaViaIdentity(IEnumerable<Claim> claims, string authenticationType, string nameType)
            : base(claims, authenticationType, nameType, roleType: null)
        {
        }

        public JwtSecurityToken AccessToken => BootstrapContext as JwtSecurityToken;
    }
}
