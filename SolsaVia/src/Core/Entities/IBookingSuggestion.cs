/*
 * A booking suggestion: a club, a course and a maximum player count.
 */
namespace SolsaVia.Core.Entities
{
    public interface IBookingSuggestion
    {
        Club Club { get; set; }

        Course Course { get; set; }

        int MaxPlayerCount { get; set; }
    }
}
