using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Hosting;
using SolsaVia.Api;
using SolsaVia.Core.Entities;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments;
using SolsaVia.Tests.Api;
using Xunit;
using static System.Threading.CancellationToken;

namespace SolsaVia.Tests.App
{
    // Green fees paid without a tee time and their receipts, through the app's screens on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class GreenFeeTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public GreenFeeTests(ApiFixture api) => _api = api;

        private Device SignIn() => _api.SignInOnDevice("1001");

        [Fact]
        public async Task MemberPagesThroughReceiptsAndOpensOne()
        {
            var tee = (await _api.SignIn("1001")).Service<RestTeeBookingService>();
            var payment = new GreenFeePayment { ClubId = 103, Entries = new[] { 1, 2 }.Select(i => new GreenFeePaymentEntry { Index = i, FeeId = 8, Booked = true }).ToList() };
            var state = await tee.SaveGreenFeePaymentAsync(payment, false, None);
            Billing.Approve(state.Signature);
            payment.PaymentId = state.PaymentId;
            Assert.True((await tee.SaveGreenFeePaymentAsync(payment, state.PaymentGatewayUri + "/return?card=1111", state.Signature, None)).Confirmed);

            using var device = SignIn();
            var screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(ReceiptsFragment).FullName));
            Assert.Contains("recycler_view (list, 10 rows)", screen);
            Assert.Matches(@"\[0\] Waikato Hills \| Today \d\d:\d\d, 2 players, \$60.00", screen);
            Assert.DoesNotContain("1 player, $85.00", screen);
            screen = device.Run("scroll recycler_view");
            Assert.Contains("recycler_view (list, 13 rows)", screen);
            Assert.Contains("1 player, $85.00", screen);

            screen = device.Run("item recycler_view 0");
            Assert.StartsWith("== SecondaryActivity: Receipt", screen);
            Assert.Contains("Player 2 | Green fee 9 holes: $30.00", screen);
            Assert.Contains("Total | $60.00", screen);
            Assert.Contains("paid with •••• 1111", screen);
        }
    }
}
