/*
 * A message category id with a flag for whether it is enabled.
 */
namespace SolsaVia.Core.Entities
{
    public class MessageCategoryInfo
    {
        public bool Enabled { get; set; }

        public int Id { get; set; }
    }
}
