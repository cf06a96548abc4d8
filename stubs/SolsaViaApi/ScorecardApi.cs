// Replacement of the SolsaVia API server for local runs: scorecards (scorecard/).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal static class ScorecardApi
    {
        public static void Map(WebApplication app, Store store)
        {
            void Post(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "POST", "scorecard/" + path, handler);

            Post("load-active-scorecards", (c, s) =>
            {
                var cards = s.Scorecards.Where(card => card.OwnerId == c.User?.PassportId && !card.Submitted && (c.Int("ClubId") is not int club || card.Course.Club.Id == club));
                CheckIn checkIn = s.CheckInOf(c.Owner);
                return new
                {
                    Results = cards.Select(card => CardJson(s, card)),
                    CheckedInAtClub = checkIn == null ? null : new
                    {
                        ClubId = checkIn.Club.Id,
                        CanCreateScorecard = checkIn.Purpose == "PLAYING_GOLF" && c.User != null,
                        AppGreenFeePaymentEnabled = checkIn.Club.HasUFP,
                        Prompt = $"You are checked in at {checkIn.Club.Name}." + (checkIn.Purpose == "PLAYING_GOLF" && c.User != null ? " Start a scorecard for your round." : ""),
                    },
                };
            });
            ApiServer.Map(app, store, "GET", "scorecard/markers", (c, s) =>
            {
                Member user = c.RequireUser();
                Club club = s.CheckInOf(c.Owner)?.Club ?? (user.HomeClubId is int home ? s.Club(home) : null);
                if (club == null)
                    return new { ErrorMessage = "Check in at a club to choose a marker." };
                var markers = club.Courses.SelectMany(course => course.Markers.Select((m, i) => new
                {
                    CourseId = course.Id,
                    CourseName = course.Name,
                    MarkerId = m.Id,
                    m.Name,
                    m.TextColor,
                    CourseRating = m.Rating,
                    course.IsNineHole,
                    MarkerTag = m.Tag,
                    PlayerCourseHandicap = Store.CourseHandicap(user.HandicapIndex, course, m),
                    IsDefaultMarker = i == 0,
                    IsMarkerSelectionHidden = false,
                    SlopeRating = m.Slope,
                    TotalPar = course.Holes.Sum(h => h[0]),
                }));
                return new { ErrorMessage = (string) null, Markers = markers };
            });
            Post("create", (c, s) =>
            {
                Member user = c.RequireUser();
                Course course = s.Course(c.Int("CourseId"));
                Marker marker = course.Markers.Find(m => m.Id == c.Int("MarkerId"));
                if (marker == null)
                    return new { ScoreCardId = (int?) null, ErrorMessage = $"This marker is not on the {course.Name} course." };
                var card = new Scorecard { Id = s.NextId(), OwnerId = user.PassportId, Course = course, Marker = marker, Date = DateTime.UtcNow };
                s.Scorecards.Add(card);
                return new { ScoreCardId = card.Id, ErrorMessage = (string) null };
            });
            Post("load-scorecard", (c, s) => Loaded(s, Card(c, s, c.Int("ScorecardId"))));
            Post("load-player-scorecard", (c, s) =>
            {
                c.RequireUser();
                Scorecard card = s.Scorecards.LastOrDefault(x => x.OwnerId == c.Int("MemberOrNonAffiliateId") && x.Course.Club.Id == c.Int("ClubId") && !x.Submitted);
                return card == null ? null : new { Scorecard = CardJson(s, card) };
            });
            Post("load-course-info", (c, s) =>
            {
                (Course course, Marker marker) = s.Marker(c.Int("MarkerId"));
                int hole = c.Int("HoleNo") ?? 0;
                var holes = course.Holes.Select((h, i) => new { HoleNo = i + 1, Name = "Hole " + (i + 1), Par = h[0], DistanceToPinMeters = h[2 + course.Markers.IndexOf(marker)], PlayTimeMinutes = 14, ImageUrl = (string) null })
                    .Where(h => hole <= 0 || h.HoleNo == hole);
                return new { Course = new { CourseId = course.Id, CourseName = course.Name, MarkerId = marker.Id, MarkerName = marker.Name, Holes = holes } };
            });
            Post("get-player-info", (c, s) =>
            {
                (Course course, Marker marker) = s.Marker(c.Int("MarkerId"));
                Member member = s.Member(c.Int("MemberOrNonAffiliateId"));
                bool guest = c.Bool("IsGuest");
                if (member == null && !guest)
                    throw Store.NotFound("The player");
                decimal index = (decimal?) c["HandicapIndex"] ?? member?.HandicapIndex ?? 54;
                return new { Player = PlayerRec(course, marker, member, c.Int("MemberOrNonAffiliateId") ?? 0, index, guest ? "Guest" : null, c.Int("PartnerScorecardId")) };
            });
            Post("list-eligible-players", (c, s) =>
            {
                Member user = c.RequireUser();
                Scorecard card = Card(c, s, c.Int("ScorecardId"));
                var sameTime = SameTeeTime(s, user, card);
                var players = s.Members.Where(m => m != user && m.Affiliated && (user.Friends.Contains(m.PassportId) || sameTime.Contains(m.PassportId))).Select(m => new
                {
                    PassportId = m.PassportId,
                    ScorecardId = s.Scorecards.LastOrDefault(x => x.OwnerId == m.PassportId && x.Course == card.Course && !x.Submitted)?.Id,
                    MemberOrNonAffiliateId = m.PassportId,
                    m.Name,
                    IsFriendOfUser = user.Friends.Contains(m.PassportId),
                    IsOnSameTeeTime = sameTime.Contains(m.PassportId),
                    IsGuest = false,
                    CurrentHandicap = m.HandicapIndex.ToString("0.0"),
                    CourseHandicap = Store.CourseHandicap(m.HandicapIndex, card.Course, card.Marker),
                    m.HandicapIndex,
                    m.Gender,
                });
                return new { Results = players };
            });
            Post("round-setup-apply-changes", (c, s) =>
            {
                Scorecard card = Card(c, s, c.Int("PlayerScorecardId"));
                Course course = s.Course(c.Int("CourseId"));
                card.Marker = course.Markers.Find(m => m.Id == c.Int("MarkerId")) ?? throw Store.NotFound("The marker");
                card.Course = course;
                card.StartTeeId = c.Int("StartTeeId") ?? 1;
                card.SideMatchOn = c.Bool("SideMatchOn");
                card.PartnerId = c.Int("PlayedWithMemberOrNonAffiliateId");
                card.PartnerCardId = c.Int("PlayingPartnerScorecardId") ?? s.Scorecards.LastOrDefault(x => x.OwnerId == card.PartnerId && x.Course == course && !x.Submitted)?.Id;
                // The round starts with its first setup: the owner's score entry comes first.
                if (!card.Players.Any(p => p.IsPrimary))
                {
                    Member owner = s.Member(card.OwnerId);
                    card.Players.Insert(0, new CardPlayer { StageId = s.NextId(), MemberId = owner.PassportId, Name = owner.Name, Gender = owner.Gender, HandicapIndex = owner.HandicapIndex, IsPrimary = true });
                }
                foreach (JToken p in c["Playing"] ?? new JArray())
                {
                    int stage = (int?) p["ScoreEntryStageId"] ?? 0;
                    CardPlayer player = card.Players.Find(x => x.StageId == stage && !x.IsPrimary);
                    if ((bool?) p["Delete"] == true)
                    {
                        card.Players.Remove(player);
                        continue;
                    }
                    if (player == null)
                        card.Players.Add(player = new CardPlayer { StageId = s.NextId() });
                    Member member = s.Member((int?) p["MemberOrNonAffiliateId"]);
                    player.IsGuest = (bool?) p["IsGuest"] ?? member == null;
                    player.MemberId = member?.PassportId ?? ((int?) p["MemberOrNonAffiliateId"] is int id && id != 0 ? id : -player.StageId);
                    player.Name = member?.Name ?? (string) p["PlayerName"];
                    player.Gender = member?.Gender ?? (string) p["Gender"];
                    player.HandicapIndex = (decimal?) p["HandicapIndex"] ?? member?.HandicapIndex;
                    player.PlayerNum = (int?) p["PlayerNum"] ?? card.Players.Count;
                }
                if (card.Players.Count > 4)
                    throw new ApiException(400, "ScorecardValidationException", "A scorecard holds at most 3 playing partners.");
                if (c.Bool("RestartRound"))
                {
                    card.Players.ForEach(p => p.Scores = new int?[18]);
                    card.SideMatchJson = null;
                }
                return Loaded(s, card);
            });
            Post("save-score", (c, s) =>
            {
                Scorecard card = Card(c, s, c.Int("ScorecardId"));
                if (card.Submitted || !Scores(card, c["Scores"]))
                    return new { Success = false };
                card.SideMatchOn = (bool?) c["IsSideMatchOn"] ?? card.SideMatchOn;
                return new { Success = true };
            });
            Post("submit-scores", (c, s) =>
            {
                Scorecard card = Card(c, s, c.Int("PlayerScorecardId"));
                if (card.Submitted)
                    return new { Success = false, FailedReason = "This scorecard has already been submitted." };
                if (!Scores(card, c["Scores"]))
                    return new { Success = false, FailedReason = "The scores do not match the players of this card." };
                int missing = Array.FindIndex(card.Players.FirstOrDefault(p => p.IsPrimary)?.Scores ?? new int?[18], 0, card.Course.Holes.Count, score => score == null);
                if (missing >= 0)
                    return new { Success = false, FailedReason = $"Enter a score for hole {missing + 1}." };
                if (string.IsNullOrEmpty(c.Str("PlayerSignature")))
                    return new { Success = false, FailedReason = "Sign the scorecard before submitting it." };
                if (c.Int("PlayingPartnerScorecardId") != null && string.IsNullOrEmpty(c.Str("PlayingPartnerSignature")) && string.IsNullOrEmpty(c.Str("AttesterMembershipNumberOrFullName")))
                    return new { Success = false, FailedReason = "Your playing partner has to sign the scorecard." };
                card.PlayerSignature = c.Str("PlayerSignature");
                card.PartnerSignature = c.Str("PlayingPartnerSignature");
                card.Submitted = true;
                return new { Success = true };
            });
        }

        static Scorecard Card(Call c, Store s, int? id)
        {
            Member user = c.RequireUser();
            return s.Scorecards.Find(x => x.Id == id && (x.OwnerId == user.PassportId || x.PartnerId == user.PassportId)) ?? throw Store.NotFound("The scorecard");
        }

        static HashSet<int> SameTeeTime(Store s, Member user, Scorecard card)
        {
            var slots = s.Tickets.Where(t => t.Entries.Any(e => e.PlayerId == user.PassportId)).Select(t => s.Slot(t.SlotId))
                .Where(slot => slot.Course == card.Course && slot.Local.Date == card.Date.ToLocalTime().Date).Select(slot => slot.Id).ToList();
            return s.Tickets.Where(t => slots.Contains(t.SlotId)).SelectMany(t => t.Entries).Where(e => e.PlayerId != null).Select(e => e.PlayerId.Value).ToHashSet();
        }

        // Stores hole scores given as Hole1..Hole18 per score entry; false when an entry is not on the card.
        static bool Scores(Scorecard card, JToken scores)
        {
            foreach (JToken score in scores ?? new JArray())
            {
                CardPlayer player = card.Players.Find(p => p.StageId == (int) score["ScoreEntryStageId"]);
                if (player == null)
                    return false;
                for (int i = 0; i < 18; i++)
                    player.Scores[i] = (int?) score["Hole" + (i + 1)];
                card.SideMatchJson = (string) score["SideMatchJSON"] ?? card.SideMatchJson;
            }
            return true;
        }

        static object Loaded(Store s, Scorecard card) => new
        {
            Scorecard = CardJson(s, card),
            StartTees = card.Course.IsNineHole ? new[] { new { StartTeeId = 1, StartTee = 1 } } : new[] { new { StartTeeId = 1, StartTee = 1 }, new { StartTeeId = 10, StartTee = 10 } },
            ScorecardSettings = new { MessageOfTheDay = $"Welcome to {card.Course.Club.Name}. Enjoy your round.", MaxPlayingPartners = 3 },
        };

        static JObject PlayerRec(Course course, Marker marker, Member member, int id, decimal index, string name, int? cardId)
        {
            int handicap = Store.CourseHandicap(index, course, marker);
            return JObject.FromObject(new
            {
                MemberOrNonAffiliateId = id,
                MemberOrNonAffiliateClubId = member?.HomeClubId,
                HandicapIndex = index,
                CourseHandicap = handicap,
                CourseHandicapText = handicap.ToString(),
                CentralMemberCode = member?.Number,
                DOB = member?.Dob,
                Gender = member?.Gender,
                PlayerNum = 1,
                IsGuest = member == null,
                Name = member?.Name ?? name,
                ScorecardId = cardId,
                MarkerId = marker.Id,
            });
        }

        static JObject CardJson(Store s, Scorecard card)
        {
            Course course = card.Course;
            decimal ownerIndex = card.Players.FirstOrDefault(p => p.IsPrimary)?.HandicapIndex ?? s.Member(card.OwnerId).HandicapIndex;
            Member partner = s.Member(card.PartnerId);
            int markerIndex = course.Markers.IndexOf(card.Marker);
            return JObject.FromObject(new
            {
                card.Id,
                CardNo = 8000 + card.Id,
                NineHole = course.IsNineHole,
                DatePlayed = card.Date,
                PartnerScorecardId = card.PartnerCardId,
                card.StartTeeId,
                PrintedCourseHandicap = (decimal) Store.CourseHandicap(ownerIndex, course, card.Marker),
                PrintedHandicapIndex = ownerIndex,
                Returned = card.Submitted,
                IsSideMatchOn = card.SideMatchOn,
                MatchPlayJSON = card.SideMatchJson,
                PlayerSignature = card.PlayerSignature,
                PlayingPartnerSignature = card.PartnerSignature,
                PlayedWithMemberId = card.PartnerId,
                Club = new
                {
                    ClubId = course.Club.Id,
                    ClubName = course.Club.Name,
                    Course = new
                    {
                        CourseId = course.Id,
                        CourseName = course.Name,
                        Marker = new { MarkerId = card.Marker.Id, MarkerName = card.Marker.Name, MarkerColor = card.Marker.Color, MarkerColorTextColor = card.Marker.TextColor, IsBack9Course = false },
                    },
                },
                Player = PlayerRec(course, card.Marker, s.Member(card.OwnerId), card.OwnerId, ownerIndex, null, card.Id),
                PlayingPartner = partner == null ? null : PlayerRec(course, card.Marker, partner, partner.PassportId, partner.HandicapIndex, null, card.PartnerCardId),
                Entries = card.Players.OrderBy(p => p.IsPrimary ? 0 : 1).ThenBy(p => p.PlayerNum).Select(p =>
                {
                    int handicap = Store.CourseHandicap(p.HandicapIndex ?? 54, course, card.Marker), n = course.Holes.Count;
                    return new
                    {
                        ScoreEntryStageId = p.StageId,
                        ScorecardId = card.Id,
                        PlayerName = p.Name,
                        MemberOrNonAffiliateId = p.MemberId,
                        p.IsPrimary,
                        CourseHandicap = handicap,
                        CourseHandicapText = handicap.ToString(),
                        p.HandicapIndex,
                        p.IsGuest,
                        p.Gender,
                        p.PlayerNum,
                        Delete = false,
                        Holes = course.Holes.Select((h, i) => new
                        {
                            HoleIndex = i + 1,
                            HoleNo = i + 1,
                            HoleName = "Hole " + (i + 1),
                            Alias = (i + 1).ToString(),
                            HoleScore = p.Scores[i],
                            IsPickup = p.Scores[i] == 0,
                            Par = h[0],
                            StrokeAllocation = Math.Max(handicap, 0) / n + (h[1] <= Math.Max(handicap, 0) % n ? 1 : 0),
                            StrokeIndex = h[1],
                            PlayTimeMinutes = 14 * (i + 1),
                            DistanceToPinMeters = h[2 + markerIndex],
                        }),
                    };
                }),
            });
        }
    }
}
