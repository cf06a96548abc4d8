/*
 * Keeps the ad list returned by the subclass's fetch until the expiry time that the same fetch
 * returned. GetAdsAsync serves every request from that cached list.
 */
using SolsaVia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Ads
{
    public abstract class AdRepository : IAdRepository
    {
        private IList<AdInfo> _ads;

        private DateTime _expiry;

        protected abstract Task<(IList<AdInfo> ads, DateTime expiry)> GetAdsAsync(CancellationToken cancellationToken);

        public async Task<IList<AdInfo>> GetAdsAsync(string adId, CancellationToken cancellationToken)
        {
            // The list is fetched again when the expiry time is in the past, compared in UTC, or
            // when nothing has been loaded yet.
            if (_expiry < DateTime.UtcNow || _ads == null)
            {
                var result = await GetAdsAsync(cancellationToken).ConfigureAwait(false);

                _ads = result.ads;
                _expiry = result.expiry;
            }

            // A null adId returns the cached list itself. Otherwise a new list of ads whose Id
            // matches is returned, which is empty if none match.
            return adId != null
                ? _ads.Where(ad => ad.Id == adId).ToList()
                : _ads;
        }
    }
}
