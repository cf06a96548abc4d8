/*
 * Declares an empty PlayerProfile class that holds no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class PlayerProfile
    {
    }
}
