/*
 * Data holder with a club, course, start and end date and a player limit, exposed through
 * IBookingSuggestion.
 */
using System;

namespace SolsaVia.Core.Entities
{
    public class AutoBookingSuggestion : IBookingSuggestion
    {
        public Club Club { get; set; }

        public Course Course { get; set; }

        public DateTime EndDate { get; set; }

        public int MaxPlayerCount { get; set; }

        public DateTime StartDate { get; set; }
    }
}
