/*
 * Principal that wraps an identity and adds profile and check-in data. The parameterless form
 * wraps an empty SolsaViaIdentity, which is unauthenticated.
 */
using System.Security.Principal;
using System.Linq;
using System.Security.Claims;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.CheckIns;

namespace SolsaVia.Security
{
    public class SolsaViaPrincipal : ClaimsPrincipal
    {
        public SolsaViaPrincipal()
            : base(new SolsaViaIdentity())
        {
        }

        public SolsaViaPrincipal(IIdentity identity)
            : base(identity)
        {
        }

        public UserProfile Profile { get; set; }

        public CheckInStatus CheckInStatus { get; set; }

        /// <summary>
        /// Value of the first claim of type ClaimTypes.UserId, or null when there is none.
        /// </summary>
        public string UserId => this?.Claims?.FirstOrDefault(x => x.Type == ClaimTypes.UserId)?.Value;

        public string UserName => this?.Identity?.Name;
    }
}
