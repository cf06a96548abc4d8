// Replacement of the SolsaVia API server for local runs: tee booking, auto-bookings, clubs and green-fee payments (teebooking/).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal static class TeeBookingApi
    {
        const int LockMinutes = 10;

        public static void Map(WebApplication app, Store store)
        {
            void Post(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "POST", "teebooking/" + path, handler);
            void Get(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "GET", "teebooking/" + path, handler);

            Get("clubs", (c, s) => new { Clubs = s.Clubs.Select(club => s.ClubJson(club, c.User)) });
            Post("club-name-match", (c, s) => new { Clubs = s.Clubs.Where(club => club.Name.Contains(c.Str("Name") ?? "", StringComparison.OrdinalIgnoreCase)).Select(club => s.ClubJson(club, c.User)) });
            Get("regions", (c, s) => new { Regions = s.Regions.Where(r => s.Clubs.Any(club => club.RegionId == r.Id && club.HasTBP)) });
            Get("regions/all", (c, s) => new { s.Regions });
            Get("courses/{clubId}", (c, s) =>
            {
                Club club = s.Club(c.Int("clubId"));
                return new { Courses = club.Courses.Select(Store.CourseJson), IsCourseSelectionAllowedForAutoBookings = club.Courses.Count > 1 };
            });
            Post("club-address-distance", (c, s) =>
            {
                Club club = s.Club(c.Int("ClubId"));
                var lines = new List<string>(club.Address);
                if (Distance(c, club) is string distance)
                    lines.Add(distance + " away");
                return new { AddressLines = lines, Club = s.ClubJson(club, c.User) };
            });
            Post("search-location", (c, s) =>
            {
                DateTime day = Store.LocalDay(c.Date("Date") ?? DateTime.Today);
                int? region = c.Int("RegionId");
                var results = new List<JObject>();
                foreach (Club club in s.Clubs.Where(club => club.HasTBP && (region == null || club.RegionId == region)))
                {
                    var free = club.Courses.SelectMany(course => s.Slots(course, day)).Where(slot => s.Bookable(slot) && s.FreePlaces(slot) > 0).ToList();
                    if (free.Count == 0)
                        continue;
                    Slot cheapest = free.OrderBy(s.MinimumFee).First();
                    results.Add(Availability(s, c, club, cheapest.Course, s.MinimumFee(cheapest), free.Any(slot => slot.Discount), "from"));
                }
                return new { Results = SortByDistance(results) };
            });
            Post("search-greenfeepaymentclubs", (c, s) =>
            {
                DateTime day = Store.LocalDay(c.Date("Date") ?? DateTime.Today);
                var results = s.Clubs.Where(club => club.HasUFP && s.IsOpen(club, day))
                    .Select(club => Availability(s, c, club, club.Courses[0], club.Fees.Where(f => !f.Members && f.IsEighteenHoles == !club.Courses[0].IsNineHole).Min(f => f.GreenFee), false, "green fee")).ToList();
                return new { Results = SortByDistance(results) };
            });
            Post("search-slots", (c, s) =>
            {
                Club club = s.Club(c.Int("ClubId"));
                Course course = c.Int("CourseId") is int courseId ? s.Course(courseId) : club.Courses[0];
                DateTime day = Store.LocalDay(c.Date("Date") ?? DateTime.Today);
                int players = Math.Max(c.Int("Players") ?? 1, 1);
                var slots = s.Slots(course, day).Where(slot => s.Bookable(slot)).Where(slot =>
                    s.Tickets.Any(t => t.SlotId == slot.Id && t.Owner == c.Owner) ||
                    s.FreePlaces(slot) >= players && (!c.Bool("Is9holes") || slot.NineHole) && (!c.Bool("IsSpecialPricingOnly") || slot.Discount) &&
                    (!c.Bool("FriendSlotsOnly") || s.Booked(slot).Any(e => c.User != null && e.PlayerId is int id && c.User.Friends.Contains(id))));
                return new { Slots = slots.Select(slot => s.TimeslotJson(slot, c.Owner)), CanCreateAutoBooking = c.User != null && DateStatus(s, course, day) == "AutobookingAvailable" };
            });
            Post("list-future-and-suggested-dates", (c, s) =>
            {
                Club club = c.Int("ClubId") is int clubId ? s.Club(clubId) : s.Club(c.User?.HomeClubId ?? s.Clubs[0].Id);
                Course course = c.Int("CourseId") is int courseId ? s.Course(courseId) : club.Courses[0];
                DateTime first = Store.LocalDay(c.Date("StartDate") ?? DateTime.Today), last = Store.LocalDay(c.Date("EndDate") ?? first.AddDays(27));
                var dates = new List<JObject>();
                for (DateTime day = first; day <= last; day = day.AddDays(1))
                    dates.Add(new JObject { ["Date"] = Store.ToUtc(day), ["Status"] = DateStatus(s, course, day) });
                var suggested = dates.Where(d => (string) d["Status"] != "ClosedOrFullyBooked" && (string) d["Status"] != "NoTimesheet").Take(c.Int("SuggestionCount") ?? 3)
                    .Select(d => new { Date = d["Date"], Type = (string) d["Status"] == "Available" ? "Booking" : "AutoBooking" });
                return new { BookingDates = dates, SuggestedDates = suggested };
            });
            Post("user-bookings-and-suggestions", (c, s) => Dashboard(c, s));
            Post("load-slot-for-editing", (c, s) =>
            {
                Slot slot = s.Slot(c.Int("TimeslotId"));
                s.CheckLock(slot, c.Owner);
                s.Locks[slot.Id] = (c.Owner, DateTime.UtcNow.AddMinutes(LockMinutes));
                return s.TimeslotJson(slot, c.Owner);
            });
            Post("lock-timeslots", (c, s) =>
            {
                var slots = c["TimeslotIds"].Select(id => s.Slot((int) id)).ToList();
                slots.ForEach(slot => s.CheckLock(slot, c.Owner));
                slots.ForEach(slot => s.Locks[slot.Id] = (c.Owner, DateTime.UtcNow.AddMinutes(c.Int("Minutes") ?? LockMinutes)));
                return null;
            });
            Post("release-all-timeslot-locks", (c, s) =>
            {
                foreach (int id in s.Locks.Where(l => l.Value.Owner == c.Owner).Select(l => l.Key).ToList())
                    s.Locks.Remove(id);
                return null;
            });
            Get("friends-eligibility", (c, s) =>
            {
                Slot slot = s.Slot(c.Int("timeSlotId"));
                return new { Friends = c.RequireUser().Friends.Select(id => s.PlayerJson(s.Member(id), c.User, slot)) };
            });
            Post("autobooking-friends", (c, s) => new { Friends = c.RequireUser().Friends.Select(id => s.PlayerJson(s.Member(id), c.User, null)) });
            Post("search-friends-and-members", (c, s) => new { Results = FindPlayers(c, s, c.Int("TimeslotId") is int id && id > 0 ? s.Slot(id) : null) });
            Post("search-friends-and-members-autobooking", (c, s) => new { Results = FindPlayers(c, s, null) });
            Post("calculate-fees", (c, s) =>
            {
                Slot slot = s.Slot(c.Int("TimeslotId"));
                Ticket ticket = s.Tickets.Find(t => t.Id == c.Int("TicketId") && t.Owner == c.Owner);
                var lines = (c["Entries"] ?? new JArray()).Where(e => (bool) e["Booked"])
                    .Select(e => new { Index = (int) e["Index"], Amount = s.EntryFee(slot, new Entry { PlayerId = (int?) e["PlayerId"], IsNineHole = (bool) e["IsNineHole"] }), Quantity = 1 });
                return new { Fee = (decimal?) null, PaidFee = ticket?.Paid ?? 0, Entries = lines };
            });
            Post("apply-booking-changes", (c, s) => ChangeBooking(c, s, c.Body, false));
            Post("apply-booking-changes-confirm", (c, s) => Confirm(c, s, "booking", (request, approved) =>
            {
                JObject state = ChangeBooking(c, s, request, approved);
                if (!approved)
                    state["Message"] = "The payment was declined.";
                return state;
            }));

            ApiServer.Map(app, store, "GET", "teebooking/autobookings/{id}", (c, s) => new { AutoBooking = OwnAutoBooking(c, s) });
            ApiServer.Map(app, store, "DELETE", "teebooking/autobookings/{id}", (c, s) =>
            {
                s.AutoBookings.Remove(OwnAutoBooking(c, s));
                return null;
            });
            Post("autobookings", SaveAutoBooking);
            Post("autobookings/{id}", SaveAutoBooking);

            Post("list-greenfees", (c, s) =>
            {
                Club club = s.Club(c.Int("clubId"));
                bool member = s.Member(c.Int("memberId"))?.HomeClubId == club.Id;
                bool? eighteen = (bool?) c["isEighteenHoles"];
                bool open = s.IsOpen(club, Store.LocalDay(c.Date("date") ?? DateTime.Today));
                var fees = club.Fees.Where(f => open && (c.Bool("showAllFees") || f.Members == member && (eighteen == null || f.IsEighteenHoles == eighteen)));
                return new { Results = fees.Select(f => new { ClubFeeDetailId = f.Id, f.Name, f.GreenFee, f.IsEighteenHoles }) };
            });
            Post("calculate-playergreenfees", (c, s) =>
            {
                Club club = s.Club(c.Int("ClubId"));
                var lines = (c["Entries"] ?? new JArray()).Select(e => new { Index = (int) e["Index"], Amount = ClubFee(club, (int) e["FeeId"])?.GreenFee ?? 0, Quantity = 1 });
                return new { Fee = (decimal?) null, PaidFee = 0, Entries = lines };
            });
            Post("greenfee-payments", (c, s) => SaveFeePayment(c, s, c.Body));
            Post("greenfee-payments-confirm", (c, s) => Confirm(c, s, "greenfee", (request, approved) =>
            {
                JObject state = SaveFeePayment(c, s, request);
                FeePayment payment = s.FeePayments.Find(p => p.Id == (int) state["PaymentId"]);
                if (approved)
                {
                    payment.Paid = true;
                    payment.Time = DateTime.UtcNow;
                    payment.CardNumber = request["PaymentUrl"]?.Type == JTokenType.String ? CardOf((string) request["PaymentUrl"]) : c.User?.Card?.Number;
                    s.Pending.Remove((string) state["Signature"]);
                    state.Merge(new JObject { ["Confirmed"] = true, ["IsPaymentRequired"] = false, ["Message"] = "Thank you, your green fee is paid." });
                    state.Remove("Signature");
                    state.Remove("PaymentGatewayUri");
                    state.Remove("PaymentCard");
                }
                else
                    state["Message"] = "The payment was declined.";
                return state;
            }));
            Post("list-greenfee-payments", (c, s) =>
            {
                DateTime day = Store.LocalDay(c.Date("date") ?? DateTime.Today);
                return new { Results = Receipts(c, s).Where(p => p.Time.ToLocalTime().Date == day).Select(Receipt) };
            });
            Get("greenfee-payments", (c, s) =>
            {
                var payments = Receipts(c, s).Where(p => c.Int("rangeFromPaymentId") is not int from || p.Id < from).ToList();
                int size = c.Int("pageSize") ?? 20;
                return new { Results = payments.Take(size).Select(Receipt), HasMore = payments.Count > size };
            });
            Post("greenfee-payments-details", (c, s) => Receipt(Receipts(c, s).FirstOrDefault(p => p.Id == c.Int("FeePaymentId")) ?? throw Store.NotFound("The payment")));
        }

        static string Distance(Call c, Club club) =>
            c["UserLocation"] is JObject at ? $"{Store.Km((double) at["Latitude"], (double) at["Longitude"], club.Latitude, club.Longitude):0.0} km" : null;

        static JObject Availability(Store s, Call c, Club club, Course course, decimal price, bool special, string annotation) => new JObject
        {
            ["Club"] = s.ClubJson(club, c.User),
            ["CourseId"] = course.Id,
            ["IsNineHole"] = course.IsNineHole,
            ["IsSpecial"] = special,
            ["Holes"] = course.Holes.Count,
            ["Distance"] = Distance(c, club),
            ["HighlightPrice"] = special,
            ["Price"] = $"${price:0.00}",
            ["PriceAnnotation"] = annotation,
        };

        static IEnumerable<JObject> SortByDistance(List<JObject> results) =>
            results.OrderBy(r => (string) r["Distance"] is string distance ? double.Parse(distance.Split(' ')[0]) : double.MaxValue);

        static string DateStatus(Store s, Course course, DateTime day)
        {
            Timesheet sheet = course.Club.Timesheet;
            if (!s.IsOpen(course.Club, day))
                return "NoTimesheet";
            if (day > DateTime.Today.AddDays(sheet.BookingDays))
                return day <= DateTime.Today.AddDays(sheet.AutoBookingDays) ? "AutobookingAvailable" : "ClosedOrFullyBooked";
            return s.Slots(course, day).Any(slot => s.Bookable(slot) && s.FreePlaces(slot) > 0) ? "Available" : "ClosedOrFullyBooked";
        }

        static IEnumerable<JObject> FindPlayers(Call c, Store s, Slot slot)
        {
            string name = c.Str("Name") ?? "";
            return s.Members.Where(m => m.Affiliated && m != c.User && m.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => c.User?.Friends.Contains(m.PassportId) == true ? 0 : 1).ThenBy(m => m.Name)
                .Take(c.Int("ResultCount") ?? 10).Select(m => s.PlayerJson(m, c.User, slot));
        }

        static object Dashboard(Call c, Store s)
        {
            Member user = c.User;
            if (user == null)
                return new { Bookings = new JArray(), AutoBookings = new JArray(), BookingSuggestions = new JArray(), AutoBookingSuggestions = new JArray() };
            int? clubFilter = c.Int("ClubId");
            var bookings = new List<(Slot Slot, JObject Json)>();
            foreach (var group in s.Tickets.GroupBy(t => t.SlotId))
            {
                Slot slot = s.Slot(group.Key);
                Ticket own = group.FirstOrDefault(t => t.Owner == c.Owner);
                bool playing = group.Any(t => t.Entries.Any(e => e.PlayerId == user.PassportId));
                if (slot.Time < DateTime.UtcNow || own == null && !playing || clubFilter != null && slot.Club.Id != clubFilter)
                    continue;
                bookings.Add((slot, s.BookingJson(slot, own, group.SelectMany(t => t.Entries.Select(e => s.EntryJson(e, t == own))))));
            }
            Club club = s.Club(clubFilter ?? user.HomeClubId ?? s.Clubs[0].Id);
            Course course = club.Courses[0];
            var suggestions = new List<object>();
            for (DateTime day = DateTime.Today; day <= DateTime.Today.AddDays(club.Timesheet.BookingDays) && suggestions.Count < (c.Int("SuggestionCount") ?? 2); day = day.AddDays(1))
            {
                Slot free = s.Slots(course, day).FirstOrDefault(slot => s.Bookable(slot) && s.FreePlaces(slot) > 0 && !slot.MembersOnly && !bookings.Any(b => b.Slot.Local.Date == day));
                if (free != null)
                    suggestions.Add(new { Club = s.ClubJson(club, user), Course = Store.CourseJson(course), MaxPlayerCount = club.Timesheet.Players, Date = free.Time });
            }
            var autoSuggestions = new List<object>();
            if (club.Timesheet.AutoBookingDays > club.Timesheet.BookingDays)
            {
                DateTime day = DateTime.Today.AddDays(club.Timesheet.BookingDays + 1);
                while (!s.IsOpen(club, day))
                    day = day.AddDays(1);
                autoSuggestions.Add(new { Club = s.ClubJson(club, user), Course = Store.CourseJson(course), MaxPlayerCount = club.Timesheet.Players, StartDate = Store.ToUtc(day + TimeSpan.Parse(club.Timesheet.First)), EndDate = Store.ToUtc(day + TimeSpan.Parse(club.Timesheet.First).Add(TimeSpan.FromHours(2))) });
            }
            return new
            {
                Bookings = bookings.OrderBy(b => b.Slot.Time).Select(b => b.Json),
                AutoBookings = s.AutoBookings.Where(a => (int) a["OwnerPassportId"] == user.PassportId && (DateTime) a["EndTime"] > DateTime.UtcNow).OrderBy(a => (DateTime) a["StartTime"]),
                BookingSuggestions = suggestions,
                AutoBookingSuggestions = autoSuggestions,
            };
        }

        // Applies the entry changes of one booking; commits them when nothing is left to pay (or the charge went through).
        static JObject ChangeBooking(Call c, Store s, JObject request, bool charged)
        {
            Slot slot = s.Slot((int?) request["TimeslotId"]);
            string owner = c.Owner;
            s.CheckLock(slot, owner);
            int? ticketId = (int?) request["TicketId"];
            Ticket ticket = ticketId == null ? s.Tickets.Find(t => t.SlotId == slot.Id && t.Owner == owner)
                : s.Tickets.Find(t => t.Id == ticketId && t.Owner == owner) ?? throw Store.NotFound("The booking");
            if (ticket == null && !s.Bookable(slot))
                throw new ApiException(400, "BookingNotAllowedException", "This tee time can no longer be booked.");
            var entries = ticket?.Entries.Select(e => e.Copy()).ToList() ?? new List<Entry>();
            var others = s.Tickets.Where(t => t.SlotId == slot.Id && t != ticket).SelectMany(t => t.Entries).ToList();
            var failures = new Dictionary<Entry, string>();
            foreach (JObject e in request["Entries"] ?? new JArray())
            {
                string type = (string) e["RequestType"];
                int? id = (int?) e["Id"];
                if (type == "Cancel")
                {
                    entries.RemoveAll(x => x.Id == id);
                    continue;
                }
                if (!(bool) e["Booked"])
                    continue;
                Entry entry = type == "Update" ? entries.Find(x => x.Id == id) ?? throw Store.NotFound("The booking entry") : new Entry { Id = s.NextId() };
                entry.Index = (int) e["Index"];
                entry.PlayerId = (int?) e["PlayerId"];
                entry.IsNineHole = (bool?) e["IsNineHole"] ?? false;
                Member player = s.Member(entry.PlayerId);
                entry.FirstName = (string) e["PlayerFirstName"] ?? player?.FirstName;
                entry.LastName = (string) e["PlayerLastName"] ?? player?.LastName;
                entry.Gender = player?.Gender ?? (string) e["PlayerGender"];
                entry.HandicapIndex = player != null ? (float) player.HandicapIndex : (float?) e["PlayerHandicapIndex"];
                entry.Email = (string) e["PlayerEmail"] ?? player?.Email;
                entry.Phone = (string) e["PlayerPhoneNumber"] ?? player?.Phone;
                if (type == "Book")
                    entries.Add(entry);
                if (player?.Restricted == true)
                    throw new ApiException(403, "PlayerRestrictedException", player.Name + " is not allowed to book tee times at the moment.");
                if (slot.MembersOnly && player?.HomeClubId != slot.Club.Id)
                    throw new ApiException(403, "PlayerRestrictedException", $"Only members of {slot.Club.Name} may play at {slot.Local:HH:mm}.");
                if (entry.PlayerId != null && player == null)
                    failures[entry] = "This player is not known.";
                else if (string.IsNullOrWhiteSpace(entry.FirstName + entry.LastName))
                    failures[entry] = "A player name is required.";
                else if (entry.Index < 1 || entry.Index > slot.Club.Timesheet.Players || others.Concat(entries).Any(x => x != entry && x.Index == entry.Index))
                    failures[entry] = "This place is taken.";
                else if (player != null && others.Concat(entries).Any(x => x != entry && x.PlayerId == player.PassportId))
                    failures[entry] = player.Name + " is already booked at this time.";
            }
            if (ticket == null && entries.Count == 0)
                throw new ApiException(400, "BookingValidationException", "Add at least one player to book this tee time.");
            decimal total = entries.Sum(e => s.EntryFee(slot, e)), due = total - (ticket?.Paid ?? 0);
            var state = s.BookingJson(slot, ticket, entries.Select(e => s.EntryJson(e, true).Also(j => j["BookingFailReason"] = failures.GetValueOrDefault(e))));
            state.Merge(new JObject { ["Confirmed"] = false, ["IsPaymentRequired"] = false });
            if (failures.Count > 0)
                return state.Also(j => j["Message"] = "Some players could not be booked.");
            if (due > 0 && !charged)
                return AskPayment(c, s, state, "booking", request, due);
            int limit = slot.Club.Timesheet.MaxFreeBookings;
            if (ticket == null && total == 0 && c.User != null &&
                s.Tickets.Count(t => t.Owner == owner && t.Paid == 0 && s.Slot(t.SlotId) is Slot other && other.Club == slot.Club && other.Time > DateTime.UtcNow) >= limit)
                throw new ApiException(400, "MaxFreeBookingsLimitExceededException", $"You already hold {limit} free bookings at {slot.Club.Name}.");
            if (ticket == null && entries.Count > 0)
                s.Tickets.Add(ticket = new Ticket { Id = s.NextId(), SlotId = slot.Id, Owner = owner });
            if (ticket != null)
            {
                ticket.Entries = entries;
                ticket.Paid = total;
                if (entries.Count == 0)
                    s.Tickets.Remove(ticket);
            }
            s.Locks.Remove(slot.Id);
            state["TicketId"] = entries.Count > 0 ? ticket.Id : null;
            state["Confirmed"] = true;
            state["Message"] = entries.Count == 0 ? "Your booking is cancelled." : due < 0 ? $"Your booking is updated; ${-due:0.00} will be refunded." : "Your booking is confirmed.";
            return state;
        }

        static JObject AskPayment(Call c, Store s, JObject state, string kind, JObject request, decimal due)
        {
            string signature = Guid.NewGuid().ToString("N");
            s.Pending[signature] = new PendingPayment { Owner = c.Owner, Kind = kind, Request = request, Amount = due };
            bool gateway = (bool?) request["IsPaymentRequest"] ?? true;
            state.Merge(new JObject
            {
                ["IsPaymentRequired"] = true,
                ["Signature"] = signature,
                ["PaymentCard"] = gateway ? null : Store.Card(c.User?.Card),
                ["PaymentGatewayUri"] = gateway ? ApiServer.PaymentPage(s, signature) : null,
                ["Message"] = $"A payment of ${due:0.00} is required.",
            });
            return state;
        }

        // Charges the payment that a signature stands for: through the gateway page's return address or the user's stored card.
        static JObject Confirm(Call c, Store s, string kind, Func<JObject, bool, JObject> complete)
        {
            string signature = c.Str("Signature") ?? "";
            if (!s.Pending.TryGetValue(signature, out PendingPayment pending) || pending.Owner != c.Owner || pending.Kind != kind)
                throw new ApiException(400, "PaymentNotFoundException", "This payment has expired; please start again.");
            string url = c.Str("PaymentUrl");
            bool approved = (url == null ? c.User?.Card != null : url.StartsWith(ApiServer.PaymentPage(s, signature))) && Billing.Charge(signature, pending.Amount);
            s.Pending.Remove(signature);
            var request = (JObject) pending.Request.DeepClone();
            request["IsPaymentRequest"] = url != null;
            request["PaymentUrl"] = url;
            return complete(request, approved);
        }

        static FeePayment ToFeePayment(Store s, Call c, JObject request, out Dictionary<int, string> failures)
        {
            Club club = s.Club((int?) request["ClubId"]);
            FeePayment payment = request["PaymentId"]?.Type == JTokenType.Integer
                ? s.FeePayments.Find(p => p.Id == (int) request["PaymentId"] && p.Owner == c.Owner && !p.Paid) ?? throw Store.NotFound("The payment")
                : new FeePayment { Id = s.NextId(), Owner = c.Owner, Club = club };
            failures = new Dictionary<int, string>();
            payment.Lines.Clear();
            foreach (JToken e in request["Entries"] ?? new JArray())
            {
                Fee fee = ClubFee(club, (int) e["FeeId"]);
                if (fee == null)
                    failures[(int) e["Index"]] = "This fee is not offered by the club.";
                else
                    payment.Lines.Add((fee, (int) e["Index"]));
            }
            if (payment.Lines.Count + failures.Count == 0)
                throw new ApiException(400, "GreenFeePaymentValidationException", "Choose a green fee for at least one player.");
            if (!s.FeePayments.Contains(payment))
                s.FeePayments.Add(payment);
            return payment;
        }

        static JObject SaveFeePayment(Call c, Store s, JObject request)
        {
            FeePayment payment = ToFeePayment(s, c, request, out var failures);
            request["PaymentId"] = payment.Id;
            var state = new JObject
            {
                ["ClubId"] = payment.Club.Id,
                ["PaymentId"] = payment.Id,
                ["Date"] = DateTime.UtcNow,
                ["MaxPlayerCount"] = payment.Club.Timesheet.Players,
                ["Entries"] = new JArray(payment.Lines.Select(l => new JObject { ["Index"] = l.Index, ["FeeId"] = l.Fee.Id, ["Amount"] = l.Fee.GreenFee, ["ClubFeeDescription"] = l.Fee.Name, ["IsNineHole"] = !l.Fee.IsEighteenHoles, ["Booked"] = true })
                    .Concat(failures.Select(f => new JObject { ["Index"] = f.Key, ["FailReason"] = f.Value }))),
                ["Confirmed"] = false,
                ["IsPaymentRequired"] = false,
            };
            if (failures.Count > 0)
                return state.Also(j => j["Message"] = "Some green fees could not be paid.");
            return AskPayment(c, s, state, "greenfee", request, payment.Total);
        }

        static IEnumerable<FeePayment> Receipts(Call c, Store s) => s.FeePayments.Where(p => p.Paid && p.Owner == c.Owner).OrderByDescending(p => p.Id);

        static JObject Receipt(FeePayment p) => new JObject
        {
            ["UnattendedFeePaymentId"] = p.Id,
            ["ClubId"] = p.Club.Id,
            ["ClubName"] = p.Club.Name,
            ["PaymentDate"] = p.Time,
            ["Amount"] = p.Total,
            ["CardNumber"] = p.CardNumber,
            ["Entries"] = new JArray(p.Lines.Select(l => new JObject { ["Index"] = l.Index, ["ClubFeeDescription"] = l.Fee.Name, ["IsNineHole"] = !l.Fee.IsEighteenHoles, ["Amount"] = l.Fee.GreenFee })),
        };

        static Fee ClubFee(Club club, int id) => club.Fees.Find(f => f.Id == id);

        // The masked number of the card entered on the gateway page, from the page's return address.
        static string CardOf(string url)
        {
            string card = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(new Uri(url).Query).TryGetValue("card", out var value) ? value.ToString() : "";
            return "•••• " + card.Substring(Math.Max(0, card.Length - 4));
        }

        static JObject OwnAutoBooking(Call c, Store s)
        {
            Member user = c.RequireUser();
            JObject booking = s.AutoBookings.Find(a => (int) a["BookingId"] == c.Int("id"))
                ?? throw new ApiException(404, "AutoBookingNotFoundException", "The auto booking was not found.");
            if ((int) booking["OwnerPassportId"] != user.PassportId)
                throw new ApiException(403, "NotAllowedToDeleteAutoBookingException", "Only the player who made this auto booking can change it.");
            return booking;
        }

        static object SaveAutoBooking(Call c, Store s)
        {
            Member user = c.RequireUser();
            var request = c["AutoBooking"] as JObject ?? throw new ApiException(400, "AutoBookingValidationException", "The auto booking is missing.");
            JObject existing = c.Int("id") is int id && id > 0 ? OwnAutoBooking(c, s) : null;
            Club club = s.Club((int?) (request["Club"] as JObject)?["Id"]);
            Course course = (int?) (request["Course"] as JObject)?["Id"] is int courseId ? s.Course(courseId) : club.Courses[0];
            DateTime start = (DateTime) request["StartTime"], end = (DateTime) request["EndTime"];
            DateTime day = Store.LocalDay(start);
            var entries = (request["Entries"] as JArray ?? new JArray()).Where(e => !((bool?) e["Deleted"] ?? false)).ToList();
            string problem = club.Timesheet.AutoBookingDays == 0 ? club.Name + " does not take auto bookings."
                : end <= start ? "The latest time must be after the earliest time."
                : day <= DateTime.Today.AddDays(club.Timesheet.BookingDays) || day > DateTime.Today.AddDays(club.Timesheet.AutoBookingDays) ? $"Auto bookings at {club.Name} are for {club.Timesheet.BookingDays + 1} to {club.Timesheet.AutoBookingDays} days ahead."
                : !s.IsOpen(club, day) ? $"{club.Name} is closed on {day:dddd}s."
                : entries.Count == 0 || entries.Count > club.Timesheet.Players ? $"An auto booking holds 1 to {club.Timesheet.Players} players."
                : null;
            if (problem != null)
                throw new ApiException(400, "AutoBookingValidationException", problem);
            foreach (JToken e in entries)
                e["IsEditable"] = true;
            var booking = new JObject
            {
                ["BookingId"] = existing != null ? (int) existing["BookingId"] : s.NextId(),
                ["StartTime"] = start.ToUniversalTime(),
                ["EndTime"] = end.ToUniversalTime(),
                ["PreferredTime"] = request["PreferredTime"],
                ["Club"] = s.ClubJson(club, user),
                ["Course"] = Store.CourseJson(course),
                ["IsNineHole"] = request["IsNineHole"],
                ["OwnerPassportId"] = user.PassportId,
                ["Token"] = Guid.NewGuid().ToString("N"),
                ["Entries"] = new JArray(entries),
            };
            if (existing != null)
                s.AutoBookings.Remove(existing);
            s.AutoBookings.Add(booking);
            return new { Booking = booking };
        }
    }

    static class JsonExtensions
    {
        public static JObject Also(this JObject json, Action<JObject> change)
        {
            change(json);
            return json;
        }

        public static Entry Copy(this Entry entry) => new Entry
        {
            Id = entry.Id, Index = entry.Index, PlayerId = entry.PlayerId, FirstName = entry.FirstName, LastName = entry.LastName,
            Gender = entry.Gender, Email = entry.Email, Phone = entry.Phone, HandicapIndex = entry.HandicapIndex, IsNineHole = entry.IsNineHole,
        };
    }
}
