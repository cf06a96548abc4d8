/*
 * Declares an empty Friend class that holds no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class Friend
    {
    }
}
