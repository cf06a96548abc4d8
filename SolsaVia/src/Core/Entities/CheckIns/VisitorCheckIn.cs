/*
 * A visitor's check-in request for a club. It has an optional course, contact details, a device
 * identifier and the purpose of the visit, and IRegistrationService.CheckIn takes it.
 */
namespace SolsaVia.Core.Entities.CheckIns
{
    public class VisitorCheckIn
    {
        public int ClubId { get; set; }

        public int? CourseId { get; set; }

        public string Name { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public string DeviceUniqueIndentifier { get; set; }

        public string Purpose { get; set; }

        public string Address { get; set; }
    }
}
