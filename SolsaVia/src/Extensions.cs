/*
 * Extension methods for a Scorecard's score entries and for ordinal labels. Entries flagged Delete
 * stay in the list but are skipped by most lookups and counts. Partners are the non-primary
 * entries, and the null-conditional helpers return false or zero when the scorecard or its list is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolsaVia.Core.Entities.Scorecards;

namespace SolsaVia
{
    public static class Extensions
    {
        /// <summary>
        /// Used when the scorecard or its settings are null, or the setting itself has no value.
        /// </summary>
        private static readonly int DEFAULT_MAX_ALLOWED_PARTNERS = 3;

        public static bool HasPlayingPartners(this Scorecard scorecard)
        {
            return (scorecard?.Entries?.Any(x => !x.IsPrimary && x.Delete == false)).GetValueOrDefault();
        }
        public static int GetPlayingPartnersCount(this Scorecard scorecard)
        {
            return (scorecard?.Entries?.Count(x => !x.IsPrimary && x.Delete == false)).GetValueOrDefault();
        }

        /// <summary>
        /// Primary entries count here, unlike in the partner helpers above.
        /// </summary>
        public static bool PlayerExists(this Scorecard scorecard, int playerNum)
        {
            return (scorecard?.Entries?.Any(e => e.PlayerNum == playerNum && e.Delete == false)).GetValueOrDefault();
        }

        public static int GetMaxAllowedPartners(this Scorecard scorecard)
        {
            return (scorecard?.ScorecardSettings?.MaxPlayingPartners) ?? DEFAULT_MAX_ALLOWED_PARTNERS;
        }

        /// <summary>
        /// Creates the list on first use; nothing here limits the number of partners or rejects
        /// duplicates.
        /// </summary>
        public static void AddPlayingPartner(this Scorecard scorecard, Scorecard.ScoreEntryRec entry)
        {
            if (scorecard.Entries == null)
                scorecard.Entries = new List<Scorecard.ScoreEntryRec>();

            scorecard.Entries.Add(entry);
        }

        public static Scorecard.ScoreEntryRec GetEntryByPlayerNumber(this Scorecard scorecard, int playerNum)
        {
            // SingleOrDefault throws if two live entries share the number.
            var entry = scorecard.Entries.Where(e => e.PlayerNum == playerNum && e.Delete == false).SingleOrDefault();
            // Player 0 with no stored entry gets a built entry from the scorecard's player, with
            // handicap 54 if none is set; it is not added to Entries.
            if (entry == null && playerNum == 0)
            {
                entry = new Scorecard.ScoreEntryRec
                {
                    PlayerName = scorecard.Player.Name,
                    CourseHandicap = (scorecard.Player.CourseHandicap) ?? 54
                };
            }
            return entry;
        }

        public static void DeletePlayingPartner(this Scorecard scorecard, Scorecard.ScoreEntryRec entryRec)
        {
            var entry = scorecard.Entries.Where(e => !e.IsPrimary && e.PlayerNum == entryRec.PlayerNum && e.Delete == false).SingleOrDefault();
            if (entry != null)
            {
                // An entry with stage id 0 is removed outright; any other is only flagged, so it
                // stays in the list.
                if (entry.ScoreEntryStageId == 0) scorecard.Entries.Remove(entry);
                else entry.Delete = true;
            }
        }

        public static bool EntryIsEditable(this Scorecard scorecard, int playerNum)
        {
            return (scorecard.Entries?.Any(e => e.PlayerNum == playerNum && e.Delete == false)).GetValueOrDefault();
        }

        public static int GetPlayerCount(this Scorecard scorecard)
        {
            // Counts every entry, deleted-flagged and primary ones included.
            return scorecard?.Entries?.Count ?? 0;
        }

        public static Scorecard.ScoreEntryRec GetPlayerByEntryId(this Scorecard scorecard, int entryId)
        {
            // Does not skip deleted-flagged entries.
            return scorecard.Entries.Where(se => se.ScoreEntryStageId == entryId).FirstOrDefault();
        }

        public static string ToOrdinal(this string holeAlias)
        {
            int num;
            // Non-numeric aliases come back unchanged.
            if (!int.TryParse(holeAlias, out num)) return holeAlias;
            return ToOrdinal(num);
        }

        public static string ToOrdinal(this int number)
        {
            string suffix = "th";
            int mod = number % 100;
            // Endings 11–13 keep "th", so 112 gives "112th" while 22 gives "22nd".
            if (mod < 11 || mod > 13)
            {
                switch (mod % 10)
                {
                    case 1:
                        suffix = "st";
                        break;
                    case 2:
                        suffix = "nd";
                        break;
                    case 3:
                        suffix = "rd";
                        break;
                }
            }
            return string.Format("{0}{1}", number, suffix);
        }

    }
}
