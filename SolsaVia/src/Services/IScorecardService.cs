using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolsaVia.Core.Entities.Scorecards;

namespace SolsaVia.Services
{
    /// <summary>
    /// A service providing access to a user's scorecard
    /// </summary>
    public interface IScorecardService
    {
        /// <summary>
        /// Gets a list of all of the current user's scorecards (ie "active" rounds)
        /// </summary>
        Task<IList<Scorecard>> GetActiveScorecards(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of all of the current user's scorecards (ie "active" rounds) for a course
        /// </summary>
        Task<IList<Scorecard>> GetActiveScorecards(int? clubId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of all of the current user's scorecards (ie "active" rounds) along with
        /// any check-in info for the round
        /// </summary>
        Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of all of the current user's scorecards (ie "active" rounds) along with
        /// any check-in info for the round
        /// </summary>
        Task<(IList<Scorecard> ScorecardList, CheckInAtClub CheckInRecord)> GetActiveScorecardsAndCheckInRecord(int? clubId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the specified player scorecard
        /// </summary>
        Task<Scorecard> GetPlayerScorecard(int scorecardId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the specified player scorecard
        /// </summary>
        Task<Scorecard> GetPlayerScorecardByPlayerId(int clubId, int memberOrNonAffiliateId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets information about any active competitions at the current club
        /// </summary>
        Task<CourseInfo> GetCourseInformation(int markerId, int holeNo, DateTime playDate, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of players that can be added as partners to the specified scorecard
        /// </summary>
        Task<IList<ScorecardPlayer>> GetEligibleFriendsAsync(int scorecardId, CancellationToken cancellationToken);

        /// <summary>
        /// Saves round setup information
        /// </summary>
        /// <param name="scorecard">Scorecard to save</param>
        /// <param name="restartRound">Restarts the current round if not null and true.</param>
        Task<Scorecard> SaveRoundSetup(Scorecard scorecard, bool? restartRound, CancellationToken cancellationToken);

        /// <summary>
        /// Saves a round of golf (e.g. intermediate save of scores)
        /// </summary>
        Task<Scorecard> SaveScorecard(Scorecard scorecrd, CancellationToken cancellationToken);

        /// <summary>
        /// Submits a round of golf (e.g. completes round and locks scorecard)
        /// </summary>
        Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecrd, CancellationToken cancellationToken);

        /// <summary>
        /// Submits a round of golf (e.g. completes round and locks scorecard) with the attester's name
        /// </summary>
        /// <param name="attesterMemberNoOrName">The attester's player member number or club name, nominated by the scorecard owner</param>
        Task<(bool Success, string ErrorMessage)> SubmitScores(Scorecard scorecrd, string attesterMemberNoOrName, CancellationToken cancellationToken);

        /// <summary>
        /// Gets information about a quickplay player
        /// </summary>
        Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets information about a quickplay player
        /// </summary>
        Task<Scorecard.PlayerRec> GetPlayerInfo(int memberOrNonAffiliateId, int markerId, int? partnerScorecardId, decimal? handicapIndex, bool isGuest, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the qualifying dateTime & attestor for the round
        /// </summary>
        Task<GetMarkersResponse> GetMarkers(CancellationToken cancellationToken);

        /// <summary>
        /// <para>If the current user is a golf course employee (e.g. pro shop or rounds supervisor), then card creation
        /// will be based on selected competition(s) choice which if none select will default to the best competition at
        /// the club on the current date.   </para>
        /// <para>If the user is a member or a non-affiliate, then normal competition rules will apply.</para>
        /// </summary>
        /// <returns>A list (1-4) of scorecards that were created</returns>
        Task<CreateScorecard> CreateCard(int courseId, int[] competitionRoundIds, int markerId, CancellationToken cancellationToken);
    }
}
