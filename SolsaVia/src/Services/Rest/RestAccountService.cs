/*
 * Reads one account transaction by id from the accounts/ endpoints as JSON. GetTransaction sets
 * authorization and sends a GET, throws whatever WrapIfNetworkException returns if the send fails,
 * and picks AccountTransaction out of the body that GetResult parses.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestAccountService : RestService, IAccountService
    {
        public RestAccountService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            // Because "accounts/" ends in a slash, relative requests resolve beneath it: with a
            // base path of /api/, "transaction/7" becomes /api/accounts/transaction/7.
            Client.BaseAddress = new Uri(Client.BaseAddress, "accounts/");
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<AccountTransaction> GetTransaction(int id, CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync(string.Format("transaction/{0}", id), cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response);
                // The null-conditional access returns null instead of throwing when the body has
                // no AccountTransaction field.
                return result["AccountTransaction"]?.ToObject<AccountTransaction>();
            }
        }
    }
}
