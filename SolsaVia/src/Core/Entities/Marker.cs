/*
 * Declares an empty Marker class that holds no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class Marker
    {
    }
}
