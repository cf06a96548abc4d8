// Replacement of the SolsaVia API server for local runs: the data file's clubs and members, and the state that requests build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal class Region { public int Id; public string Name; }

    internal class Timesheet
    {
        public string First, Last, NineHoleFrom, DiscountFrom, MembersOnlyUntil;
        public int Interval, Players, DiscountPercent, BookingDays, AutoBookingDays, MaxFreeBookings;
        public List<string> ClosedDays;
    }

    internal class Fee { public int Id; public string Name; public decimal GreenFee; public bool IsEighteenHoles, Members; }

    internal class Marker { public int Id, Slope; public string Name, Color, TextColor, Tag; public decimal Rating; }

    internal class Course
    {
        public int Id;
        public string Name;
        public List<Marker> Markers;
        public List<int[]> Holes; // par, stroke index, then the length in meters from each marker
        [JsonIgnore] public Club Club;

        public bool IsNineHole => Holes.Count == 9;
    }

    internal class Club
    {
        public int Id, RegionId;
        public string Name;
        public double Latitude, Longitude;
        public List<string> Address;
        public bool HasTBP, HasUFP;
        public Timesheet Timesheet;
        public List<Fee> Fees;
        public List<Course> Courses;
    }

    internal class StoredCard { public string Type, Holder, Number; }

    internal class Member
    {
        public string Number, Password, FirstName, LastName, Gender, Email, Phone, Address;
        public int PassportId;
        public int? HomeClubId;
        public decimal HandicapIndex;
        public List<int> Friends;
        public bool Restricted, Affiliated = true;
        public DateTime? Dob;
        public StoredCard Card;

        public string Name => FirstName + " " + LastName;
    }

    internal class MessageRec { public int Id, To, TypeId, DaysAgo; public int? Code; public string SenderName, Text; public DateTime Created; public bool Read, Deleted; }

    internal class Entry
    {
        public int Id, Index;
        public int? PlayerId;
        public string FirstName, LastName, Gender, Email, Phone;
        public float? HandicapIndex;
        public bool IsNineHole;
    }

    internal class Ticket { public int Id, SlotId; public string Owner; public List<Entry> Entries = new List<Entry>(); public decimal Paid; }

    internal class Slot
    {
        public int Id;
        public Club Club;
        public Course Course;
        public DateTime Time, Local;
        public bool NineHole, Discount, MembersOnly;
    }

    // A booking, auto booking or paid green fee (for one player, or Players; a negative DaysAhead for one paid before) that a member holds when the server starts.
    internal class Holding { public string Kind, Time, Until; public int Member, Club, DaysAhead, Fee, Players = 1; }

    // A booking or green-fee payment waiting for its card charge.
    internal class PendingPayment { public string Owner, Kind; public JObject Request; public decimal Amount; }

    internal class FeePayment
    {
        public int Id;
        public string Owner;
        public Club Club;
        public DateTime Time;
        public List<(Fee Fee, int Index)> Lines = new List<(Fee, int)>();
        public bool Paid;
        public string CardNumber;

        public decimal Total => Lines.Sum(l => l.Fee.GreenFee);
    }

    internal class CheckIn { public string Owner, Name, Email, Phone, Address, Purpose; public Club Club; public Course Course; public DateTime Time; }

    internal class CardPlayer
    {
        public int StageId, MemberId, PlayerNum;
        public string Name, Gender;
        public bool IsGuest, IsPrimary;
        public decimal? HandicapIndex;
        public int?[] Scores = new int?[18];
    }

    internal class Scorecard
    {
        public int Id, OwnerId, StartTeeId = 1;
        public Course Course;
        public Marker Marker;
        public DateTime Date;
        public bool? SideMatchOn;
        public string SideMatchJson, PlayerSignature, PartnerSignature;
        public int? PartnerCardId, PartnerId;
        public bool Submitted;
        public List<CardPlayer> Players = new List<CardPlayer>();
    }

    internal class Store
    {
        static readonly DateTime Epoch = new DateTime(2020, 1, 1);

        public List<Region> Regions;
        public List<Club> Clubs;
        public List<Member> Members;
        public List<JObject> MessageTypes;
        public List<MessageRec> Messages;
        public List<Holding> Holdings;

        public readonly List<Ticket> Tickets = new List<Ticket>();
        public readonly Dictionary<int, (string Owner, DateTime Until)> Locks = new Dictionary<int, (string, DateTime)>();
        public readonly Dictionary<string, PendingPayment> Pending = new Dictionary<string, PendingPayment>();
        public readonly List<JObject> AutoBookings = new List<JObject>();
        public readonly List<FeePayment> FeePayments = new List<FeePayment>();
        public readonly List<CheckIn> CheckIns = new List<CheckIn>();
        public readonly List<Scorecard> Scorecards = new List<Scorecard>();
        public readonly HashSet<(int, int)> DisabledMessageTypes = new HashSet<(int, int)>();
        public readonly Dictionary<string, string> DeviceTokens = new Dictionary<string, string>();
        public readonly HashSet<string> Revoked = new HashSet<string>();
        public Microsoft.IdentityModel.Tokens.SymmetricSecurityKey Key;
        public Microsoft.IdentityModel.Tokens.SymmetricSecurityKey UserKey;
        public string ThirdPartyCode;
        public int Port, TokenMinutes;
        int _nextId = 1000;

        public static Store Load(string path)
        {
            var store = JObject.Parse(File.ReadAllText(path)).ToObject<Store>();
            foreach (Club club in store.Clubs)
                foreach (Course course in club.Courses)
                    course.Club = club;
            foreach (MessageRec message in store.Messages)
                message.Created = DateTime.UtcNow.AddDays(-message.DaysAgo).AddHours(-message.Id);
            foreach (Holding holding in store.Holdings ?? new List<Holding>())
                store.Add(holding);
            return store;
        }

        public int NextId() => ++_nextId;

        void Add(Holding holding)
        {
            Member member = Member(holding.Member);
            Club club = Club(holding.Club);
            string owner = "u:" + member.PassportId;
            DateTime day = DateTime.Today.AddDays(holding.DaysAhead);
            while (!IsOpen(club, day))
                day = day.AddDays(1);
            if (holding.Kind == "GreenFee")
                FeePayments.Add(new FeePayment { Id = NextId(), Owner = owner, Club = club, Time = DateTime.UtcNow.AddDays(holding.DaysAhead), Paid = true, CardNumber = "•••• 4242", Lines = Enumerable.Range(1, holding.Players).Select(i => (club.Fees.Find(f => f.Id == holding.Fee), i)).ToList() });
            else if (holding.Kind == "AutoBooking")
                AutoBookings.Add(new JObject
                {
                    ["BookingId"] = NextId(),
                    ["StartTime"] = ToUtc(day + At(holding.Time)),
                    ["EndTime"] = ToUtc(day + At(holding.Until)),
                    ["Club"] = ClubJson(club, member),
                    ["Course"] = CourseJson(club.Courses[0]),
                    ["OwnerPassportId"] = member.PassportId,
                    ["Token"] = Guid.NewGuid().ToString("N"),
                    ["Entries"] = new JArray(new JObject { ["Index"] = 1, ["PlayerName"] = member.Name, ["IsEditable"] = true }),
                });
            else
            {
                Slot slot = Slots(club.Courses[0], day).Find(s => s.Local.TimeOfDay == At(holding.Time));
                var entry = new Entry { Id = NextId(), Index = 1, PlayerId = member.PassportId, FirstName = member.FirstName, LastName = member.LastName, Gender = member.Gender, HandicapIndex = (float) member.HandicapIndex, Email = member.Email, Phone = member.Phone };
                Tickets.Add(new Ticket { Id = NextId(), SlotId = slot.Id, Owner = owner, Entries = { entry }, Paid = EntryFee(slot, entry) });
            }
        }

        // Today's check-in of a user or device.
        public CheckIn CheckInOf(string owner) => CheckIns.LastOrDefault(x => x.Owner == owner && x.Time.ToLocalTime().Date == DateTime.Today);

        public static ApiException NotFound(string what) => new ApiException(404, "NotFoundException", what + " was not found.");

        public Club Club(int? id) => Clubs.Find(c => c.Id == id) ?? throw NotFound("The club");

        public Course Course(int? id) => Clubs.SelectMany(c => c.Courses).FirstOrDefault(c => c.Id == id) ?? throw NotFound("The course");

        public (Course Course, Marker Marker) Marker(int? id) =>
            Clubs.SelectMany(c => c.Courses).SelectMany(c => c.Markers.Select(m => (c, m))).FirstOrDefault(x => x.m.Id == id) is var found && found.c != null ? found : throw NotFound("The marker");

        public Member Member(int? passportId) => Members.Find(m => m.PassportId == passportId);

        // Dates from day pickers carry no kind; UTC instants are turned into the local day they fall on.
        public static DateTime LocalDay(DateTime date) => (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).Date;

        public static DateTime ToUtc(DateTime local) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);

        static TimeSpan At(string time) => TimeSpan.Parse(time);

        public bool IsOpen(Club club, DateTime day) => !club.Timesheet.ClosedDays.Contains(day.DayOfWeek.ToString());

        // The day's tee times from the club's timesheet; a slot id encodes day, course and position.
        public List<Slot> Slots(Course course, DateTime day)
        {
            Timesheet sheet = course.Club.Timesheet;
            var slots = new List<Slot>();
            if (!IsOpen(course.Club, day))
                return slots;
            int n = 0;
            for (TimeSpan t = At(sheet.First); t <= At(sheet.Last); t += TimeSpan.FromMinutes(sheet.Interval), n++)
                slots.Add(new Slot
                {
                    Id = (day - Epoch).Days * 10000 + course.Id * 100 + n,
                    Club = course.Club,
                    Course = course,
                    Local = day + t,
                    Time = ToUtc(day + t),
                    NineHole = course.IsNineHole || t >= At(sheet.NineHoleFrom),
                    Discount = t >= At(sheet.DiscountFrom),
                    MembersOnly = t < At(sheet.MembersOnlyUntil),
                });
            return slots;
        }

        public Slot Slot(int? id)
        {
            if (id == null || id < 10000)
                throw NotFound("The tee time");
            Course course = Course(id / 100 % 100);
            return Slots(course, Epoch.AddDays(id.Value / 10000)).Find(s => s.Id == id) ?? throw NotFound("The tee time");
        }

        public IEnumerable<Entry> Booked(Slot slot) => Tickets.Where(t => t.SlotId == slot.Id).SelectMany(t => t.Entries);

        public int FreePlaces(Slot slot) => slot.Club.Timesheet.Players - Booked(slot).Count();

        public bool Bookable(Slot slot) => slot.Time > DateTime.UtcNow && slot.Local.Date < DateTime.Today.AddDays(slot.Club.Timesheet.BookingDays + 1);

        public Fee FeeFor(Club club, Member player, bool nineHoles) =>
            club.Fees.FirstOrDefault(f => f.Members == (player != null && player.HomeClubId == club.Id) && f.IsEighteenHoles != nineHoles)
            ?? club.Fees.First(f => !f.Members && f.IsEighteenHoles != nineHoles);

        public decimal EntryFee(Slot slot, Entry entry)
        {
            Fee fee = FeeFor(slot.Club, Member(entry.PlayerId), entry.IsNineHole || slot.NineHole);
            return fee.Members || !slot.Discount ? fee.GreenFee : Math.Round(fee.GreenFee * (100 - slot.Club.Timesheet.DiscountPercent) / 100, 2);
        }

        public decimal MinimumFee(Slot slot) => EntryFee(slot, new Entry());

        public void CheckLock(Slot slot, string owner)
        {
            if (Locks.TryGetValue(slot.Id, out var held) && held.Owner != owner && held.Until > DateTime.UtcNow)
                throw new ApiException(409, "TimeSlotsLockFailedException", "This tee time is being booked by someone else. Please try again in a few minutes.");
        }

        public static double Km(double lat1, double lng1, double lat2, double lng2)
        {
            double rad = Math.PI / 180, dLat = (lat2 - lat1) * rad, dLng = (lng2 - lng1) * rad;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(a));
        }

        public static int CourseHandicap(decimal handicapIndex, Course course, Marker marker)
        {
            decimal index = course.IsNineHole ? handicapIndex / 2 : handicapIndex;
            return (int) Math.Round(index * marker.Slope / 113 + marker.Rating - course.Holes.Sum(h => h[0]), MidpointRounding.AwayFromZero);
        }

        public JObject ClubJson(Club club, Member user) => new JObject
        {
            ["Id"] = club.Id,
            ["Name"] = club.Name,
            ["CourseId"] = club.Courses[0].Id,
            ["IsHomeClub"] = user != null && user.HomeClubId == club.Id,
            ["IsNineHole"] = club.Courses.All(c => c.IsNineHole),
            ["Latitude"] = club.Latitude,
            ["Longitude"] = club.Longitude,
            ["HasTBP"] = club.HasTBP,
            ["HasUFP"] = club.HasUFP,
            ["RegionId"] = club.RegionId,
        };

        public static JObject CourseJson(Course course) => new JObject { ["Id"] = course.Id, ["ClubId"] = course.Club.Id, ["Name"] = course.Name };

        public JObject PlayerJson(Member player, Member user, Slot slot) => new JObject
        {
            ["Id"] = player.PassportId,
            ["Name"] = player.Name,
            ["FirstName"] = player.FirstName,
            ["LastName"] = player.LastName,
            ["Gender"] = player.Gender,
            ["HandicapIndex"] = player.HandicapIndex,
            ["IsBookable"] = !player.Restricted && (slot == null || !Booked(slot).Any(e => e.PlayerId == player.PassportId)),
            ["IsFriend"] = user != null && user.Friends.Contains(player.PassportId),
            ["Club"] = player.HomeClubId == null ? null : ClubJson(Club(player.HomeClubId), user),
        };

        public JObject EntryJson(Entry entry, bool editable) => new JObject
        {
            ["Id"] = entry.Id,
            ["Index"] = entry.Index,
            ["Booked"] = true,
            ["IsEditable"] = editable,
            ["IsNineHole"] = entry.IsNineHole,
            ["PlayerId"] = entry.PlayerId ?? 0,
            ["PlayerName"] = (entry.FirstName + " " + entry.LastName).Trim(),
            ["PlayerFirstName"] = entry.FirstName,
            ["PlayerLastName"] = entry.LastName,
            ["PlayerHandicapText"] = entry.HandicapIndex?.ToString("0.0"),
            ["PlayerHandicapIndex"] = entry.HandicapIndex,
            ["PlayerGender"] = entry.Gender ?? "Unknown",
            ["PlayerEmail"] = editable ? entry.Email : null,
            ["PlayerPhoneNumber"] = editable ? entry.Phone : null,
            ["IsPlayerNameAllowed"] = true,
        };

        public JObject TimeslotJson(Slot slot, string owner)
        {
            Ticket ticket = Tickets.Find(t => t.SlotId == slot.Id && t.Owner == owner);
            return new JObject
            {
                ["TimeSlotId"] = slot.Id,
                ["SlotDateTime"] = slot.Time,
                ["NumberOfTimeSlots"] = slot.Club.Timesheet.Players,
                ["NineHoleSlot"] = slot.NineHole ? true : null,
                ["AffiliatedMembersOnly"] = slot.MembersOnly,
                ["StartTee"] = 1,
                ["TicketId"] = ticket?.Id,
                ["FriendlySlotAlias"] = slot.Local.ToString("HH:mm"),
                ["IsDiscount"] = slot.Discount,
                ["MinGreenFee"] = MinimumFee(slot),
                ["Entries"] = new JArray(Tickets.Where(t => t.SlotId == slot.Id).SelectMany(t => t.Entries.Select(e => EntryJson(e, t.Owner == owner))).OrderBy(e => (int) e["Index"])),
            };
        }

        public JObject BookingJson(Slot slot, Ticket ticket, IEnumerable<JObject> entries) => new JObject
        {
            ["ClubId"] = slot.Club.Id,
            ["TimeslotId"] = slot.Id,
            ["TicketId"] = ticket?.Id,
            ["Date"] = slot.Time,
            ["CourseName"] = slot.Course.Name,
            ["IsNineHole"] = slot.NineHole ? true : null,
            ["MaxPlayerCount"] = slot.Club.Timesheet.Players,
            ["StartTee"] = 1,
            ["IsAffiliatedMembersOnly"] = slot.MembersOnly,
            ["Entries"] = new JArray(entries ?? ticket.Entries.Select(e => EntryJson(e, true))),
        };

        public static JObject Card(StoredCard card) => card == null ? null : new JObject { ["Type"] = card.Type, ["Holder"] = card.Holder, ["Number"] = card.Number };
    }
}
