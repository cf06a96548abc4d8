/*
 * A region's numeric id and its name, with no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class Region
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
