/*
 * Runs the green fee screens on the device: paying fees for players without a tee time, the paged
 * list of receipts, and a single receipt. Open starts the payment screen as the dashboard does,
 * with a GreenFeePayment for a club and day serialized into the intent. Payment outcomes depend on
 * Billing: a payment approved before Pay succeeds, and the others shown here are declined.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Hosting;
using Newtonsoft.Json;
using SolsaVia.Api;
using SolsaVia.Core.Entities;
using SolsaVia.TeeBooking.Mobile.UI;
using SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // Green fees paid without a tee time and their receipts, through the app's screens on the device, against the API server.
    [Collection(DeviceCollection.Name)]
    public class GreenFeeTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public GreenFeeTests(ApiFixture api) => _api = api;

        [Fact]
        public void MemberPaysGreenFeesPagesThroughReceiptsAndOpensOne()
        {
            using var device = _api.SignInOnDevice("1001");
            Open(device, 103, DateTime.UtcNow);
            // Rows 1 and 4 each get the first fee in the list, the 9-hole fee.
            foreach (var row in new[] { 1, 4 })
            {
                device.Run("item playerRecyclerView " + row);
                device.Run("item addGreenFeeEntry_feeRecycler 0");
            }
            device.Run("tap saveButton");
            // "Other" opens the new payment page, and its payment id is approved before Pay.
            Billing.Approve(Regex.Match(device.Run("tap Other"), "/payment/(\\w+)").Groups[1].Value);
            var screen = device.Run("tap Pay");
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("snackbar: Booking confirmed", screen);

            screen = device.StartActivity(typeof(SecondaryActivity), i => i.PutExtra("ContentFragment", typeof(ReceiptsFragment).FullName));
            // The receipts list loads a first page of 10 rows, newest first. The older $85 receipt
            // is not on it.
            Assert.Contains("recycler_view (list, 10 rows)", screen);
            Assert.Matches(@"\[0\] Waikato Hills \| Today \d\d:\d\d, 2 players, \$60.00", screen);
            Assert.DoesNotContain("1 player, $85.00", screen);
            // A refresh reloads the same first page and does not add the next one.
            screen = device.Run("refresh swipe_refresh_layout");
            Assert.Contains("recycler_view (list, 10 rows)", screen);
            Assert.DoesNotContain("1 player, $85.00", screen);
            // Scrolling to the end loads the next page, which brings the list to 13 rows and
            // includes the $85 receipt.
            screen = device.Run("scroll recycler_view");
            Assert.Contains("recycler_view (list, 13 rows)", screen);
            Assert.Contains("1 player, $85.00", screen);

            // The newest receipt is the payment just made: two 9-hole fees of $30 each, paid with
            // the card ending 4242.
            screen = device.Run("item recycler_view 0");
            Assert.StartsWith("== SecondaryActivity: Receipt", screen);
            Assert.Contains("Player 2 | Green fee 9 holes: $30.00", screen);
            Assert.Contains("Total | $60.00", screen);
            Assert.Contains("paid with •••• 4242", screen);
        }

        // The green fee screen as the dashboard starts it for a club on a day.
        private static string Open(Device device, int clubId, DateTime date, params GreenFeePaymentEntry[] entries) => device.StartActivity(typeof(SecondaryActivity), i => i
            .PutExtra("ContentFragment", typeof(GreenFeePaymentDetailsFragment).FullName)
            .PutExtra("solsavia.greenFeePayment", JsonConvert.SerializeObject(new GreenFeePayment { ClubId = clubId, Date = date, Entries = entries.ToList(), IsNineHole = false, MaxPlayerCount = 4 })));

        // Member 1001, then a guest, at Waikato Hills, whose visitor fees are $30 for 9 holes and $45 for 18.
        [Fact]
        public void MemberAndGuestPayGreenFeesThatTheCardServiceDeclines()
        {
            using (var device = _api.SignInOnDevice("1001"))
            {
                Assert.Contains("clubNameTextView (TextView) \"Waikato Hills\"", Open(device, 103, DateTime.UtcNow));
                device.Run("item playerRecyclerView 1");
                // Row 1 takes the 18-hole fee at $45 and row 4 the 9-hole fee at $30, so the total
                // is $75.
                device.Run("item addGreenFeeEntry_feeRecycler 1");
                Assert.Contains("[0] Green fee 9 holes | 9 holes, $30.00", device.Run("item playerRecyclerView 4"));
                var screen = device.Run("item addGreenFeeEntry_feeRecycler 0");
                Assert.Contains("[1] Green fee 18 holes (twice round) | 18 holes | $45.00", screen);
                Assert.Contains("[4] Green fee 9 holes | 9 holes | $30.00", screen);
                Assert.Contains("totalValueTextView (TextView) \"$75.00\"", screen);
                // Removing the $30 player drops the total to $45, and Undo brings it back to $75.
                screen = device.Run("swipe playerRecyclerView 4");
                Assert.Contains("totalValueTextView (TextView) \"$45.00\"", screen);
                Assert.Contains("snackbar: Player 2 removed [Undo]", screen);
                Assert.Contains("totalValueTextView (TextView) \"$75.00\"", device.Run("tap Undo"));

                // The saved card and then a new payment method are both declined, and the screen
                // stays open each time.
                Assert.Contains("A FAIRWAY | Visa **** **** **** 4242", device.Run("tap saveButton"));
                Assert.Contains("The payment was declined.", device.Run("tap A FAIRWAY"));
                device.Run("tap OK");
                device.Run("tap saveButton");
                Assert.StartsWith("== NewPaymentMethodActivity", device.Run("tap Other"));
                Assert.Contains("The payment was declined.", device.Run("tap Pay"));
                device.Run("tap OK");

                // With both players removed, cancelling asks for confirmation and returns to the
                // dashboard.
                device.Run("swipe playerRecyclerView 1");
                device.Run("swipe playerRecyclerView 4");
                Assert.Contains("Do you want to cancel this green fee payment?", device.Run("tap cancelButton"));
                Assert.StartsWith("== MainActivity", device.Run("tap positive"));
            }

            using var guest = _api.StartApp();
            guest.Run("tap guestButton");
            guest.Run("type searchField Hills");
            guest.Run("item searchRecyclerView 1");
            Assert.Contains("[1] Green fee 18 holes (twice round) | 18 holes, $45.00", guest.Run("item playerRecyclerView 1"));
            Assert.Contains("totalValueTextView (TextView) \"$45.00\"", guest.Run("item addGreenFeeEntry_feeRecycler 1"));
            // A guest has no saved card, so saving goes straight to the payment page. Nothing is
            // approved before Pay, and the payment is declined.
            Assert.StartsWith("== NewPaymentMethodActivity", guest.Run("tap saveButton"));
            Assert.Contains("The payment was declined.", guest.Run("tap Pay"));
        }

        // A fee of another club is marked on its player; Riverbend is closed on Mondays, so it charges no fees then.
        [Fact]
        public void AFeeTheClubDoesNotOfferIsMarkedAndAClosedDayHasNoFees()
        {
            using var device = _api.SignInOnDevice("1001");
            // The preset player holds fee 5 as already booked, a fee club 103 does not offer.
            Open(device, 103, DateTime.UtcNow, new GreenFeePaymentEntry { Index = 1, FeeId = 5, Booked = true, ClubFeeDescription = "Visitor 18 holes" });
            device.Run("item playerRecyclerView 4");
            device.Run("item addGreenFeeEntry_feeRecycler 0");
            var screen = device.Run("tap saveButton");
            // Saving marks that player's row with the message and shows no general error.
            Assert.Contains("[2] This fee is not offered by the club.", screen);
            Assert.DoesNotContain("! error", screen);

            // Days until the next Monday, or 0 when today is a Monday. For example, on a Wednesday
            // it is (1 - 3 + 7) % 7 = 5.
            var monday = DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7);
            Open(device, 101, monday);
            screen = device.Run("item playerRecyclerView 1");
            // On a closed day the fee list is empty and says why.
            Assert.Contains("addGreenFeeEntry_feeRecycler (list, 0 rows)", screen);
            Assert.Contains("The club has no green fees for this day.", screen);
        }
    }
}
