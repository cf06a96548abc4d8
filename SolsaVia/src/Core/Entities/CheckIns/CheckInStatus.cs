/*
 * A user's check-in state as JSON. The JSON names LocationText and CheckedInSinceUTC map onto
 * Location and CheckedInDate.
 */
using Newtonsoft.Json;
using System;

namespace SolsaVia.Core.Entities.CheckIns
{
    public class CheckInStatus
    {
        public bool IsCheckedIn { get; set; }

        [JsonProperty("LocationText")]
        public string Location { get; set; }

        [JsonProperty("CheckedInSinceUTC")]
        public DateTime CheckedInDate { get; set; }

        public string Purpose { get; set; }
    }
}
