/*
 * The user's profile: birth date, clubs, gender, name and contact details.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class UserProfile
    {
        [JsonProperty("Dob")]
        public DateTime? BirthDate { get; set; }

        public IList<Club> Clubs { get; set; }

        /// <summary>
        /// StringEnumConverter writes Gender by its name, such as Male, rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Gender Gender { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Address { get; set; }

        public string PhoneNumber { get; set; }
    }
}
