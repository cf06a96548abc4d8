/*
 * One fee line: an amount, a quantity and its index in the list.
 */
namespace SolsaVia.Core.Entities
{
    public class FeeEntry
    {
        public float Amount { get; set; }

        public int Index { get; set; }

        public int Quantity { get; set; }
    }
}
