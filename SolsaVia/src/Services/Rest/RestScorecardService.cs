/*
 * Sends scorecard requests to a REST backend under a "scorecard/" path and turns the JSON replies
 * into scorecard entities. Each call builds an anonymous parameter object and serializes it with
 * Json.NET. It then ensures the authorization header, posts (or gets) through the inherited
 * Client, and passes any transport exception to the inherited wrapper. Finally it reads named keys
 * from the parsed result and disposes the response. Several overloads only forward to a fuller
 * overload with null or default arguments. The constructor sets the Client's base address and
 * Accept header once, so every relative endpoint below resolves beneath "scorecard/" and asks for
 * JSON.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestScorecardService : RestService, IScorecardService
    {
        public RestScorecardService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config) :
            base(securityContext, appContext, config)
        {
            // Relative Uri resolution keeps the base path only up to its last slash, so a base
            // ending in "api/" becomes "api/scorecard/". The trailing slash on "scorecard/"
            // matters: without it, a later relative path such as "markers" would replace the
            // "scorecard" segment instead of nesting under it.
            Client.BaseAddress = new Uri(Client.BaseAddress, "scorecard/");
            // The header goes on DefaultRequestHeaders, so it rides on every request this Client
            // sends, including the GET in GetMarkers.
            Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        #region IScorecardService

        /// <inheritdoc />
        public async Task<IList<Scorecard>> GetActiveScorecards(CancellationToken cancellationToken)
        {
            // Passing null for the club lets the serializer emit ClubId as null under Json.NET's
            // default settings, leaving the choice of club to the server.
            return await GetActiveScorecards(null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<IList<Scorecard>> GetActiveScorecards(int? clubId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                ClubId = clubId
            };
            var json = JsonConvert.SerializeObject(parameters);

            // This call sits outside the try block, so anything it throws reaches the caller
            // unwrapped; only failures of the post itself go through WrapIfNetworkException.
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("load-active-scorecards/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                // The wrapper's return value is what gets thrown, so the exception type the caller
                // sees depends on that inherited method, not on the original failure.
                throw WrapIfNetworkException(ex);
            }
            // The response is disposed only after GetResult has finished reading it, so the parsed
            // result must be taken fully inside this block.
            using (response)
            {
                var result = await GetResult(response);
                // The null-conditional turns a null token into a null list instead of a
                // NullReferenceException, so callers must handle null as well as an empty list.
                return result["Results"]?.ToObject<IList<Scorecard>>();
            }
        }

        /// <inheritdoc />
        public async Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(CancellationToken cancellationToken)
        {
            // Forwards with a null club, which yields the same request body as the single-result
            // overload with no club.
            return await GetActiveScorecardsAndCheckInRecord(null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(int? clubId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                ClubId = clubId
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                // This uses the same endpoint as GetActiveScorecards but also reads the
                // CheckedInAtClub key from the reply. Either tuple item can be null on its own.
                response = await PostJsonContent("load-active-scorecards/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                var scorecards = result["Results"]?.ToObject<IList<Scorecard>>();
                var checkInRecord = result["CheckedInAtClub"]?.ToObject<CheckInAtClub>();
                return (scorecards, checkInRecord);
            }
        }

        /// <inheritdoc />
        public async Task<CourseInfo> GetCourseInformation(int markerId, int holeNo, DateTime playDate, CancellationToken cancellationToken)
        {
            // PlayDate is written by Json.NET as an ISO 8601 string, and the DateTime's Kind
            // decides whether an offset or "Z" suffix is added.
            var parameters = new
            {
                MarkerId = markerId,
                HoleNo = holeNo,
                PlayDate = playDate
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("load-course-info/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                return result["Course"]?.ToObject<CourseInfo>();
            }
        }

        /// <inheritdoc />
        public async Task<IList<ScorecardPlayer>> GetEligibleFriendsAsync(int scorecardId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                ScorecardId = scorecardId
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("list-eligible-players/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                return result["Results"]?.ToObject<IList<ScorecardPlayer>>();
            }
        }

        /// <inheritdoc />
        public async Task<Scorecard> GetPlayerScorecard(int scorecardId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                ScorecardId = scorecardId
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("load-scorecard/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                var scorecard = result["Scorecard"]?.ToObject<Scorecard>();
                // StartTees and ScorecardSettings arrive as siblings of the "Scorecard" key, not
                // inside it, so they are copied onto the deserialized object here. They are
                // skipped when no scorecard came back.
                if (scorecard != null)
                {
                    scorecard.StartTees = result["StartTees"]?.ToObject<IList<Scorecard.Tee>>();
                    scorecard.ScorecardSettings = result["ScorecardSettings"]?.ToObject<Scorecard.SettingsRec>();
                }
                return scorecard;
            }
        }

        /// <inheritdoc />
        public async Task<Scorecard> GetPlayerScorecardByPlayerId(int clubId, int memberOrNonAffiliateId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                ClubId = clubId,
                MemberOrNonAffiliateId = memberOrNonAffiliateId
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("load-player-scorecard/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                var scorecard = result["Scorecard"]?.ToObject<Scorecard>();
                // StartTees and ScorecardSettings are not loaded here.
                return scorecard;
            }
        }

        /// <inheritdoc />
        public async Task<Scorecard> SaveRoundSetup(Scorecard scorecard, bool? restartRound, CancellationToken cancellationToken)
        {
            // Club, Course and Marker are dereferenced without null checks, so the scorecard must
            // carry all three. Otherwise a NullReferenceException is thrown before any request is
            // built.
            return await SaveRoundSetup
            (
                scorecard.Id,
                scorecard.PlayingPartnerScorecardId,
                scorecard.PlayingPartner?.MemberOrNonAffiliateId,
                scorecard.StartTeeId,
                scorecard.Club.Course.CourseId,
                scorecard.Club.Course.Marker.MarkerId,
                scorecard.IsSideMatchOn,
                restartRound,
                scorecard.Entries,
                cancellationToken
            );
        }

        /// <inheritdoc />
        public async Task<Scorecard> SaveRoundSetup(int playerScorecardId, int? playingPartnerScorecardId, int? playedWithMemberOrNonAffiliateId, int? startTeeId, int courseId, int markerId, bool? sideMatchOn, bool? restartRound, IList<Scorecard.ScoreEntryRec> entries, CancellationToken cancellationToken)
        {
            // The single start tee id is sent twice, as StartTeeBoxId and as StartTeeId. A null
            // sideMatchOn is sent as false, while restartRound keeps its null. Playing holds only
            // the non-primary entries: with three entries of which one is primary, it has two
            // items. A null entries list sends Playing as null.
            var parameters = new
            {
                PlayerScorecardId = playerScorecardId,
                PlayingPartnerScorecardId = playingPartnerScorecardId,
                PlayedWithMemberOrNonAffiliateId = playedWithMemberOrNonAffiliateId,
                StartTeeBoxId = startTeeId,
                StartTeeId = startTeeId,
                CourseId = courseId,
                MarkerId = markerId,
                SideMatchOn = sideMatchOn ?? false,
                RestartRound = restartRound,
                Playing = entries?.Where(e => !e.IsPrimary)
                                  .Select(p => new
                                  {
                                      p.ScoreEntryStageId, // no need to pass the SEStageId for the main scoreEntryStage row
                                      p.MemberOrNonAffiliateId,
                                      p.IsGuest,
                                      p.HandicapIndex,
                                      p.PlayerName,
                                      p.Gender,
                                      p.PlayerNum,
                                      p.Delete
                                  })
                                  .ToList()
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("round-setup-apply-changes", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                // The response is handled the same way as in GetPlayerScorecard, so the returned
                // scorecard also carries StartTees and ScorecardSettings when present.
                var result = await GetResult(response);
                var scorecard = result["Scorecard"]?.ToObject<Scorecard>();
                if (scorecard != null)
                {
                    scorecard.StartTees = result["StartTees"]?.ToObject<IList<Scorecard.Tee>>();
                    scorecard.ScorecardSettings = result["ScorecardSettings"]?.ToObject<Scorecard.SettingsRec>();
                }
                return scorecard;
            }
        }

        /// <summary>
        /// Returns the score of the first hole whose HoleIndex matches, so a duplicated index
        /// yields only the earlier one. The result is null when Holes is null, when no hole
        /// matches, or when the score itself is null. Callers pass 1 through 18.
        /// </summary>
        private ushort? GetHoleScore(Scorecard.ScoreEntryRec se, int holeIndex)
        {
            return se.Holes?.FirstOrDefault(h => h.HoleIndex == holeIndex)?.HoleScore;
        }

        /// <inheritdoc />
        public async Task<Scorecard> SaveScorecard(Scorecard scorecard, CancellationToken cancellationToken)
        {
            // Unlike SaveRoundSetup, every entry is sent here, the primary one included. Entries
            // must be non-null, or Select throws. Because Select is lazy, the hole lookups run
            // only while SerializeObject walks the object. Each entry repeats the scorecard-level
            // SideMatchJSON. Holes indexed above 18 are never sent, and unplayed holes go out as
            // null fields.
            var parameters = new
            {
                ScorecardId = scorecard.Id,
                IsSideMatchOn = scorecard.IsSideMatchOn,
                Scores = scorecard.Entries.Select(se => new
                {
                    ScoreEntryStageId = se.ScoreEntryStageId,
                    SideMatchJSON = scorecard.SideMatchJSON,
                    Hole1 = GetHoleScore(se, 1),
                    Hole2 = GetHoleScore(se, 2),
                    Hole3 = GetHoleScore(se, 3),
                    Hole4 = GetHoleScore(se, 4),
                    Hole5 = GetHoleScore(se, 5),
                    Hole6 = GetHoleScore(se, 6),
                    Hole7 = GetHoleScore(se, 7),
                    Hole8 = GetHoleScore(se, 8),
                    Hole9 = GetHoleScore(se, 9),
                    Hole10 = GetHoleScore(se, 10),
                    Hole11 = GetHoleScore(se, 11),
                    Hole12 = GetHoleScore(se, 12),
                    Hole13 = GetHoleScore(se, 13),
                    Hole14 = GetHoleScore(se, 14),
                    Hole15 = GetHoleScore(se, 15),
                    Hole16 = GetHoleScore(se, 16),
                    Hole17 = GetHoleScore(se, 17),
                    Hole18 = GetHoleScore(se, 18)
                })
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("save-score/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                // A missing or null Success key counts as failure.
                var success = result["Success"]?.ToObject<bool>() ?? false;
                // On success the caller gets back the same instance it passed in, not a copy
                // rebuilt from the server, so any server-side changes are not reflected. On
                // failure the result is null.
                return success ? scorecard : null;
            }
        }

        /// <inheritdoc />
        public async Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecard, CancellationToken cancellationToken)
        {
            // A null attester is serialized as a null AttesterMembershipNumberOrFullName field.
            return await SubmitScores(scorecard, null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecard, string attesterMembershipNumberOrFullName, CancellationToken cancellationToken)
        {
            // The Scores array is built exactly as in SaveScorecard. In addition, the partner
            // scorecard id, both signatures and the optional attester are sent, while the
            // side-match flag is left out.
            var parameters = new
            {
                PlayerScorecardId = scorecard.Id,
                PlayingPartnerScorecardId = scorecard.PlayingPartnerScorecardId,
                Scores = scorecard.Entries.Select(se => new
                {
                    ScoreEntryStageId = se.ScoreEntryStageId,
                    SideMatchJSON = scorecard.SideMatchJSON,
                    Hole1 = GetHoleScore(se, 1),
                    Hole2 = GetHoleScore(se, 2),
                    Hole3 = GetHoleScore(se, 3),
                    Hole4 = GetHoleScore(se, 4),
                    Hole5 = GetHoleScore(se, 5),
                    Hole6 = GetHoleScore(se, 6),
                    Hole7 = GetHoleScore(se, 7),
                    Hole8 = GetHoleScore(se, 8),
                    Hole9 = GetHoleScore(se, 9),
                    Hole10 = GetHoleScore(se, 10),
                    Hole11 = GetHoleScore(se, 11),
                    Hole12 = GetHoleScore(se, 12),
                    Hole13 = GetHoleScore(se, 13),
                    Hole14 = GetHoleScore(se, 14),
                    Hole15 = GetHoleScore(se, 15),
                    Hole16 = GetHoleScore(se, 16),
                    Hole17 = GetHoleScore(se, 17),
                    Hole18 = GetHoleScore(se, 18)
                }),
                PlayerSignature = scorecard.PlayerSignature,
                PlayingPartnerSignature = scorecard.PlayingPartnerSignature,
                AttesterMembershipNumberOrFullName = attesterMembershipNumberOrFullName
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("submit-scores/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                var successful = result["Success"]?.ToObject<bool>() ?? false;
                // On success the message is an empty string rather than null. On failure it is the
                // FailedReason text, or null if that key is missing. JToken.ToString gives the raw
                // text for a string value but JSON text for an object.
                var failedReason = !successful ? result["FailedReason"]?.ToString() : "";
                return (successful, failedReason);
            }
        }

        /// <inheritdoc />
        public async Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, CancellationToken cancellationToken)
        {
            // Forwards with no partner scorecard, no handicap index and isGuest false, all of
            // which are still sent explicitly in the body.
            return await GetPlayerInfo(memberOrNonAffiliateId, markerId, null, null, false, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, int? partnerScorecardId, decimal? handicapIndex, bool isGuest, CancellationToken cancellationToken)
        {
            // A null handicapIndex or partnerScorecardId is serialized as a JSON null, not
            // omitted, under default Json.NET settings.
            var parameters = new
            {
                MemberOrNonAffiliateId = memberOrNonAffiliateId,
                MarkerId = markerId,
                PartnerScorecardId = partnerScorecardId,
                HandicapIndex = handicapIndex,
                IsGuest = isGuest
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("get-player-info/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                return result["Player"]?.ToObject<Scorecard.PlayerRec>();
            }
        }

        /// <inheritdoc />
        public async Task<GetMarkersResponse> GetMarkers(CancellationToken cancellationToken)
        {
            // This is the only call here that uses GET with no body. It also applies
            // ConfigureAwait(false), so its continuation may run off the caller's synchronization
            // context.
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                // "markers" has no trailing slash and resolves to "scorecard/markers" under the
                // base address set in the constructor.
                response = await Client.GetAsync("markers", cancellationToken).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response).ConfigureAwait(false);
                // ErrorMessage and Markers are read independently, so a reply may fill both,
                // either or neither. Callers should check ErrorMessage rather than assume Markers
                // is non-null.
                return new GetMarkersResponse
                {
                    ErrorMessage = result["ErrorMessage"]?.ToObject<string>(),
                    Markers = result["Markers"]?.ToObject<IList<GetMarkersResponse.MarkerRec>>()
                };
            }
        }

        /// <inheritdoc />
        public async Task<CreateScorecard> CreateCard(int courseId, int[] competitionRoundIds, int markerId, CancellationToken cancellationToken)
        {
            // competitionRoundIds is serialized as a JSON array, and a null array becomes a JSON
            // null.
            var parameters = new
            {
                CourseId = courseId,
                CompetitionRoundIds = competitionRoundIds,
                MarkerId = markerId
            };
            var json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await PostJsonContent("create/", json, cancellationToken);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }
            using (response)
            {
                var result = await GetResult(response);
                return new CreateScorecard
                {
                    ScoreCardId = result["ScoreCardId"]?.ToObject<int?>() ?? 0,
                    ErrorMessage = result["ErrorMessage"]?.ToString()
                };
            }
        }

        #endregion

    }
}
