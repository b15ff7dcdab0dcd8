using System;
using System.Collections.Generic;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Tiered pricing calculator — no DB writes, pure calculation.
    /// All output is rounded to the currency's native precision (e.g. 0 decimals for IRT).
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "controlflow")]
    public static class PricingEngine
    {
        /// <summary>
        /// Result of a pricing calculation.
        /// </summary>
        public struct Result
        {
            /// <summary>The total cost, rounded to the currency's native precision and rounding unit.</summary>
            public decimal TotalCost;
            /// <summary>The flat start fee, if applied.</summary>
            public decimal StartFee;
            /// <summary>The cost accrued for the device rental time itself.</summary>
            public decimal TimeCost;
            /// <summary>The additional cost calculated for extra players over the base included amount.</summary>
            public decimal ExtraPlayerCost;
            /// <summary>The actual amount of time billed after grace periods and blocking rules are applied.</summary>
            public int BilledSeconds;
        }

        private struct RateSegment
        {
            public double Seconds;
            public decimal RatePerHour;
        }

        /// <summary>
        /// Calculates dynamic time rules. 
        /// Spending is rounded via <see cref="ApplyRounding"/> using the profile's <c>RoundingUnit</c>
        /// and <c>RoundingDirection</c>. If no unit is set, the result is rounded to the
        /// currency's native decimal places (IRT → 0 decimals, USD → 2 decimals, etc.).
        /// </summary>
        public static Result Calculate(
            PricingProfile profile,
            DateTime sessionStart,
            DateTime sessionEnd,
            int playerCount = 1,
            decimal memberBalance = 0m,
            decimal memberDailySpend = 0m,
            decimal dailyCapAmount = 0m,
            string currencyCode = "IRT"
        )
        {
            if (profile == null)
                return new Result();

            var effectiveStart = sessionStart;
            // A session shorter than the grace period gets its start moved to its end, so it bills
            // zero time. Only the start fee and the rounding steps can still charge anything.
            if (profile.GracePeriodSeconds > 0 && (sessionEnd - sessionStart).TotalSeconds < profile.GracePeriodSeconds)
                effectiveStart = sessionEnd;

            double totalActualSeconds = Math.Max(0, (sessionEnd - effectiveStart).TotalSeconds);

            double billedSeconds = totalActualSeconds;
            if (profile.BillingBlockMinutes > 0 && totalActualSeconds > 0)
            {
                double blockSec = profile.BillingBlockMinutes * 60.0;
                // Rounds the actual time up to whole blocks. Example: 61 minutes with 15-minute
                // blocks becomes ceil(3660 / 900) = 5 blocks, which is 4500 seconds.
                billedSeconds = Math.Ceiling(totalActualSeconds / blockSec) * blockSec;
            }

            int finalBilledSec = (int)Math.Round(billedSeconds);
            // Rates are looked up over the block-rounded span, not the real one. The padding
            // seconds are priced at whatever rate applies after the real end.
            var simulatedEnd = effectiveStart.AddSeconds(billedSeconds);
            
            var segments = BuildRateSegments(profile, effectiveStart, simulatedEnd);
            decimal timeCost = 0m;
            // If the member has already reached the daily cap, time cost stays zero. The minimum
            // charge, extra-player fees and start fee are still added after this check.
            if (!(dailyCapAmount > 0 && memberDailySpend >= dailyCapAmount)) // cap not exceeded
            {
                foreach (var s in segments)
                {
                    decimal stepCost = ((decimal)s.Seconds * s.RatePerHour) / 3600m;

                    // Carry-in discount
                    if (profile.CarryInThreshold > 0 && memberBalance >= profile.CarryInThreshold && profile.CarryInDiscountPct > 0)
                    {
                        // The discount applies only while the balance is at or above the
                        // threshold. It uses the same percentage for every segment. Example: a 20%
                        // discount on 50 000 gives 40 000.
                        stepCost = stepCost * (100 - profile.CarryInDiscountPct) / 100m;
                    }

                    timeCost += stepCost;

                    // Cap check
                    if (dailyCapAmount > 0 && memberDailySpend + timeCost >= dailyCapAmount)
                    {
                        // Clamps the time cost so that the day's spend stops exactly at the cap,
                        // and never drops below zero. The segments after this one are not charged.
                        timeCost = Math.Max(0, dailyCapAmount - memberDailySpend);
                        break;
                    }
                }
            }

            // The minimum charge is applied after the discount and after the cap clamp. It can
            // therefore push the time cost above the daily cap.
            if (finalBilledSec > 0 && profile.MinimumTimeCost > 0)
                timeCost = Math.Max(timeCost, profile.MinimumTimeCost);

            // The profile always includes at least one player, even when the profile says zero.
            // Example: with 4 players and 2 included, 2 extra players are billed.
            int effectiveIncluded = Math.Max(1, profile.BaseRateIncludedPlayers);
            int extraPlayers = Math.Max(0, playerCount - effectiveIncluded);
            decimal extraPlayerCost = 0;
            if (extraPlayers > 0 && profile.ExtraPlayerRatePerHour > 0)
            {
                // Extra players are billed over the block-rounded seconds at a flat rate.
                // Time-of-day rules, the discount and the cap do not apply to this amount.
                extraPlayerCost = extraPlayers * profile.ExtraPlayerRatePerHour * (decimal)billedSeconds / 3600m;
            }

            decimal startPart = profile.StartFee;

            decimal totalCost = startPart + timeCost + extraPlayerCost;

            // A rounding unit is used only when it is positive and the direction is enabled.
            // Otherwise the total falls back to the currency's decimal places. A total of zero or
            // less is never rounded.
            if (profile.RoundingUnit > 0 && profile.RoundingDirection != RoundingDirection.Disabled && totalCost > 0)
            {
                totalCost = ApplyRounding(totalCost, profile.RoundingUnit, profile.RoundingDirection);
            }
            else if (totalCost > 0)
            {
                var currencyDef = CurrencyCatalog.Get(currencyCode);
                // Example: 12 345.5 in a currency with 0 decimal digits becomes 12 346, because
                // midpoints round away from zero.
                totalCost = Math.Round(totalCost, currencyDef.DecimalDigits, MidpointRounding.AwayFromZero);
            }

            return new Result { TotalCost = totalCost, StartFee = startPart, TimeCost = timeCost, ExtraPlayerCost = extraPlayerCost, BilledSeconds = finalBilledSec };
        }

        /// <summary>
        /// Returns the first overlapping pair of time rules, or null if the rule set is
        /// conflict-free. Two rules conflict when their active hour windows intersect on
        /// at least one common day. The editor rejects saves whenever this returns
        /// non-null, because otherwise the billing engine has no defensible way to
        /// resolve the rate for any minute that falls into both windows.
        ///
        /// Examples (all flagged as overlap):
        ///   Week 09:00–16:00 (62 800/hr) + Week 12:00–15:00 (82 800/hr)
        ///   Week 04:00–16:00 (92 800/hr) + Week 06:00–10:00 (102 800/hr)
        ///   Week 02:00–16:00 (123 800/hr) + Week 04:00–08:00 (124 800/hr)
        ///   Week 02:00–16:00 + Week 02:00–12:00
        ///   Week 09:00–16:00 + Week 09:00–16:00 (exact duplicate)
        /// </summary>
        public static (PricingTimeRule A, PricingTimeRule B)? FindOverlappingTimeRules(
            List<PricingTimeRule> rules)
        {
            // Compares every unordered pair once, in list order. The first conflicting pair found
            // is returned, so earlier rules are reported first. A list with fewer than two rules
            // returns null.
            for (int i = 0; i < rules.Count; i++)
                for (int j = i + 1; j < rules.Count; j++)
                    if (TimeRulesOverlap(rules[i], rules[j]))
                        return (rules[i], rules[j]);
            return null;
        }

        private static bool TimeRulesOverlap(PricingTimeRule a, PricingTimeRule b)
        {
            foreach (var (day1, start1, end1) in ExpandToDaySegments(a))
                foreach (var (day2, start2, end2) in ExpandToDaySegments(b))
                    if (day1 == day2 && end1 > start2 && end2 > start1)
                        return true;
            return false;
        }

        /// <summary>
        /// Expands a single rule into concrete (dayOfWeek, startMin, endMin) segments.
        /// Midnight-crossing rules (e.g. 22:00–02:00) are split into the tail day
        /// (22:00–24:00) + the head day of the next calendar day (00:00–02:00), since
        /// the engine itself computes `GetRateAt` across midnight explicitly.
        /// </summary>
        private static List<(int day, int start, int end)> ExpandToDaySegments(PricingTimeRule rule)
        {
            var out2 = new List<(int, int, int)>();
            for (int d = 0; d < 7; d++)
            {
                // Bit d stands for day d in the same Sunday-first order that GetRateAt uses. Day 6
                // wraps its after-midnight part to day 0.
                if ((rule.DaysOfWeek & (1 << d)) == 0) continue;
                // If StartMinute equals EndMinute, this method takes the else branch. That gives
                // StartMinute to midnight plus midnight to EndMinute. For 00:00 to 00:00 this is a
                // full day, matching GetRateAt, plus an empty head segment.
                if (rule.StartMinute < rule.EndMinute)
                {
                    out2.Add((d, rule.StartMinute, rule.EndMinute));
                }
                else
                {
                    out2.Add((d, rule.StartMinute, 24 * 60));
                    out2.Add(((d + 1) % 7, 0, rule.EndMinute));
                }
            }
            return out2;
        }

        private static List<RateSegment> BuildRateSegments(PricingProfile profile, DateTime start, DateTime end)
        {
            const double minSec = 0;
            double totalSec = Math.Max(minSec, (end - start).TotalSeconds);

            // With no rules or no time, a single segment at the base rate is returned. This keeps
            // the caller's loop uniform.
            if (totalSec <= 0 || profile.TimeRules.Count == 0)
                return new List<RateSegment> { new RateSegment { Seconds = totalSec, RatePerHour = profile.BaseRatePerHour } };

            var segments = new List<RateSegment>();
            double currentSimOffset = 0;

            // Iterate over the range at minute-level precision to find rate change boundaries.
            // Since rates change on clock-aligned boundaries, iterating by minute and grouping
            // contiguous ticks is the most robust way to handle any rule structures.
            while (currentSimOffset < totalSec)
            {
                var tickDt = start.AddSeconds(currentSimOffset);
                var rate = GetRateAt(profile, tickDt);

                // Now peek ahead tick-by-tick to find where the rate changes
                double chunk2 = 0;
                while (currentSimOffset + chunk2 < totalSec)
                {
                    // Sample midway the tick boundaries to bypass exact start/end boundary condition rounding
                    double nextBoundary = Math.Min(currentSimOffset + chunk2 + 60.0, totalSec);
                    var repDt = start.AddSeconds(currentSimOffset + chunk2 + (nextBoundary - (currentSimOffset + chunk2)) / 2.0);
                    
                    if (GetRateAt(profile, repDt) != rate)
                    {
                        break;
                    }
                    chunk2 = nextBoundary - currentSimOffset;
                }

                // Handle edge case of tiny billing platform boundaries (e.g. rules starting at :30)
                // to guarantee strict progression and correct segment summation.
                if (chunk2 <= 0)
                {
                    // If the rate at the first sample already differs, a 1-second step (or the
                    // remaining time, if less) is forced. This guarantees the offset advances and
                    // the loop ends.
                    chunk2 = Math.Min(1.0, totalSec - currentSimOffset);
                }

                // Neighbouring chunks with equal rates are merged, so a segment's total seconds
                // still add up to totalSec.
                if (segments.Count > 0 && segments[segments.Count - 1].RatePerHour == rate)
                {
                    // Merge back-to-back matching rates
                    segments[segments.Count - 1] = new RateSegment { Seconds = segments[segments.Count - 1].Seconds + chunk2, RatePerHour = rate };
                }
                else
                {
                    segments.Add(new RateSegment { Seconds = chunk2, RatePerHour = rate });
                }

                currentSimOffset += chunk2;
            }

            return segments;
        }

        private static decimal GetRateAt(PricingProfile profile, DateTime dt)
        {
            // DayOfWeek uses Sunday as 0, as PricingTimeRule.DaysOfWeek does: Sunday bit 0 … Saturday bit 6.
            int todayBit = (1 << (int)dt.DayOfWeek);
            var yesterday = dt.AddDays(-1);
            int yestBit = (1 << (int)yesterday.DayOfWeek);
            // Seconds are ignored here, so a rule boundary is matched to the minute.
            int curMin = dt.Hour * 60 + dt.Minute;

            // The first matching rule in list order wins. FindOverlappingTimeRules keeps this
            // order irrelevant by rejecting rule sets with overlaps.
            foreach (var rule in profile.TimeRules)
            {
                bool applies;
                if (rule.StartMinute < rule.EndMinute)
                {
                    // Standard range (e.g. 12:00 - 15:00)
                    if ((rule.DaysOfWeek & todayBit) == 0) continue;
                    applies = curMin >= rule.StartMinute && curMin < rule.EndMinute;
                }
                else if (rule.StartMinute == rule.EndMinute)
                {
                    // Start == End (e.g. 00:00 - 00:00) represents a 24-hour full day rule
                    if ((rule.DaysOfWeek & todayBit) == 0) continue;
                    applies = true;
                }
                else
                {
                    // Midnight-crossing range (e.g. 22:00 - 02:00)
                    applies = (curMin >= rule.StartMinute && (rule.DaysOfWeek & todayBit) != 0) ||
                              (curMin < rule.EndMinute && (rule.DaysOfWeek & yestBit) != 0);
                }

                if (applies)
                    return rule.RatePerHour;
            }

            return profile.BaseRatePerHour;
        }

        private static decimal ApplyRounding(decimal value, int unit, RoundingDirection dir)
        {
            return dir switch
            {
                RoundingDirection.Up => Math.Ceiling(value / unit) * unit,
                RoundingDirection.Down => Math.Floor(value / unit) * unit,
                RoundingDirection.Nearest => Math.Round(value / unit, MidpointRounding.AwayFromZero) * unit,
                _ => value,
            };
        }
    }

    /// <summary>
    /// In-memory state for a currently running session, including timer and pricing context.
    /// </summary>
    public class ActiveSession
    {
        /// <summary>
        /// The underlying database session record.
        /// </summary>
        public Rennetor.Shared.Models.Session Session { get; set; } = null!;
        /// <summary>
        /// The timer used to tick and broadcast balance updates to the client.
        /// </summary>
        public System.Threading.Timer? Timer { get; set; }
        /// <summary>
        /// The starting budgeted seconds allocated at session start or last extend.
        /// </summary>
        public int InitialSeconds { get; set; }
        /// <summary>
        /// The count of completed timer ticks.
        /// </summary>
        public int TickCount { get; set; }
        /// <summary>
        /// The active pricing profile used for cost calculation.
        /// </summary>
        public PricingProfile? Profile { get; set; }
        /// <summary>
        /// The original session start time anchor. Retains the member's prepaid history start point.
        /// </summary>
        public DateTime TrueStart { get; set; } = DateTime.Now;
        /// <summary>
        /// Device type as an integer, or -1 when not set.
        /// </summary>
        public int DeviceTypeInt { get; set; } = -1;
        /// <summary>
        /// Cost already computed for previous session rows of this member (real-time counter).
        /// Subtract from per-tick total to get the cost of this playtime prefix.
        /// </summary>
        public decimal PriorUserSessionCost { get; set; } = 0;
        /// <summary>
        /// Total amount actually credited to the wallet for the real-time calculation.
        /// Used to prevent double-crediting during a grace topup extension.
        /// </summary>
        public decimal CreditedAmount { get; set; } = 0;
        /// <summary>
        /// Amount of seconds added beyond original deposited budget via balance credit during an extension.
        /// </summary>
        public int BalanceExtendedSeconds { get; set; } = 0;

        /// <summary>
        /// Original paid-session row that a grace top-up is rebasing, or null when none.
        /// </summary>
        public int? ResumePaidPmId { get; set; }
        /// <summary>
        /// Lock synchronizing concurrent real-time tick evaluations.
        /// </summary>
        public readonly object TickLock = new object();
    }
}
