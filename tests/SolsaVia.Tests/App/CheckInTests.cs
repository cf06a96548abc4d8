/*
 * Runs the visitor check-in screen on the device for a member and for a guest, against the API
 * server. Each test chooses a club through the course search, fills in the form and saves.
 * AssertCheckedIn then checks the dashboard message and asks the app's own registration service,
 * resolved from its Autofac container, whether the check-in was stored and where. The member test
 * also checks that later starts and sign-ins read that check-in back.
 */
using System.Threading;
using Android.Hosting;
using Autofac;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.CheckIns;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The visitor check-in job through the app's screens on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class CheckInTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public CheckInTests(ApiFixture api) => _api = api;

        // The check-in screen as the announcement starts it.
        private static string OpenCheckIn(Device device) =>
            device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(CheckInFragment).FullName));

        /// <summary>
        /// Must be called with the form complete. It saves, then checks the check-in status the app
        /// itself reports, not just the message on screen.
        /// </summary>
        private static void AssertCheckedIn(Device device, string location)
        {
            var screen = device.Run("tap check_in_save_button");
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("Check-in successful", screen);
            // Waits on the task with .Result, which blocks the test thread until the registration
            // service answers.
            CheckInStatus status = ((TeeBooking.Mobile.App)device.TopActivity.Application).Container.Resolve<IRegistrationService>().GetCheckInStatus(CancellationToken.None).Result;
            Assert.True(status.IsCheckedIn);
            Assert.Equal(location, status.Location);
        }

        [Fact]
        public void MemberChecksInAtAClubFoundByNameThenThroughARegion()
        {
            using var device = _api.StartApp();
            device.Run("type userNameField 1002");
            device.Run("type passwordField golf1002");
            // Not checked in yet, so signing in shows the announcement.
            Assert.Contains("-- dialog: Announcement", device.Run("tap loginButton"));

            // The member's phone number is filled in before anything is typed.
            Assert.Contains("check_in_phone (EditText) \"+64 21 555 0102\"", OpenCheckIn(device));
            // Saving with no club chosen shows a dialog, which is dismissed with OK before going
            // on.
            Assert.Contains("Please select a club", device.Run("tap check_in_save_button"));
            device.Run("tap OK");
            device.Run("tap check_in_club");
            Assert.Contains("[1] Riverbend Golf Club, Championship", device.Run("type courseSearchText river"));
            Assert.Contains("check_in_club (TextView) \"Riverbend Golf Club, Championship\"", device.Run("item courseRecyclerView 1"));
            device.Run("tap check_in_club");
            // Row 3 of the unfiltered list narrows it to a region's courses, which lists Waikato
            // Hills and not Riverbend.
            var screen = device.Run("item courseRecyclerView 3");
            Assert.Contains("[1] Waikato Hills, Hills Nine", screen);
            Assert.DoesNotContain("Riverbend", screen);
            device.Run("item courseRecyclerView 1");
            // The terms button shows the visitor register, and back returns to the form with its
            // entries kept.
            Assert.Contains("Visitor register", device.Run("tap check_in_terms_button"));
            device.Run("back");
            device.Run("select check_in_purpose 1");
            AssertCheckedIn(device, "Waikato Hills, Hills Nine");

            // The next start reads the check-in, and so does a typed sign-in, so the announcement stays away.
            Assert.DoesNotContain("Announcement", device.Run("start"));
            // Signing out and in again by typing checks the sign-in path separately from a
            // restart.
            device.Run("menu signOutAction");
            device.Run("type userNameField 1002");
            device.Run("type passwordField golf1002");
            Assert.DoesNotContain("Announcement", device.Run("tap loginButton"));
        }

        [Fact]
        public void GuestChecksInOnceTheFormHasEachDetail()
        {
            using var device = _api.StartApp();
            device.Run("tap guestButton");
            OpenCheckIn(device);
            device.Run("tap check_in_club");
            // "hamil" matches a place, and picking it lists the courses there.
            Assert.Contains("[1] Hamilton", device.Run("type courseSearchText hamil"));
            Assert.Contains("[1] Waikato Hills, Hills Nine", device.Run("item courseRecyclerView 1"));
            device.Run("item courseRecyclerView 1");

            // Each pass saves and expects the error for the next missing detail, and no longer the
            // previous error, which shows that the last fill cleared it.
            var previous = "Please select a club";
            foreach (var (error, fill) in new[]
            {
                ("check_in_name_input_layout error", "type check_in_name Gus Guest"),
                ("country_code_input_layout error", "type CheckInEmailAddress gus@example.com"),
                ("phone_input_layout error", "type check_in_phone 021 555 0199"),
                ("address_input_layout error", "type check_in_address 1 Main Street"),
                ("Please select a purpose", "tap OK"),
            })
            {
                var screen = device.Run("tap check_in_save_button");
                Assert.Contains(error, screen);
                Assert.DoesNotContain(previous, screen);
                previous = error;
                // The last fill is "tap OK", which dismisses the purpose dialog before the purpose
                // is chosen below.
                device.Run(fill);
            }

            device.Run("select check_in_purpose 2");
            AssertCheckedIn(device, "Waikato Hills, Hills Nine");
            // The dashboard now shows the check-in notice instead of the announcement.
            Assert.Contains("You are checked in at Waikato Hills.", device.Run("tap Bookings"));
        }
    }
}
