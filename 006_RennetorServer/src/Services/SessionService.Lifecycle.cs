/*
 * Keeps one live timer-driven session per computer id in memory and prices and settles each
 * session when it ends. Every start path writes a database row and then calls StartTimer, which
 * registers an ActiveSession in _activeSessions and arms a one-second timer. Tick derives the
 * remaining time from the wall clock, raises events, runs the debt checks and, at zero, removes
 * the entry and calls FinalizeSession to bill it. Wallet-funded Member sessions of one member
 * share a single remaining-seconds budget, recomputed by RebalanceMemberTimeBudgets on start, on
 * stop and on balance changes. Countdown fields are changed under each ActiveSession's TickLock,
 * and removal from the map decides which caller finalizes.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using System.Collections.Concurrent;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Events caused by Tick are raised on the thread-pool thread of a System.Threading.Timer
    /// callback, while events from direct calls are raised on the caller's thread, so subscribers
    /// can be invoked concurrently.
    /// </summary>
    public class SessionService
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Keyed by computer id, so a computer holds at most one running session. Every path that
        /// finalizes a running session (StopSession, Tick, and both debt checks) does so only after
        /// its own successful TryRemove, so a session racing between a manual stop and a timer
        /// expiry is billed once.
        /// </summary>
        private readonly ConcurrentDictionary<int, ActiveSession> _activeSessions = new();

        // Raised every second: (computerId, remaining, elapsed)
        public event Action<int, int, int>? TimeUpdated;
        // Raised when session auto-ends
        public event Action<int>? SessionExpired;
        // Raised when session is force-ended
        public event Action<int, string>? SessionForceEnded;
        // Raised when an Offer session expires and is switched to a member-time session
        public event Action<int, Session>? OfferSessionAutoSwitched;

        // Diagnostic event: text messages for the live server console.
        public event Action<string>? DiagLog;

        // Raised when a session starts and roughly every 60s while it runs, so it can be re-priced.
        public event Action<int>? CostRecalcDue;

        /// <summary>
        /// With no DiagLog subscriber the null-conditional call makes this a no-op, so the long
        /// diagnostic strings are still built but go nowhere.
        /// </summary>
        private void Diag(string msg)
        {
            DiagLog?.Invoke("[CALC] " + msg);
        }

        public SessionService(DatabaseService db)
        {
            _db = db;
        }

        /// <summary>
        /// Resolves the effective session-rate discount for a member: the larger of the user
        /// group's SessionDiscountPercent and any active SessionDiscount offer package.
        /// </summary>
        private decimal GetDiscountedRate(int memberId, int userGroupId, decimal baseRate, int deviceTypeInt = -1)
        {
            // A zero or negative rate is returned unchanged, and the group and offer lookups are
            // skipped.
            if (baseRate <= 0) return baseRate;

            // A missing group, or one without a percentage, counts as 0%.
            decimal groupPct = _db.GetUserGroups().FirstOrDefault(g => g.Id == userGroupId)?.SessionDiscountPercent ?? 0;
            var pkg = _db.GetHighestPriorityDiscountOffer(memberId, forSessions: true, deviceTypeInt: deviceTypeInt);
            // The offer percentage comes from the package the offer points to, and it is 0 when
            // there is no qualifying offer or the package cannot be found.
            decimal offerPct = pkg != null ? (_db.GetOfferPackageById(pkg.OfferPackageId)?.PercentValue ?? 0) : 0;

            // The two discounts are not stacked: only the larger applies. Example: base 100, group
            // 10%, offer 25% gives best 25 and a result of 75.
            var best = Math.Max(groupPct, offerPct);
            if (best <= 0) return baseRate;

            return baseRate * (1 - best / 100m);
        }

        /// <summary>
        /// Effective hourly charge for an active session right now: the profile's base rate
        /// (else the stored RatePerHour), reduced by the member's group/offer discount.
        /// </summary>
        private decimal GetLiveBillingRate(ActiveSession active, Member member)
        {
            // The profile's rate wins only when it is positive. A null profile, or one with a zero
            // rate, falls back to the rate stored on the session row.
            decimal baseRate = active.Profile?.BaseRatePerHour > 0 ? active.Profile.BaseRatePerHour : active.Session.RatePerHour;
            // Without a member no discount lookup is possible, so the base rate is billed
            // undiscounted.
            return member == null ? baseRate : GetDiscountedRate(member.Id, member.UserGroupId, baseRate, active.DeviceTypeInt);
        }

        /// <summary>
        /// Total spendable for this member right now: cash balance + session-applicable bonus
        /// balance + time balance.
        /// </summary>
        private decimal GetSpendableFunds(Member member) => member.Balance + _db.GetSessionApplicableBonusBalance(member.Id) + member.TimeBalance;

        /// <summary>
        /// Every running wallet-funded (Member) session this member has, with the live rate
        /// each one is billed at.
        /// </summary>
        private List<(int computerId, ActiveSession active, decimal liveRate)> GetWalletFundedSessions(int memberId, Member member)
        {
            // Builds a fresh list on each call, so callers can iterate it while the map keeps
            // changing.
            var list = new List<(int, ActiveSession, decimal)>();
            foreach (var kv in _activeSessions)
            {
                var active = kv.Value;
                // Only Type Member sessions draw from the shared wallet budget, and Prepaid,
                // Postpaid and Offer sessions of the same member are excluded. The live rate is
                // recomputed per call, so a discount that changed mid-session shows up here.
                if (active.Session.MemberId == memberId && active.Session.Type == SessionType.Member)
                    list.Add((kv.Key, active, GetLiveBillingRate(active, member)));
            }
            return list;
        }

        /// <summary>
        /// How many more seconds every wallet-funded session of this member may run so that the
        /// combined cost across all of them, each at its own live rate, still fits inside the
        /// member's spendable funds.
        /// extraRate: the rate of a device not yet started whose cost must be reserved too.
        /// fundsOverride: a balance to use instead of the member's current spendable funds.
        /// Returns -1 when there is no rate to budget against.
        /// </summary>
        private int ComputeSharedTimeBudget(int memberId, Member member, decimal extraRate, decimal? fundsOverride = null)
        {
            // When StartMemberSession calls this, the new session is not yet in the map and its
            // rate arrives as extraRate. When a rebalance calls it after StartTimer, extraRate is
            // 0 and the new session is already among these.
            var others = GetWalletFundedSessions(memberId, member);
            decimal totalOtherRate = extraRate;
            decimal othersAccumulatedCost = 0;
            foreach (var (_, other, otherRate) in others)
            {
                totalOtherRate += otherRate;
                // Clamped at zero so a TrueStart slightly in the future, such as a resumed anchor,
                // cannot produce negative cost.
                int otherUsed = Math.Max(0, (int)(DateTime.Now - other.TrueStart).TotalSeconds);
                // Each running session's start fee is counted as already owed along with its
                // elapsed time cost. Example: 1800s at 60/h plus fee 5 adds 35.
                othersAccumulatedCost += otherUsed * otherRate / 3600m + (other.Profile?.StartFee ?? 0m);
            }

            // -1 is a sentinel meaning no sessions and no extra rate, or all rates zero, and
            // callers then leave countdowns untouched.
            if (totalOtherRate <= 0) return -1;

            // fundsOverride lets UpdateMemberSessionBudget budget against a balance that the
            // caller just set, instead of re-reading the member.
            decimal spendable = fundsOverride ?? GetSpendableFunds(member);

            // Only the highest prior user-session cost is counted, once.
            decimal maxPriorOffset = others.Count > 0 ? others.Max(s => s.active.PriorUserSessionCost) : 0;

            // All sessions get the same remaining-seconds budget so they finish together.
            decimal X = spendable - othersAccumulatedCost - maxPriorOffset;
            // Funds are already used up, so every session gets zero more seconds and will expire
            // on its next tick.
            if (X <= 0) return 0;
            // Each session receives the same seconds, so the summed rate divides the money left.
            // Example: funds 100, one session at 60/h for 1800s (cost 30), extraRate 40 gives X 70
            // and 70*3600/100 = 2520s. The cast truncates.
            return (int)(X * 3600m / totalOtherRate);
        }

        /// <summary>
        /// Re-derives every wallet-funded Member session's countdown from the member's current
        /// funds and combined live rates, persisting each session's new initial seconds.
        /// </summary>
        private void RebalanceMemberTimeBudgets(int memberId, decimal extraRate = 0m, decimal? fundsOverride = null)
        {
            // The member is re-read so that spendable funds reflect charges FinalizeSession has
            // just made when this runs after a stop.
            var member = _db.GetMemberById(memberId);
            if (member == null) return;

            int budget = ComputeSharedTimeBudget(memberId, member, extraRate, fundsOverride);
            // Budget -1 (nothing to budget against) leaves every countdown as it is.
            if (budget < 0) return;

            foreach (var (_, active, _) in GetWalletFundedSessions(memberId, member))
            {
                // Tick computes remaining as InitialSeconds + BalanceExtendedSeconds - elapsed, so
                // setting InitialSeconds to used + budget makes the next tick show the shared
                // budget. Example: used 600, budget 2520 gives InitialSeconds 3120.
                int usedSecs = Math.Max(0, (int)(DateTime.Now - active.TrueStart).TotalSeconds);
                int initialSeconds;
                // Held so Tick, which reads InitialSeconds under the same lock, never sees
                // InitialSeconds and TimeRemainingSeconds from different rebalances.
                lock (active.TickLock)
                {
                    active.InitialSeconds = usedSecs + budget;
                    active.Session.TimeRemainingSeconds = budget;
                    initialSeconds = active.InitialSeconds;
                }
                // Persisted outside the lock so the database write does not block the timer
                // thread.
                _db.UpdateSessionInitialSeconds(active.Session.Id, initialSeconds);
            }
        }

        /// <summary>
        /// A fixed-length countdown of minutes*60 seconds. When a profile is passed, its
        /// BaseRatePerHour is stored even if it is zero, because ?? only falls back on a null
        /// profile.
        /// </summary>
        public Session StartPrepaidSession(int computerId, int computerNumber, int minutes, decimal ratePerHour,
            int? memberId = null, string memberName = "Guest", int playerCount = 1, PricingProfile? profile = null, int deviceTypeInt = -1)
        {
            var session = new Session
            {
                ComputerId = computerId,
                ComputerNumber = computerNumber,
                MemberId = memberId,
                MemberName = memberName,
                Type = SessionType.Prepaid,
                StartTime = DateTime.Now,
                AllocatedMinutes = minutes,
                RatePerHour = profile?.BaseRatePerHour ?? ratePerHour,
                TimeRemainingSeconds = minutes * 60,
                PlayerCount = playerCount,
                PricingProfileId = profile?.Id > 0 ? profile.Id : (int?)null,
                StartFee = profile?.StartFee ?? 0
            };
            // The row is inserted first so the session has an Id before linking and before
            // StartTimer reads the prior user-session cost by that Id.
            session.Id = _db.CreateSession(session);
            // Sessions without a member id (walk-in guests) skip the user-session link and
            // last-login update.
            if (session.MemberId.HasValue)
            {
                _db.LinkSessionToUserSession(session.Id, session.MemberId.Value);
                _db.UpdateMemberLastLogin(session.MemberId.Value);
            }
            // Without an override, StartTimer takes InitialSeconds from TimeRemainingSeconds, so
            // the countdown starts at minutes*60.
            StartTimer(session, profile: profile, deviceTypeInt: deviceTypeInt);
            return session;
        }

        /// <summary>
        /// A count-up session. TimeRemainingSeconds -1 makes the Extend methods leave it alone, and
        /// Tick takes the Postpaid branch by Type.
        /// </summary>
        public Session StartPostpaidSession(int computerId, int computerNumber, decimal ratePerHour,
            string memberName = "Guest", int? memberId = null, int playerCount = 1, PricingProfile? profile = null, int deviceTypeInt = -1)
        {
            var session = new Session
            {
                ComputerId = computerId,
                ComputerNumber = computerNumber,
                MemberId = memberId,
                MemberName = memberName,
                Type = SessionType.Postpaid,
                StartTime = DateTime.Now,
                AllocatedMinutes = 0,
                RatePerHour = profile?.BaseRatePerHour ?? ratePerHour,
                TimeRemainingSeconds = -1,
                PlayerCount = playerCount,
                PricingProfileId = profile?.Id > 0 ? profile.Id : (int?)null,
                StartFee = profile?.StartFee ?? 0
            };
            session.Id = _db.CreateSession(session);
            if (session.MemberId.HasValue)
            {
                _db.LinkSessionToUserSession(session.Id, session.MemberId.Value);
                _db.UpdateMemberLastLogin(session.MemberId.Value);
            }
            StartTimer(session, profile: profile, deviceTypeInt: deviceTypeInt);
            return session;
        }

        /// <summary>
        /// Returns (session, "") on success or (null, message) on refusal. The checks run in order:
        /// credentials, first login, device-group restriction, debt limit, then the budget that
        /// decides between a Member countdown and a Postpaid fallback.
        /// </summary>
        public (Session?, string) StartMemberSession(int computerId, int computerNumber, string username, string password,
            decimal ratePerHour, bool bypassPassword = false, int deviceTypeInt = -1, PricingProfile? profile = null)
        {
            // With bypassPassword the member is found by username alone, and the IsActive check
            // just below applies only on that path.
            var member = bypassPassword ? _db.GetMemberByUsername(username) : _db.ValidateMember(username, password);
            if (member == null || (bypassPassword && !member.IsActive))
                return (null, bypassPassword ? "Member not found or inactive." : "Invalid username or password.");

            // Refuses the session with a marker string "FIRST_LOGIN:<id>:<username>" in place of
            // an error message, so the caller can tell this case apart and run a password setup.
            if (member.IsFirstLogin || member.NeedsPasswordReset)
                return (null, $"FIRST_LOGIN:{member.Id}:{member.Username}");

            // The group restriction is checked only when the device type is known (non-negative).
            if (deviceTypeInt >= 0)
            {
                var group = _db.GetUserGroups().FirstOrDefault(g => g.Id == member.UserGroupId);
                // DisallowedDeviceTypes is a comma-separated list of device type numbers with
                // blanks and spaces ignored. Example: "1, 3" with device type 3 refuses the login.
                if (group != null && !string.IsNullOrWhiteSpace(group.DisallowedDeviceTypes)
                    && group.DisallowedDeviceTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Contains(deviceTypeInt.ToString()))
                    return (null, "Your membership group '" + group.Name + "' is not allowed on this device type.");
            }

            // The undiscounted rate is stored on the row, while the discounted one is used only
            // for budgeting here and is recomputed live later.
            decimal baseRate = profile?.BaseRatePerHour ?? ratePerHour;
            decimal bonusBal = _db.GetSessionApplicableBonusBalance(member.Id);
            decimal funds = member.Balance + bonusBal + member.TimeBalance;
            // Floored at 1 so a 100% discount cannot make the start-fee conversion below divide by
            // zero. It also keeps extraRate positive, so the budget call cannot return -1.
            decimal hourlyRate = Math.Max(1, GetDiscountedRate(member.Id, member.UserGroupId, baseRate, deviceTypeInt));

            // Funds at or below the negative debt limit are refused. Example: MaxDebt 50 refuses
            // funds -50 and allows -49, and MaxDebt 0 refuses a zero balance.
            if (funds <= -member.MaxDebt)
                return (null, member.MaxDebt <= 0
                    ? "Insufficient balance. Please top up your account."
                    : "Maximum debt limit reached (" + MoneyFormatter.Format(member.MaxDebt, _db.GetSetting("Currency", "IRT")) + "). Please settle your balance.");

            // The budget covers every Member session this member already runs plus this one, so
            // the new device does not get time already promised to the others.
            int budgetSeconds = ComputeSharedTimeBudget(member.Id, member, hourlyRate);
            // The start fee is converted to seconds at the discounted rate and removed from the
            // budget. Example: fee 10 at 60/h is 600s, so a budget of 2520 becomes 1920.
            if (profile != null && profile.StartFee > 0 && budgetSeconds > 0)
            {
                int startFeeSeconds = (int)(profile.StartFee * 3600m / hourlyRate);
                budgetSeconds = Math.Max(0, budgetSeconds - startFeeSeconds);
            }

            // Without a positive budget the session runs as a count-up (postpaid) session.
            bool walletFunded = budgetSeconds > 0;
            // A member inside the debt allowance but with no positive budget still gets a session,
            // billed as count-up, which the periodic debt check then watches.
            if (!walletFunded)
                budgetSeconds = -1;

            // AllocatedMinutes stays at its default, since a Member countdown's length comes from
            // the shared budget and not from a purchased block.
            var session = new Session
            {
                ComputerId = computerId,
                ComputerNumber = computerNumber,
                MemberId = member.Id,
                MemberName = member.FullName,
                Type = walletFunded ? SessionType.Member : SessionType.Postpaid,
                StartTime = DateTime.Now,
                RatePerHour = baseRate,
                TimeRemainingSeconds = budgetSeconds,
                PricingProfileId = profile?.Id > 0 ? profile.Id : (int?)null,
                StartFee = profile?.StartFee ?? 0
            };
            // Row creation, user-session link and last-login update run only after every refusal
            // check has passed.
            session.Id = _db.CreateSession(session);
            _db.LinkSessionToUserSession(session.Id, member.Id);
            _db.UpdateMemberLastLogin(member.Id);

            StartTimer(session, profile: profile, deviceTypeInt: deviceTypeInt);
            // Rebalanced after StartTimer so the new session is in the map. This resyncs the older
            // sessions to the same budget, which already reserved this one's rate.
            if (walletFunded)
                RebalanceMemberTimeBudgets(member.Id);

            return (session, "");
        }

        /// <summary>
        /// Returns null when the computer has no running session. endTimeOverride lets the caller
        /// bill up to an earlier or later moment than now.
        /// </summary>
        public Session? StopSession(int computerId, DateTime? endTimeOverride = null)
        {
            if (!_activeSessions.TryRemove(computerId, out var active))
                return null;

            // Disposed after removal. A callback already in flight finds the map entry gone and
            // returns early.
            active.Timer?.Dispose();
            var result = FinalizeSession(active, endTimeOverride);
            // After the stop the member's remaining Member sessions are re-budgeted. The finished
            // session has left the map and its cost has been charged, so the others share what is
            // left.
            if (active.Session.Type == SessionType.Member && active.Session.MemberId.HasValue)
                RebalanceMemberTimeBudgets(active.Session.MemberId.Value);
            return result;
        }

        /// <summary>
        /// Prices a session that has just stopped, applies bonus/discount offers, writes the end
        /// row and charges the member's time balance / wallet where the session type allows it.
        /// </summary>
        private Session FinalizeSession(ActiveSession active, DateTime? endTimeOverride = null)
        {
            var session = active.Session;
            var endTime = endTimeOverride ?? DateTime.Now;
            // Clamped at zero in case endTimeOverride is before TrueStart.
            int usedSecs = Math.Max(0, (int)(endTime - active.TrueStart).TotalSeconds);
            // Minutes include CarryOverSeconds from earlier segments of a moved session and are
            // floored. Example: 3599s used and 0 carry gives 59.
            int totalUsedMins = (usedSecs + session.CarryOverSeconds) / 60;

            // Countdown sessions never bill past the budget they were given.
            int? budgetSecs = session.Type switch
            {
                SessionType.Prepaid => active.InitialSeconds + active.BalanceExtendedSeconds,
                SessionType.Member => active.InitialSeconds,
                _ => (int?)null
            };
            // Countdown sessions bill at most the seconds they were granted, even if ending ran
            // late. Prepaid sessions include balance top-up seconds, while Member uses
            // InitialSeconds, which a rebalance already keeps current.
            int billableSecs = budgetSecs.HasValue ? Math.Min(usedSecs, budgetSecs.Value) : usedSecs;

            decimal priorCost = _db.GetPriorUserSessionCost(session.Id);
            Diag($"Finalize #{session.Id} type={session.Type} PC={session.ComputerNumber} TrueStart={active.TrueStart:HH:mm:ss} now={endTime:HH:mm:ss} usedSecs={usedSecs} billableUsedSecs={billableSecs} InitialSecs={active.InitialSeconds} BalanceExtSecs={active.BalanceExtendedSeconds} CarryOverSecs={session.CarryOverSeconds} PriorCost={priorCost} totalUsedMins={totalUsedMins}");

            // Product charges are read once here and then carried separately from time cost
            // through discounts and payment.
            decimal productsCost = _db.GetSessionProductsCost(session.Id);
            decimal timeCost;
            decimal startFee = 0;
            decimal totalCost;
            decimal tax = 0;
            decimal usedTimeCost;
            // Starts from the row's profile id and is overwritten with the active profile's id on
            // the profile path.
            int? profileId = session.PricingProfileId;
            var taxSettings = _db.GetTaxSettings();
            // The currency setting drives rounding and formatting throughout this method.
            var cur = _db.GetSetting("Currency", "IRT");

            // Two pricing paths follow: PricingEngine when the session has a profile, and
            // otherwise a flat RatePerHour. Both produce timeCost, totalCost, tax and usedTimeCost
            // for the same settlement code below.
            if (active.Profile != null)
            {
                var profile = active.Profile;
                var billingStart = active.TrueStart;
                DateTime billingEnd;
                // A Prepaid session that does not bill for used time is charged for its
                // whole block even when it ends early. Max keeps a longer billable time from being
                // cut short.
                if (session.Type == SessionType.Prepaid && !profile.PrepaidBillForUsedTime)
                    billingEnd = active.TrueStart.AddSeconds(Math.Max(billableSecs, active.InitialSeconds));
                else
                    billingEnd = budgetSecs.HasValue ? active.TrueStart.AddSeconds(billableSecs) : endTime;

                decimal memberBalance = 0, dailySpend = 0, capCompare = 0;
                // Balance, daily spend and cap are looked up only for a member on a known device
                // type, and zeros are passed otherwise.
                if (session.MemberId.HasValue && active.DeviceTypeInt >= 0)
                {
                    memberBalance = _db.GetMemberById(session.MemberId.Value)?.Balance ?? 0;
                    dailySpend = _db.GetMemberDailySpend(session.MemberId.Value, active.DeviceTypeInt);
                    capCompare = _db.GetDailyCapAmount(active.DeviceTypeInt);
                }

                Diag($"  PricingEngine path profileId={profile.Id} billingStart={billingStart:HH:mm:ss} billingEnd={billingEnd:HH:mm:ss} billingDurSecs={(billingEnd - billingStart).TotalSeconds:F0} players={session.PlayerCount} balance={memberBalance} dailySpend={dailySpend} cap={capCompare}");
                var result = PricingEngine.Calculate(profile, billingStart, billingEnd,
                    session.PlayerCount, memberBalance, dailySpend, capCompare, cur);

                startFee = result.StartFee;
                // The start fee is kept apart from timeCost and passed on its own to EndSession,
                // while the engine's TotalCost, used for totalCost, includes it.
                timeCost = result.TimeCost + result.ExtraPlayerCost;
                totalCost = result.TotalCost + productsCost;
                profileId = profile.Id;

                decimal creditOffset = 0;
                if (active.CreditedAmount > 0)
                {
                    // Credit bought through ExtendSessionSeconds reduces time cost but never below
                    // zero. Example: credit 30 against time cost 20 offsets 20.
                    creditOffset = Math.Min(active.CreditedAmount, timeCost);
                    timeCost -= creditOffset;
                    totalCost -= creditOffset;
                }
                // The post-credit, pre-tax time cost is saved so the used-time branch below can
                // work out how much credit was really consumed.
                decimal timeCostAfterCredit = timeCost;

                // Item2 of ApplySession is the tax amount, taken from the engine total before
                // credit and products. It is added to the totals only in Excluded mode, and in
                // other modes it is recorded without raising the charge.
                tax = taxSettings.ApplySession(result.TotalCost).Item2;
                if (taxSettings.Enabled && taxSettings.SessionMode == TaxMode.Excluded && tax > 0)
                {
                    timeCost += tax;
                    totalCost += tax;
                }
                Diag($"  PricingEngine result: BilledSecs={result.BilledSeconds} TimeCost={result.TimeCost} ExtraPlayer={result.ExtraPlayerCost} StartFee={result.StartFee} Total={result.TotalCost} Tax={tax} → totalCost={totalCost} (products={productsCost} prior={priorCost})");

                if (session.Type == SessionType.Prepaid && !profile.PrepaidBillForUsedTime)
                {
                    // For a full-block Prepaid bill, the seconds actually used are priced again on
                    // their own so usedTimeCost records consumption separately from the block
                    // charge.
                    var usedResult = PricingEngine.Calculate(profile, active.TrueStart, active.TrueStart.AddSeconds(billableSecs),
                        session.PlayerCount, memberBalance, dailySpend, capCompare, cur);
                    decimal usedCost = usedResult.StartFee + usedResult.TimeCost + usedResult.ExtraPlayerCost;
                    decimal usedTax = taxSettings.ApplySession(usedResult.TotalCost).Item2;
                    if (taxSettings.Enabled && taxSettings.SessionMode == TaxMode.Excluded && usedTax > 0)
                        usedCost += usedTax;

                    // Credit counts as consumed only where the used-time cost exceeds what is
                    // still billed after credit. Example: block 60 fully credited leaves 0, and
                    // used cost 20 gives creditUsed 20. Block 60 with credit 10 leaves 50, and
                    // used 20 gives 0.
                    decimal creditUsed = active.CreditedAmount > 0
                        ? Math.Max(0, usedResult.TimeCost + usedResult.ExtraPlayerCost - timeCostAfterCredit)
                        : 0;
                    // Credit consumption is recorded against the member's user session only when a
                    // member exists.
                    if (session.MemberId.HasValue && creditUsed > 0)
                        _db.ConsumeTimeCreditsForSession(session.MemberId.Value, session.UserSessionId, active.TrueStart, endTime, creditUsed);
                    usedTimeCost = usedCost - creditUsed;
                }
                else
                {
                    // When billing follows usage, the billed time cost is the used cost, and the
                    // whole credit offset counts as consumed.
                    usedTimeCost = timeCost;
                    if (session.MemberId.HasValue && creditOffset > 0)
                        _db.ConsumeTimeCreditsForSession(session.MemberId.Value, session.UserSessionId, active.TrueStart, endTime, creditOffset);
                }
            }
            else
            {
                // This mirrors the profile path without a pricing engine: a Prepaid session bills at
                // least its initial block.
                int billedSecs = session.Type == SessionType.Prepaid ? Math.Max(billableSecs, active.InitialSeconds) : billableSecs;
                // Rounded to the currency's precision before products are added.
                timeCost = MoneyFormatter.Round(billedSecs * session.RatePerHour / 3600m, cur);
                totalCost = MoneyFormatter.Round(timeCost + productsCost, cur);

                decimal creditOffset = 0;
                if (active.CreditedAmount > 0)
                {
                    creditOffset = Math.Min(active.CreditedAmount, timeCost);
                    timeCost -= creditOffset;
                    totalCost -= creditOffset;
                }
                decimal timeCostAfterCredit = timeCost;

                // Unlike the profile path, tax here is computed on the post-credit time cost only,
                // leaving out products.
                tax = taxSettings.ApplySession(timeCost).Item2;
                if (taxSettings.Enabled && taxSettings.SessionMode == TaxMode.Excluded && tax > 0)
                {
                    timeCost += tax;
                    totalCost += tax;
                }
                Diag($"  Fallback path billedSecs={billedSecs} rate={session.RatePerHour} timeCost={timeCost} totalCost={totalCost} tax={tax}");

                if (session.Type == SessionType.Prepaid)
                {
                    // The rounded cost of the seconds actually used, kept before tax so the credit
                    // comparison uses like-for-like amounts.
                    decimal usedCostBeforeTax = MoneyFormatter.Round(billableSecs * session.RatePerHour / 3600m, cur);
                    decimal usedCost = usedCostBeforeTax;
                    decimal usedTax = taxSettings.ApplySession(usedCost).Item2;
                    if (taxSettings.Enabled && taxSettings.SessionMode == TaxMode.Excluded && usedTax > 0)
                        usedCost += usedTax;

                    // Same rule as the profile path: consumed credit is the part of the used cost
                    // above the time cost left after credit.
                    decimal creditUsed = active.CreditedAmount > 0 ? Math.Max(0, usedCostBeforeTax - timeCostAfterCredit) : 0;
                    if (session.MemberId.HasValue && creditUsed > 0)
                        _db.ConsumeTimeCreditsForSession(session.MemberId.Value, session.UserSessionId, active.TrueStart, endTime, creditUsed);
                    usedTimeCost = usedCost - creditUsed;
                }
                else
                {
                    usedTimeCost = timeCost;
                    if (session.MemberId.HasValue && creditOffset > 0)
                        _db.ConsumeTimeCreditsForSession(session.MemberId.Value, session.UserSessionId, active.TrueStart, endTime, creditOffset);
                }
            }

            // Bonus offers first, then the best of offer/group discount on what is still due.
            decimal bonusUsed = 0;
            decimal discountAmount = 0;
            int? discountOfferId = null;
            var bonusDeductions = new List<(int offerId, decimal amount)>();
            // Offers apply only to member sessions with a positive charge. Bonus balances are
            // drawn down before any percentage discount, so the discount works on what bonuses
            // left.
            if (session.MemberId.HasValue && totalCost > 0)
            {
                decimal due = totalCost;
                // Bonus offers are drained in the order the database returns them. Example: due 50
                // with offers holding 30 and 40 takes 30, then 20.
                foreach (var offer in _db.GetActiveBonusOffers(session.MemberId.Value, active.DeviceTypeInt))
                {
                    if (due <= 0) break;
                    decimal take = Math.Min(due, offer.BonusRemaining);
                    if (take <= 0) continue;
                    bonusDeductions.Add((offer.Id, take));
                    bonusUsed += take;
                    due -= take;
                }

                // The discount applies only to the remainder after bonuses, using the same best-of
                // offer or group percentage as GetDiscountedRate.
                if (due > 0)
                {
                    var discountOffer = _db.GetHighestPriorityDiscountOffer(session.MemberId.Value, forSessions: true, deviceTypeInt: active.DeviceTypeInt);
                    decimal offerPct = discountOffer != null ? (_db.GetOfferPackageById(discountOffer.OfferPackageId)?.PercentValue ?? 0) : 0;
                    var memberForDisc = _db.GetMemberById(session.MemberId.Value);
                    var group = memberForDisc != null ? _db.GetUserGroups().FirstOrDefault(g => g.Id == memberForDisc.UserGroupId) : null;
                    decimal groupPct = group?.SessionDiscountPercent ?? 0;
                    decimal best = Math.Max(offerPct, groupPct);
                    if (best > 0)
                    {
                        discountAmount = due * (best / 100m);
                        // A tie goes to the offer. Only an offer-sourced discount is capped by its
                        // remaining cover and linked to the session, while a group discount is
                        // uncapped.
                        if (offerPct >= groupPct && discountOffer != null)
                        {
                            if (discountOffer.CoverRemaining.HasValue)
                                discountAmount = Math.Min(discountAmount, discountOffer.CoverRemaining.Value);
                            discountOfferId = discountOffer.Id;
                        }
                        due -= discountAmount;
                    }
                }

                if (bonusUsed > 0 || discountAmount > 0)
                {
                    Diag($"  Offers applied: bonus={bonusUsed} discount={discountAmount} → totalCost {totalCost} -> {due}");
                    decimal reduction = totalCost - due;
                    // Tax is scaled in proportion to the reduced total. Example: total 100 with
                    // tax 10 reduced to 80 gives tax 8.
                    if (totalCost > 0)
                        tax = tax * due / totalCost;
                    // The reduction comes off time cost first and then products. Example:
                    // reduction 20 with time 70 and products 30 leaves time 50 and products 30.
                    decimal fromTime = Math.Min(timeCost, reduction);
                    timeCost -= fromTime;
                    reduction -= fromTime;
                    decimal fromProducts = Math.Min(productsCost, reduction);
                    productsCost -= fromProducts;
                    totalCost = due;
                }
            }

            // The ended row is written with the post-offer amounts before any offer ledger updates
            // or balance deductions run.
            _db.EndSession(session.Id, totalUsedMins, timeCost, productsCost, profileId, startFee, endTime, tax, totalCost, usedTimeCost);

            if (bonusUsed > 0)
                _db.RecordSessionBonusUsed(session.Id, bonusUsed);
            if (discountAmount > 0)
                _db.RecordSessionDiscount(session.Id, discountAmount, 0, 0);
            // Each bonus offer is reduced by exactly what it contributed, and the member's
            // aggregate bonus balance is reduced by the total just below.
            foreach (var (offerId, amount) in bonusDeductions)
            {
                _db.DeductBonus(offerId, amount);
                _db.LinkSessionToOffer(session.Id, offerId);
            }
            if (bonusUsed > 0 && session.MemberId.HasValue)
                _db.DeductMemberBonusBalance(session.MemberId.Value, bonusUsed);
            if (discountOfferId.HasValue)
            {
                _db.LinkSessionToOffer(session.Id, discountOfferId.Value);
                // Cover is consumed only by an offer-sourced discount, and only when an amount was
                // actually taken.
                if (discountAmount > 0)
                    _db.ConsumeDiscountCover(discountOfferId.Value, discountAmount);
            }
            if ((bonusUsed > 0 || discountAmount > 0) && session.MemberId.HasValue)
            {
                var logMember = _db.GetMemberById(session.MemberId.Value);
                _db.AddLog(new ActivityLog
                {
                    MemberId = session.MemberId,
                    MemberUsername = logMember?.Username ?? "",
                    LogType = LogType.Session,
                    Action = "session_offer_applied",
                    Details = $"Session #{session.Id}: bonus -{MoneyFormatter.Format(bonusUsed, cur)}, discount -{MoneyFormatter.Format(discountAmount, cur)} applied"
                });
            }

            // Wallet-funded and postpaid member sessions are charged from time balance, then wallet.
            if ((session.Type == SessionType.Member || session.Type == SessionType.Postpaid)
                && session.MemberId.HasValue && totalCost > 0)
            {
                var payer = _db.GetMemberById(session.MemberId.Value);
                if (payer != null)
                {
                    decimal timeDue = Math.Max(0, totalCost - productsCost);
                    // Prepaid time balance is used before money. Example: time balance 15 against
                    // timeDue 40 leaves cashDue 25.
                    decimal fromTimeBalance = Math.Min(payer.TimeBalance, timeDue);
                    decimal cashDue = timeDue - fromTimeBalance;
                    // Guests are charged at most their non-negative wallet balance, while
                    // registered members are charged the full cash due even if that pushes them
                    // negative. Example: guest balance 5 with cashDue 8 takes 5.
                    decimal fromWallet = payer.IsGuest ? Math.Min(Math.Max(0, payer.Balance), cashDue) : cashDue;

                    decimal timeBalanceTaken = 0;
                    if (fromTimeBalance > 0)
                        timeBalanceTaken = _db.DeductTimeBalance(session.MemberId.Value, fromTimeBalance);
                    decimal walletTaken = 0;
                    if (fromWallet > 0)
                        walletTaken = _db.DeductBalanceClamped(session.MemberId.Value, fromWallet, payer.IsGuest);

                    // Registered members always count as fully covered. A guest counts only when
                    // what was taken reaches timeDue, and any shortfall stays as unpaid debt on
                    // the session.
                    bool fullyCovered = !payer.IsGuest || timeBalanceTaken + walletTaken >= timeDue;
                    int balancePmId = _db.GetBalancePaymentMethodId();
                    decimal taken = timeBalanceTaken + walletTaken;
                    // Nothing is recorded when nothing was taken, such as a zero balance for a
                    // guest.
                    if (taken > 0)
                    {
                        _db.ApplyBalanceDeduction(session.Id, taken);
                        _db.RecordSessionPaymentSplit(session.Id, walletTaken, 0, timeBalanceTaken);
                        if (fullyCovered)
                        {
                            _db.MarkSessionTimeCostPaidAt(session.Id, endTime, balancePmId);
                            session.IsPaid = true;
                        }
                    }

                    if (fullyCovered)
                    {
                        decimal balanceAfterTime = payer.Balance - walletTaken;
                        // Products are charged only if the wallet stays within MaxDebt afterwards.
                        // Example: balance after time -5, products 10, MaxDebt 20 gives -15, which
                        // is at least -20, so they are paid.
                        bool canPayProducts = productsCost <= 0 || balanceAfterTime - productsCost >= -payer.MaxDebt;
                        decimal cashbackBase = timeDue;
                        if (canPayProducts && productsCost > 0)
                        {
                            _db.DeductBalance(session.MemberId.Value, productsCost);
                            // The wallet is debited whatever the payment method id, but products
                            // are marked paid only when a balance payment method is configured.
                            if (balancePmId > 0)
                            {
                                _db.ApplyBalanceDeduction(session.Id, productsCost);
                                _db.MarkAllProductsPaidForSession(session.Id, balancePmId);
                            }
                            cashbackBase += productsCost;
                        }
                        // Cashback and milestones are based on time due plus any products that
                        // were actually charged.
                        _db.ApplyCashbackAndMilestones(session.MemberId.Value, cashbackBase, false, true);

                        // Only logged: time charges for registered members may run past MaxDebt,
                        // and the session is not undone.
                        if (balanceAfterTime < -payer.MaxDebt)
                            Diag($"  Session #{session.Id}: balance {balanceAfterTime:F4} exceeds MaxDebt {payer.MaxDebt:F4} by {-payer.MaxDebt - balanceAfterTime:F4} — allowed");
                        if (productsCost > 0 && !canPayProducts)
                            Diag($"  Session #{session.Id}: products cost {productsCost:F4} left UNPAID — balance {balanceAfterTime:F4} insufficient within MaxDebt {payer.MaxDebt:F4}");
                    }
                    else
                    {
                        Diag($"  Session #{session.Id}: guest {payer.Username} balance insufficient — covered {taken:F4} of {timeDue:F4}, {timeDue - taken:F4} left as unpaid debt");
                    }
                }
            }

            // The in-memory Session is brought in line with the row written above, and callers
            // receive this object.
            session.Status = SessionStatus.Ended;
            session.EndTime = endTime;
            session.UsedMinutes = totalUsedMins;
            session.TotalCost = totalCost;
            session.ProductsCost = productsCost;
            session.StartFee = startFee;

            // A resumed, already-paid session keeps its original payment method.
            if (active.ResumePaidPmId.HasValue && totalCost > 0)
            {
                _db.MarkSessionPaidAt(session.Id, endTime, active.ResumePaidPmId.Value, null, "");
                session.IsPaid = true;
            }

            return session;
        }

        /// <summary>
        /// Returns false only when the computer has no running session. AllocatedMinutes always
        /// grows, while the countdown grows only when it is not a count-up (-1) session.
        /// </summary>
        public bool ExtendSession(int computerId, int additionalMinutes)
        {
            if (!_activeSessions.TryGetValue(computerId, out var active)) return false;

            int additionalSeconds = additionalMinutes * 60;
            int initialSeconds = -1;
            // InitialSeconds must move together with TimeRemainingSeconds, because Tick recomputes
            // remaining from InitialSeconds and would otherwise undo the extension on the next
            // second.
            lock (active.TickLock)
            {
                active.Session.AllocatedMinutes += additionalMinutes;
                if (active.Session.TimeRemainingSeconds >= 0)
                {
                    active.Session.TimeRemainingSeconds += additionalSeconds;
                    active.InitialSeconds += additionalSeconds;
                    initialSeconds = active.InitialSeconds;
                }
            }
            // Persisted outside the lock, and only when a countdown was actually extended.
            if (initialSeconds >= 0)
                _db.UpdateSessionInitialSeconds(active.Session.Id, initialSeconds);
            return true;
        }

        /// <summary>
        /// creditedAmount is the money value of the added seconds. FinalizeSession offsets it
        /// against time cost and MoveSession carries over what is left of it.
        /// </summary>
        public bool ExtendSessionSeconds(int computerId, int additionalSeconds, decimal creditedAmount = 0m)
        {
            if (!_activeSessions.TryGetValue(computerId, out var active)) return false;

            // Count-up sessions are left unchanged, yet the method still returns true.
            if (active.Session.TimeRemainingSeconds >= 0)
            {
                int initialSeconds;
                decimal credited;
                lock (active.TickLock)
                {
                    active.Session.TimeRemainingSeconds += additionalSeconds;
                    active.InitialSeconds += additionalSeconds;
                    // Math.Round on a double rounds halves to even. Example: 90s adds 2 minutes,
                    // 30s adds 0 and 150s adds 2.
                    active.Session.AllocatedMinutes += (int)Math.Round(additionalSeconds / 60d);
                    active.CreditedAmount += creditedAmount;
                    initialSeconds = active.InitialSeconds;
                    credited = active.CreditedAmount;
                }
                _db.UpdateSessionInitialSeconds(active.Session.Id, initialSeconds);
                _db.UpdateSessionCreditedAmount(active.Session.Id, credited);
            }
            return true;
        }

        public bool ExtendSessionSecondsForBalanceTopUp(int computerId, int additionalSeconds)
        {
            if (!_activeSessions.TryGetValue(computerId, out var active)) return false;

            if (active.Session.TimeRemainingSeconds >= 0)
            {
                int balanceExtended;
                lock (active.TickLock)
                {
                    // Tick overwrites TimeRemainingSeconds each second from InitialSeconds +
                    // BalanceExtendedSeconds, so the extension lasts through
                    // BalanceExtendedSeconds and not through this field.
                    active.Session.TimeRemainingSeconds += additionalSeconds;
                    active.Session.AllocatedMinutes += (int)Math.Round(additionalSeconds / 60d);
                    // Top-up seconds are tracked apart from InitialSeconds so that FinalizeSession
                    // can include them in the Prepaid billing budget and MoveSession can carry them
                    // separately. The value never drops below 0.
                    active.BalanceExtendedSeconds = Math.Max(0, active.BalanceExtendedSeconds + additionalSeconds);
                    balanceExtended = active.BalanceExtendedSeconds;
                }
                _db.UpdateSessionBalanceExtendedSeconds(active.Session.Id, balanceExtended);
            }
            return true;
        }

        /// <summary>
        /// Move a still-running session from one computer to another. The source session row is
        /// closed out at the time used so far, then a new session for the same member is opened
        /// on the target computer with the remaining time.
        /// </summary>
        public (Session?, string) MoveSession(int sourceComputerId, int targetComputerId, int targetComputerNumber,
            decimal targetRatePerHour, int playerCount = 0, PricingProfile? targetProfile = null, int targetDeviceTypeInt = -1,
            PricingProfile? sourceProfile = null, int sourceDeviceTypeInt = -1, int? overrideMemberId = null, string? overrideMemberName = null)
        {
            // The source is taken out of the map first, so its timer cannot expire and finalize it
            // while the move runs, and a failed lookup changes nothing.
            if (!_activeSessions.TryRemove(sourceComputerId, out var source))
                return (null, "No active session on source computer.");

            source.Timer?.Dispose();
            var session = source.Session;

            // How much time was actually used so far (this is what we bill for).
            var moveNow = DateTime.Now;
            // Not clamped: the used time is measured from TrueStart, which for a moved-again
            // session is the start of its current segment.
            int secsUsed = (int)(moveNow - source.TrueStart).TotalSeconds;

            int remainingSeconds;
            int remainingSeconds_floor;   // remaining part of the initial block
            int remainingSeconds_extended; // remaining part of the balance top-up extension
            // Count-up sessions carry no remaining time. Countdown time splits into the
            // initial-block part and the balance top-up part, so each can be restored in its own
            // field.
            if (session.Type == SessionType.Postpaid)
            {
                remainingSeconds = -1;
                remainingSeconds_floor = -1;
                remainingSeconds_extended = 0;
            }
            else
            {
                // Example: initial 3600, top-up 600, used 1000 gives floor 2600, total 3200 and
                // extended 600. With 3800 used it gives floor 0, total 400 and extended 400.
                remainingSeconds_floor = Math.Max(0, source.InitialSeconds - secsUsed);
                int total = Math.Max(0, source.InitialSeconds + source.BalanceExtendedSeconds - secsUsed);
                remainingSeconds_extended = total - remainingSeconds_floor;
                remainingSeconds = total;
            }

            Diag($"Move #{session.Id} type={session.Type} PC={session.ComputerNumber}→{targetComputerNumber} TrueStart={source.TrueStart:HH:mm:ss} moveNow={moveNow:HH:mm:ss} usedSecs={secsUsed} InitialSecs={source.InitialSeconds} BalanceExtSecs={source.BalanceExtendedSeconds} remainingFloorSecs={remainingSeconds_floor} remainingExtSecs={remainingSeconds_extended} old.CarryOverSecs={session.CarryOverSeconds}");

            // Players above the profile's included count (at least 1) pay the extra-player rate.
            // Example: 4 players with 2 included and extra 10/h add 20/h.
            int playerDelta2 = targetProfile != null
                ? Math.Max(0, (playerCount > 0 ? playerCount : session.PlayerCount)
                    - Math.Max(1, targetProfile.BaseRateIncludedPlayers))
                : 0;
            decimal extraPlayerRate = targetProfile != null
                ? playerDelta2 * targetProfile.ExtraPlayerRatePerHour
                : 0;
            // The target profile's rate is used only when positive, otherwise the caller's
            // targetRatePerHour.
            decimal targetPlayerRate = (targetProfile != null ? targetProfile.BaseRatePerHour : 0) > 0
                ? targetProfile!.BaseRatePerHour
                : targetRatePerHour;
            decimal hourlyRate = targetPlayerRate + extraPlayerRate;

            decimal sourceExtraPlayerRate = 0;
            decimal sourceHourlyRate;
            // The source rate is rebuilt the same way as the target rate, using the session's own
            // player count and falling back to the stored RatePerHour.
            if (sourceProfile != null)
            {
                int sourcePlayerDelta2 = Math.Max(0, session.PlayerCount
                    - Math.Max(1, sourceProfile.BaseRateIncludedPlayers));
                decimal sourcePlayerRate2 = sourceProfile.ExtraPlayerRatePerHour;
                decimal sourceBaseRate2 = sourceProfile.BaseRatePerHour > 0
                    ? sourceProfile.BaseRatePerHour
                    : session.RatePerHour;
                sourceExtraPlayerRate = sourcePlayerDelta2 * sourcePlayerRate2;
                sourceHourlyRate = sourceBaseRate2 + sourceExtraPlayerRate;
            }
            else
            {
                sourceHourlyRate = session.RatePerHour;
            }

            // Convert the remaining time from source-rate seconds to target-rate seconds so the
            // remaining value stays the same across a rate change.
            if (remainingSeconds > 0 && sourceHourlyRate > 0 && hourlyRate > 0 && sourceHourlyRate != hourlyRate)
            {
                int before_floor = remainingSeconds_floor;
                int before_ext = remainingSeconds_extended;
                remainingSeconds_floor = (int)((decimal)remainingSeconds_floor * sourceHourlyRate / hourlyRate);
                remainingSeconds_extended = (int)((decimal)remainingSeconds_extended * sourceHourlyRate / hourlyRate);
                remainingSeconds = remainingSeconds_floor + remainingSeconds_extended;
                Diag($"  Rate conversion: {sourceHourlyRate}→{hourlyRate} T/hr, floorSecs {before_floor}→{remainingSeconds_floor}, extSecs {before_ext}→{remainingSeconds_extended}");
            }

            // Source: price exactly the used window.
            var movedTrueStart = source.TrueStart;
            // Equals the move moment to the whole second, so the source is priced over exactly the
            // seconds counted as used.
            var movedEnd = movedTrueStart.AddSeconds(secsUsed);
            var cur = _db.GetSetting("Currency", "IRT");

            decimal srcTimeCost;
            if (sourceProfile != null)
            {
                decimal memberBalance = 0, dailySpend = 0, capCompare = 0;
                if (session.MemberId.HasValue && sourceDeviceTypeInt >= 0)
                {
                    memberBalance = _db.GetMemberById(session.MemberId.Value)?.Balance ?? 0;
                    dailySpend = _db.GetMemberDailySpend(session.MemberId.Value, sourceDeviceTypeInt);
                    capCompare = _db.GetDailyCapAmount(sourceDeviceTypeInt);
                }

                var srcResult = PricingEngine.Calculate(sourceProfile, source.TrueStart, movedEnd,
                    session.PlayerCount, memberBalance, dailySpend, capCompare, cur);

                // The source's start fee is not part of the moved segment's time cost, only time
                // and extra players.
                srcTimeCost = srcResult.TimeCost + srcResult.ExtraPlayerCost;
                Diag($"  SrcPricingEngine: BilledSecs={srcResult.BilledSeconds} TimeCost={srcResult.TimeCost} Extra={srcResult.ExtraPlayerCost} → timeCost={srcTimeCost}");
            }
            else
            {
                srcTimeCost = MoneyFormatter.Round(secsUsed * session.RatePerHour / 3600m, cur);
                Diag($"  SrcFallback: usedSecs={secsUsed} rate={session.RatePerHour} → timeCost={srcTimeCost}");
            }

            var prodCost = _db.GetSessionProductsCost(session.Id);
            // Credit first covers the used window, and the rest travels to the new row. Example:
            // credit 50 against source cost 20 carries 30.
            var creditOffset = Math.Min(source.CreditedAmount, srcTimeCost);
            srcTimeCost -= creditOffset;
            var carryCreditedAmount = source.CreditedAmount - creditOffset;

            Diag($"  srcTimeCost={srcTimeCost} prodCost={prodCost} creditOffset={creditOffset} carryCreditedAmount={carryCreditedAmount} newCarryOverSecs={secsUsed + session.CarryOverSeconds}");
            // A paid session keeps its paid state and payment method on the new row, read before
            // the source is settled below.
            var paidSource = _db.GetSession(session.Id);
            bool wasPaid = paidSource?.IsPaid == true;
            int paidMethod = wasPaid ? _db.GetSessionPaymentMethodId(session.Id) : 0;
            // Used minutes include carry-over from earlier segments, while the costs cover only
            // this segment.
            _db.EndSession(session.Id,
                usedMinutes: (secsUsed + session.CarryOverSeconds) / 60,
                timeCost: srcTimeCost,
                productsCost: prodCost,
                totalCost: srcTimeCost + prodCost);

            _db.SetSessionNotes(session.Id, "moved");
            // The remaining time continues on the new session, so the source row's credit is resolved.
            _db.SetSessionTimeCreditResolved(session.Id);

            // Settle the source row from the member's balance when it fully covers it.
            int moveResolveMemberId = overrideMemberId ?? session.MemberId ?? 0;
            decimal moveResolveTimeDue = srcTimeCost + prodCost;
            // The source row is settled from the wallet only when the balance covers all of it,
            // and otherwise it is left unpaid.
            if (moveResolveMemberId > 0 && moveResolveTimeDue > 0
                && _db.GetMemberBalance(moveResolveMemberId) >= moveResolveTimeDue)
            {
                // With clampAtZero the return value is what was actually taken, which decides
                // whether the row counts as fully paid.
                var srcRemaining = _db.DeductBalanceClamped(moveResolveMemberId, moveResolveTimeDue, clampAtZero: true);
                if (srcRemaining > 0)
                {
                    _db.ApplyBalanceDeduction(session.Id, srcRemaining);
                    _db.RecordSessionPaymentSplit(session.Id, srcRemaining, 0, 0);
                    if (srcRemaining >= moveResolveTimeDue)
                        _db.MarkSessionPaid(session.Id, null, "");
                    _db.ApplyCashbackAndMilestones(moveResolveMemberId, srcRemaining, false, true);
                }
            }

            // Target: a brand-new session (new computer) carrying over the remaining time.
            var newSession = new Session
            {
                ComputerId = targetComputerId,
                ComputerNumber = targetComputerNumber,
                MemberId = overrideMemberId ?? session.MemberId,
                MemberName = overrideMemberName ?? session.MemberName,
                Type = session.Type,
                StartTime = session.StartTime,          // preserve original billing anchor
                AllocatedMinutes = remainingSeconds > 0 ? remainingSeconds / 60 : 0,
                RatePerHour = hourlyRate,
                TimeRemainingSeconds = remainingSeconds,
                CarryOverSeconds = session.Type == SessionType.Postpaid ||
                                   session.Type == SessionType.Member ? 0 : secsUsed + session.CarryOverSeconds,
                PlayerCount = playerCount > 0 ? playerCount : session.PlayerCount,
                PricingProfileId = targetProfile?.Id > 0 ? targetProfile.Id : (int?)null,
                CreditedAmount = carryCreditedAmount,
                BalanceExtendedSeconds = Math.Max(0, remainingSeconds_extended)
            };
            newSession.Id = _db.CreateSession(newSession);
            // Credited amount and top-up seconds are also written through their own update calls
            // after the row is created.
            if (carryCreditedAmount > 0)
                _db.UpdateSessionCreditedAmount(newSession.Id, carryCreditedAmount);
            if (newSession.BalanceExtendedSeconds > 0)
                _db.UpdateSessionBalanceExtendedSeconds(newSession.Id, newSession.BalanceExtendedSeconds);
            if (wasPaid)
            {
                // The original payment date is kept, or the move moment when none was recorded.
                _db.MarkSessionPaidAt(newSession.Id, paidSource!.DatePaid ?? moveNow, paidMethod, null, "");
                newSession.IsPaid = true;
            }

            Diag($"  New session #{newSession.Id} AllocatedMins={newSession.AllocatedMinutes} TimeRemainingSecs={newSession.TimeRemainingSeconds} CarryOverSecs={newSession.CarryOverSeconds} rate={newSession.RatePerHour} profileId={newSession.PricingProfileId} member={moveResolveMemberId} carryCreditedAmount={carryCreditedAmount} carryBalanceExtSecs={newSession.BalanceExtendedSeconds}");

            if (moveResolveMemberId > 0)
                _db.LinkSessionToUserSession(newSession.Id, moveResolveMemberId);

            // Passing only the floor part as InitialSeconds, with the extended part in
            // BalanceExtendedSeconds, makes Tick's sum equal the converted remaining time. For
            // count-up sessions the floor is -1 and the Postpaid branch ignores it.
            StartTimer(newSession, trueStartOverride: DateTime.Now, profile: targetProfile,
                       deviceTypeInt: targetDeviceTypeInt, initialSecondsOverride: remainingSeconds_floor);
            // With ResumePaidPmId set, FinalizeSession of the new segment marks it paid with the
            // same method.
            if (wasPaid && _activeSessions.TryGetValue(targetComputerId, out var movedActive))
                movedActive.ResumePaidPmId = paidMethod;

            return (newSession, "");
        }

        /// <summary>
        /// Resume an ended Fixed-Time session on another device within the session's full block.
        /// The DB row is reopened on the target computer with its start time set back by the
        /// time already used, so only the remaining time runs. Any failure returns (null, reason).
        /// </summary>
        public (Session?, string) ResumeEndedSession(int sessionId, int targetComputerId, int targetComputerNumber,
            PricingProfile? profile = null, int deviceTypeInt = -1, int? overrideMemberId = null, string? overrideMemberName = null)
        {
            // Target must be free.
            if (_activeSessions.ContainsKey(targetComputerId))
                return (null, "Target device already has an active session.");

            var session = _db.GetSession(sessionId);
            if (session == null) return (null, "Session not found.");
            if (session.Type != SessionType.Prepaid)
                return (null, "Only Fixed Time sessions can be resumed.");
            if (session.Status != SessionStatus.Ended || session.EndTime == null)
                return (null, "Session has not ended.");
            // A move marks the source row's remaining time as resolved, so a moved session cannot
            // also be resumed from its old row.
            if (session.TimeCreditResolved) return (null, "This session's remaining time has already been written off.");

            // Prefer the stored initial seconds as the full block; fall back to the allocated minutes.
            int fullBlockSecs = _db.GetSessionInitialSeconds(sessionId);
            if (fullBlockSecs <= 0)
                fullBlockSecs = session.AllocatedMinutes * 60;

            // Exact used seconds derived from EndTime - StartTime - CarryOverSeconds.
            int alreadyUsedSecs;
            if (session.EndTime == null)
                alreadyUsedSecs = session.UsedMinutes * 60;
            else
                alreadyUsedSecs = Math.Max(0, (int)(session.EndTime.Value - session.StartTime).TotalSeconds - session.CarryOverSeconds);

            // Clamped so an over-long segment cannot produce negative remaining time.
            alreadyUsedSecs = Math.Min(alreadyUsedSecs, fullBlockSecs);
            int remainingSecs = Math.Max(0, fullBlockSecs - alreadyUsedSecs);
            if (remainingSecs <= 0)
                return (null, "No remaining time to resume.");

            // A paid session keeps its paid state and payment method.
            bool wasPaid = session.IsPaid;
            int paidMethod = wasPaid ? _db.GetSessionPaymentMethodId(sessionId) : 0;

            // Anchor the start so that now - trueStart equals the time already used.
            var now = DateTime.Now;
            // Anchoring TrueStart this far back means Tick's InitialSeconds(full block) - elapsed
            // begins at exactly the remaining seconds.
            var resumeTrueStart = now.AddSeconds(-alreadyUsedSecs);

            // The same row is reopened on the target computer rather than creating a new one, and
            // its stored start becomes the back-dated anchor.
            _db.ReopenSession(sessionId, targetComputerId, targetComputerNumber,
                initialSeconds: fullBlockSecs,
                carryOverSeconds: 0,
                newStartTime: resumeTrueStart,
                keepPayment: wasPaid);

            // Reassign to the checking-in member before the timer starts.
            if (overrideMemberId.HasValue)
            {
                // Done before StartTimer so the ActiveSession and debt checks see the new member.
                _db.ReassignSessionMember(sessionId, overrideMemberId.Value, overrideMemberName ?? session.MemberName);
                session.MemberId = overrideMemberId.Value;
                session.MemberName = overrideMemberName ?? session.MemberName;
            }

            // Reflect the DB changes on the in-memory session.
            session.Status = SessionStatus.Active;
            session.EndTime = null;
            session.StartTime = resumeTrueStart;
            session.IsPaid = wasPaid;
            // Kept only when paid, and cleared otherwise.
            session.DatePaid = wasPaid ? session.DatePaid : null;
            session.ComputerId = targetComputerId;
            session.ComputerNumber = targetComputerNumber;
            session.CarryOverSeconds = 0;
            session.TimeRemainingSeconds = remainingSecs;

            Diag($"Resume #{session.Id} PC={targetComputerNumber} fullBlockSecs={fullBlockSecs} alreadyUsedSecs={alreadyUsedSecs} remainingSecs={remainingSecs} wasPaid={wasPaid}");
            // The full block is passed as InitialSeconds, which pairs with the back-dated start
            // above.
            StartTimer(session, trueStartOverride: resumeTrueStart, profile: profile, deviceTypeInt: deviceTypeInt,
                       initialSecondsOverride: fullBlockSecs);

            // Preserve the original payment method for this segment too.
            if (wasPaid && _activeSessions.TryGetValue(targetComputerId, out var revived))
                revived.ResumePaidPmId = paidMethod;

            return (session, "");
        }

        /// <summary>
        /// Both wrappers start the same timer, and Tick decides countdown or count-up from the
        /// session's Type, not from which wrapper was called.
        /// </summary>
        public void StartTimedSessionPublic(Session session, PricingProfile? profile = null, int deviceTypeInt = -1)
            => StartTimer(session, profile: profile, deviceTypeInt: deviceTypeInt);

        public void StartPostpaidSessionPublic(Session session, PricingProfile? profile = null, int deviceTypeInt = -1)
            => StartTimer(session, profile: profile, deviceTypeInt: deviceTypeInt);

        public IEnumerable<KeyValuePair<int, ActiveSession>> GetAllActiveSessions()
            => _activeSessions.ToArray();

        public ActiveSession? GetActiveSession(int computerId)
        {
            _activeSessions.TryGetValue(computerId, out var session);
            return session;
        }

        public ActiveSession? GetActiveSessionByMemberId(int memberId)
        {
            // When a member has several sessions, which one comes back follows the dictionary's
            // enumeration order, which is unspecified.
            return _activeSessions.Values.FirstOrDefault(a => a.Session.MemberId == memberId);
        }

        public int GetActiveSessionCountByMemberId(int memberId)
        {
            return _activeSessions.Values.Count(a => a.Session.MemberId == memberId);
        }

        /// <summary>
        /// Mid-session budget recalc after a member's balance changed. newBalance is the caller's
        /// new wallet balance; bonus and time balance are added on top, and every wallet-funded
        /// session of the member is rebalanced against it.
        /// </summary>
        public bool UpdateMemberSessionBudget(int computerId, decimal newBalance)
        {
            // The computer id only identifies the member. Every wallet-funded session of that
            // member is rebalanced, not just this one.
            if (!_activeSessions.TryGetValue(computerId, out var active)) return false;
            if (active.Session.Type != SessionType.Member) return false;
            if (!active.Session.MemberId.HasValue) return false;

            var member = _db.GetMemberById(active.Session.MemberId.Value);
            if (member == null) return false;
            // The caller's newBalance replaces the stored wallet balance. Example: newBalance 40,
            // bonus 10, time balance 5 gives a budget base of 55.
            var post = newBalance + _db.GetSessionApplicableBonusBalance(member.Id) + member.TimeBalance;
            RebalanceMemberTimeBudgets(member.Id, 0, post);
            return true;
        }

        /// <summary>
        /// Run from Tick every 10 ticks for count-up member sessions. elapsedSeconds already
        /// includes carry-over seconds from Tick.
        /// </summary>
        private void CheckAndExpireIfDebtExceeded(int computerId, ActiveSession active, int elapsedSeconds)
        {
            try
            {
                if (!active.Session.MemberId.HasValue) return;
                var member = _db.GetMemberById(active.Session.MemberId.Value);
                // A member with no debt allowance is never stopped by this check.
                if (member == null || member.MaxDebt <= 0) return;

                decimal postDeduction = GetSpendableFunds(member);
                decimal hourlyRate = GetLiveBillingRate(active, member);

                decimal accumulatedCost = (elapsedSeconds * hourlyRate / 3600m) + active.PriorUserSessionCost;
                // currentBalance is the debt the member would now be in. Example: funds 20, 60/h
                // for 3600s, prior 0 gives cost 60 and debt 40, and MaxDebt 40 ends the session.
                decimal currentBalance = -postDeduction + accumulatedCost;

                if (currentBalance >= member.MaxDebt)
                {
                    active.Session.TimeRemainingSeconds = 0;
                    // The session ends only if this call claims the map entry, so a concurrent
                    // stop is not billed twice.
                    if (_activeSessions.TryRemove(computerId, out _))
                    {
                        active.Timer?.Dispose();
                        FinalizeSession(active);
                        SessionExpired?.Invoke(computerId);
                    }
                }
                else if (currentBalance >= member.MaxDebt - member.MaxDebt / 5)
                {
                    int approxRemaining = (int)((member.MaxDebt - currentBalance) * 3600m / Math.Max(1m, hourlyRate));
                    TimeUpdated?.Invoke(computerId, approxRemaining, elapsedSeconds);
                }
            }
            catch (Exception ex)
            {
                Diag($"[WARN] CheckAndExpireIfDebtExceeded pc={computerId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Multi-device affordability check: when a member runs two or more sessions, their
        /// combined cost (plus the highest prior user-session cost) is compared against spendable
        /// funds + max debt, and every session of the member is force-ended once it is reached.
        /// </summary>
        private void CheckCombinedMemberBalance(int memberId)
        {
            try
            {
                // All of the member's sessions count here, whatever their type, unlike the wallet
                // budget, which covers Member sessions only.
                var othersConcurrent = _activeSessions.Where(kv => kv.Value.Session.MemberId == memberId).ToList();
                if (othersConcurrent.Count < 2) return;

                var member = _db.GetMemberById(memberId);
                if (member == null) return;

                // The debt allowance is added on top of spendable funds, and a negative MaxDebt
                // adds nothing.
                decimal spendable = GetSpendableFunds(member) + Math.Max(0, member.MaxDebt);
                decimal combinedCost = 0;
                foreach (var (_, active) in othersConcurrent)
                {
                    int usedSecs = (int)(DateTime.Now - active.TrueStart).TotalSeconds;
                    combinedCost += usedSecs * GetLiveBillingRate(active, member) / 3600m;
                }
                // As in the budget, only the largest prior user-session cost is added, once.
                decimal maxOffset = othersConcurrent.Max(kv => kv.Value.PriorUserSessionCost);
                combinedCost += maxOffset;

                // Example: funds 30 plus MaxDebt 20 gives 50, and two sessions at 60/h for 30
                // minutes each cost 60, so both are ended.
                if (combinedCost < spendable) return;

                foreach (var (computerId, active) in othersConcurrent)
                {
                    active.Session.TimeRemainingSeconds = 0;
                    // Each session is finalized only if this call removes it, and each gets its
                    // own force-ended event.
                    if (_activeSessions.TryRemove(computerId, out _))
                    {
                        active.Timer?.Dispose();
                        FinalizeSession(active);
                        SessionForceEnded?.Invoke(computerId, "combined session cost across devices exceeded balance/max debt");
                    }
                }
            }
            catch (Exception ex)
            {
                Diag($"[WARN] CheckCombinedMemberBalance member={memberId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Called when an offer session has just expired. Starts a Member session for the same
        /// member on the same computer when their funds (cash + bonus + time balance) cover at
        /// least one second at the discounted rate; otherwise the session simply expires.
        /// </summary>
        private void TryAutoSwitchOfferToMember(int computerId, ActiveSession prev)
        {
            // Any failure falls through to a plain expiry, so the computer is never left without
            // one of the two events.
            try
            {
                int? memberId = prev.Session.MemberId;
                if (!memberId.HasValue) { SessionExpired?.Invoke(computerId); return; }

                var member = _db.GetMemberById(memberId.Value);
                if (member == null) { SessionExpired?.Invoke(computerId); return; }

                decimal bonusBal = _db.GetSessionApplicableBonusBalance(member.Id);
                decimal currentFunds = member.Balance + bonusBal + member.TimeBalance;
                // No positive funds means there is nothing to switch to.
                if (currentFunds <= 0) { SessionExpired?.Invoke(computerId); return; }

                decimal baseRate = prev.Profile?.BaseRatePerHour > 0 ? prev.Profile.BaseRatePerHour : prev.Session.RatePerHour;
                // Uses the expired offer's profile rate or stored rate, with the member discount
                // applied and floored at 1 per hour.
                decimal hourlyRate = Math.Max(1, GetDiscountedRate(member.Id, member.UserGroupId, baseRate, prev.DeviceTypeInt));
                // Example: funds 30 at 60/h gives 1800s, and truncation can give 0, which is
                // handled as expiry.
                int totalSeconds = (int)(currentFunds * 3600m / hourlyRate);
                if (totalSeconds <= 0) { SessionExpired?.Invoke(computerId); return; }

                var newSession = new Session
                {
                    ComputerId = computerId,
                    ComputerNumber = prev.Session.ComputerNumber,
                    MemberId = member.Id,
                    MemberName = member.FullName,
                    MemberUsername = member.IsGuest ? "" : member.Username,
                    Type = SessionType.Member,
                    StartTime = DateTime.Now,
                    RatePerHour = baseRate,
                    TimeRemainingSeconds = totalSeconds,
                    PlayerCount = prev.Session.PlayerCount,
                    PricingProfileId = prev.Session.PricingProfileId
                };
                newSession.Id = _db.CreateSession(newSession);
                _db.LinkSessionToUserSession(newSession.Id, member.Id);
                // The new session takes over the offer's profile and device type.
                // OfferSessionAutoSwitched is raised in place of SessionExpired.
                StartTimer(newSession, profile: prev.Profile, deviceTypeInt: prev.DeviceTypeInt);

                OfferSessionAutoSwitched?.Invoke(computerId, newSession);
            }
            catch
            {
                SessionExpired?.Invoke(computerId);
            }
        }

        private void StartTimer(Session session, DateTime? trueStartOverride = null, PricingProfile? profile = null,
            int deviceTypeInt = -1, int? initialSecondsOverride = null)
        {
            // trueStartOverride: a resumed session sets trueStart back by the time already used.
            var trueStart = trueStartOverride ?? session.StartTime;
            // Built once per start. PriorUserSessionCost is read from the database here and stays
            // fixed for the life of this entry.
            var active = new ActiveSession
            {
                Session = session,
                TrueStart = trueStart,
                InitialSeconds = initialSecondsOverride ?? session.TimeRemainingSeconds,
                Profile = profile,
                DeviceTypeInt = deviceTypeInt,
                PriorUserSessionCost = _db.GetPriorUserSessionCost(session.Id),
                CreditedAmount = session.CreditedAmount,
                BalanceExtendedSeconds = session.BalanceExtendedSeconds,
                TickCount = (int)(DateTime.Now - trueStart).TotalSeconds
            };

            // The indexer replaces any entry already stored for this computer.
            _activeSessions[session.ComputerId] = active;

            // First fires one second from now and every second after that, on thread-pool threads.
            // The computer id is the callback state.
            active.Timer = new System.Threading.Timer(Tick, session.ComputerId, 1000, 1000);

            // Triggers an immediate re-price so a cost shows before the first 60-tick cycle.
            CostRecalcDue?.Invoke(session.ComputerId);
        }

        /// <summary>
        /// Re-registers a session that is recorded in the DB but not in the in-memory map,
        /// anchored at its stored StartTime. Does nothing if the computer already has one.
        /// </summary>
        public void RestoreSession(Session session, PricingProfile? profile, int deviceTypeInt)
        {
            // Skips computers that already have a running entry, so a repeated restore does not
            // start a second timer.
            if (_activeSessions.ContainsKey(session.ComputerId)) return;
            StartTimer(session, trueStartOverride: session.StartTime, profile: profile, deviceTypeInt: deviceTypeInt);
        }

        private void Tick(object? state)
        {
            // The state object is the boxed computer id passed by StartTimer.
            int computerId = (int)state!;
            if (!_activeSessions.TryGetValue(computerId, out var active)) return;
            // Entries whose session is no longer Active do nothing, and their timers keep firing
            // until disposed.
            if (active.Session.Status != SessionStatus.Active) return;

            active.TickCount++;

            // Re-price the running session roughly once a minute.
            if (active.TickCount % 60 == 0)
                CostRecalcDue?.Invoke(computerId);

            // Every 5s check the combined cost across this member's concurrent sessions.
            if (active.Session.MemberId.HasValue && active.TickCount % 5 == 0)
            {
                int concurrentCount = GetActiveSessionCountByMemberId(active.Session.MemberId.Value);
                if (concurrentCount > 1)
                    CheckCombinedMemberBalance(active.Session.MemberId.Value);
            }

            // The combined check may have ended or replaced this computer's session.
            if (!_activeSessions.TryGetValue(computerId, out active)) return;

            if (active.Session.Type == SessionType.Postpaid)
            {
                // Count-up session: report elapsed time and check debt every 10s.
                int elapsed = (int)(DateTime.Now - active.TrueStart).TotalSeconds + active.Session.CarryOverSeconds;
                // -1 as remaining tells subscribers this is a count-up session.
                TimeUpdated?.Invoke(computerId, -1, elapsed);

                if (active.TickCount % 10 == 0 && active.Session.MemberId.HasValue)
                    CheckAndExpireIfDebtExceeded(computerId, active, elapsed);
                return;
            }

            int remaining;
            lock (active.TickLock)
            {
                // Remaining is derived from the clock each time instead of being decremented, so
                // late or skipped ticks do not drift. Example: initial 3600, top-up 300, elapsed
                // 3000 gives 900.
                int elapsed = (int)(DateTime.Now - active.TrueStart).TotalSeconds;
                remaining = active.InitialSeconds + active.BalanceExtendedSeconds - elapsed;
                active.Session.TimeRemainingSeconds = remaining;
            }

            if (remaining <= 0)
            {
                // Set to 0 so a negative value from a late tick is not left on the session before
                // finalizing.
                active.Session.TimeRemainingSeconds = 0;

                // Only the caller that removes the entry finalizes, which keeps a concurrent
                // StopSession or debt check from billing twice.
                if (_activeSessions.TryRemove(computerId, out _))
                {
                    active.Timer?.Dispose();
                    FinalizeSession(active);
                    // An expired offer session is handed over to member time when funds allow.
                    if (active.Session.Type == SessionType.Offer && active.Session.MemberId.HasValue)
                    {
                        TryAutoSwitchOfferToMember(computerId, active);
                        return;
                    }
                    SessionExpired?.Invoke(computerId);
                }
                return;
            }

            // Countdown sessions report 0 as elapsed, and subscribers use the remaining value.
            TimeUpdated?.Invoke(computerId, active.Session.TimeRemainingSeconds, 0);
        }
    }
}
