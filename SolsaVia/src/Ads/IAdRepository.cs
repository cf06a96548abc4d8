/*
 * Declares how ads are fetched asynchronously, optionally narrowed to a single ad id.
 */
using SolsaVia.Core.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Ads
{
    public interface IAdRepository
    {
        Task<IList<AdInfo>> GetAdsAsync(string adId, CancellationToken cancellationToken);
    }
}
