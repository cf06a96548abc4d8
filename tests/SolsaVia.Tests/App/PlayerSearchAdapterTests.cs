/*
 * Checks how the two player picker adapters lay out and bind their rows. Scorecard adapters are
 * built directly, fed players with SetPlayers, and each row's view type is turned into one letter
 * so a whole layout can be compared as a string. The booking adapter is bound on a real
 * RecyclerView from the device's top activity to check that a recycled view is made tappable
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The playing partner picker's rows: the players on the tee time, the guest row, then the friends; a search lists results only.
    [Collection(DeviceCollection.Name)]
    public class PlayerSearchAdapterTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public PlayerSearchAdapterTests(ApiFixture api) => _api = api;

        // Suggestion, Guest, Result, Header, Tee time player.
        private static string Rows(PlayerSearchAdapter adapter) => string.Concat(Enumerable.Range(0, adapter.ItemCount).Select(i => "SGRHT"[adapter.GetItemViewType(i)]));

        [Fact]
        public void TeeTimePlayersThenTheGuestRowThenFriends()
        {
            var adapter = new PlayerSearchAdapter("1001", false);
            var ben = new ScorecardPlayer { Name = "Ben Putter", IsFriendOfUser = true, IsOnSameTeeTime = true };
            var carla = new ScorecardPlayer { Name = "Carla Birdie", IsFriendOfUser = true };
            var dev = new ScorecardPlayer { Name = "Dev Bunker", IsOnSameTeeTime = true };

            adapter.SetPlayers(new List<ScorecardPlayer> { ben, carla, dev }, "");
            // Ben and Dev are on the tee time (H T T), then comes the guest section (H G). Ben and
            // Carla are friends (H S S), so Ben is listed in both sections.
            Assert.Equal("HTTHGHSS", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { carla }, "");
            // With no tee-time player, that section and its header are left out.
            Assert.Equal("HGHS", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { dev }, "");
            // With no friend, the friends section and its header are left out.
            Assert.Equal("HTHG", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { carla }, "car");
            // A non-empty search text replaces the sections with a single result row and no
            // headers.
            Assert.Equal("R", Rows(adapter));
        }

        // The booking's player picker: a row view that showed an affiliate who may not be booked, shown again for the member.
        [Fact]
        public void TheMembersOwnRowCanBeTappedInARecycledView()
        {
            using var device = _api.StartApp();
            // This is the bookings PlayerSearchAdapter, a different class from the scorecard one
            // above, built with the member's name.
            var adapter = new TeeBooking.Mobile.UI.Bookings.PlayerSearchAdapter("Anna Fairway", false);
            adapter.SetPlayers(new List<Player> { new Player { Name = "Dev Bunker", IsBookable = false } }, "");
            // One holder is created and bound twice. The test therefore checks that binding sets
            // Clickable and Enabled again instead of keeping the previous row's state.
            var holder = adapter.OnCreateViewHolder(new RecyclerView(device.TopActivity), adapter.GetItemViewType(5));

            adapter.OnBindViewHolder(holder, 5);
            Assert.False(holder.ItemView.Clickable);
            adapter.OnBindViewHolder(holder, 1);
            Assert.True(holder.ItemView.Clickable);
            Assert.True(holder.ItemView.FindViewById<Android.Widget.TextView>(TeeBooking.Mobile.Resource.Id.player).Enabled);
        }
    }
}
