/*
 * Contract for a player's golf data. It covers score comments, profile and picture, finding
 * players and friending or unfriending them, paged friends and scores, top scores, ads, finding
 * courses, and markers with playing handicaps.
 */
using SolsaVia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services
{
    public interface IMyGolfService
    {
        Task CreateCommentAsync(string text, int scoreId, CancellationToken cancellationToken);

        Task DeleteCommentAsync(int commentId, int scoreId, CancellationToken cancellationToken);

        Task DeletePlayerProfilePictureAsync(CancellationToken cancellationToken);

        Task<IList<FriendSearchResult>> FindPlayersAsync(string name, CancellationToken cancellationToken);

        Task FriendAsync(int userId, CancellationToken cancellationToken);

        /// <summary>
        /// Ads are fetched for the given screen size and density and come with an expiry time. This
        /// is the same tuple shape AdRepository's abstract fetch returns.
        /// </summary>
        Task<(IList<AdInfo> ads, DateTime expiry)> GetAdsAsync(int screenWidth, int screenHeight, int screenDensity, CancellationToken cancellationToken);

        /// <summary>
        /// Paged by index and size, with a total count beside each page.
        /// </summary>
        Task<(IList<Friend> freinds, int totalCount)> GetFriendsAsync(int pageIndex, int pageSize, CancellationToken cancellationToken);

        /// <summary>
        /// These overloads differ only by userId. The one without it takes no user id at all.
        /// </summary>
        Task<PlayerProfile> GetPlayerProfileAsync(int screenDensity, CancellationToken cancellationToken);

        Task<PlayerProfile> GetPlayerProfileAsync(int userId, int screenDensity, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the score together with a second, adjusted-gross Score.
        /// </summary>
        Task<(Score score, Score adjustedGross)> GetScoreAsync(int scoreId, CancellationToken cancellationToken);

        Task<(IList<Score> scores, int totalCount)> GetScoresAsync(int userId, int pageIndex, int pageSize, CancellationToken cancellationToken);

        Task<IList<Score>> GetTopScoresAsync(CancellationToken cancellationToken);

        Task<IList<Score>> GetTopScoresAsync(int userId, CancellationToken cancellationToken);

        Task UnfriendAsync(int userId, CancellationToken cancellationToken);

        Task UpdateCommentAsync(string text, int commentId, int scoreId, CancellationToken cancellationToken);

        Task UpdatePlayerProfileAsync(PlayerProfile profile, CancellationToken cancellationToken);

        Task UpdatePlayerProfilePictureAsync(byte[] image, CancellationToken cancellationToken);

        /// <summary>
        /// These overloads differ only by regionId. Latitude and longitude are optional in both.
        /// </summary>
        Task<IList<Course>> FindAvailableCourseAsync(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken);

        Task<IList<Course>> FindAvailableCourseAsync(DateTime date, int regionId, double? latitude, double? longitude, CancellationToken cancellationToken);

        Task<IList<Course>> FindCourse(string name, CancellationToken cancellationToken);

        /// <summary>
        /// Loads markers and playing handicaps for a course, gender, optional nine-hole flag and
        /// optional handicap index.
        /// </summary>
        Task<IList<MarkerPlayingHandicap>> LoadMarkersAndPlayingHandicap(int courseId, Gender gender, bool? nineHole, decimal? handicapIndex, CancellationToken cancellationToken);
    }
}
