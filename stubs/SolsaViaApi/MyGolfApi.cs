// Replacement of the SolsaVia API server for local runs: the course search of MyGolf (mygolf/).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal static class MyGolfApi
    {
        const int MaxResults = 20;

        public static void Map(WebApplication app, Store store)
        {
            void Post(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "POST", "mygolf/" + path, handler);

            Post("course-name-match", (c, s) =>
            {
                string name = c.Str("Name") ?? "";
                var courses = s.Clubs.SelectMany(club => club.Courses)
                    .Where(course => course.Club.Name.Contains(name, StringComparison.OrdinalIgnoreCase) || course.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
                return new { Courses = courses.Take(MaxResults).Select(CourseJson) };
            });
            // The courses open on the day, in the region if one is given, the nearest to the user's location first.
            Post("search-courses", (c, s) =>
            {
                DateTime day = Store.LocalDay(c.Date("Date") ?? DateTime.Today);
                int? region = c.Int("RegionId");
                IEnumerable<Club> clubs = s.Clubs.Where(club => s.IsOpen(club, day) && (region == null || club.RegionId == region));
                if (c["UserLocation"] is JObject at)
                    clubs = clubs.OrderBy(club => Store.Km((double) at["Latitude"], (double) at["Longitude"], club.Latitude, club.Longitude));
                return new { Courses = clubs.SelectMany(club => club.Courses).Take(MaxResults).Select(CourseJson) };
            });
        }

        // A course as the course search names it: with its club, as the check-in status does.
        static JObject CourseJson(Course course)
        {
            JObject json = Store.CourseJson(course);
            json["Name"] = course.Club.Name + ", " + course.Name;
            return json;
        }
    }
}
