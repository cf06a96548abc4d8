/*
 * Pairs a Club with the lines of its address as strings.
 */
using System.Collections.Generic;

namespace SolsaVia.Core.Entities
{
    public class ClubAddress
    {
        public IEnumerable<string> AddressLines { get; set; }

        public Club Club { get; set; }
    }
}
