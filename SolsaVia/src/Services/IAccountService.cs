/*
 * Contract for fetching one account transaction by its integer id, asynchronously.
 */
using SolsaVia.Core.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services
{
    public interface IAccountService
    {
        Task<AccountTransaction> GetTransaction(int id, CancellationToken cancellationToken);
    }
}
