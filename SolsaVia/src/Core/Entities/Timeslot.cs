/*
 * One bookable tee time with its entries. Most properties are renamed from their JSON names, so
 * the JSON names must stay the same when members are renamed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class Timeslot
    {
        [JsonProperty("FriendlySlotAlias")]
        public string Alias { get; set; }

        [JsonProperty("IsDiscount")]
        public bool Discounted { get; set; }

        /// <summary>
        /// Read from MinGreenFee. It stays null when no fee is given.
        /// </summary>
        [JsonProperty("MinGreenFee")]
        public float? Fee { get; set; }

        public IList<BookingEntry> Entries { get; set; }

        [JsonProperty("TimeSlotId")]
        public int Id { get; set; }

        [JsonProperty("AffiliatedMembersOnly")]
        public bool? IsAffiliatedMembersOnly { get; set; }

        [JsonProperty("NineHoleSlot")]
        public bool? IsNineHole { get; set; }

        /// <summary>
        /// MaxPlayerCount is read from the JSON name NumberOfTimeSlots.
        /// </summary>
        [JsonProperty("NumberOfTimeSlots")]
        public int MaxPlayerCount { get; set; }

        public int? StartTee { get; set; }

        public int? TicketId { get; set; }

        /// <summary>
        /// The slot's date and time come from SlotDateTime.
        /// </summary>
        [JsonProperty("SlotDateTime")]
        public DateTime Time { get; set; }
    }
}
