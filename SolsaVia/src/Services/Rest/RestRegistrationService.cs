/*
 * Posts visitor check-ins and reads the check-in status from endpoints under a base address
 * extended with registration/, asking for JSON replies. CheckIn serializes the check-in and
 * reports the reply's Success flag; GetCheckInStatus maps the whole reply object to CheckInStatus.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestRegistrationService : RestService, IRegistrationService
    {
        public RestRegistrationService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            Client.BaseAddress = new Uri(Client.BaseAddress, "registration/");
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<bool> CheckIn(VisitorCheckIn visitorCheckIn, CancellationToken cancellationToken)
        {
            if (visitorCheckIn == null)
                throw new ArgumentNullException(nameof(visitorCheckIn));

            // A null check-in has already thrown above, so no request goes out for it.
            string json = JsonConvert.SerializeObject(visitorCheckIn);

            EnsureAuthorizationHeader();

            using (HttpResponseMessage response = await PostJsonContent("visitor-check-in", json, cancellationToken).ConfigureAwait(false))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                // A reply without a Success key counts as false.
                return result["Success"]?.Value<bool>() ?? false;
            }
        }

        public async Task<CheckInStatus> GetCheckInStatus(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            // Only the GetAsync call sits in the try, so errors from GetResult are not passed
            // through WrapIfNetworkException; whatever that method returns is what gets thrown.
            try
            {
                response = await Client.GetAsync("check-in-status", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            // The response is declared outside the try so that it can still be disposed here after
            // reading.
            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result.ToObject<CheckInStatus>();
            }
        }
    }
}
