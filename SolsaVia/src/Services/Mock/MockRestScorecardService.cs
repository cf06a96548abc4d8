/*
 * Stands in for the REST scorecard service by returning canned data built in memory; none of its
 * methods sends a request. Most scorecard-returning methods delegate to GetMockPlayerScorecard.
 * That method builds a fresh two-player, 18-hole card with random hole values on each call, so
 * repeated calls give different numbers. Lookups return single fixed records, SubmitScores only
 * waits a few seconds before reporting success, and SaveScorecard echoes its input to the console.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Security;
using SolsaVia.Services.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Services.Mock
{
    /// <summary>
    /// Passes the same constructor arguments as the REST services on to RestService; the members
    /// below call no base-class members.
    /// </summary>
    public class MockRestScorecardService : RestService, IScorecardService
    {
        public MockRestScorecardService(ISecurityContext securityContext, IAppContext appContext, System.Collections.Generic.IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
        }

        /// <summary>
        /// Both overloads return a one-element list holding a newly built mock card; clubId is not
        /// consulted.
        /// </summary>
        public async Task<IList<Scorecard>> GetActiveScorecards(CancellationToken cancellationToken)
        {
            var result = new List<Core.Entities.Scorecards.Scorecard>();
            result.Add(await GetMockPlayerScorecard(1, cancellationToken));
            return result;
        }

        public async Task<IList<Scorecard>> GetActiveScorecards(int? clubId, CancellationToken cancellationToken)
        {
            var result = new List<Core.Entities.Scorecards.Scorecard>();
            result.Add(await GetMockPlayerScorecard(1, cancellationToken));
            return result;
        }

        /// <summary>
        /// Returns only a course name; markerId, holeNo and playDate do not affect the result.
        /// </summary>
        public async Task<CourseInfo> GetCourseInformation(int markerId, int holeNo, DateTime playDate, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new CourseInfo
            {
                CourseName = "Riverbend",
            });

        }

        /// <summary>
        /// The requested id is ignored, and the returned card always has Id 1.
        /// </summary>
        public async Task<Scorecard> GetPlayerScorecard(int scorecardId, CancellationToken cancellationToken)
        {
            return await GetMockPlayerScorecard(1, cancellationToken);
        }
        public async Task<Scorecard> GetPlayerScorecardByPlayerId(int clubId, int memberOrNonAffiliateId, CancellationToken cancellationToken)
        {
            return await GetMockPlayerScorecard(1, cancellationToken);
        }

        /// <summary>
        /// Returns a freshly generated card rather than the one passed in, so the caller's setup
        /// and restartRound are not reflected in the result.
        /// </summary>
        public async Task<Scorecard> SaveRoundSetup(Scorecard scorecard, bool? restartRound, CancellationToken cancellationToken)
        {
            return await GetMockPlayerScorecard(1, cancellationToken);
        }

        /// <summary>
        /// Writes the incoming card as indented JSON to standard output, then, like SaveRoundSetup,
        /// returns a new mock card instead of the saved one.
        /// </summary>
        public async Task<Scorecard> SaveScorecard(Scorecard scorecrd, CancellationToken cancellationToken)
        {
            Console.WriteLine("SaveScorecard() =>\n" + JsonConvert.SerializeObject(scorecrd, Newtonsoft.Json.Formatting.Indented));
            return await GetMockPlayerScorecard(1, cancellationToken);
        }

        /// <summary>
        /// Builds a complete card on every call. scorecardId is unused, and the card always has Id
        /// 1, card number 9801 and 18 holes. The card-level player and partner both get
        /// HandicapIndex 32 and course handicap text 34. PrintedCourseHandicap is handicap plus 6,
        /// that is 32 + 6 = 38.
        /// </summary>
        public async Task<Scorecard> GetMockPlayerScorecard(int scorecardId, CancellationToken cancellationToken)
        {
            var handicap = 32;
            var courseHandicap = handicap + 6;

            var entries = new List<Core.Entities.Scorecards.Scorecard.ScoreEntryRec>();
            var rand = new Random();

            int count = 0;
            // Two score entries, for players 1 and 2; each player's number also serves as its
            // ScorecardId, ScoreEntryStageId and MemberOrNonAffiliateId.
            for (var p = 1; p <= 2; p++)
            {
                var holes = new List<Core.Entities.Scorecards.Scorecard.ScoreEntryRec.HoleScoreRec>();

                // Next's upper bound is exclusive, so each hole gets a score from 3 to 10, a par
                // of 3 or 4 and a distance from 170 to 299 metres. HoleNo, HoleIndex and Alias all
                // equal j.
                for (int j = 1; j <= 18; j++)
                {
                    var hole = new Core.Entities.Scorecards.Scorecard.ScoreEntryRec.HoleScoreRec
                    {
                        HoleIndex = j,
                        HoleNo = j,
                        HoleScore = Convert.ToUInt16(rand.Next(3, 11)),

                        Alias = j.ToString(),
                        Par = rand.Next(3, 5),
                        DistanceToPinMeters = rand.Next(170, 300)
                    };
                    holes.Add(hole);
                }
                // count is 0 only on the first pass, so player 1's entry is primary and player 2's
                // is not.
                bool isPrimary = count == 0;

                entries.Add(new Core.Entities.Scorecards.Scorecard.ScoreEntryRec
                {
                    IsPrimary = isPrimary,
                    CourseHandicap = 38,
                    ScorecardId = p,
                    ScoreEntryStageId = p,
                    PlayerName = $"Player {p}",
                    Holes = holes,
                    MemberOrNonAffiliateId = p
                });

                count++;
            }

            var scorecard = new Scorecard
            {
                Id = 1,
                CardNo = 9801,
                NineHole = false,
                IsSideMatchOn = true,

                Player = new Scorecard.PlayerRec
                {
                    Name = "Golfer 1",
                    MemberOrNonAffiliateId = 1,

                    HandicapIndex = handicap,
                    CourseHandicap = 34,
                    CourseHandicapText = "34",

                },

                PlayingPartner = new Scorecard.PlayerRec
                {
                    Name = "Golfer 2",
                    MemberOrNonAffiliateId = 2,

                    HandicapIndex = handicap,
                    CourseHandicapText = "34",
                },
                
                PrintedCourseHandicap = courseHandicap,
                Club = new Core.Entities.Scorecards.Scorecard.ClubRec
                {
                    ClubId = 315,
                    ClubName = "Riverbend",
                    Course = new Core.Entities.Scorecards.Scorecard.ClubRec.CourseRec
                    {
                        CourseId = 1,
                        CourseName = "Riverbend",

                        Marker = new Scorecard.ClubRec.CourseRec.MarkerRec
                        {
                            MarkerColor = "White",
                            MarkerColorTextColor = "White",
                            MarkerId = 1,
                            MarkerName = "White"
                        }
                    }
                },

                Entries = entries,
                SideMatchJSON = JsonConvert.SerializeObject(new SideMatch
                {
                    MatchScores = new List<SideMatch.MatchScore>
                    {
                        new SideMatch.MatchScore
                        {
                            // The side match is stored on the card as a JSON string rather than as
                            // an object. These three entries give hole 1 a score of 1, hole 2 a
                            // score of 0 and hole 3 a score of -1.
                            HoleIndex = 1,
                            Score = 1
                        },
                        new SideMatch.MatchScore
                        {
                            HoleIndex = 2,
                            Score = 0
                        },
                        new SideMatch.MatchScore
                        {
                            HoleIndex = 3,
                            Score = -1
                        }
                    }
                }),

                StartTees = new List<Scorecard.Tee>
                {
                    new Scorecard.Tee
                    {
                        // Eighteen start tees, numbered 1 to 18, with Id equal to TeeNo in each.
                        Id = 1,
                        TeeNo = 1
                    },
                    new Scorecard.Tee
                    {
                        Id = 2,
                        TeeNo = 2
                    },
                    new Scorecard.Tee
                    {
                        Id = 3,
                        TeeNo = 3
                    },
                    new Scorecard.Tee
                    {
                        Id = 4,
                        TeeNo = 4
                    },
                    new Scorecard.Tee
                    {
                        Id = 5,
                        TeeNo = 5
                    },
                    new Scorecard.Tee
                    {
                        Id = 6,
                        TeeNo = 6
                    },

                    new Scorecard.Tee
                    {
                        Id = 7,
                        TeeNo = 7
                    },
                    new Scorecard.Tee
                    {
                        Id = 8,
                        TeeNo = 8
                    },
                    new Scorecard.Tee
                    {
                        Id = 9,
                        TeeNo = 9
                    },
                    new Scorecard.Tee
                    {
                        Id = 10,
                        TeeNo = 10
                    },
                    new Scorecard.Tee
                    {
                        Id = 11,
                        TeeNo = 11
                    },
                    new Scorecard.Tee
                    {
                        Id = 12,
                        TeeNo = 12
                    },
                    new Scorecard.Tee
                    {
                        Id = 13,
                        TeeNo = 13
                    },
                    new Scorecard.Tee
                    {
                        Id = 14,
                        TeeNo = 14
                    },
                    new Scorecard.Tee
                    {
                        Id = 15,
                        TeeNo = 15
                    },
                    new Scorecard.Tee
                    {
                        Id = 16,
                        TeeNo = 16
                    },
                    new Scorecard.Tee
                    {
                        Id = 17,
                        TeeNo = 17
                    },
                    new Scorecard.Tee
                    {
                        Id = 18,
                        TeeNo = 18
                    }
                }
            };

            // Task.FromResult is already complete, so the method finishes synchronously despite
            // its async signature.
            return await Task.FromResult(scorecard);
        }

        /// <summary>
        /// Forwards with a null attester.
        /// </summary>
        public Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecrd, CancellationToken cancellationToken)
        {
            return SubmitScores(scorecrd, null, cancellationToken);
        }

        /// <summary>
        /// Waits 3 or 4 seconds (Next(3, 5) excludes 5), then reports success with an empty error
        /// message; the scores and attester are not examined. Cancelling the token during the wait
        /// ends the task with a cancellation exception instead.
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecrd, string attesterNumberOrName, CancellationToken cancellationToken)
        {
            var rand = new Random();
            int seconds = rand.Next(3, 5);
            await Task.Delay(seconds * 1000, cancellationToken);

            return (true, "");
        }

        /// <summary>
        /// Pairs the mock scorecard list with a null check-in record.
        /// </summary>
        public async Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(int? clubId, CancellationToken cancellationToken)
        {
            return (await GetActiveScorecards(clubId, cancellationToken), null);
        }

        /// <summary>
        /// Always one friend, with member id 2, the same id as the mock card's playing partner.
        /// </summary>
        public async Task<IList<ScorecardPlayer>> GetEligibleFriendsAsync(int scorecardId, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new List<ScorecardPlayer>
            {
                new ScorecardPlayer
                {
                    MemberOrNonAffiliateId = 2,
                    Name = "Mock Friend",
                    IsFriendOfUser = true,
                    HandicapIndex = 12.4f,
                    Gender = Gender.Male
                }
            });
        }

        /// <summary>
        /// Delegates with no partner card, no handicap index and isGuest false, so the returned
        /// HandicapIndex falls back to 32.
        /// </summary>
        public async Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, CancellationToken cancellationToken)
        {
            return await GetPlayerInfo(memberOrNonAffiliateId, markerId, null, null, false, cancellationToken);
        }

        /// <summary>
        /// Echoes the member, marker and guest flag back. HandicapIndex is the given value, or 32
        /// when null, and CourseHandicap is 38 whatever the inputs.
        /// </summary>
        public async Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, int? partnerScorecardId, decimal? handicapIndex, bool isGuest, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new Scorecard.PlayerRec
            {
                MemberOrNonAffiliateId = memberOrNonAffiliateId,
                MarkerId = markerId,
                HandicapIndex = handicapIndex ?? 32,
                CourseHandicap = 38,
                IsGuest = isGuest,
                Name = "Mock Player",
                Gender = "Male"
            });
        }

        /// <summary>
        /// A single marker whose course id and marker id (both 1) match those on the mock card.
        /// </summary>
        public async Task<GetMarkersResponse> GetMarkers(CancellationToken cancellationToken)
        {
            return await Task.FromResult(new GetMarkersResponse
            {
                Markers = new List<GetMarkersResponse.MarkerRec>
                {
                    new GetMarkersResponse.MarkerRec
                    {
                        CourseId = 1,
                        CourseName = "Riverbend",
                        MarkerId = 1,
                        Name = "White",
                        CourseRating = 72.1f,
                        SlopeRating = 130,
                        TotalPar = 72,
                        PlayerCourseHandicap = 38
                    }
                }
            });
        }

        /// <summary>
        /// Ignores all inputs and reports new card id 1, the id every mock card carries.
        /// </summary>
        public async Task<CreateScorecard> CreateCard(int courseId, int[] competitionRoundIds, int markerId, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new CreateScorecard { ScoreCardId = 1 });
        }

        /// <summary>
        /// Passes clubId 0 to an overload that does not consult it, so the result matches that
        /// overload's; the check-in record is always null.
        /// </summary>
        public async Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(CancellationToken cancellationToken)
        {
            (IList<Scorecard> activeScorecards, CheckInAtClub checkInRec) result = default;
            result.activeScorecards = await GetActiveScorecards(0, cancellationToken);
            result.checkInRec = null;

            return await Task.FromResult(result);
        }
    }
}
