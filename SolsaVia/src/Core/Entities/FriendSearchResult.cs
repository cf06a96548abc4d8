/*
 * Declares an empty FriendSearchResult class with no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class FriendSearchResult
    {
    }
}
