using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ══ Active Bonus Offers ══

    public List<MemberOffer> GetActiveBonusOffers(int memberId, int deviceTypeInt = -1)
    {
        // Results are ordered oldest assignment first. This is the same order ConsumeBonusCredit
        // draws from.
        var list = new List<MemberOffer>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Offers with no package row still match through the LEFT JOIN, and they fall back to
        // sessions-allowed (1).
        cmd.CommandText = @"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining
                FROM MemberOffers mo
                LEFT JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=0 AND mo.BonusRemaining>0
                  AND (COALESCE(op.DeviceTypeRestriction,'')='' OR @dt<0 OR (','||op.DeviceTypeRestriction||',') LIKE @dtPattern)
                  AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                  AND COALESCE(mo.BonusAppliesToSessions, op.AppliesToSessions, 1)=1
                ORDER BY mo.AssignedAt ASC";
        cmd.Parameters.AddWithValue("@mid", memberId);
        cmd.Parameters.AddWithValue("@dt",  deviceTypeInt);
        // Commas wrap both the restriction list and the device type so that only whole entries
        // match. With a restriction of "2,11", the text ",2,11," does not match "%,1,%" but does
        // match "%,11,%".
        cmd.Parameters.AddWithValue("@dtPattern", $"%,{deviceTypeInt},%");
        // Expiry is compared as text, so @now must sort in the same way as the stored EndDate
        // strings.
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadMemberOffer(r, false));
        return list;
    }

    // ══ Assign Offer to Member ══

    /// <summary>
    /// Returns new MemberOffer.Id on success, -1 on error, -2 if cap exceeded.
    /// </summary>
    public int AssignOfferToMember(int memberId, int offerPackageId, int paymentMethodId = -1, int? employeeId = null)
    {
        // Load package
        OfferPackage? pkg = null;
        using (var c = Open())
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT Id,Name,Description,Type,AmountValue,PercentValue,
                    AppliesToSessions,AppliesToProducts,IsStackable,Priority,
                    MaxSoldCount,SoldCount,MaxDays,AllowDynamicStartDate,AllowDynamicEndDate,
                    AvailableFrom,AvailableTo,DeviceTypeRestriction,IsBirthdayOffer,
                    RecurringInterval,AllowPayLater,Price,MaxCoverAmount,IsActive,CreatedAt,
                    COALESCE(CashbackBonusAppliesToSessions,1),COALESCE(CashbackBonusAppliesToProducts,0)
                    FROM OfferPackages WHERE Id=@id AND IsActive=1";
            cmd.Parameters.AddWithValue("@id", offerPackageId);
            using var r = cmd.ExecuteReader();
            // Inactive or missing packages return -1 before any cap check or insert.
            if (!r.Read()) return -1;
            pkg = ReadOfferPackage(r);
        }

        // Check cap
        using (var c = Open())
        {
            using var cmd = c.CreateCommand();
            // A member without a group gets a cap of 1. Only Active(0) rows count toward the cap.
            cmd.CommandText = @"SELECT COALESCE(ug.MaxActiveOffers,1),
                    (SELECT COUNT(*) FROM MemberOffers WHERE MemberId=@mid AND Status=0)
                    FROM Members m LEFT JOIN UserGroups ug ON ug.Id=m.UserGroupId
                    WHERE m.Id=@mid";
            cmd.Parameters.AddWithValue("@mid", memberId);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                int cap   = r.GetInt32(0); // -1 = unlimited
                int count = r.GetInt32(1);
                // A cap of -1 means unlimited. If the member row is missing nothing is read, so
                // the cap is not enforced.
                if (cap != -1 && count >= cap) return -2;
            }
        }

        DateTime now = DateTime.Now;
        // With a dynamic start date, StartDate stays NULL and no end date is derived from MaxDays.
        string? startDate = pkg.AllowDynamicStartDate ? null : now.ToString("o");
        string? endDate = null;
        // MaxDays takes precedence over AvailableTo. Either one only applies when the end date is
        // not dynamic.
        if (!pkg.AllowDynamicEndDate && pkg.MaxDays > 0 && startDate != null)
            endDate = DateTime.Now.AddDays(pkg.MaxDays).ToString("o");
        else if (!pkg.AllowDynamicEndDate && pkg.AvailableTo != null)
            endDate = pkg.AvailableTo;

        // NextRenewalAt based on recurring interval
        string? nextRenewalAt = pkg.RecurringInterval switch
        {
            RecurringInterval.Weekly  => DateTime.Now.AddDays(7).ToString("o"),
            RecurringInterval.Monthly => DateTime.Now.AddMonths(1).ToString("o"),
            _ => (string?)null
        };

        using var conn = Open();
        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = @"INSERT INTO MemberOffers
                (MemberId,OfferPackageId,OfferPackageName,OfferType,BonusRemaining,
                 StartDate,EndDate,Status,AssignedAt,PaymentMethodId,AssignedByEmployeeId,NextRenewalAt,
                 IsPaid,AssignedPrice,CoverRemaining)
                VALUES(@mid,@pkgId,@name,@type,@bonus,
                       @start,@end,0,@now,@pm,@empId,@nextRenewal,
                       @isPaid,@assignedPrice,@coverRemaining);
                SELECT last_insert_rowid();";
        cmd2.Parameters.AddWithValue("@mid",   memberId);
        cmd2.Parameters.AddWithValue("@pkgId", offerPackageId);
        cmd2.Parameters.AddWithValue("@name",  pkg.Name);
        cmd2.Parameters.AddWithValue("@type",  (int)pkg.Type);
        // Only BonusCharge offers carry a bonus ledger. Other types start at 0.
        cmd2.Parameters.AddWithValue("@bonus", pkg.Type == OfferType.BonusCharge ? pkg.AmountValue : 0m);
        cmd2.Parameters.AddWithValue("@start", (object?)startDate ?? DBNull.Value);
        cmd2.Parameters.AddWithValue("@end",   (object?)endDate   ?? DBNull.Value);
        cmd2.Parameters.AddWithValue("@now",   now.ToString("o"));
        cmd2.Parameters.AddWithValue("@pm",    paymentMethodId);
        cmd2.Parameters.AddWithValue("@empId", employeeId.HasValue ? (object)employeeId.Value : DBNull.Value);
        cmd2.Parameters.AddWithValue("@nextRenewal", (object?)nextRenewalAt ?? DBNull.Value);
        // -1 is free (nothing owed), 0 pay later (owes the price), a method id paid now.
        bool isFree = paymentMethodId < 0;
        cmd2.Parameters.AddWithValue("@isPaid", paymentMethodId != 0 ? 1 : 0);
        cmd2.Parameters.AddWithValue("@assignedPrice", isFree ? "0" : pkg.Price.ToString());
        // A cover budget is stored only for Discount packages with a positive MaxCoverAmount.
        // NULL means the discount has no cap.
        decimal? cover = (pkg.Type == OfferType.Discount && pkg.MaxCoverAmount > 0) ? pkg.MaxCoverAmount : null;
        cmd2.Parameters.AddWithValue("@coverRemaining", (object?)cover ?? DBNull.Value);

        // The batch ends with last_insert_rowid(), which is read on the same connection that did
        // the insert.
        int newId = Convert.ToInt32(cmd2.ExecuteScalar());
        // SoldCount is bumped only after the insert succeeds, since a failed insert throws first.
        IncrementOfferSoldCount(offerPackageId);

        // BonusCharge → also add to member's running BonusBalance
        if (pkg.Type == OfferType.BonusCharge)
            AddMemberBonusBalance(memberId, pkg.AmountValue);

        return newId;
    }

    // ══ Recurring offer renewal queries ══

    /// <summary>Returns active member offers whose package has a recurring interval and whose NextRenewalAt <= now.</summary>
    public List<MemberOffer> GetOffersDueForRenewal()
    {
        var list = new List<MemberOffer>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The inner JOIN drops offers whose package is gone. Inactive or non-recurring packages
        // are also excluded.
        cmd.CommandText = @"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining
                FROM MemberOffers mo
                JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.Status=0 AND mo.NextRenewalAt IS NOT NULL AND mo.NextRenewalAt<=@now
                  AND op.RecurringInterval<>0 AND op.IsActive=1";
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadMemberOffer(r, false));
        return list;
    }

    /// <summary>Called by the renewer after it calls AssignOfferToMember to clear the old NextRenewalAt.</summary>
    public void ClearMemberOfferRenewal(int memberOfferId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Clearing NextRenewalAt stops the same row from being returned again by
        // GetOffersDueForRenewal.
        cmd.CommandText = "UPDATE MemberOffers SET NextRenewalAt=NULL WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", memberOfferId);
        cmd.ExecuteNonQuery();
    }

    // ══ Unassign all offers for a package (expiry) ══

    /// <summary>
    /// Called when a package expires or is deactivated — marks all Active(0) and Used(4)
    /// member offers for that package as Void(3).
    /// </summary>
    public void UnassignOfferFromAllMembers(int packageId, int? employeeId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Both Active(0) and Used(4) rows are voided. Rows already consumed or voided keep their
        // status and stamps.
        cmd.CommandText = @"UPDATE MemberOffers SET
                Status=3, VoidedByEmployeeId=@emp, VoidedAt=@now
                WHERE OfferPackageId=@pid AND Status IN (0,4)";
        cmd.Parameters.AddWithValue("@emp", employeeId.HasValue ? (object)employeeId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@pid", packageId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Void an active or pay-pending offer assigned to a member (void button in Assigned Offers tab).</summary>
    public void VoidMemberOffer(int memberOfferId, int employeeId, string voidedByName = "")
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The status guard makes a second void of the same row a no-op, so its original void
        // stamps survive.
        cmd.CommandText = @"UPDATE MemberOffers SET
                Status=3, VoidedByEmployeeId=@emp, VoidedAt=@now, VoidedBy=@vb
                WHERE Id=@id AND Status IN (0,4)";
        cmd.Parameters.AddWithValue("@emp", employeeId);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@vb",  voidedByName);
        cmd.Parameters.AddWithValue("@id",  memberOfferId);
        cmd.ExecuteNonQuery();
    }



    /// <summary>Transfer a member offer to a different member (moves MemberId owner).</summary>
    public bool TransferMemberOffer(int memberOfferId, int toMemberId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Only Active(0) offers move. The method returns false when the id is unknown or the offer
        // is not active.
        cmd.CommandText = "UPDATE MemberOffers SET MemberId=@to WHERE Id=@id AND Status=0";
        cmd.Parameters.AddWithValue("@to", toMemberId);
        cmd.Parameters.AddWithValue("@id", memberOfferId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>Returns (cap, activeCount) for the edital dialog warning.
    /// cap=-1 means unlimited. Offers that are void are NOT counted.</summary>
    public (int cap, int active) GetActiveOfferCap(int memberId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(ug.MaxActiveOffers,1),
                (SELECT COUNT(*) FROM MemberOffers WHERE MemberId=@mid AND Status=0)
                FROM Members m LEFT JOIN UserGroups ug ON ug.Id=m.UserGroupId
                WHERE m.Id=@mid";
        cmd.Parameters.AddWithValue("@mid", memberId);
        using var r = cmd.ExecuteReader();
        // If no member row matches, the defaults (1, 0) are used. They agree with the no-group cap
        // in AssignOfferToMember.
        if (r.Read()) return (r.GetInt32(0), r.GetInt32(1));
        return (1, 0);
    }

    /// <summary>Override the date/time a payment was received (accounting correction). No-op on void rows.</summary>
    public bool UpdateOfferPaidAt(int offerId, DateTime newDate)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // This only changes rows already paid and not void. It returns false when no row
        // qualified.
        cmd.CommandText = "UPDATE MemberOffers SET PaidAt=@d WHERE Id=@id AND IsPaid=1 AND Status<>3";
        cmd.Parameters.AddWithValue("@d",  newDate.ToString("o"));
        cmd.Parameters.AddWithValue("@id", offerId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>Mark an offer as paid (called after cashier settles a PayLater cost item).
    /// BalanceDeducted = running-balance portion already taken during the live session.</summary>
    public void MarkOfferPaid(int offerId, int paymentMethodId, string paidBy, decimal balanceDeducted = 0m)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // There is no status guard, so a voided offer can still be marked paid.
        cmd.CommandText = "UPDATE MemberOffers SET IsPaid=1, PaymentMethodId=@pm, PaidBy=@pb, PaidAt=@now, BalanceDeducted=@bd WHERE Id=@id";
        cmd.Parameters.AddWithValue("@pm", paymentMethodId);
        cmd.Parameters.AddWithValue("@pb", paidBy);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@bd", balanceDeducted);
        cmd.Parameters.AddWithValue("@id", offerId);
        cmd.ExecuteNonQuery();
    }

    public void DeductBonus(int memberOfferId, decimal amount)
    {
        // Get memberId first for the offer log entry
        int memberId = 0;
        using (var conn0 = Open())
        {
            using var cmd0 = conn0.CreateCommand();
            cmd0.CommandText = "SELECT MemberId FROM MemberOffers WHERE Id=@id";
            cmd0.Parameters.AddWithValue("@id", memberOfferId);
            var r0 = cmd0.ExecuteScalar();
            if (r0 != null && r0 != DBNull.Value) memberId = Convert.ToInt32(r0);
        }

        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // SQLite evaluates every SET expression against the row as it was before the update. The
        // Status and ConsumedAt tests therefore see the old BonusRemaining. With 5 remaining and
        // @amt 7, the row becomes 0, Status 1 and ConsumedAt is stamped.
        cmd.CommandText = @"UPDATE MemberOffers SET
                BonusRemaining = MAX(0, BonusRemaining - @amt),
                Status = CASE WHEN BonusRemaining - @amt <= 0 THEN 1 ELSE Status END,
                ConsumedAt = CASE WHEN BonusRemaining - @amt <= 0 AND ConsumedAt IS NULL THEN @now ELSE ConsumedAt END
                WHERE Id=@id";
        cmd.Parameters.AddWithValue("@amt", amount);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id",  memberOfferId);
        cmd.ExecuteNonQuery();

        // Record the deduction in the member offer log
        if (memberId > 0) AddMemberOfferLog(memberOfferId, memberId, "bonus_deducted", amount, "");
    }


    /// <summary>Consume from the DiscountCover budget and mark as Used when budget hits zero.</summary>
    public void ConsumeDiscountCover(int memberOfferId, decimal amount)
    {
        // Non-positive amounts or ids return before any query or log write.
        if (amount <= 0 || memberOfferId <= 0) return;

        // Get memberId for the offer log entry
        int memberId = 0;
        using (var conn0 = Open())
        {
            using var cmd0 = conn0.CreateCommand();
            cmd0.CommandText = "SELECT MemberId FROM MemberOffers WHERE Id=@id";
            cmd0.Parameters.AddWithValue("@id", memberOfferId);
            var r0 = cmd0.ExecuteScalar();
            if (r0 != null && r0 != DBNull.Value) memberId = Convert.ToInt32(r0);
        }

        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // SET expressions read the pre-update CoverRemaining, so a cover of 3 hit by 5 clamps to 0
        // and marks the row Used(1) in one statement.
        cmd.CommandText = @"UPDATE MemberOffers SET
                CoverRemaining = MAX(0, CoverRemaining - @amt),
                Status = CASE WHEN CoverRemaining - @amt <= 0 THEN 1 ELSE Status END,
                ConsumedAt = CASE WHEN CoverRemaining - @amt <= 0 AND ConsumedAt IS NULL THEN @now ELSE ConsumedAt END
                WHERE Id=@id AND CoverRemaining IS NOT NULL";
        cmd.Parameters.AddWithValue("@amt", amount);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id",  memberOfferId);
        cmd.ExecuteNonQuery();

        // Record the consumption in the member offer log
        if (memberId > 0) AddMemberOfferLog(memberOfferId, memberId, "cover_consumed", amount, "");
    }

    /// <summary>Returns the member's best active DiscountCover non-session (product) offer, or null.</summary>
    public MemberOffer? GetProductDiscountOffer(int memberId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Extra package columns follow the offer columns, and ReadMemberOffer is told so with
        // true.
        cmd.CommandText = @"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining,
                op.AppliesToSessions,op.AppliesToProducts,op.PercentValue,op.AmountValue
                FROM MemberOffers mo
                JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=1
                  AND op.AppliesToProducts=1 AND op.PercentValue>0
                  AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                ORDER BY mo.AssignedAt ASC LIMIT 1";
        cmd.Parameters.AddWithValue("@mid", memberId);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadMemberOffer(r, true) : null;
    }

    /// <summary>Returns the member's UserGroup.ProductDiscountPercent (flat product discount set on the group card).</summary>
    public int GetMemberProductDiscountPercent(int memberId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(ug.ProductDiscountPercent,0)
                FROM Members m LEFT JOIN UserGroups ug ON ug.Id=m.UserGroupId
                WHERE m.Id=@mid";
        cmd.Parameters.AddWithValue("@mid", memberId);
        var val = cmd.ExecuteScalar();
        return val != null && val != DBNull.Value ? Convert.ToInt32(val) : 0;
    }

    /// <summary>
    /// Computes the product discount for a total purchase price, using the best of:
    ///   a) member's DiscountCover (AppliesToProducts=1) offer PercentValue
    ///   b) member's UserGroup.ProductDiscountPercent
    /// Stacking: best of the two applies.
    /// DiscountCover cap (CoverRemaining) is consumed through ConsumeDiscountCover.
    /// Returns (discountAmount, consumed member offer id or null).
    /// </summary>
    public (decimal discount, int? offerPackageId) ComputeProductDiscount(int memberId, decimal totalPrice)
    {
        // Zero or negative totals never touch the cover budget.
        if (totalPrice <= 0) return (0m, null);

        var offer = GetProductDiscountOffer(memberId);
        int groupPct = GetMemberProductDiscountPercent(memberId);

        decimal offerPct = offer?.PercentValue ?? 0m;
        decimal effectivePct = Math.Max(offerPct, groupPct);
        // Zero is returned when neither source gives a positive percent, so no cover is consumed.
        if (effectivePct <= 0) return (0m, null);

        // Rounding is to 4 places, matching the balance columns. For example, 37.50 at 15% gives
        // 5.625.
        decimal rawDiscount = Math.Round(totalPrice * effectivePct / 100m, 4);

        // DiscountCover capping only applies when it's the chosen source
        bool useOffer = offer != null && offer.PercentValue >= groupPct;
        int? consumedId = null;
        if (useOffer)
        {
            // Cap at the remaining cover amount
            if (offer!.CoverRemaining.HasValue)
                rawDiscount = Math.Min(rawDiscount, offer.CoverRemaining.Value);

            if (rawDiscount > 0)
            {
                consumedId = offer.Id;
                ConsumeDiscountCover(offer.Id, rawDiscount);
            }
        }
        return (rawDiscount, consumedId);
    }



    /// <summary>
    /// Phase 2: consume from FixedBonus session-wallet offers (AppliesToSessions path).
    /// For Phase 3 (product sales) pass forProducts: true.
    /// </summary>
    public void ConsumeBonusCredit(int memberId, decimal amount, bool forProducts = false)
    {
        // Non-positive amounts or member ids change nothing.
        if (amount <= 0 || memberId <= 0) return;
        // The SQL gets one of these two fixed fragments and never caller text. The per-offer flag
        // overrides the package flag, and the default is 1.
        string filter = forProducts
            ? "AND COALESCE(mo.BonusAppliesToProducts, op.AppliesToProducts, 1)=1"
            : "AND COALESCE(mo.BonusAppliesToSessions, op.AppliesToSessions, 1)=1";

        var offers = new System.Collections.Generic.List<(int Id, decimal Remaining)>();
        using (var conn = Open())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $@"SELECT mo.Id, mo.BonusRemaining
                    FROM MemberOffers mo
                    LEFT JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                    WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=0 AND mo.BonusRemaining>0
                      {filter}
                      AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                    ORDER BY mo.AssignedAt ASC";
            cmd.Parameters.AddWithValue("@mid", memberId);
            // The date text format must match how EndDate is stored for the text comparison to
            // hold.
            cmd.Parameters.AddWithValue("@now", System.DateTime.Now.ToString("o"));
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read()) offers.Add((rdr.GetInt32(0), rdr.GetDecimal(1)));
        }

        // Deduct from per-offer ledgers first (oldest offer first)
        decimal remaining = amount;
        foreach (var (id, rem) in offers)
        {
            // Offers are walked oldest first, and the walk stops once the full amount has been
            // taken.
            if (remaining <= 0) break;
            // Each offer gives at most its own remainder. For example, asking for 10 from 4 takes
            // 4 and moves to the next.
            decimal take = Math.Min(remaining, rem);
            DeductBonus(id, take);
            remaining -= take;
        }

        // Keep the member's master BonusBalance pool in sync with what was consumed
        decimal overflow = amount - Math.Max(0m, remaining);
        if (overflow > 0) DeductMemberBonusBalance(memberId, overflow);
    }

    /// <summary>Mark ALL active/used member offers for a given package as consumed.
    /// Called when a FixedBonus package that applies to sessions is used on one session.</summary>
    public void MarkAllMemberOffersConsumedForPackage(int packageId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // This affects every member's Active(0) or Used(4) offer on the package, not just one
        // member's.
        cmd.CommandText = @"UPDATE MemberOffers SET Status=1, ConsumedAt=@now
                WHERE OfferPackageId=@pid AND Status IN (0,4)";
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@pid", packageId);
        cmd.ExecuteNonQuery();
    }

    public void MarkMemberOfferConsumed(int memberOfferId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Only Active(0) rows change, so an existing ConsumedAt is never overwritten.
        cmd.CommandText = "UPDATE MemberOffers SET Status=1, ConsumedAt=@now WHERE Id=@id AND Status=0";
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id",  memberOfferId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Stamps Sessions.MemberOfferId for a session that used a FixedBonus offer.</summary>
    public void LinkSessionToOffer(int sessionId, int memberOfferId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The session is overwritten with whatever offer id is given. No check is made that it
        // exists.
        cmd.CommandText = "UPDATE Sessions SET MemberOfferId=@oid WHERE Id=@sid";
        cmd.Parameters.AddWithValue("@oid", memberOfferId);
        cmd.Parameters.AddWithValue("@sid", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Adds bonus amount to Members.BonusBalance when a FixedBonus offer is assigned.</summary>
    public void AddMemberBonusBalance(int memberId, decimal amount)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The balance is rounded to 4 places and floored at 0, so a negative amount cannot push it
        // below zero.
        cmd.CommandText = "UPDATE Members SET BonusBalance=MAX(0,ROUND(BonusBalance+@amt, 4)) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@amt", amount);
        cmd.Parameters.AddWithValue("@id",  memberId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Deducts from Members.BonusBalance as bonus budget is consumed.</summary>
    public void DeductMemberBonusBalance(int memberId, decimal amount)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The balance is floored at 0. Deducting more than the balance leaves 0, not a debt.
        cmd.CommandText = "UPDATE Members SET BonusBalance=MAX(0,ROUND(BonusBalance-@amt, 4)) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@amt", amount);
        cmd.Parameters.AddWithValue("@id",  memberId);
        cmd.ExecuteNonQuery();
    }
}
