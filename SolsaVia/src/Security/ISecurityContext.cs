/*
 * Exposes the current user as a SolsaViaPrincipal.
 */
using System.Security.Claims;

namespace SolsaVia.Security
{
    public interface ISecurityContext
    {
        SolsaViaPrincipal User { get; }
    }
}
