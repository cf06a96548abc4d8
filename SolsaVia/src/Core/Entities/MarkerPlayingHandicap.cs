/*
 * Declares an empty MarkerPlayingHandicap class with no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class MarkerPlayingHandicap
    {
    }
}
