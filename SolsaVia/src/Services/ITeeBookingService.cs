using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core.Entities;

namespace SolsaVia.Services
{
    /// <summary>
    /// A service providing access to the tee booking APIs
    /// </summary>
    public interface ITeeBookingService
    {

        /// <summary>
        /// Calculates the Booking Fee based on the supplied Booking request and returns these back
        /// to the user
        /// </summary>
        Task<BookingFee> CalculateBookingFeeAsync(Booking booking, CancellationToken cancellationToken);

        /// <summary>
        /// Allows a user to cancel a previously created auto-booking.
        /// </summary>
        Task CancelAutoBookingAsync(int autoBookingId, CancellationToken cancellationToken);

        /// <summary>
        /// Searches for clubs made available to apps, given the specified parameters
        /// </summary>
        Task<IList<ClubAvailability>> FindAvailableClubsAsync(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken);

        /// <summary>
        /// Searches for clubs made available to apps, given the specified parameters
        /// </summary>
        Task<IList<ClubAvailability>> FindAvailableClubsAsync(DateTime date, int regionId, CancellationToken cancellationToken);

        /// <summary>
        /// Finds a club that matches given search criteria
        /// </summary>
        Task<IList<Club>> FindClubsAsync(string name, CancellationToken cancellationToken);

        /// <summary>
        /// Searches for tee time players by name at teh given timeslot
        /// </summary>
        Task<IList<Player>> FindPlayersAsync(string name, int timeslotId, int? resultCount, CancellationToken cancellationToken);

        /// <summary>
        /// Searches for tee time players by name for a given autobooking at the given timeslot
        /// </summary>
        Task<IList<Player>> FindPlayersAsync(string name, int? autoBookingId, int clubId, DateTime date, int? resultCount, CancellationToken cancellationToken);

        /// <summary>
        /// Finds available timeslots for a specific club and course on a specific date
        /// </summary>
        /// <param name="clubId">The selected club identifier for timeslots</param>
        /// <param name="courseId">The selected course identifier for timeslots</param>
        /// <param name="date">The date to search for timeslots</param>
        Task<(IList<Timeslot> Timeslots, bool IsAutoBookingAvailable)> FindTimeslotsAsync(int clubId, int? courseId, DateTime date,
            bool? friendSlotsOnly, CancellationToken cancellationToken);

