/*
 * Works out and books a member's money benefits after each payment, and stores and reads the offer
 * packages and member offers those benefits come from. ApplyCashbackAndMilestones credits
 * percentage cashback from the member's active cashback offers, then checks milestones against the
 * member's lifetime totals and assigns reward offers. ReverseCashbackForProductVoid undoes product
 * cashback using the same offers and per-offer running totals that GetActiveCashbackOffers loads.
 * The remaining methods write session discount and bonus amounts, bump package sales counts, bind
 * and read OfferPackages rows, and query MemberOffers in several filtered forms, each opening its
 * own connection.
 */
using System.Data.Common;
using System.Text.Json;
using Rennetor.Shared.Helpers;
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Core membership benefit engine. Called after every session/product payment.
    /// applyCashback: pass false when caller already applied cashback (Server, SellProduct).
    /// forProducts=true: apply product cashback only. forProducts=false: sessions only.
    /// </summary>
    public decimal ApplyCashbackAndMilestones(int memberId, decimal totalPaid,
        bool forProducts = false, bool applyCashback = true)
    {
        // Running sum returned to the caller: the cashback credited plus the AmountValue of any
        // session-applicable Discount offers granted as milestone rewards.
        decimal totalBonusEarned = 0;
        // Every step sits inside one try, so an exception anywhere stops the remaining steps but
        // keeps whatever was already written and accumulated.
        try
        {
            // ── 1. Cashback from active CashbackBonus offers ─────────────────
            if (applyCashback)
            {
                // The two flags are opposites here, so one call handles either session cashback or
                // product cashback, never both.
                var cashbackOffers = GetActiveCashbackOffers(memberId,
                    forSessions: !forProducts, forProducts: forProducts);
                foreach (var mo in cashbackOffers)
                {
                    var pkg = GetOfferPackageById(mo.OfferPackageId);
                    if (pkg == null || pkg.PercentValue <= 0) continue;
                    // Example: totalPaid 200 at PercentValue 10 gives 200 × 0.10 = 20.
                    decimal bonus = totalPaid * (pkg.PercentValue / 100m);
                    if (bonus <= 0) continue;
                    // MaxCoverAmount is a LIFETIME cap per member: enforce it against the
                    // cumulative amount already credited to this member.
                    if (pkg.MaxCoverAmount > 0)
                    {
                        // Example: MaxCoverAmount 50 with 40 already given leaves 10, so a
                        // computed bonus of 20 is cut to 10; with 50 or more already given the
                        // offer is skipped.
                        decimal remainingCap = pkg.MaxCoverAmount - mo.MemberCashbackGiven;
                        if (remainingCap <= 0) continue;
                        bonus = Math.Min(bonus, remainingCap);
                    }
                    CreateCashbackBonus(memberId, bonus, mo.Id, pkg);
                    totalBonusEarned += bonus;
                    {
                        // The setting is read inside the loop, once for each offer that pays out,
                        // and is used only to format the log text.
                        string cur = GetSetting("Currency", "IRT");
                        AddLog(new ActivityLog { MemberId=memberId, MemberUsername=GetMemberById(memberId)?.Username??"",
                            LogType=LogType.Member, Action="cashback_earned",
                            Details=$"Cashback {pkg.PercentValue}% on {MoneyFormatter.Format(totalPaid,cur)} = {MoneyFormatter.Format(bonus,cur)} from '{pkg.Name}'" });
                    }
                }
            }

            // ── 2. Milestones (TotalSpent and TotalMinutesUsed) ──────────────
            var member = GetMemberById(memberId);
            // The member is re-read after the cashback step; if the member row is missing, the
            // cashback already earned is still returned.
            if (member == null) return totalBonusEarned;

            // Skip milestone evaluation if member's group is excluded (e.g. influencers)
            using (var chkCon = Open())
            using (var chkCmd = chkCon.CreateCommand())
            {
                // With no group the LEFT JOIN yields NULL and COALESCE makes it 0, so a member
                // without a group is not excluded.
                chkCmd.CommandText = @"SELECT COALESCE(ug.ExcludeFromMilestones,0) FROM Members m
                        LEFT JOIN UserGroups ug ON ug.Id=m.UserGroupId WHERE m.Id=@mid";
                chkCmd.Parameters.AddWithValue("@mid", memberId);
                var excl = chkCmd.ExecuteScalar();
                // ExecuteScalar gives null when no member row matches; only a stored value of 1
                // excludes the member.
                if (excl != null && Convert.ToInt32(excl) == 1) return totalBonusEarned;
            }

            // This first filter checks the member's lifetime totals; the baseline-adjusted
            // progress below is what finally decides each award.
            var triggered = GetTriggeredMilestones(member.TotalSpent, member.TotalMinutesUsed)
                .Where(m => m.IsMetricReached(member.TotalSpent, member.TotalMinutesUsed)).ToList();
            foreach (var m in triggered.ToList())
            {
                // Inactive milestones can still come back from the query, so they are skipped
                // here.
                if (!m.IsActive) continue;
                var rewardPkg = GetOfferPackageById(m.RewardOfferPackageId);
                // Progress is measured from what CONTRIBUTES to this member since the milestone
                // was configured (or since its last award for repeatables) — a milestone created
                // (or edited) while the member already has spending still counts that prior
                // spending toward the NEXT reward, instead of being skipped entirely.
                var (baseSpent, baseMinutes) = GetMilestoneBaseline(memberId, m.Id);
                // Both values are clamped at 0 so a baseline above the current totals never
                // produces negative progress.
                decimal progressSpent = Math.Max(0, member.TotalSpent - baseSpent);
                long progressMinutes = Math.Max(0, member.TotalMinutesUsed - baseMinutes);

                // Repeatable milestones award once per whole threshold of progress; one-time
                // milestones award once and are then recorded.
                if (m.IsRepeatable)
                {
                    // Award all outstanding tiers (multiple if spending jumped past several thresholds)
                    long currentTier = m.Metric == MilestoneMetric.TotalSpending
                        ? (long)(progressSpent / m.ThresholdValue)
                        : progressMinutes / 60 / m.ThresholdValue;
                    // Example: progress spent 800 with ThresholdValue 300 gives tier 2; with 1
                    // award stored, newDrops is 1. For minutes, 250 minutes becomes 4 whole hours
                    // by integer division, which against a threshold of 2 gives tier 2.
                    int awarded = GetMilestoneAwardCount(memberId, m.Id);
                    // Zero or negative when nothing new is due, so the block is skipped and the
                    // stored count stays as it is.
                    int newDrops = (int)(currentTier - awarded);
                    if (newDrops > 0)
                    {
                        for (int tier = 1; tier <= newDrops; tier++)
                        {
                            // A negative result means the offer was not assigned; that drop is
                            // logged as skipped and adds nothing to the total.
                            int dropResult = AssignOfferToMember(memberId, m.RewardOfferPackageId);
                            if (dropResult >= 0 && rewardPkg != null && rewardPkg.Type == OfferType.Discount && rewardPkg.AppliesToSessions)
                                totalBonusEarned += rewardPkg.AmountValue;
                            // Tier numbers in the log continue from the stored count, so with 1
                            // already awarded the first new drop is logged as tier 2.
                            AddLog(new ActivityLog { MemberId=memberId, MemberUsername=GetMemberById(memberId)?.Username??"",
                                LogType=LogType.Member,
                                Action=dropResult >= 0 ? "milestone_reward" : "milestone_reward_skipped",
                                Details=dropResult >= 0
                                    ? $"Milestone '{m.Name}' tier {awarded+tier} reached — '{m.RewardOfferPackageName}' granted"
                                    : $"Milestone '{m.Name}' tier {awarded+tier} reached but '{m.RewardOfferPackageName}' skipped (active offer limit)" });
                        }
                        // The count is set to the full current tier even when some drops in the
                        // loop were skipped, so those tiers are not attempted again.
                        SetMilestoneAwardCount(memberId, m.Id, (int)currentTier);
                    }
                }
                else if (!HasMilestoneBeenAwarded(memberId, m.Id))
                {
                    // One-time milestone
                    bool reached = m.Metric == MilestoneMetric.TotalSpending
                        ? progressSpent >= m.ThresholdValue
                        : progressMinutes / 60 >= m.ThresholdValue;

                    if (reached)
                    {
                        // Unlike repeatable drops, a failed assignment here leaves the milestone
                        // unrecorded, so the next call tries it again.
                        int result = AssignOfferToMember(memberId, m.RewardOfferPackageId);
                        if (result >= 0)   // >= 0 = assigned; use >= 0 since ID can be 0 in edge cases
                        {
                            if (rewardPkg != null && rewardPkg.Type == OfferType.Discount && rewardPkg.AppliesToSessions)
                                totalBonusEarned += rewardPkg.AmountValue;
                            // Recording the award is what keeps HasMilestoneBeenAwarded from
                            // letting this one-time reward fire again.
                            RecordMilestoneAwarded(memberId, m.Id);
                            AddLog(new ActivityLog { MemberId=memberId, MemberUsername=GetMemberById(memberId)?.Username??"",
                                LogType=LogType.Member, Action="milestone_reward",
                                Details=$"Milestone '{m.Name}' reached — '{m.RewardOfferPackageName}' granted" });
                        }
                        else
                        {
                            // Skipped: do NOT record as awarded so it retries next session
                            AddLog(new ActivityLog { MemberId=memberId, MemberUsername=GetMemberById(memberId)?.Username??"",
                                LogType=LogType.Member, Action="milestone_reward_skipped",
                                Details=$"Milestone '{m.Name}' reached but '{m.RewardOfferPackageName}' skipped (active offer limit) — will retry" });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only written to standard error; the caller still gets the partial total.
            Console.Error.WriteLine($"[WARN] ApplyCashbackAndMilestones error: {ex.Message}");
        }
        return totalBonusEarned;
    }

    /// <summary>
    /// Overwrites the session's stored discount instead of adding to it. The offer log entry is
    /// written only when both memberOfferId and memberId are positive, which the default 0 values
    /// prevent.
    /// </summary>
    public void RecordSessionDiscount(int sessionId, decimal discountAmount, int memberOfferId=0, int memberId=0)
    {
        using var con=Open(); using var c=con.CreateCommand();
        c.CommandText="UPDATE Sessions SET DiscountAmountApplied=@d WHERE Id=@id";
        c.Parameters.AddWithValue("@d",discountAmount); c.Parameters.AddWithValue("@id",sessionId);
        c.ExecuteNonQuery();
        if (memberOfferId > 0 && memberId > 0)
            AddMemberOfferLog(memberOfferId, memberId, "discount_applied", discountAmount,
                $"Session #{sessionId}");
    }

    /// <summary>
    /// Overwrites the bonus amount stored on the session; calling it twice keeps only the second
    /// value.
    /// </summary>
    public void RecordSessionBonusUsed(int sessionId, decimal bonusUsed)
    {
        using var con=Open(); using var c=con.CreateCommand();
        c.CommandText="UPDATE Sessions SET BonusAmountUsed=@b WHERE Id=@id";
        c.Parameters.AddWithValue("@b",bonusUsed); c.Parameters.AddWithValue("@id",sessionId);
        c.ExecuteNonQuery();
    }

    // ── OfferPackage sold count ───────────────────────────────────────────────

    public void IncrementOfferSoldCount(int offerPackageId)
    {
        using var con=Open(); using var c=con.CreateCommand();
        // The increment happens inside the UPDATE rather than as a read then a write from C#; an
        // unknown id changes no rows.
        c.CommandText="UPDATE OfferPackages SET SoldCount=SoldCount+1 WHERE Id=@id";
        c.Parameters.AddWithValue("@id",offerPackageId); c.ExecuteNonQuery();
    }

    // ── OfferPackage ──────────────────────────────────────────────────────────

    private static void BindOfferPackageParams(SqliteCommand cmd, OfferPackage pkg)
    {
        // Binds every named parameter an OfferPackages insert or update can use; the statement
        // text decides which of them are actually referenced.
        cmd.Parameters.AddWithValue("@n",    pkg.Name);
        cmd.Parameters.AddWithValue("@d",    pkg.Description);
        cmd.Parameters.AddWithValue("@type", (int)pkg.Type);
        cmd.Parameters.AddWithValue("@amt",  pkg.AmountValue);
        // The percentage is stored as a double, and ReadOfferPackage converts it back with a
        // double-to-decimal cast.
        cmd.Parameters.AddWithValue("@pct",  (double)pkg.PercentValue);
        cmd.Parameters.AddWithValue("@appS", pkg.AppliesToSessions        ? 1 : 0);
        cmd.Parameters.AddWithValue("@appP", pkg.AppliesToProducts        ? 1 : 0);
        cmd.Parameters.AddWithValue("@stack",pkg.IsStackable              ? 1 : 0);
        cmd.Parameters.AddWithValue("@pri",  pkg.Priority);
        cmd.Parameters.AddWithValue("@maxSold", pkg.MaxSoldCount);
        cmd.Parameters.AddWithValue("@maxDays", pkg.MaxDays);
        cmd.Parameters.AddWithValue("@dynStart",pkg.AllowDynamicStartDate   ? 1 : 0);
        cmd.Parameters.AddWithValue("@dynEnd",  pkg.AllowDynamicEndDate     ? 1 : 0);
        // Missing availability dates are bound as database NULL rather than as empty strings.
        cmd.Parameters.AddWithValue("@af",   (object?)pkg.AvailableFrom      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@at",   (object?)pkg.AvailableTo        ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dtr",  pkg.DeviceTypeRestriction);
        cmd.Parameters.AddWithValue("@bday", pkg.IsBirthdayOffer             ? 1 : 0);
        cmd.Parameters.AddWithValue("@recur",(int)pkg.RecurringInterval);
        cmd.Parameters.AddWithValue("@pl",   pkg.AllowPayLater               ? 1 : 0);
        cmd.Parameters.AddWithValue("@price",pkg.Price);
        cmd.Parameters.AddWithValue("@maxCover",pkg.MaxCoverAmount);
        cmd.Parameters.AddWithValue("@active",pkg.IsActive                   ? 1 : 0);
        // The creation stamp is always the current local time in round-trip "o" format, whatever
        // CreatedAt the package holds.
        cmd.Parameters.AddWithValue("@created",DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@cbS", pkg.CashbackBonusAppliesToSessions ? 1 : 0);
        cmd.Parameters.AddWithValue("@cbP", pkg.CashbackBonusAppliesToProducts ? 1 : 0);
    }

    /// <summary>
    /// Reads columns by position 0 to 26, so the SELECT that opened the reader must list the
    /// OfferPackages columns in exactly this order.
    /// </summary>
    private static OfferPackage ReadOfferPackage(SqliteDataReader r) => new()
    {
        Id=r.GetInt32(0), Name=r.GetString(1),
        Description=r.IsDBNull(2)?"":r.GetString(2), Type=(OfferType)r.GetInt32(3),
        AmountValue=r.GetDecimal(4),   PercentValue=r.IsDBNull(5)?0m:(decimal)r.GetDouble(5),
        AppliesToSessions=r.GetInt32(6)==1, AppliesToProducts=r.GetInt32(7)==1,
        IsStackable=r.GetInt32(8)==1,   Priority=r.GetInt32(9),
        MaxSoldCount=r.GetInt32(10), SoldCount=r.GetInt32(11), MaxDays=r.GetInt32(12),
        AllowDynamicStartDate=r.GetInt32(13)==1, AllowDynamicEndDate=r.GetInt32(14)==1,
        AvailableFrom=r.IsDBNull(15)?null:r.GetString(15),
        AvailableTo=r.IsDBNull(16)?null:r.GetString(16),
        DeviceTypeRestriction=r.IsDBNull(17)?"":r.GetString(17),
        IsBirthdayOffer=r.GetInt32(18)==1,
        RecurringInterval=(RecurringInterval)r.GetInt32(19),
        AllowPayLater=r.GetInt32(20)==1,
        Price=r.GetDecimal(21), MaxCoverAmount=r.IsDBNull(22)?0m:r.GetDecimal(22),
        IsActive=r.GetInt32(23)==1, CreatedAt=r.IsDBNull(24)?"":r.GetString(24),
        CashbackBonusAppliesToSessions=r.IsDBNull(25)||r.GetInt32(25)==1,
        CashbackBonusAppliesToProducts=!r.IsDBNull(26)&&r.GetInt32(26)==1,
    };

    // ── MemberOffer ───────────────────────────────────────────────────────────

    public List<MemberOffer> GetMemberOffers(int memberId, int limit = 0, bool hideConsumed = false)
    {
        // Returns an empty list when the member has no offers.
        var list = new List<MemberOffer>();
        using var con=Open(); using var c=con.CreateCommand();
        // hideConsumed only takes effect together with a positive limit; the unlimited query never
        // filters on Status.
        if (limit > 0)
        {
            // The limited form returns the newest offers first and, when @hide is 1, drops rows
            // whose Status is 1.
            c.CommandText=@"SELECT Id,MemberId,OfferPackageId,OfferPackageName,
                    OfferType,BonusRemaining,StartDate,EndDate,
                    Status,AssignedAt,ConsumedAt,PaymentMethodId,
                    AssignedByEmployeeId,VoidedByEmployeeId,VoidedAt,SourceCashbackMemberOfferId,NextRenewalAt,
                    IsPaid,PaidBy,PaidAt,VoidedBy,AssignedPrice,CoverRemaining
                    FROM MemberOffers WHERE MemberId=@mid AND (@hide=0 OR Status<>1)
                    ORDER BY AssignedAt DESC LIMIT @lim";
            c.Parameters.AddWithValue("@hide",hideConsumed?1:0);
            c.Parameters.AddWithValue("@lim",limit);
        }
        else
        {
            // The unlimited form groups rows by Status value and lists the oldest first within
            // each group.
            c.CommandText=@"SELECT Id,MemberId,OfferPackageId,OfferPackageName,
                    OfferType,BonusRemaining,StartDate,EndDate,
                    Status,AssignedAt,ConsumedAt,PaymentMethodId,
                    AssignedByEmployeeId,VoidedByEmployeeId,VoidedAt,SourceCashbackMemberOfferId,NextRenewalAt,
                    IsPaid,PaidBy,PaidAt,VoidedBy,AssignedPrice,CoverRemaining
                    FROM MemberOffers WHERE MemberId=@mid
                    ORDER BY Status ASC, AssignedAt ASC";
        }
        // Bound after the branch because both query texts use @mid.
        c.Parameters.AddWithValue("@mid",memberId);
        // The column order here must match what ReadMemberOffer reads in its default form.
        using var r=c.ExecuteReader(); while(r.Read()) list.Add(ReadMemberOffer(r));
        return list;
    }

    public MemberOffer? GetMemberOfferById(int id)
    {
        using var con=Open(); using var c=con.CreateCommand();
        // Gives null when no row has this id.
        c.CommandText=@"SELECT Id,MemberId,OfferPackageId,OfferPackageName,
                OfferType,BonusRemaining,StartDate,EndDate,
                Status,AssignedAt,ConsumedAt,PaymentMethodId,
                AssignedByEmployeeId,VoidedByEmployeeId,VoidedAt,SourceCashbackMemberOfferId,NextRenewalAt,
                IsPaid,PaidBy,PaidAt,VoidedBy,AssignedPrice,CoverRemaining
                FROM MemberOffers WHERE Id=@id";
        c.Parameters.AddWithValue("@id",id);
        using var r=c.ExecuteReader(); return r.Read()?ReadMemberOffer(r):null;
    }

    /// <summary>
    /// Only Status 0 rows, oldest first, each carrying its package's applies-to flags and values.
    /// </summary>
    public List<MemberOffer> GetActiveMemberOffers(int memberId)
    {
        var list = new List<MemberOffer>();
        using var con=Open(); using var c=con.CreateCommand();
        // JOIN OfferPackages so we can populate the AppliesToSessions/Products fields.
        c.CommandText=@"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining,
                op.AppliesToSessions,op.AppliesToProducts,op.PercentValue,op.AmountValue
                FROM MemberOffers mo
                LEFT JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0
                ORDER BY mo.AssignedAt ASC";
        c.Parameters.AddWithValue("@mid",memberId);
        // hasPkgCols tells the reader to take the four extra OfferPackages columns after
        // CoverRemaining. The LEFT JOIN keeps offers whose package no longer exists.
        using var r=c.ExecuteReader(); while(r.Read()) list.Add(ReadMemberOffer(r, hasPkgCols:true));
        return list;
    }

    /// <summary>
    /// Picks the single active Discount offer (OfferType 1) with the lowest Priority number that is
    /// still valid, or null when none qualifies.
    /// </summary>
    public MemberOffer? GetHighestPriorityDiscountOffer(int memberId, bool forSessions,
        int deviceTypeInt = -1)
    {
        using var con=Open(); using var c=con.CreateCommand();
        // forSessions false drops the session filter; a deviceTypeInt below 0 or an empty
        // restriction skips the device check; a NULL EndDate never expires.
        c.CommandText=@"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining
                FROM MemberOffers mo
                JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=1
                  AND (@forS=0 OR op.AppliesToSessions=1)
                  AND (op.DeviceTypeRestriction='' OR @dt<0 OR (','||op.DeviceTypeRestriction||',') LIKE @dtPattern)
                  AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                ORDER BY op.Priority ASC LIMIT 1";
        c.Parameters.AddWithValue("@mid",memberId);
        c.Parameters.AddWithValue("@forS",forSessions?1:0);
        c.Parameters.AddWithValue("@dt",deviceTypeInt);
        // Wrapping both sides in commas matches whole list items only: device 2 matches ",1,2,3,"
        // through "%,2,%" but not ",12,".
        c.Parameters.AddWithValue("@dtPattern",$"%,{deviceTypeInt},%");
        // EndDate is compared as text with this "o"-formatted current time, which orders correctly
        // only when the stored dates use the same format.
        c.Parameters.AddWithValue("@now",DateTime.Now.ToString("o"));
        using var r=c.ExecuteReader(); return r.Read()?ReadMemberOffer(r):null;
    }

    public void ReverseCashbackForProductVoid(int memberId, decimal cashPortion)
    {
        // Zero or negative cash portions reverse nothing and leave the balance untouched.
        if (cashPortion <= 0) return;
        // Reverse = subtract the same cashback that was added.
        var offers = GetActiveCashbackOffers(memberId, forSessions: false, forProducts: true);
        decimal total=0;
        string cur=GetSetting("Currency","IRT");
        string uname=GetMemberById(memberId)?.Username??"";
        foreach (var mo in offers)
        {
            var pkg=GetOfferPackageById(mo.OfferPackageId);
            if (pkg==null||pkg.PercentValue<=0) continue;
            // With a lifetime cap, no more is taken back than the member was credited from this
            // offer, and MemberCashbackGiven is lowered by the amount reversed.
            decimal reverseAmt=cashPortion*(pkg.PercentValue/100m);
            // Example: cashPortion 100 at 10% gives 10, but with a cap set and only 6 given so
            // far, 6 is reversed. Without a cap the full percentage is reversed.
            if (pkg.MaxCoverAmount>0) reverseAmt=Math.Min(reverseAmt, mo.MemberCashbackGiven);
            if (reverseAmt<=0) continue;
            total+=reverseAmt;
            using (var gCon=Open())
            using (var gCmd=gCon.CreateCommand())
            {
                // MAX(0, …) keeps the stored total from going below zero, and COALESCE treats a
                // NULL total as 0.
                gCmd.CommandText="UPDATE MemberOffers SET MemberCashbackGiven=MAX(0,COALESCE(MemberCashbackGiven,0)-@amt) WHERE Id=@id";
                gCmd.Parameters.AddWithValue("@amt",reverseAmt);
                gCmd.Parameters.AddWithValue("@id",mo.Id);
                gCmd.ExecuteNonQuery();
            }
            AddLog(new ActivityLog { MemberId=memberId, MemberUsername=uname,
                LogType=LogType.Member, Action="cashback_reversed",
                Details=$"Cashback {pkg.PercentValue}% on {MoneyFormatter.Format(cashPortion,cur)} = {MoneyFormatter.Format(reverseAmt,cur)} reversed (product voided) from '{pkg.Name}'" });
        }
        // The balance is reduced once for the sum of all offers instead of once per offer.
        if (total>0) DeductMemberBonusBalance(memberId,total);
    }

    // ── Cashback bonus helpers ────────────────────────────────────────────────

    /// <summary>Returns active CashbackBonus MemberOffers for a member, filtered by product/session.</summary>
    public List<MemberOffer> GetActiveCashbackOffers(int memberId,
        bool forSessions = false, bool forProducts = false)
    {
        var list = new List<MemberOffer>();
        using var con=Open(); using var c=con.CreateCommand();
        // Return MemberOffer (status=Active) joined to OfferPackages to filter by appliesTo
        c.CommandText=@"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining,
                COALESCE(mo.MemberCashbackGiven,0)
                FROM MemberOffers mo
                JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=2
                  AND (@forS=0 OR op.AppliesToSessions=1)
                  AND (@forP=0 OR op.AppliesToProducts=1)
                  AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                ORDER BY mo.AssignedAt ASC";
        c.Parameters.AddWithValue("@mid",memberId);
        c.Parameters.AddWithValue("@forS",forSessions?1:0);
        c.Parameters.AddWithValue("@forP",forProducts?1:0);
        c.Parameters.AddWithValue("@now",DateTime.Now.ToString("o"));
        using var r=c.ExecuteReader(); while(r.Read()) {
            var mo=ReadMemberOffer(r);
            // Column 23 is the extra COALESCE column, which the default ReadMemberOffer form does
            // not read, so it is filled in here for the cap and reversal logic.
            mo.MemberCashbackGiven=r.IsDBNull(23)?0m:r.GetDecimal(23);
            list.Add(mo);
        }
        return list;
    }
}
