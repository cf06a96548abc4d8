using System.Collections.Generic;
using System.Linq;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The playing partner picker's rows: the players on the tee time, the guest row, then the friends; a search lists results only.
    public class PlayerSearchAdapterTests
    {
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
            Assert.Equal("HTTHGHSS", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { carla }, "");
            Assert.Equal("HGHS", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { dev }, "");
            Assert.Equal("HTHG", Rows(adapter));

            adapter.SetPlayers(new List<ScorecardPlayer> { carla }, "car");
            Assert.Equal("R", Rows(adapter));
        }
    }
}