        /// <summary>
        /// Finds available timeslots for a specific club and course on a specific date
        /// </summary>
        /// <param name="clubId">The selected club identifier for timeslots</param>
        /// <param name="courseId">The selected course identifier for timeslots</param>
        /// <param name="date">The date to search for timeslots</param>
        /// <param name="playerCount">The current number of players in this round</param>
        /// <param name="specialsOnly">Returns only timeslots that are flagged as a special</param>
        /// <param name="nineHolesOnly">Returns only timeslots where the availability is for 9 holes only</param>
        Task<(IList<Timeslot> Timeslots, bool IsAutoBookingAvailable)> FindTimeslotsAsync(int clubId, int? courseId, DateTime date,
            int playerCount, bool specialsOnly, bool nineHolesOnly, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of all clubs which support apps
        /// </summary>
        Task<IList<Club>> GetAllClubsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of regions for all available clubs
        /// </summary>
        Task<IList<Region>> GetAllRegionsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of regions for all clubs which support apps
        /// </summary>
        Task<IList<Region>> GetAllClubRegionsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a specified booking that is linked to the user's account
        /// </summary>
        Task<AutoBooking> GetAutoBookingAsync(int autoBookingId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of dates of timeslots for the current user
        /// </summary>
        /// <param name="clubId">The selected club identifier for timeslots</param>
        /// <param name="courseId">The selected course identifier for timeslots</param>
        /// <param name="startDate">The start of the date range to search for bookings</param>
        /// <param name="endDate">The end of the date range to search for bookings</param>
        /// <param name="suggestionCount">The maximum number of suggestions to return</param>
        Task<(IList<BookingDateInfo> BookingDates, IList<SuggestedBookingDateInfo> SuggestedBookingDates)> GetBookingDatesAsync(int? clubId,
            int? courseId, DateTime? startDate, DateTime? endDate, int? suggestionCount, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a list of current bookings for a user. A value of null may be specified for clubId
        /// to return all bookings across all clubs.
        /// </summary>
        Task<(
            IList<Booking> Bookings,
            IList<AutoBooking> AutoBookings,
            IList<BookingSuggestion> BookingSuggestions,
            IList<AutoBookingSuggestion> AutoBookingSuggestions)> GetBookingsAndSuggestionsAsync(int? clubId, int? suggestionCount, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the address information for the specified club ID.
        /// </summary>
        Task<ClubAddress> GetClubAddressAsync(int clubId, double? latitude, double? longitude, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of available courses at a specified club.
        /// </summary>
        Task<(IList<Course> Courses, bool IsCourseSelectionAllowed)> GetCoursesAsync(int clubId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets friends eligible to be added as playing partners for the specified timeslot.
        /// If the timeslot has greenfee payment not received then only friends whose selected overrides eligible
        /// payment link with the timeslot's payment link ids can be listed
        /// </summary>
        Task<IList<Player>> GetEligibleFriendsAsync(int timeslotId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets friends eligible to be added as playing partners for the specified timeslot.
        /// If the timeslot has greenfee payment not received then only friends whose selected overrides eligible
        /// payment link with the timeslot's payment link ids can be listed
        /// </summary>
        Task<IList<Player>> GetEligibleFriendsAsync(int autoBookingId, int clubId, DateTime date, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the specified timeslot
        /// </summary>
        /// <param name="timeslotId">ID of the timeslot to query</param>
        /// <param name="lockId">Optional ID of the lock that was created for this transaction</param>
        Task<Timeslot> GetTimeslotAsync(int timeslotId, int? lockId, CancellationToken cancellationToken);

        /// <summary>
        /// Locks one or more timeslots to ensure the resource is exclusively available for the specified lock duration.
        /// </summary>
        /// <param name="timeslotIds">IDs of the timeslots to lock</param>
        /// <param name="clubId">ID of the <see cref="Club"/> the the timeslots are for</param>
        /// <param name="lockId">Optional ID of the lock to be extended. <para>If lockId is null or does not exist, a new lock is created.</para></param>
        /// <param name="duration">Optional duration in minutes to hold the timeslot locks. <para>If null, default is 10 minutes.</para></param>
        Task LockTimeslotsAsync(IList<int> timeslotIds, int clubId, int? lockId, int? duration, CancellationToken cancellationToken);

        /// <summary>
        /// Allow user to save an autobooking
        /// </summary>
        Task<AutoBooking> SaveAutoBookingAsync(AutoBooking autoBooking, CancellationToken cancellationToken);

        /// <summary>
        /// Allows user to booking a timeslot at a club
        /// </summary>
        Task<BookingState> SaveBookingAsync(Booking booking, bool useStoredPaymentCards, CancellationToken cancellationToken);

        /// <summary>
        /// Allows user to booking a timeslot at a club
        /// </summary>
        Task<BookingState> SaveBookingAsync(Booking booking, string paymentUri, string signature, CancellationToken cancellationToken);

        /// <summary>
        /// Removes timeslot locks that were previously created
        /// </summary>
        /// <param name="clubId">ID of the <see cref="Club"/> that the timeslots are for</param>
        /// <param name="lockId">ID of the lock previously created</param>
        Task UnlockTimeslotsAsync(int clubId, int? lockId, CancellationToken cancellationToken);

        #region Unattended Greenfee Payment

        /// <summary>
        /// It searches Availability Date for any option which has unattended option
        /// </summary>
        Task<IList<ClubAvailability>> FindUnattendedGreenFeePaymentClubs(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken);

        /// <summary>
        /// Get the Club's Green Fee rates for the specified date
        /// </summary>
        Task<IList<ClubFeeDetail>> GetClubFeesAsync(DateTime date, int clubId, int? courseId, int? memberId, int? nonAffiliateId, bool? isEighteenHoles, bool? showAllFees, CancellationToken cancellationToken);

        /// <summary>
        /// Calculate the Green Fee Total for each payee of a specified booking
        /// </summary>
        Task<CalculateGreenFeePayment> CalculatePlayerGreenFees(GreenFeePayment booking, CancellationToken cancellationToken);

        /// <summary>
        /// Saves the Green Fee Payment in Sell Online
        /// </summary>
        Task<GreenFeePaymentState> SaveGreenFeePaymentAsync(GreenFeePayment greenFeePayment, bool useStoredPaymentCards, CancellationToken cancellationToken);

        /// <summary>
        /// Saves the Green Fee Payment in Sell Online
        /// </summary>
        Task<GreenFeePaymentState> SaveGreenFeePaymentAsync(GreenFeePayment greenFeePayment, string paymentUri, string signature, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the list of bookings for each day for the current user
        /// </summary>
        Task<IList<FeePaymentReceipt>> GetFeePaymentReceipts(DateTime date, CancellationToken cancellationToken);

        /// <summary>
        /// Shows the Green Fee Payments Receipts for the specified booking
        /// </summary>
        Task<FeePaymentReceipt> GetFeePaymentReceiptDetails(int feePaymentId, CancellationToken cancellationToken);

        /// <summary>
        /// To get the green fee list
        /// </summary>
        Task<(IList<FeePaymentReceipt> Receipts, bool HasNextPage)> ListGreenFeePayments(int? rangeFromPaymentId, int pageSize, CancellationToken cancellationToken);

        #endregion
    }
}
