using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Hosting;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Services.Rest;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using SolsaVia.Tests.Api;
using Xunit;
using static System.Threading.CancellationToken;

namespace SolsaVia.Tests.App
{
    // The scorecard jobs through the app's screens on the device, against the API server: member 1001 is checked in at Riverbend.
    [Collection(DeviceCollection.Name)]
    public class ScorecardTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public ScorecardTests(ApiFixture api) => _api = api;

        private async Task<RestScorecardService> CheckIn()
        {
            Session session = await _api.SignIn("1001");
            Assert.True(await session.Service<RestRegistrationService>().CheckIn(new VisitorCheckIn { ClubId = 101, Name = "Anna Fairway", EmailAddress = "anna.fairway@example.com", Purpose = "PLAYING_GOLF" }, None));
            return session.Service<RestScorecardService>();
        }

        private Device SignIn() => _api.SignInOnDevice("1001");

        [Fact]
        public async Task MemberCreatesAScorecardWithAMarker()
        {
            var cards = await CheckIn();
            using var device = SignIn();
            var screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(MemberScorecardDetailFragment).FullName));
            Assert.Contains("savefeed (Button) \"Create scorecard\" (disabled)", screen);

            device.Run("tap selectmarker");
            screen = device.Run("tap holes9RadioButton");
            Assert.Contains("Yellow", screen);
            Assert.DoesNotContain("White", screen);
            screen = device.Run("tap holes18RadioButton");
            Assert.DoesNotContain("Yellow", screen);
            Assert.Contains("selectmarker (TextView) \"White\"", device.Run("item clubRecyclerView 1"));

            Assert.StartsWith("== MainActivity", device.Run("tap savefeed"));
            var card = (await cards.GetActiveScorecards(None)).Last();
            Assert.Equal("White", card.Club.Course.Marker.MarkerName);
            Assert.Empty(card.Entries);
        }
    }
}
