/*
 * Declares an empty Comment class that holds no data and no logic.
 */
namespace SolsaVia.Core.Entities
{
    public class Comment
    {
    }
}
