/*
 * Sends course searches to the mygolf endpoints and maps the JSON reply to Course lists. The two
 * FindAvailableCourseAsync overloads and FindCourse each build a JObject of parameters; the date
 * searches pass it through AddUserLocation, and all three hand it to FindCoursesAsync, which
 * serializes it, posts it and reads the Courses array. Every other interface member throws
 * NotSupportedException when called. The constructor narrows the Client base address to mygolf/
 * and asks for JSON replies.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestMyGolfService : RestService, IMyGolfService
    {
        public RestMyGolfService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            // Uri resolves the relative part against the base: a base path /api/ gives
            // /api/mygolf/, and the trailing slash makes later names such as search-courses
            // resolve to /api/mygolf/search-courses instead of replacing the mygolf segment.
            Client.BaseAddress = new Uri(Client.BaseAddress, "mygolf/");
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Posts {Date} to search-courses, adding UserLocation only when both coordinates are
        /// given; latitude 10.5 with a null longitude sends the date alone.
        /// </summary>
        public Task<IList<Course>> FindAvailableCourseAsync(DateTime date, double? latitude, double? longitude, CancellationToken cancellationToken)
        {
            var parameters = new JObject
            {
                { "Date", date }
            };

            return FindCoursesAsync("search-courses", AddUserLocation(parameters, latitude, longitude), cancellationToken);
        }

        /// <summary>
        /// Same search, with RegionId sent next to Date on every call.
        /// </summary>
        public Task<IList<Course>> FindAvailableCourseAsync(DateTime date, int regionId, double? latitude, double? longitude, CancellationToken cancellationToken)
        {
            var parameters = new JObject
            {
                { "Date", date },
                { "RegionId", regionId }
            };

            return FindCoursesAsync("search-courses", AddUserLocation(parameters, latitude, longitude), cancellationToken);
        }

        /// <summary>
        /// A null name throws before any request is made, while an empty string is posted to
        /// course-name-match as it is.
        /// </summary>
        public Task<IList<Course>> FindCourse(string name, CancellationToken cancellationToken)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            return FindCoursesAsync("course-name-match", new JObject { { "Name", name } }, cancellationToken);
        }

        /// <summary>
        /// Mutates and returns the passed object so callers can inline it; if either coordinate is
        /// null the key is left out. Example: 10.5 and 20.25 add UserLocation {Latitude: 10.5,
        /// Longitude: 20.25}.
        /// </summary>
        private static JObject AddUserLocation(JObject parameters, double? latitude, double? longitude)
        {
            if (latitude != null && longitude != null)
            {
                parameters["UserLocation"] = new JObject
                {
                    { "Latitude", latitude.Value },
                    { "Longitude", longitude.Value }
                };
            }

            return parameters;
        }

        /// <summary>
        /// Shared by the three searches: serializes the parameters, calls
        /// EnsureAuthorizationHeader, posts to the method name relative to mygolf/, and returns the
        /// reply's Courses array, or null when the reply has no Courses key.
        /// </summary>
        private async Task<IList<Course>> FindCoursesAsync(string apiMethod, JObject parameters, CancellationToken cancellationToken)
        {
            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            // The using block disposes the response once GetResult has read it;
            // ConfigureAwait(false) lets the continuations run off the caller's context.
            using (HttpResponseMessage response = await PostJsonContent(apiMethod, json, cancellationToken).ConfigureAwait(false))
            {
                JObject result = await GetResult(response).ConfigureAwait(false);
                return result["Courses"]?.ToObject<IList<Course>>();
            }
        }

        /// <summary>
        /// These members are expression-bodied, not async, so the exception is thrown at the call
        /// itself rather than stored in a returned Task.
        /// </summary>
        public Task CreateCommentAsync(string text, int scoreId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task DeleteCommentAsync(int commentId, int scoreId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task DeletePlayerProfilePictureAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<IList<FriendSearchResult>> FindPlayersAsync(string name, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task FriendAsync(int userId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<(IList<AdInfo> ads, DateTime expiry)> GetAdsAsync(int screenWidth, int screenHeight, int screenDensity, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<(IList<Friend> freinds, int totalCount)> GetFriendsAsync(int pageIndex, int pageSize, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<PlayerProfile> GetPlayerProfileAsync(int screenDensity, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<PlayerProfile> GetPlayerProfileAsync(int userId, int screenDensity, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<(Score score, Score adjustedGross)> GetScoreAsync(int scoreId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<(IList<Score> scores, int totalCount)> GetScoresAsync(int userId, int pageIndex, int pageSize, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<IList<Score>> GetTopScoresAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<IList<Score>> GetTopScoresAsync(int userId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task UnfriendAsync(int userId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task UpdateCommentAsync(string text, int commentId, int scoreId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task UpdatePlayerProfileAsync(PlayerProfile profile, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task UpdatePlayerProfilePictureAsync(byte[] image, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<IList<MarkerPlayingHandicap>> LoadMarkersAndPlayingHandicap(int courseId, Gender gender, bool? nineHole, decimal? handicapIndex, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
