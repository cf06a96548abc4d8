/*
 * Talks to a tee-booking web API: each public method checks its arguments, builds a URL or JSON
 * body, sends it to a path under the "teebooking/" base address, and turns the JSON reply into
 * entity types. Nearly every call follows one sequence: serialize an anonymous object or JObject,
 * call EnsureAuthorizationHeader, send through Client or PostJsonContent, pass the response to
 * GetResult, and read named properties from the JObject it returns. Booking entries and green-fee
 * payment entries are reshaped by two private mappers before they are sent. Lock, unlock and
 * booking-save requests share one negative lock ID per instance, used when no lock ID is given or
 * the user is not authenticated, so those calls on one instance refer to the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Resources;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Services.Rest
{
    /// <summary>
    /// Implements ITeeBookingService over HTTP on top of RestService, whose Client,
    /// SecurityContext, EnsureAuthorizationHeader, WrapIfNetworkException, GetResult and
    /// PostJsonContent are what every member below builds on.
    /// </summary>
    public class RestTeeBookingService : RestService, ITeeBookingService
    {
        /// <summary>
        /// Lock ID chosen once per instance and never changed afterwards. Lock and unlock fall back
        /// to it when the caller passes no lock ID, and booking saves send it for unauthenticated
        /// users, so those requests all name the same lock.
        /// </summary>
        private readonly int _guestLockId;

        public RestTeeBookingService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config) : base(securityContext, appContext, config)
        {
            // The trailing slash matters for relative URI resolution: a base ending in "api/"
            // becomes "api/teebooking/", and later relative paths such as "clubs" resolve to
            // "api/teebooking/clubs". Without the slash, each relative path would replace the
            // "teebooking" segment instead of being appended to it.
            Client.BaseAddress = new Uri(Client.BaseAddress, "teebooking/");
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Random.Next excludes its upper bound, so the value falls between int.MinValue and
            // -2. It can never be 0, which SaveBookingAsync sends for authenticated users, and it
            // can never clash with a non-negative lock ID.
            _guestLockId = new Random().Next(int.MinValue, -1);
        }

        /// <summary>
        /// Posts the booking's entries to "calculate-fees" and maps the whole reply object onto
        /// BookingFee. Nothing is saved.
        /// </summary>
        public async Task<BookingFee> CalculateBookingFeeAsync(Booking booking, CancellationToken cancellationToken)
        {
            if (booking == null)
                throw new ArgumentNullException("booking");

            // Entries are split by IsEditable: editable ones go under Entries and the rest under
            // NoBookEntries. If booking.Entries is null, both properties are serialized as null.
            // The Where filters are lazy and run only when SerializeObject enumerates them.
            var parameters = new
            {
                ClubId = booking.ClubId,
                Entries = ToEntryObjects(booking.Entries?.Where(e => e.IsEditable)),
                NoBookEntries = ToEntryObjects(booking.Entries?.Where(e => !e.IsEditable)),
                TicketId = booking.TicketId,
                TimeslotId = booking.TimeslotId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            // The request content is disposed as soon as the send finishes. The response outlives
            // this block and is disposed by the using below.
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Only the send itself is wrapped. Exceptions raised later by GetResult or
                // ToObject reach the caller unchanged.
                try
                {
                    response = await Client.PostAsync("calculate-fees", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    // Callers see the exception returned by WrapIfNetworkException for any failure
                    // during the send, including cancellation through cancellationToken.
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                // The whole reply object is deserialized, not a named child property, so
                // BookingFee's members must match the top-level JSON keys.
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result.ToObject<BookingFee>();
            }
        }

        /// <summary>
        /// Sends a DELETE to "autobookings/{id}". An ID of 0 passes the check; only negative IDs
        /// are rejected. Nothing is returned.
        /// </summary>
        public async Task CancelAutoBookingAsync(int autoBookingId, CancellationToken cancellationToken)
        {
            if (autoBookingId < 0)
                throw new ArgumentOutOfRangeException("autoBookingId", Strings.ArgNonNegativeNumberRequired);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.DeleteAsync(string.Format("autobookings/{0}", autoBookingId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                // The parsed result is discarded. It is awaited only so that any exception
                // GetResult raises for the response reaches the caller.
                await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Not async: it only builds the JObject and returns the shared "search-location" task.
        /// Date is always sent, and UserLocation is added only when both coordinates are present.
        /// </summary>
        public Task<IList<ClubAvailability>> FindAvailableClubsAsync(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken)
        {
            var parameters = new JObject
            {
                { "Date", date }
            };

            // If only one of latitude and longitude is supplied, neither is sent and the search
            // runs without a location.
            if (latitude != null && longitude != null)
            {
                parameters["UserLocation"] = new JObject
                {
                    { "Latitude", latitude.Value },
                    { "Longitude", longitude.Value }
                };
            }

            return FindAvailableClubsByDateAndLocationAsync(parameters, cancellationToken);
        }

        /// <summary>
        /// Because this method is not async, an out-of-range regionId throws straight to the caller
        /// instead of faulting the returned task. A regionId of 0 is accepted.
        /// </summary>
        public Task<IList<ClubAvailability>> FindAvailableClubsAsync(DateTime date, int regionId, CancellationToken cancellationToken)
        {
            if (regionId < 0)
                throw new ArgumentOutOfRangeException("regionId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new JObject
            {
                { "Date", date },
                { "RegionId", regionId }
            };

            return FindAvailableClubsByDateAndLocationAsync(parameters, cancellationToken);
        }

        /// <summary>
        /// Only null is rejected, so an empty name is sent as it is. The result is null when the
        /// reply has no "Clubs" property.
        /// </summary>
        public async Task<IList<Club>> FindClubsAsync(string name, CancellationToken cancellationToken)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            var parameters = new
            {
                Name = name
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("club-name-match", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Clubs"]?.ToObject<IList<Club>>();
            }
        }

        /// <summary>
        /// Searches players for a timeslot. AutoBookingId is always sent as 0. A null resultCount
        /// passes the check, because a lifted comparison with null is false, and is serialized as
        /// JSON null.
        /// </summary>
        public async Task<IList<Player>> FindPlayersAsync(string name, int timeslotId, int? resultCount, CancellationToken cancellationToken)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            if (timeslotId < 0)
                throw new ArgumentOutOfRangeException("timeslotId", Strings.ArgNonNegativeNumberRequired);

            if (resultCount < 0)
                throw new ArgumentOutOfRangeException("resultCount", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                AutoBookingId = 0,
                ResultCount = resultCount,
                Name = name,
                TimeslotId = timeslotId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("search-friends-and-members", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Results"]?.ToObject<IList<Player>>();
            }
        }

        /// <summary>
        /// Searches players for an auto-booking by club and date. As in the other overload, a null
        /// autoBookingId or resultCount passes its check and goes out as JSON null, while negative
        /// values throw before any request is made.
        /// </summary>
        public async Task<IList<Player>> FindPlayersAsync(string name, int? autoBookingId, int clubId, DateTime date, int? resultCount, CancellationToken cancellationToken)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            if (autoBookingId < 0)
                throw new ArgumentOutOfRangeException("autoBookingId", Strings.ArgNonNegativeNumberRequired);

            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (resultCount < 0)
                throw new ArgumentOutOfRangeException("resultCount", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                AutoBookingId = autoBookingId,
                ClubId = clubId,
                Date = date,
                ResultCount = resultCount,
                Name = name,
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("search-friends-and-members-autobooking", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Results"]?.ToObject<IList<Player>>();
            }
        }

        /// <summary>
        /// Not async, so argument errors throw synchronously. Builds the search-slots body from the
        /// friend-slot filter and delegates to the private FindTimeslotsAsync(object, ...)
        /// overload.
        /// </summary>
        public Task<(IList<Timeslot> Timeslots, bool IsAutoBookingAvailable)> FindTimeslotsAsync(int clubId, int? courseId, DateTime date, bool? friendSlotsOnly, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (courseId < 0)
                throw new ArgumentOutOfRangeException("courseId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                CourseId = courseId,
                Date = date,
                PublicSlotsOnly = (!friendSlotsOnly).GetValueOrDefault(),
                FriendSlotsOnly = friendSlotsOnly.GetValueOrDefault()
            };

            return FindTimeslotsAsync(parameters, cancellationToken);
        }

        /// <summary>
        /// Searches slots filtered by player count, nine-hole play and special pricing, then
        /// delegates to the same private overload. A playerCount of 0 passes the check.
        /// </summary>
        public Task<(IList<Timeslot> Timeslots, bool IsAutoBookingAvailable)> FindTimeslotsAsync(int clubId, int? courseId, DateTime date, int playerCount, bool specialsOnly, bool nineHolesOnly, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (courseId < 0)
                throw new ArgumentOutOfRangeException("courseId", Strings.ArgNonNegativeNumberRequired);

            if (playerCount < 0)
                throw new ArgumentOutOfRangeException("playerCount", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                CourseId = courseId,
                Date = date,
                Is9holes = nineHolesOnly,
                Players = playerCount,
                IsSpecialPricingOnly = specialsOnly
            };

            return FindTimeslotsAsync(parameters, cancellationToken);
        }

        /// <summary>
        /// GETs "clubs" and returns the "Clubs" array, or null when the reply has no such property.
        /// </summary>
        public async Task<IList<Club>> GetAllClubsAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync("clubs", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Clubs"]?.ToObject<IList<Club>>();
            }
        }

        /// <summary>
        /// GETs "regions" and returns the "Regions" array, or null when it is absent.
        /// </summary>
        public async Task<IList<Region>> GetAllRegionsAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync("regions", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Regions"]?.ToObject<IList<Region>>();
            }
        }

        /// <summary>
        /// Same as GetAllRegionsAsync but against "regions/all". Both methods read the same
        /// "Regions" key.
        /// </summary>
        public async Task<IList<Region>> GetAllClubRegionsAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync("regions/all", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Regions"]?.ToObject<IList<Region>>();
            }
        }

        /// <summary>
        /// GETs "autobookings/{id}" and returns the "AutoBooking" property, or null when the reply
        /// has none.
        /// </summary>
        public async Task<AutoBooking> GetAutoBookingAsync(int autoBookingId, CancellationToken cancellationToken)
        {
            if (autoBookingId < 0)
                throw new ArgumentOutOfRangeException("autoBookingId", Strings.ArgNonNegativeNumberRequired);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync(string.Format("autobookings/{0}", autoBookingId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["AutoBooking"]?.ToObject<AutoBooking>();
            }
        }

        /// <summary>
        /// Every filter is optional. Null values are serialized as JSON null rather than left out,
        /// and the order of startDate and endDate is not checked here.
        /// </summary>
        public async Task<(IList<BookingDateInfo> BookingDates, IList<SuggestedBookingDateInfo> SuggestedBookingDates)> GetBookingDatesAsync(int? clubId, int? courseId, DateTime? startDate, DateTime? endDate, int? suggestionCount, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (courseId < 0)
                throw new ArgumentOutOfRangeException("courseId", Strings.ArgNonNegativeNumberRequired);

            if (suggestionCount < 0)
                throw new ArgumentOutOfRangeException("suggestionCount", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                CourseId = courseId,
                StartDate = startDate,
                SuggestionCount = suggestionCount,
                EndDate = endDate
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("list-future-and-suggested-dates", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                // Each list is read on its own, so either element of the returned tuple can be
                // null while the other is filled.
                IList<BookingDateInfo> bookingDates = result["BookingDates"]?.ToObject<IList<BookingDateInfo>>();
                IList<SuggestedBookingDateInfo> suggestedDates = result["SuggestedDates"]?.ToObject<IList<SuggestedBookingDateInfo>>();

                return (bookingDates, suggestedDates);
            }
        }

        /// <summary>
        /// Posts the optional club filter and suggestion count, then returns four lists read from
        /// separate reply properties. Any of them can be null when its property is missing.
        /// </summary>
        public async Task<(IList<Booking> Bookings, IList<AutoBooking> AutoBookings, IList<BookingSuggestion> BookingSuggestions, IList<AutoBookingSuggestion> AutoBookingSuggestions)> GetBookingsAndSuggestionsAsync(int? clubId, int? suggestionCount, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (suggestionCount < 0)
                throw new ArgumentOutOfRangeException("suggestionCount", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                SuggestionCount = suggestionCount
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("user-bookings-and-suggestions", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                IList<Booking> bookings = result["Bookings"]?.ToObject<IList<Booking>>();
                IList<AutoBooking> autoBookings = result["AutoBookings"]?.ToObject<IList<AutoBooking>>();
                IList<BookingSuggestion> bookingSuggestions = result["BookingSuggestions"]?.ToObject<IList<BookingSuggestion>>();
                IList<AutoBookingSuggestion> autoBookingSuggestions = result["AutoBookingSuggestions"]?.ToObject<IList<AutoBookingSuggestion>>();

                // Booked bookings keep only their booked entries. For example, a booking with four
                // entries of which three have Booked set comes back with those three. A null
                // Entries stays null, and each list is replaced by a new List.
                if (bookings != null)
                {
                    foreach (Booking booking in bookings)
                    {
                        booking.Entries = booking.Entries?.Where(e => e.Booked).ToList();
                    }
                }

                return (bookings, autoBookings, bookingSuggestions, autoBookingSuggestions);
            }
        }

        /// <summary>
        /// Posts the club ID, plus UserLocation when both coordinates are given, to
        /// "club-address-distance", and maps the whole reply onto ClubAddress.
        /// </summary>
        public async Task<ClubAddress> GetClubAddressAsync(int clubId, double? latitude, double? longitude, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new JObject
            {
                { "ClubId", clubId }
            };

            if (latitude != null && longitude != null)
            {
                parameters["UserLocation"] = new JObject
                {
                    { "Latitude", latitude.Value },
                    { "Longitude", longitude.Value }
                };
            }

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("club-address-distance", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result.ToObject<ClubAddress>();
            }
        }

        /// <summary>
        /// GETs "courses/{clubId}" and returns the course list along with whether course selection
        /// is allowed for auto-bookings.
        /// </summary>
        public async Task<(IList<Course> Courses, bool IsCourseSelectionAllowed)> GetCoursesAsync(int clubId, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync(string.Format("courses/{0}", clubId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                IList<Course> courses = result["Courses"]?.ToObject<IList<Course>>();
                // A missing flag is treated as false, so a reply without it disables course
                // selection.
                bool isCourseSelectionAllowed = result["IsCourseSelectionAllowedForAutoBookings"]?.Value<bool>() ?? false;

                return (courses, isCourseSelectionAllowed);
            }
        }

        /// <summary>
        /// The lock ID is always sent as 0 in the query string, whatever lock the caller may hold.
        /// Friends come from the "Friends" property.
        /// </summary>
        public async Task<IList<Player>> GetEligibleFriendsAsync(int timeslotId, CancellationToken cancellationToken)
        {
            if (timeslotId < 0)
                throw new ArgumentOutOfRangeException("timeslotId", Strings.ArgNonNegativeNumberRequired);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync(string.Format("friends-eligibility?timeSlotId={0}&lockId=0", timeslotId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Friends"]?.ToObject<IList<Player>>();
            }
        }

        /// <summary>
        /// Auto-booking variant: posts the auto-booking, club and date to "autobooking-friends". An
        /// autoBookingId of 0 passes the check.
        /// </summary>
        public async Task<IList<Player>> GetEligibleFriendsAsync(int autoBookingId, int clubId, DateTime date, CancellationToken cancellationToken)
        {
            if (autoBookingId < 0)
                throw new ArgumentOutOfRangeException("autoBookingId", Strings.ArgNonNegativeNumberRequired);

            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                AutoBookingId = autoBookingId,
                ClubId = clubId,
                Date = date
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("autobooking-friends", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Friends"]?.ToObject<IList<Player>>();
            }
        }

        /// <summary>
        /// A null lockId is serialized as JSON null. It is not replaced by the instance's own lock
        /// ID, unlike in LockTimeslotsAsync and UnlockTimeslotsAsync.
        /// </summary>
        public async Task<Timeslot> GetTimeslotAsync(int timeslotId, int? lockId, CancellationToken cancellationToken)
        {
            if (timeslotId < 0)
                throw new ArgumentOutOfRangeException("timeslotId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                LockId = lockId,
                TimeslotId = timeslotId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("load-slot-for-editing", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                // The whole reply is mapped onto Timeslot.
                return result?.ToObject<Timeslot>();
            }
        }

        /// <summary>
        /// Locks the given slots for a club. An empty timeslotIds list passes the null check and is
        /// sent as an empty array. A null duration is sent as a null Minutes value.
        /// </summary>
        public async Task LockTimeslotsAsync(IList<int> timeslotIds, int clubId, int? lockId, int? duration, CancellationToken cancellationToken)
        {
            if (timeslotIds == null)
                throw new ArgumentNullException("timeslotIds");

            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            if (duration < 0)
                throw new ArgumentOutOfRangeException("duration", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                LockId = lockId ?? _guestLockId,
                Minutes = duration,
                TimeslotIds = timeslotIds
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("lock-timeslots", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Creates or updates an auto-booking and returns what the reply holds under its "Booking"
        /// property, or null when that property is absent.
        /// </summary>
        public async Task<AutoBooking> SaveAutoBookingAsync(AutoBooking autoBooking, CancellationToken cancellationToken)
        {
            if (autoBooking == null)
                throw new ArgumentNullException("autoBooking");

            var parameters = new
            {
                AutoBooking = autoBooking
            };

            string json = JsonConvert.SerializeObject(parameters);

            // An Id of 0 creates the record by posting to "autobookings", while any other Id posts
            // to that record's path. For example, Id 42 gives "autobookings/42".
            string requestUri = autoBooking.Id == 0 ? "autobookings" : string.Format("autobookings/{0}", autoBooking.Id);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync(requestUri, content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result?["Booking"]?.ToObject<AutoBooking>();
            }
        }

        /// <summary>
        /// Applies booking changes. Editable entries are sent as changes and non-editable ones as
        /// NoBookEntries. The whole reply is mapped onto BookingState.
        /// </summary>
        public async Task<BookingState> SaveBookingAsync(Booking booking, bool useStoredPaymentCards, CancellationToken cancellationToken)
        {
            if (booking == null)
                throw new ArgumentNullException("booking");

            var parameters = new
            {
                ClubId = booking.ClubId,
                Entries = ToEntryObjects(booking.Entries?.Where(e => e.IsEditable)),
                NoBookEntries = ToEntryObjects(booking.Entries?.Where(e => !e.IsEditable)),
                IsPaymentRequest = !useStoredPaymentCards,
                LockId = SecurityContext.User.Identity.IsAuthenticated ? 0 : _guestLockId,
                TicketId = booking.TicketId,
                TimeslotId = booking.TimeslotId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("apply-booking-changes", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result.ToObject<BookingState>();
            }
        }

        /// <summary>
        /// Confirms booking changes after a payment step, sending the payment URI and signature
        /// with the same entry split and lock ID rule as the other overload.
        /// </summary>
        public async Task<BookingState> SaveBookingAsync(Booking booking, string paymentUri, string signature, CancellationToken cancellationToken)
        {
            if (booking == null)
                throw new ArgumentNullException("booking");

            var parameters = new
            {
                IsPaymentRequest = string.IsNullOrEmpty(paymentUri),
                ClubId = booking.ClubId,
                PaymentUrl = paymentUri,
                Entries = ToEntryObjects(booking.Entries?.Where(e => e.IsEditable)),
                NoBookEntries = ToEntryObjects(booking.Entries?.Where(e => !e.IsEditable)),
                LockId = SecurityContext.User.Identity.IsAuthenticated ? 0 : _guestLockId,
                Signature = signature,
                TicketId = booking.TicketId,
                TimeslotId = booking.TimeslotId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("apply-booking-changes-confirm", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result.ToObject<BookingState>();
            }
        }
        
        /// <summary>
        /// Releases every timeslot lock held under the given or per-instance lock ID for a club.
        /// Nothing is returned, and failures surface only as exceptions.
        /// </summary>
        public async Task UnlockTimeslotsAsync(int clubId, int? lockId, CancellationToken cancellationToken)
        {
            if (clubId < 0)
                throw new ArgumentOutOfRangeException("clubId", Strings.ArgNonNegativeNumberRequired);

            var parameters = new
            {
                ClubId = clubId,
                LockId = lockId ?? _guestLockId,
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("release-all-timeslot-locks", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Shared by both public timeslot searches: serializes whatever parameter object it is
        /// given and posts it to "search-slots".
        /// </summary>
        private async Task<(IList<Timeslot> Timeslots, bool IsAutoBookingAvailable)> FindTimeslotsAsync(object parameters, CancellationToken cancellationToken)
        {
            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("search-slots", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                IList<Timeslot> timeslots = result["Slots"]?.ToObject<IList<Timeslot>>();
                // A missing CanCreateAutoBooking leaves the nullable bool null, which
                // GetValueOrDefault turns into false.
                bool? isAutoBookingAvailable = result["CanCreateAutoBooking"]?.ToObject<bool>();

                return (timeslots, isAutoBookingAvailable.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Shared by both FindAvailableClubsAsync overloads: posts the prepared JObject to
        /// "search-location" and returns the "Results" array.
        /// </summary>
        private async Task<IList<ClubAvailability>> FindAvailableClubsByDateAndLocationAsync(JObject parameters, CancellationToken cancellationToken)
        {
            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("search-location", content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);

                return result["Results"]?.ToObject<IList<ClubAvailability>>();
            }
        }
        /// <summary>
        /// Same date-and-location body as FindAvailableClubsAsync, posted to
        /// "search-greenfeepaymentclubs". Location is included only when both coordinates are
        /// given.
        /// </summary>
        public async Task<IList<ClubAvailability>> FindUnattendedGreenFeePaymentClubs(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken)
        {
            var parameters = new JObject
            {
                { "Date", date }
            };
            if (latitude != null && longitude != null)
            {
                parameters["UserLocation"] = new JObject
                {
                    { "Latitude", latitude.Value },
                    { "Longitude", longitude.Value }
                };
            }
            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();
            // This path sends through PostJsonContent and has no try/catch of its own, so a failed
            // send surfaces as whatever exception that helper lets escape.
            using (HttpResponseMessage response = await PostJsonContent("search-greenfeepaymentclubs", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result["Results"]?.ToObject<IList<ClubAvailability>>();
            }
        }
        /// <summary>
        /// Maps booking entries to the wire shape used by the fee and save requests. A null
        /// sequence returns null, and the projection is lazy, running only when the serializer
        /// enumerates it.
        /// </summary>
        private static IEnumerable<object> ToEntryObjects(IEnumerable<BookingEntry> entries)
        {
            return entries?.Select(e => new
            {
                e.PlayerPhoneNumber,
                e.PlayerEmail,
                e.PlayerFirstName,
                PlayerGender = Enum.GetName(typeof(Gender), e.PlayerGender),
                e.PlayerHandicapIndex,
                e.PlayerLastName,
                IsNineHole = e.IsNineHole.GetValueOrDefault(),
                RequestType = (e.Id == null) ? "Book" : (e.Booked) ? "Update" : "Cancel",
                PlayerId = (e.PlayerId == 0) ? default(int?) : e.PlayerId,
                e.Index,
                e.Booked,
                Id = e.Id
            });
        }
        /// <summary>
        /// Posts fee-list filters to "list-greenfees". No argument is range-checked, and nullable
        /// filters are sent as JSON null.
        /// </summary>
        public async Task<IList<ClubFeeDetail>> GetClubFeesAsync(DateTime date, int clubId, int? courseId, int? memberId, int? nonAffiliateId, bool? isEighteenHoles, bool? showAllFees, CancellationToken cancellationToken)
        {
            // Property names here are taken from the parameter names, so with default serializer
            // settings the keys are camel-case ("clubId") while the other requests use
            // Pascal-case.
            var parameters = new
            {
                date,
                clubId,
                courseId,
                memberId,
                nonAffiliateId,
                isEighteenHoles,
                showAllFees
            };
            string json = JsonConvert.SerializeObject(parameters);
            EnsureAuthorizationHeader();
            using (HttpResponseMessage response = await PostJsonContent("list-greenfees", json, cancellationToken).ConfigureAwait(false))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result["Results"]?.ToObject<IList<ClubFeeDetail>>();
            }
        }
        /// <summary>
        /// Posts the club and mapped payment entries to "calculate-playergreenfees" and maps the
        /// whole reply onto CalculateGreenFeePayment.
        /// </summary>
        public async Task<CalculateGreenFeePayment> CalculatePlayerGreenFees(GreenFeePayment booking, CancellationToken cancellationToken)
        {
            if (booking == null)
                throw new ArgumentNullException("booking");
            var parameters = new
            {
                booking.ClubId,
                Entries = ToGreenFeePaymentEntryObjects(booking.Entries)
            };
            string json = JsonConvert.SerializeObject(parameters);
            EnsureAuthorizationHeader();
            using (HttpResponseMessage response = await PostJsonContent("calculate-playergreenfees", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result.ToObject<CalculateGreenFeePayment>();
            }
        }
        /// <summary>
        /// Maps green-fee entries to their wire shape. Players and PlayedDays are always 1 per
        /// entry, and a null IsNineHole becomes false. A null sequence returns null.
        /// </summary>
        private static IEnumerable<object> ToGreenFeePaymentEntryObjects(IEnumerable<GreenFeePaymentEntry> entries)
        {
            return entries?.Select(e => new
            {
                FeeId = e.FeeId,
                IsNineHole = e.IsNineHole.GetValueOrDefault(),
                Index = e.Index,
                Players = 1,
                Booked = e.Booked,
                PlayedDays = 1,
                Amount = e.Amount,
                ClubFeeDescription = e.ClubFeeDescription
            });
        }
        /// <summary>
        /// Starts or applies a green-fee payment. As in SaveBookingAsync, useStoredPaymentCards set
        /// to false turns IsPaymentRequest on. The whole reply becomes GreenFeePaymentState.
        /// </summary>
        public async Task<GreenFeePaymentState> SaveGreenFeePaymentAsync(GreenFeePayment greenFeePayment, bool useStoredPaymentCards, CancellationToken cancellationToken)
        {
            if (greenFeePayment == null)
                throw new ArgumentNullException("greenFeePayment");

            var parameters = new
            {
                PaymentId = greenFeePayment.PaymentId,
                ClubId = greenFeePayment.ClubId,
                Entries = ToGreenFeePaymentEntryObjects(greenFeePayment.Entries),
                IsPaymentRequest = !useStoredPaymentCards
            };
            string json = JsonConvert.SerializeObject(parameters);
            EnsureAuthorizationHeader();
            using (HttpResponseMessage response = await PostJsonContent("greenfee-payments", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                return result.ToObject<GreenFeePaymentState>();
            }
        }
        /// <summary>
        /// Confirmation step: IsPaymentRequest is true only when paymentUri is null or empty. The
        /// URI and signature are passed through unchanged to "greenfee-payments-confirm".
        /// </summary>
        public async Task<GreenFeePaymentState> SaveGreenFeePaymentAsync(GreenFeePayment
            greenFeePayment, string paymentUri, string signature, CancellationToken cancellationToken)
        {
            if (greenFeePayment == null)
                throw new ArgumentNullException("greenFeePayment");

            var parameters = new
            {
                IsPaymentRequest = string.IsNullOrEmpty(paymentUri),
                ClubId = greenFeePayment.ClubId,
                PaymentUrl = paymentUri,
                Entries = ToGreenFeePaymentEntryObjects(greenFeePayment.Entries),
                Signature = signature,
                PaymentId = greenFeePayment.PaymentId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            using (HttpResponseMessage response = await PostJsonContent("greenfee-payments-confirm", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                return result.ToObject<GreenFeePaymentState>();
            }
        }
        /// <summary>
        /// Posts a single date, serialized under the camel-case key "date", and returns the
        /// "Results" receipts, or null when the reply has none.
        /// </summary>
        public async Task<IList<FeePaymentReceipt>> GetFeePaymentReceipts(DateTime date, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                date
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();
            using (HttpResponseMessage response = await PostJsonContent("list-greenfee-payments", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result["Results"]?.ToObject<IList<FeePaymentReceipt>>();
            }
        }
        /// <summary>
        /// Reads one page of green-fee payments. Both arguments must be non-negative, but a
        /// pageSize of 0 is still sent.
        /// </summary>
        public async Task<(IList<FeePaymentReceipt> Receipts, bool HasNextPage)> ListGreenFeePayments(int? rangeFromPaymentId, int pageSize, CancellationToken cancellationToken)
        {
            if (rangeFromPaymentId < 0)
                throw new ArgumentOutOfRangeException("rangeFromPaymentId", rangeFromPaymentId, Strings.ArgNonNegativeNumberRequired);
            if (pageSize < 0)
                throw new ArgumentOutOfRangeException("pageSize", pageSize, Strings.ArgNonNegativeNumberRequired);
            // The range part is added only when rangeFromPaymentId has a value, since a null
            // interpolates as empty. For example, pageSize 20 and ID 500 give
            // "greenfee-payments?pageSize=20&rangeFromPaymentId=500", while a null ID gives
            // "greenfee-payments?pageSize=20".
            string requestUri = $"greenfee-payments?pageSize={pageSize}{(rangeFromPaymentId.HasValue ? $"&rangeFromPaymentId={rangeFromPaymentId}" : null)}";

            EnsureAuthorizationHeader();

            HttpResponseMessage response;

            try
            {
                response = await Client.GetAsync(requestUri, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(continueOnCapturedContext: false);
                IList<FeePaymentReceipt> payments = result["Results"]?.ToObject<IList<FeePaymentReceipt>>();
                // HasMore is read without a null-conditional, so this only succeeds when the reply
                // carries that property.
                bool hasMore = result["HasMore"].Value<bool>();
                return (payments, hasMore);
            }
        }
        /// <summary>
        /// Fetches one receipt by posting its ID to "greenfee-payments-details" and maps the whole
        /// reply onto FeePaymentReceipt.
        /// </summary>
        public async Task<FeePaymentReceipt> GetFeePaymentReceiptDetails(int feePaymentId, CancellationToken cancellationToken)
        {
            // Zero and negative IDs are rejected before any request is made.
            if (!(feePaymentId > 0))
                throw new ArgumentNullException("Fee Payment ID is required");

            var parameters = new
            {
                FeePaymentId = feePaymentId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            using (HttpResponseMessage response = await PostJsonContent("greenfee-payments-details", json, cancellationToken))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                return result.ToObject<FeePaymentReceipt>();
            }
        }
    }
}
