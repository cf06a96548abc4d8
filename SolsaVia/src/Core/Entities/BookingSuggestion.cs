/*
 * A club, course, single date and player limit, exposed through IBookingSuggestion.
 */
using System;

namespace SolsaVia.Core.Entities
{
    public class BookingSuggestion : IBookingSuggestion
    {
        public Club Club { get; set; }

        public Course Course { get; set; }

        public DateTime Date { get; set; }

        public int MaxPlayerCount { get; set; }
    }
}
