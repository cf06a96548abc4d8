/*
 * Holds a booking record mapped from JSON (start and end window, preferred time, owner, entries)
 * with several properties renamed from their wire keys, and copies itself so the copy's entry list
 * can be changed without touching the original.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class AutoBooking
    {
        public Club Club { get; set; }

        public Course Course { get; set; }

        [JsonProperty(PropertyName = "EndTime")]
        public DateTime EndDate { get; set; }

        public IList<AutoBookingEntry> Entries { get; set; }

        [JsonProperty(PropertyName = "BookingId")]
        public int? Id { get; set; }

        public bool? IsNineHole { get; set; }

        [JsonProperty(PropertyName = "OwnerPassportId")]
        public int? OwnerId { get; set; }

        [JsonProperty(PropertyName = "PreferredTime")]
        public DateTime? PreferredDate { get; set; }

        [JsonProperty(PropertyName = "StartTime")]
        public DateTime StartDate { get; set; }

        public string Token { get; set; }



        /// <summary>
        /// MemberwiseClone copies every field by reference, so Club and Course stay shared with the
        /// original. Only Entries is rebuilt, each item through its own Clone; a null Entries stays
        /// null in the copy.
        /// </summary>
        public AutoBooking Clone()
        {
            AutoBooking clone = (AutoBooking)this.MemberwiseClone();
            

            if (Entries != null)
            {
                clone.Entries = new List<AutoBookingEntry>();
                foreach (AutoBookingEntry entry in Entries)
                    clone.Entries.Add(entry.Clone());
            }

            return clone;
        }


    }




}
