/*
 * One named green fee of a club, with its id and an eighteen-holes flag.
 */
namespace SolsaVia.Core.Entities
{
    public class ClubFeeDetail
    {
        public int ClubFeeDetailId { get; set; }

        public float GreenFee { get; set; }

        public bool IsEighteenHoles { get; set; }

        public string Name { get; set; }
    }
}
