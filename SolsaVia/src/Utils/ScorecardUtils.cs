/*
 * Computes golf scorecard figures for one player entry: which holes a round covers, gross and
 * adjusted gross totals, pickup detection, Stableford points, side-match totals, and a summary
 * record with display text. Entries are found by ScoreEntryStageId through GetPlayerEntry, and
 * each per-entry total walks that entry's Holes, optionally filtered to an inclusive hole-index
 * range. Adjusted gross caps each hole at GetMaxScoreForHole and charges that maximum for a
 * picked-up hole. GetTotalScoreForPlayer chooses between the adjusted and the plain gross total
 * depending on whether the entry has any pickup. Side-match figures come from JSON stored on the
 * scorecard, not from the entries.
 */
using SolsaVia.Core.Entities.Scorecards;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolsaVia.Utils
{
    public static class ScorecardUtils
    {
        /// <summary>
        /// Nine-hole rounds on a marker flagged as back nine start at 10; every other case,
        /// including a null IsBack9Course, starts at 1.
        /// </summary>
        public static int StartHoleIndex(Scorecard scorecard)
        {
            return scorecard.NineHole 
                ? scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault() ? 10 : 1
                : 1;
        }

        /// <summary>
        /// Pairs with StartHoleIndex to give an inclusive range: 10 to 18 for a back-nine round, 1
        /// to 9 for a front-nine round, and 1 to 18 for a full round.
        /// </summary>
        public static int LastHoleIndex(Scorecard scorecard)
        {
            return scorecard.NineHole
                ? scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault() ? 18 : 9
                : 18;
        }

        /// <summary>
        /// When the scorecard is null or SideMatchJSON is null or empty, it returns a new side
        /// match with an empty MatchScores list, so callers can search or sum it without a null
        /// check.
        /// </summary>
        public static SideMatch GetSideMatch(this Scorecard scorecard)
        {
            SideMatch sideMatch;

            if (!string.IsNullOrEmpty(scorecard?.SideMatchJSON))
                sideMatch = JsonConvert.DeserializeObject<SideMatch>(scorecard.SideMatchJSON);
            else
            {
                sideMatch = new SideMatch();
                sideMatch.MatchScores = new List<SideMatch.MatchScore>();
            }

            return sideMatch;
        }

        /// <summary>
        /// Returns null if the side match, its score list, or a score for the hole is missing; if
        /// several scores share a HoleIndex, the first one wins.
        /// </summary>
        public static SideMatch.MatchScore GetHoleMatchScore(SideMatch sideMatch, int holeIndex)
        {
            return sideMatch?.MatchScores?.FirstOrDefault(x => x.HoleIndex == holeIndex);
        }

        /// <summary>
        /// The match is on ScoreEntryStageId, so entryId is a stage id. Returns null when the
        /// scorecard, its entries or a matching entry is missing, which the totals below turn into
        /// 0 or false.
        /// </summary>
        public static Scorecard.ScoreEntryRec GetPlayerEntry(Scorecard scorecard, int entryId)
        {
            if (scorecard?.Entries == null)
                return null;

            return scorecard.Entries
                .FirstOrDefault(p => p.ScoreEntryStageId == entryId);
        }

        public static int GetTotalAdjustedGrossForPlayer(Scorecard scorecard, int entryId, int? startHoleIndex = null, int? lastHoleIndex = null)
        {
            // The range applies only when both bounds are given; if either is null, every hole is
            // summed.
            var evaluateHoleRange = startHoleIndex.HasValue && lastHoleIndex.HasValue;
            var playerEntry = GetPlayerEntry(scorecard, entryId);

            var holes = playerEntry?.Holes;
            var totalAdjGross = 0;

            if (holes == null)
                return totalAdjGross;

            if (evaluateHoleRange)
            {
                holes = holes.Where(h => h.HoleIndex >= startHoleIndex && h.HoleIndex <= lastHoleIndex).ToList();
            }

            foreach (var hole in holes)
            {
                var strokes = hole.HoleScore;

                // A set IsPickup decides. Only a null IsPickup falls back to treating a 0 score as
                // a pickup, so IsPickup false with a score of 0 adds 0.
                var isHolePickedUp = hole.IsPickup ?? hole.HoleScore == 0;
                var maxScore = GetMaxScoreForHole(hole);

                // Each hole adds its score capped at the maximum, and a picked-up hole adds the
                // maximum. Example: par 4 with allocation 1 gives a maximum of 7; a score of 9
                // adds 7, a 5 adds 5, and a pickup adds 7. A null score that is not a pickup
                // compares false and adds 0.
                totalAdjGross += Convert.ToInt32(isHolePickedUp || (strokes > maxScore) ? maxScore : strokes);
            }

            return totalAdjGross;
        }

        /// <summary>
        /// Unlike the adjusted total, a hole counts here when IsPickup is true or its score is 0,
        /// even if IsPickup is false; a null score never counts.
        /// </summary>
        public static bool PlayerDidPickupOnHole(Scorecard scorecard, int entryId, int? startHoleIndex = null, int? lastHoleIndex = null)
        {
            var evaluateHoleRange = startHoleIndex.HasValue && lastHoleIndex.HasValue;
            var playerEntry = GetPlayerEntry(scorecard, entryId);

            var holes = playerEntry?.Holes;

            if (holes == null)
                return false;

            if (evaluateHoleRange)
                return holes.Where(h => h.HoleIndex >= startHoleIndex && h.HoleIndex <= lastHoleIndex).Any(h => h.IsPickup == true || h.HoleScore == 0);

            return holes.Where(h => h.IsPickup == true || h.HoleScore == 0).Any();
        }

        /// <summary>
        /// A single pickup or 0 score anywhere on the card switches every hole to capped scoring;
        /// otherwise the raw gross sum is returned.
        /// </summary>
        public static int GetTotalScoreForPlayer(Scorecard scorecard, int entryId)
        {
            var playerHasPickup = PlayerDidPickupOnHole(scorecard, entryId);

            if (playerHasPickup)
                return GetTotalAdjustedGrossForPlayer(scorecard, entryId);

            return GetTotalGrossForPlayer(scorecard, entryId);
        }

        /// <summary>
        /// Plain sum of recorded scores, with null scores as 0 and no cap. Range handling matches
        /// GetTotalAdjustedGrossForPlayer.
        /// </summary>
        public static int GetTotalGrossForPlayer(Scorecard scorecard, int entryId, int? startHoleIndex = null, int? lastHoleIndex = null)
        {
            var evaluateHoleRange = startHoleIndex.HasValue && lastHoleIndex.HasValue;
            var playerEntry = GetPlayerEntry(scorecard, entryId);

            var holes = playerEntry?.Holes;
            const int totalGross = 0;

            if (holes == null)
                return totalGross;

            if (evaluateHoleRange)
            {
                return holes
                   .Where(h => h.HoleIndex >= startHoleIndex && h.HoleIndex <= lastHoleIndex)
                   .Sum(h => Convert.ToInt32(h.HoleScore.GetValueOrDefault()));
            }

            return holes.Sum(h => Convert.ToInt32(h.HoleScore.GetValueOrDefault()));
        }

        /// <summary>
        /// Obsolete with error set, so new callers get a compile error. The player is the first
        /// entry whose IsPrimary matches the flag, not an entry chosen by id.
        /// </summary>
        [Obsolete("This method is deprecated. Use PlayerDidPickupOnHole instead.", error: true)]
        public static bool HasPickupOnAnyHole(Scorecard scorecard, bool isPrimaryPlayer = false)
        {
            var primaryPlayer = isPrimaryPlayer
                ? scorecard.Entries?.FirstOrDefault(p => p.IsPrimary)?.Holes
                : scorecard.Entries?.FirstOrDefault(p => !p.IsPrimary)?.Holes;

            if (primaryPlayer != null && primaryPlayer.Any(h => h.IsPickup == true || h.HoleScore == 0))
                return true;

            return false;
        }

        [Obsolete("This method is deprecated. Use PlayerDidPickupOnHole instead.", error: true)]
        public static bool HasPickupOnAnyHole(Scorecard scorecard, int startHoleIndex, int lastHoleIndex, bool isPrimaryPlayer = false)
        {
            var primaryPlayer = isPrimaryPlayer
                ? scorecard.Entries?.FirstOrDefault(p => p.IsPrimary)?.Holes
                : scorecard.Entries?.FirstOrDefault(p => !p.IsPrimary)?.Holes;

            // This range excludes startHoleIndex itself, unlike the inclusive ranges of the
            // per-entry methods.
            return primaryPlayer.Where(h => h.HoleIndex > startHoleIndex && h.HoleIndex <= lastHoleIndex)
                            .Any(h => h.IsPickup == true || h.HoleScore == 0);
        }

        [Obsolete("This method is deprecated. Please use GetTotalGrossForPlayer.", error: true)]
        public static int GetTotalGross(Scorecard scorecard, bool isPrimaryPlayer = false)
        {
            var primaryPlayer = isPrimaryPlayer
                ? scorecard.Entries?.FirstOrDefault(p => p.IsPrimary)?.Holes
                : scorecard.Entries?.FirstOrDefault(p => !p.IsPrimary)?.Holes;

            var totalGross = 0;
            if (primaryPlayer != null)
            {
                foreach (var hole in primaryPlayer)
                {
                    totalGross += Convert.ToInt32(hole.HoleScore.GetValueOrDefault());
                }
            }

            return totalGross;
        }


        [Obsolete("This method is deprecated. Please use GetTotalScoreForPlayer.", error: true)]
        public static int GetTotalScore(Scorecard scorecard, bool isPrimaryPlayer = false)
        {
            // Mirrors GetTotalScoreForPlayer but selects the player by the IsPrimary flag, and
            // calls only other obsolete members.
            var playerHasPickup = HasPickupOnAnyHole(scorecard, isPrimaryPlayer);

            if (playerHasPickup)
                return GetTotalAdjustedGross(scorecard, isPrimaryPlayer);

            return GetTotalGross(scorecard, isPrimaryPlayer);

        }

        [Obsolete("This method is deprecated. Please use GetPlayerTotalScore.", error: true)]
        public static int GetTotalGross(Scorecard scorecard, int startHoleIndex, int lastHoleIndex, bool isPrimaryPlayer = false)
        {
            var primaryPlayer = isPrimaryPlayer
               ? scorecard.Entries?.FirstOrDefault(p => p.IsPrimary)?.Holes
               : scorecard.Entries?.FirstOrDefault(p => !p.IsPrimary)?.Holes;

            var totalGross = 0;

            if (primaryPlayer != null)
            {
                var sideHoles = primaryPlayer.Where(h => h.HoleIndex > startHoleIndex && h.HoleIndex <= lastHoleIndex);

                foreach (var hole in sideHoles)
                {
                    totalGross += Convert.ToInt32(hole.HoleScore.GetValueOrDefault());
                }
            }

            return totalGross;
        }

        [Obsolete("GetTotalAdjustedGross is deprecated, please use GetTotalAdjustedGrossForPlayer instead.", error: true)]
        public static int GetTotalAdjustedGross(Scorecard scorecard, bool primaryPlayer = false, int? lastHoleIndex = null)
        {
            var primaryPlayerHoles = primaryPlayer
                ? scorecard.Entries?.FirstOrDefault(p => p.IsPrimary)?.Holes
                : scorecard.Entries?.FirstOrDefault(p => !p.IsPrimary)?.Holes;

            var totalAdjustedGross = 0;

            if (primaryPlayerHoles != null)
            {
                foreach (var hole in primaryPlayerHoles)
                {
                    var strokes = hole.HoleScore;

                    var isHolePickedUp = hole.IsPickup ?? hole.HoleScore == 0;
                    var maxScore = GetMaxScoreForHole(hole);

                    totalAdjustedGross += Convert.ToInt32(isHolePickedUp || (strokes > maxScore) ? maxScore : strokes);
                }
            }

            return totalAdjustedGross;
        }

        [Obsolete("This method is deprecated. Please use GetPlayerTotalScore.", error: true)]
        public static int GetAdjustGrossByStartAndEndHoleIndex(Scorecard scorecard, int startHoleIndex, int lastHoleIndex, bool isPrimaryPlayer = false)
        {
            // SingleOrDefault throws if more than one entry has the matching IsPrimary value.
            var primaryPlayer = isPrimaryPlayer
                ? scorecard.Entries.SingleOrDefault(p => p.IsPrimary).Holes
                : scorecard.Entries.SingleOrDefault(p => !p.IsPrimary).Holes;

            var totalAdjustedGross = 0;

            foreach (var hole in primaryPlayer.Where(h => h.HoleIndex > startHoleIndex && h.HoleIndex <= lastHoleIndex))
            {
                var strokes = hole.HoleScore;
                var recPicked = hole.IsPickup ?? hole.HoleScore == 0;

                /*
                  IF Pickup then maximum allowed Gross applied 
                  ELSE IF not pickup and score > maximum allowed Gross score then maximum allowed Gross
                  ELSE Gross
                 */
                totalAdjustedGross += Convert.ToInt32((recPicked || strokes > GetMaxScoreForHole(hole)) ? GetMaxScoreForHole(hole) : strokes);
            }

            return totalAdjustedGross;
        }

        /// <summary>
        /// The maximum is net par plus two: par plus strokes received plus 2, with nulls taken as
        /// 0. Example: par 3 with allocation 2 gives 7.
        /// </summary>
        public static ushort GetMaxScoreForHole(Scorecard.ScoreEntryRec.HoleScoreRec hole) => (ushort)(hole.Par.GetValueOrDefault() + hole.StrokeAllocation.GetValueOrDefault() + 2);

        /// <summary>
        /// Points are net par plus 2 minus the score, floored at 0, and an unscored or 0-score hole
        /// earns 0. Example: net par 5 (par 4, allocation 1) with a score of 4 gives 3 points; a
        /// score of 8 gives -1, which is clamped to 0.
        /// </summary>
        public static int GetStablefordPoints(this Scorecard.ScoreEntryRec.HoleScoreRec holeScore)
        {
            var netPar = holeScore.Par.GetValueOrDefault() + holeScore.StrokeAllocation.GetValueOrDefault();
            var actual = holeScore.HoleScore.GetValueOrDefault();
            var result = actual == 0 ? 0 : netPar + 2 - actual;

            return result <= 0 ? 0 : result;
        }

        public static int GetOverallMatchScores(this Scorecard scorecard)
        {
            // The null-conditional steps make a null deserialized side match or a missing score
            // list give 0.
            return GetSideMatch(scorecard)?.MatchScores?.Sum(x => x.Score) ?? 0;
        }

        /// <summary>
        /// Builds all totals in one pass over the entry's holes. The entry is not null-checked, so
        /// entryId must match an entry that has holes.
        /// </summary>
        public static PlayerScoreSummaryRec GetScoreSummaryForPlayer(this Scorecard scorecard, int entryId)
        {
            var entry = GetPlayerEntry(scorecard, entryId);

            var sideMatchTotal = GetOverallMatchScores(scorecard);
            var totalOverPar = 0;
            var totalActualGross = 0;
            var totalAdjustedGross = 0;
            var totalStablefordPoints = 0;
            var lastEnteredScoreAtHoleNo = 0;
            var numberOfPlayedHoles = 0;

            foreach (var hole in entry.Holes)
            {
                var maxScoreForHole = GetMaxScoreForHole(hole);
                int strokes;

                // A null score leaves over-par and the played-hole count unchanged.
                if (hole.HoleScore == null)
                {
                    strokes = -2;
                }
                else
                {
                    // A 0 score is charged at the hole maximum relative to par. Example: par 4
                    // with allocation 1 and a score of 0 adds 7 - 4 = 3, while a score of 6 adds
                    // 2.
                    totalOverPar += Convert.ToInt32(hole.HoleScore == 0 ? maxScoreForHole - hole.Par : hole.HoleScore - hole.Par);
                    strokes = hole.HoleScore.GetValueOrDefault();
                    numberOfPlayedHoles++;
                }

                // Actual gross counts null as 0 and is never capped, whereas adjusted gross caps
                // each hole with the same rule as GetTotalAdjustedGrossForPlayer.
                totalActualGross += hole.HoleScore.GetValueOrDefault();
                totalAdjustedGross += Convert.ToInt32((hole.IsPickup ?? hole.HoleScore == 0) || hole.HoleScore > maxScoreForHole ? maxScoreForHole : hole.HoleScore);
                totalStablefordPoints += GetStablefordPoints(hole);

                if (hole.HoleScore != null)
                {
                    // Holes are walked in list order, so this ends up holding the HoleNo of the
                    // last scored hole in that order, or its HoleIndex when HoleNo is null.
                    lastEnteredScoreAtHoleNo = hole.HoleNo != null ? hole.HoleNo.GetValueOrDefault() : hole.HoleIndex;
                }
            }

            // Zero shows as E, positive values get a leading plus, and negative values keep their
            // minus sign: 3 gives +3 and -2 gives -2.
            var playerOverParText = totalOverPar == 0 ? "E" : totalOverPar > 0 ? $"+{totalOverPar}" : $"{totalOverPar}";

            // Exactly 1 uses the singular "pt"; 0 and anything above 1 use "points". Each hole
            // adds at least 0, so the total is never negative.
            var playerStablefordPointsText = totalStablefordPoints > 0 ? totalStablefordPoints > 1 ? $"({totalStablefordPoints} points)" : $"({totalStablefordPoints} pt)" : "(0 points)";

            return new PlayerScoreSummaryRec()
            {
                EntryId = entryId,
                OverallMatchScore = sideMatchTotal,
                TotalActualGross = totalActualGross,
                TotalAdjustedGross = totalAdjustedGross,
                TotalStablefordPoints = totalStablefordPoints,
                TotalStablefordPointsText = playerStablefordPointsText,
                TotalOverPar = totalOverPar,
                TotalOverParText = playerOverParText,
                LastEnteredScoreAtHoleNo = lastEnteredScoreAtHoleNo,
                NumberOfHolesScored = numberOfPlayedHoles
            };
        }

        /// <summary>
        /// Checks if the scorecard is eligible to recalculate the handicap
        /// </summary>
        public static bool ScorecardEligibleForHandicapping(Scorecard scorecard)
        {
            if (scorecard == null) return false;

            // Counts only holes of the first primary entry that have no score and no pickup flag,
            // so a picked-up hole counts as played.
            if (scorecard.NineHole)
            {
                bool isBack9 = scorecard.Club.Course.Marker.IsBack9Course.GetValueOrDefault();
                var startIndex = isBack9 ? 10 : 1;
                // endIndex is exclusive, so the window covers holes 10 to 18 or 1 to 9.
                var endIndex = startIndex + 9;

                var holes = scorecard.Entries
                    .Where(se => se.IsPrimary)
                    .Select(se => se.Holes).FirstOrDefault();

                var unplayedHoleCount = holes.Where(h => h.HoleIndex >= startIndex && h.HoleIndex < endIndex && h.HoleScore == null && !h.IsPickup.GetValueOrDefault()).Count();

                // A nine-hole card qualifies only if every hole in its nine is entered or picked
                // up.
                return unplayedHoleCount == 0;
            }
            else
            {
                var holes = scorecard.Entries.Where(se => se.IsPrimary)
                                             .Select(se => se.Holes)
                                             .FirstOrDefault();

                var unplayedHoleCount = holes.Where(h => h.HoleScore == null && !h.IsPickup.GetValueOrDefault()).Count();

                // A full round qualifies with up to 8 unplayed holes, so with 18 holes at least 10
                // must be entered or picked up.
                return unplayedHoleCount <= 8;
            }
        }

        public static string GetPlayingHandicapText(int handicap)
        {
            // A negative handicap is printed with a plus sign and a positive one with no sign: -3
            // gives +3, and 12 stays 12.
            return handicap.ToString("F0").Replace("-", "+");
        }

        public static decimal GetMaxHandicapValueForPlayer(bool isNineHole) => isNineHole ? 27M : 54.4M;
    }
}
