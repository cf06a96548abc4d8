/*
 * Declares an empty Hole class that holds no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class Hole
    {
    }
}
