/*
 * Runs the clubs tab on the device: a name search opens a club's page, and picking a region shows
 * its clubs on a map whose markers open club pages for the chosen date.
 */
using System;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The find-a-club job through the clubs tab on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class ClubsTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public ClubsTests(ApiFixture api) => _api = api;

        [Fact]
        public void MemberFindsAClubByNameAndThroughARegionOnTheMap()
        {
            using var device = _api.SignInOnDevice("1001");
            device.Run("tap ContinueButton");
            var screen = device.Run("tap Clubs");
            // The list starts with the current location, Auckland, ahead of the regions.
            Assert.Contains("[0] Current location | Auckland", screen);
            Assert.Contains("[3] Waikato", screen);

            screen = device.Run("type searchField Riv");
            Assert.Contains("[1] Riverbend Golf Club", screen);
            Assert.Contains("[3] Riverhead | New Zealand", screen);
            Assert.StartsWith("== SecondaryActivity: Riverbend Golf Club", device.Run("item searchRecyclerView 1"));
            device.Run("back");
            // A search with no match empties the list.
            Assert.Contains("searchRecyclerView (list, 0 rows)", device.Run("type searchField Zzz"));

            device.Run("type searchField ");
            // Date spinner row 1 is tomorrow, which the club page shows once it is opened from the
            // map.
            device.Run("select dateSpinner 1");
            screen = device.Run("item searchRecyclerView 2");
            Assert.Contains("marker [1] Harbour Links (hue 0)", screen);
            // Markers carry different hues, 0 and 150, and the check pins each hue to its club.
            Assert.Contains("marker [2] Waikato Hills (hue 150)", screen);
            // Tapping Waikato Hills stays on the map, while tapping Harbour Links opens its page.
            Assert.StartsWith("== MapActivity", device.Run("tap Waikato Hills"));
            screen = device.Run("tap Harbour Links");
            Assert.StartsWith("== SecondaryActivity: Harbour Links", screen);
            // The expected date uses the test's current culture, so it matches only if the app
            // formats dates the same way.
            Assert.Contains(DateTime.Today.AddDays(1).ToString("dddd d MMMM"), screen);
        }
    }
}
