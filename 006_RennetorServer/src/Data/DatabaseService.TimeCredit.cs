/*
 * Keeps the MemberTimeCredits ledger in step with the member's TimeBalance, Balance, BonusBalance
 * and TotalSpent columns. Adding a credit inserts a row and raises TimeBalance by the same amount.
 * The two consumption methods then draw credits down oldest first, writing AmountUsed per row and
 * lowering TimeBalance only by what credit rows covered. Other methods mark a credit paid, shrink
 * it to its used part, settle all credits for a guest, or void a credit by reversing the balance
 * changes recorded on it. Every method that issues more than one write runs those writes in one
 * transaction on a connection from Open, and timestamps are stored as round-trip "o" strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // Adds time credit and increments Member.TimeBalance, returning the inserted record
    public MemberTimeCredit AddTimeCredit(int memberId, decimal amount, bool isPaid, string notes,
        string addedByName = "", int? paymentMethodId = null)
    {
        // The same timestamp string is used for AddedAt, PaidAt and the returned record, so all
        // three agree exactly.
        string now = DateTime.Now.ToString("o");
        using var c = Open();
        // The session lookup, the insert and the balance update share this transaction, so a
        // failure before Commit leaves neither the credit row nor the raised TimeBalance behind.
        using var tr = c.BeginTransaction();

        // Look up the member's current active UserSession so this credit is tagged
        // to that session.
        int? usid = null;
        using (var cmd0 = c.CreateCommand())
        {
            cmd0.Transaction = tr;
            // If several rows match, the highest Id wins. No match leaves usid null and the credit
            // is stored with a NULL UserSessionId, which ConsumeTimeCreditsForSession treats as
            // usable by any session.
            cmd0.CommandText = "SELECT Id FROM UserSessions WHERE MemberId=@m AND Status=0 ORDER BY Id DESC LIMIT 1";
            cmd0.Parameters.AddWithValue("@m", memberId);
            object? scalar = cmd0.ExecuteScalar();
            if (scalar != null && scalar != DBNull.Value)
                usid = Convert.ToInt32(scalar);
        }

        // Insert the time credit record
        using var cmd1 = c.CreateCommand();
        cmd1.Transaction = tr;
        // AmountUsed starts at zero. The trailing SELECT last_insert_rowid() returns the new Id in
        // the same command, and ExecuteScalar reads that value because the INSERT itself yields no
        // rows.
        cmd1.CommandText = @"INSERT INTO MemberTimeCredits
                (MemberId, Amount, AmountUsed, IsPaid, AddedAt, PaidAt, MarkedAsPaidBy, Notes, UserSessionId, AddedByName, PaymentMethodId)
                VALUES (@m, @a, '0', @p, @at, @paidat, @mpb, @n, @usid, @abn, @pmid);
                SELECT last_insert_rowid();";
        cmd1.Parameters.AddWithValue("@m", memberId);
        cmd1.Parameters.AddWithValue("@a", amount);
        cmd1.Parameters.AddWithValue("@p", isPaid ? 1 : 0);
        cmd1.Parameters.AddWithValue("@at", now);
        // PaidAt and MarkedAsPaidBy are filled only for a paid credit. An unpaid one gets NULL and
        // an empty string until MarkTimeCreditPaid sets them.
        cmd1.Parameters.AddWithValue("@paidat", isPaid ? (object)now : DBNull.Value);
        cmd1.Parameters.AddWithValue("@mpb", isPaid ? (object)addedByName : "");
        cmd1.Parameters.AddWithValue("@n", notes);
        cmd1.Parameters.AddWithValue("@usid", (object?)usid ?? DBNull.Value);
        cmd1.Parameters.AddWithValue("@abn", addedByName);
        cmd1.Parameters.AddWithValue("@pmid", (object?)paymentMethodId ?? DBNull.Value);
        // SQLite returns integers as Int64, hence the cast to long before narrowing to int for the
        // record.
        long newId = (long)cmd1.ExecuteScalar()!;

        // Update Member.TimeBalance
        using var cmd2 = c.CreateCommand();
        cmd2.Transaction = tr;
        // The balance rises by the full amount at insert time. The consumption methods later lower
        // it only by what they draw from credit rows.
        cmd2.CommandText = "UPDATE Members SET TimeBalance=ROUND(TimeBalance+@a, 4) WHERE Id=@id";
        cmd2.Parameters.AddWithValue("@a", amount);
        cmd2.Parameters.AddWithValue("@id", memberId);
        cmd2.ExecuteNonQuery();

        tr.Commit();

        // The returned object is built from the inputs rather than re-read, so fields not set
        // here, such as AmountUsed and PaymentMethodId, keep their defaults.
        return new MemberTimeCredit
        {
            Id = (int)newId,
            MemberId = memberId,
            Amount = amount,
            IsPaid = isPaid,
            AddedAt = DateTime.Parse(now),
            Notes = notes,
            UserSessionId = usid,
            AddedByName = addedByName
        };
    }

    // Adds to the member's TimeBalance column directly
    public void AddTimeBalance(int memberId, decimal amount)
    {
        // Zero or negative amounts are ignored. No MemberTimeCredits row is written, so hours
        // added here have no matching credit row, and the consumers below lower TimeBalance only
        // by what credit rows cover.
        if (amount <= 0) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Members SET TimeBalance=ROUND(TimeBalance+@a, 4) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }

    // Consumes up to N hours of time credits attached to this member AND added within
    // the given session time window (AddedAt between sessionStart and sessionEnd),
    // oldest first. Credits with a NULL UserSessionId are also eligible for any session.
    // Returns the hours covered by credits; that amount is also deducted from TimeBalance.
    public decimal ConsumeTimeCreditsForSession(int memberId, int? userSessionId,
        DateTime sessionStart, DateTime sessionEnd, decimal amount)
    {
        // A non-positive request returns 0 without opening a connection.
        if (amount <= 0) return 0;
        using var c = Open();
        // Reading the open credits and writing their AmountUsed happen in one transaction, so the
        // rows read and the rows updated commit as one unit.
        using var tr = c.BeginTransaction(IsolationLevel.Serializable);

        using var sel = c.CreateCommand();
        sel.Transaction = tr;
        // CAST to REAL forces a numeric comparison even if the columns hold text, since a text
        // compare would rank '9' above '10'. AddedAt is compared as ISO 8601 text, which orders by
        // time as long as all values share the same format. When @usid is NULL, every credit in
        // the window qualifies; otherwise only that session's credits and untied ones do.
        sel.CommandText = @"SELECT Id, Amount, AmountUsed FROM MemberTimeCredits
                WHERE MemberId=@mid AND IsVoided=0
                  AND CAST(Amount AS REAL) > CAST(AmountUsed AS REAL)
                  AND AddedAt >= @start AND AddedAt <= @end
                  AND (@usid IS NULL OR UserSessionId = @usid OR UserSessionId IS NULL)
                ORDER BY AddedAt ASC";
        sel.Parameters.AddWithValue("@mid", memberId);
        sel.Parameters.AddWithValue("@start", sessionStart.ToString("o"));
        sel.Parameters.AddWithValue("@end", sessionEnd.ToString("o"));
        sel.Parameters.AddWithValue("@usid", (object?)userSessionId ?? DBNull.Value);

        // All rows are buffered before any UPDATE, so the reader is closed before writes run on
        // the same connection.
        var credits = new System.Collections.Generic.List<(int id, decimal amount, decimal used)>();
        using (var r = sel.ExecuteReader())
            while (r.Read()) credits.Add((r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(2)));

        // still is the part of the request not yet covered. Example: open credits with 1.5 and 1
        // hours left and a request of 2 take 1.5, then 0.5, leaving still at 0.
        decimal still = amount;
        foreach (var (id, creditAmt, used) in credits)
        {
            // The loop stops once the request is covered; credits not reached keep their
            // AmountUsed.
            if (still <= 0) break;
            decimal avail = creditAmt - used;
            // take never exceeds the credit's remainder, so this loop never pushes AmountUsed past
            // Amount.
            decimal take = Math.Min(avail, still);
            still -= take;
            using var upd = c.CreateCommand();
            upd.Transaction = tr;
            upd.CommandText = "UPDATE MemberTimeCredits SET AmountUsed=ROUND(AmountUsed+@c, 4) WHERE Id=@id";
            upd.Parameters.AddWithValue("@c", take);
            upd.Parameters.AddWithValue("@id", id);
            upd.ExecuteNonQuery();
        }

        // notConsumed holds the hours drawn from credits: the request minus what is still
        // uncovered. With only 1.2 hours open against a request of 2, it is 1.2, and only 1.2
        // leaves TimeBalance.
        decimal notConsumed = amount - still;
        if (notConsumed > 0)
        {
            using var cmd2 = c.CreateCommand();
            cmd2.Transaction = tr;
            // MAX(0, ...) clamps the balance at zero, so a balance smaller than the consumed hours
            // ends at 0 rather than going negative.
            cmd2.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
            cmd2.Parameters.AddWithValue("@a", notConsumed);
            cmd2.Parameters.AddWithValue("@id", memberId);
            cmd2.ExecuteNonQuery();
        }

        tr.Commit();
        // The caller receives the covered hours; any part of the request above that was not
        // charged against credits here.
        return notConsumed;
    }

    // Deducts a flat amount from TimeBalance using FIFO time credit consumption.
    // Returns the amount covered by credits, which is also deducted from TimeBalance.
    public decimal DeductTimeBalance(int memberId, decimal amount)
    {
        // A non-positive request returns 0 without touching the database.
        if (amount <= 0) return 0;
        using var c = Open();
        using var tr = c.BeginTransaction(IsolationLevel.Serializable);

        // Pick up any unfulfilled time credits (FIFO, oldest first), including those
        // not tied to any session.
        using var sel = c.CreateCommand();
        sel.Transaction = tr;
        // Same as the session variant but with no time window or session filter, so every open,
        // non-voided credit of the member is eligible, oldest AddedAt first.
        sel.CommandText = @"SELECT Id, Amount, AmountUsed, IsPaid FROM MemberTimeCredits
                WHERE MemberId=@m AND IsVoided=0
                  AND CAST(Amount AS REAL) > CAST(AmountUsed AS REAL)
                ORDER BY AddedAt ASC";
        sel.Parameters.AddWithValue("@m", memberId);

        // IsPaid is read as paid only when it equals 1; any other value counts as unpaid.
        var credits = new System.Collections.Generic.List<(int id, decimal amount, decimal used, bool isPaid)>();
        using (var r = sel.ExecuteReader())
            while (r.Read()) credits.Add((r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(2), r.GetInt32(3) == 1));

        decimal still = amount;
        decimal paidDeducted = 0m;
        foreach (var (id, creditAmt, used, isPaid) in credits)
        {
            // The loop stops as soon as the request is covered, leaving newer credits untouched.
            if (still <= 0) break;
            decimal avail = creditAmt - used;
            decimal take = Math.Min(avail, still);
            still -= take;
            if (isPaid) paidDeducted += take;
            using var upd = c.CreateCommand();
            upd.Transaction = tr;
            upd.CommandText = "UPDATE MemberTimeCredits SET AmountUsed=ROUND(AmountUsed+@c, 4) WHERE Id=@id";
            upd.Parameters.AddWithValue("@c", take);
            upd.Parameters.AddWithValue("@id", id);
            upd.ExecuteNonQuery();
        }

        // Same arithmetic as the session variant. Example: a request of 3 with 2 hours open
        // returns 2 and lowers TimeBalance by 2, leaving 1 hour not covered by any credit.
        decimal notConsumed = amount - still;
        if (notConsumed > 0)
        {
            using var cmd2 = c.CreateCommand();
            cmd2.Transaction = tr;
            cmd2.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
            cmd2.Parameters.AddWithValue("@a", notConsumed);
            cmd2.Parameters.AddWithValue("@id", memberId);
            cmd2.ExecuteNonQuery();
        }

        tr.Commit();
        return notConsumed;
    }

    // Edits the payment date of a paid, non-voided time credit entry.
    // Returns true if the row was found.
    public bool UpdateTimeCreditPaidAt(int creditId, DateTime newDate)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The IsPaid=1 and IsVoided=0 filters mean an unpaid or voided credit counts as not found
        // and is left unchanged.
        cmd.CommandText = "UPDATE MemberTimeCredits SET PaidAt=@d WHERE Id=@id AND IsPaid=1 AND IsVoided=0";
        cmd.Parameters.AddWithValue("@d", newDate.ToString("o"));
        cmd.Parameters.AddWithValue("@id", creditId);
        // ExecuteNonQuery returns the affected row count, so a missing id gives false.
        return cmd.ExecuteNonQuery() > 0;
    }

    // Marks a time credit as paid with employee and payment method info.
    // balanceDeducted/bonusDeducted/timeBalanceDeducted record how this entry was
    // settled at time of marking (for accurate void reversal).
    public void MarkTimeCreditPaid(int creditId, string employeeUsername, int? paymentMethodId,
        decimal balanceDeducted = 0m, decimal bonusDeducted = 0m, decimal timeBalanceDeducted = 0m)
    {
        string now = DateTime.Now.ToString("o");
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Only rows with IsVoided=0 change; a voided or missing id updates nothing, and the method
        // gives no sign of it. The three deducted amounts are stored here so VoidTimeCredit can
        // later restore exactly these figures.
        cmd.CommandText = @"UPDATE MemberTimeCredits
                SET IsPaid=1, PaidAt=@at, MarkedAsPaidBy=@emp, PaymentMethodId=@pm,
                    BalanceDeducted=@bd, BonusDeducted=@bnd, TimeBalanceDeducted=@tbd
                WHERE Id=@id AND IsVoided=0";
        cmd.Parameters.AddWithValue("@at", now);
        cmd.Parameters.AddWithValue("@emp", employeeUsername);
        // A null payment method is stored as NULL, and VoidTimeCredit then skips its TotalSpent
        // reversal for this credit.
        cmd.Parameters.AddWithValue("@pm", paymentMethodId.HasValue ? (object)paymentMethodId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@bd", balanceDeducted);
        cmd.Parameters.AddWithValue("@bnd", bonusDeducted);
        cmd.Parameters.AddWithValue("@tbd", timeBalanceDeducted);
        cmd.Parameters.AddWithValue("@id", creditId);
        cmd.ExecuteNonQuery();
    }

    // Shrink a time credit's face value to exactly what's been consumed so far.
    // Amount becomes min(Amount, AmountUsed); the difference is subtracted from
    // Members.TimeBalance.
    public void ShrinkTimeCreditToUsed(int creditId)
    {
        using var c = Open();
        // The read and both updates share one transaction, so the credit's Amount and the member's
        // TimeBalance change together.
        using var tr = c.BeginTransaction();
        int memberId;
        decimal amount, used;
        using (var sel = c.CreateCommand())
        {
            sel.Transaction = tr;
            sel.CommandText = "SELECT MemberId, Amount, AmountUsed FROM MemberTimeCredits WHERE Id=@id AND IsVoided=0";
            sel.Parameters.AddWithValue("@id", creditId);
            using var r = sel.ExecuteReader();
            // A voided or missing credit rolls back and returns without changing anything.
            if (!r.Read()) { tr.Rollback(); return; }
            memberId = r.GetInt32(0);
            amount = r.GetDecimal(1);
            used = r.GetDecimal(2);
        }
        // Example: Amount 5 with 3 used gives shrink 2, so Amount becomes 3 and TimeBalance drops
        // by 2, clamped at zero. When used already equals or exceeds Amount, shrink is not
        // positive and nothing is written.
        decimal shrink = amount - used;
        if (shrink > 0)
        {
            using var upd = c.CreateCommand();
            upd.Transaction = tr;
            upd.CommandText = "UPDATE MemberTimeCredits SET Amount=@a WHERE Id=@id";
            upd.Parameters.AddWithValue("@a", used);
            upd.Parameters.AddWithValue("@id", creditId);
            upd.ExecuteNonQuery();

            using var updMember = c.CreateCommand();
            updMember.Transaction = tr;
            updMember.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
            updMember.Parameters.AddWithValue("@a", shrink);
            updMember.Parameters.AddWithValue("@id", memberId);
            updMember.ExecuteNonQuery();
        }
        tr.Commit();
    }

    // Settle unconsumed credits for a guest wallet.
    // Sets AmountUsed=Amount on all non-voided credits and zeroes the member's
    // TimeBalance and Balance.
    public void SettleGuestWalletAndCredits(int memberId)
    {
        using var c = Open();
        using var tr = c.BeginTransaction();
        using var cmdC = c.CreateCommand();
        cmdC.Transaction = tr;
        // Marking every non-voided credit as fully used removes them from the consumers'
        // CAST(Amount) > CAST(AmountUsed) filter. Voided credits are left as they are.
        cmdC.CommandText = "UPDATE MemberTimeCredits SET AmountUsed=Amount WHERE MemberId=@m AND IsVoided=0";
        cmdC.Parameters.AddWithValue("@m", memberId);
        cmdC.ExecuteNonQuery();

        using var cmdM = c.CreateCommand();
        cmdM.Transaction = tr;
        // Both balances are set to zero outright rather than reduced by the credits' remainders.
        cmdM.CommandText = "UPDATE Members SET TimeBalance='0', Balance='0' WHERE Id=@m";
        cmdM.Parameters.AddWithValue("@m", memberId);
        cmdM.ExecuteNonQuery();

        tr.Commit();
    }

    // Soft-deletes a time credit entry (void) and reverses the member's balance changes.
    public (decimal returnedBalance, decimal returnedBonus, decimal returnedTimeBalance, bool wasPaid)
        VoidTimeCredit(int creditId, string employeeUsername)
    {
        string now = DateTime.Now.ToString("o");
        using var c = Open();
        // Every reversal and the void flag commit together; if any step throws before Commit, the
        // member's balances and the credit stay as they were.
        using var tr = c.BeginTransaction();

        // Fetch credit details
        decimal amount, used;
        int memberId;
        bool isPaid = false;
        int? paymentMethodId = null;
        decimal storedBD = 0, storedBnd = 0, storedTBD = 0;
        using (var cmd0 = c.CreateCommand())
        {
            cmd0.Transaction = tr;
            cmd0.CommandText = @"SELECT MemberId, Amount, AmountUsed, IsPaid, PaymentMethodId,
                    BalanceDeducted, BonusDeducted, TimeBalanceDeducted
                    FROM MemberTimeCredits WHERE Id=@id AND IsVoided=0";
            cmd0.Parameters.AddWithValue("@id", creditId);
            using var r = cmd0.ExecuteReader();
            // A missing or already voided credit returns all zeros and false, so voiding the same
            // credit twice changes nothing the second time.
            if (!r.Read()) { tr.Rollback(); return (0, 0, 0, false); }
            memberId = r.GetInt32(0);
            amount = r.GetDecimal(1);
            used = r.GetDecimal(2);
            isPaid = r.GetInt32(3) == 1;
            paymentMethodId = r.IsDBNull(4) ? null : r.GetInt32(4);
            // The deducted columns may hold NULL, for example when MarkTimeCreditPaid never ran;
            // NULL reads as 0.
            storedBD = r.IsDBNull(5) ? 0m : r.GetDecimal(5);
            storedBnd = r.IsDBNull(6) ? 0m : r.GetDecimal(6);
            storedTBD = r.IsDBNull(7) ? 0m : r.GetDecimal(7);
        }

        // unused is the part never consumed. reverseTime is the used part beyond what was settled
        // from the time balance, and reverseTimeBalance is the settled time balance beyond the
        // used part; at most one of them is positive. Example: Amount 3, used 2 and stored TBD 0.5
        // give unused 1, reverseTime 1.5 and reverseTimeBalance 0. With stored TBD 2.5 instead,
        // reverseTime is 0 and reverseTimeBalance is 0.5.
        decimal unused = amount - used;
        decimal reverseTime = Math.Max(0m, used - storedTBD);
        decimal reverseTimeBalance = Math.Max(0m, storedTBD - used);

        // Remove the unconsumed hours from the time balance
        if (unused > 0)
        {
            using var cmdTime = c.CreateCommand();
            cmdTime.Transaction = tr;
            // The unused hours were added to TimeBalance when the credit was created, so they are
            // taken back out, clamped at zero.
            cmdTime.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
            cmdTime.Parameters.AddWithValue("@a", unused);
            cmdTime.Parameters.AddWithValue("@id", memberId);
            cmdTime.ExecuteNonQuery();
        }

        // Reverse the settlement of the used portion
        if (reverseTime > 0)
        {
            using var cmdBal = c.CreateCommand();
            cmdBal.Transaction = tr;
            // Balance is lowered without a zero clamp, so this step can leave it negative.
            cmdBal.CommandText = "UPDATE Members SET Balance=ROUND(Balance-@a, 4) WHERE Id=@id";
            cmdBal.Parameters.AddWithValue("@a", reverseTime);
            cmdBal.Parameters.AddWithValue("@id", memberId);
            cmdBal.ExecuteNonQuery();
        }

        // Restore exactly what was deducted at payment time
        if (storedBD > 0)
        {
            using var cmdDD = c.CreateCommand();
            cmdDD.Transaction = tr;
            // storedBD and storedBnd are added back exactly as recorded by MarkTimeCreditPaid and
            // are also returned to the caller unchanged.
            cmdDD.CommandText = "UPDATE Members SET Balance=ROUND(Balance+@a, 4) WHERE Id=@id";
            cmdDD.Parameters.AddWithValue("@a", storedBD);
            cmdDD.Parameters.AddWithValue("@id", memberId);
            cmdDD.ExecuteNonQuery();
        }

        if (storedBnd > 0)
        {
            using var cmdBnd = c.CreateCommand();
            cmdBnd.Transaction = tr;
            cmdBnd.CommandText = "UPDATE Members SET BonusBalance=ROUND(BonusBalance+@a, 4) WHERE Id=@id";
            cmdBnd.Parameters.AddWithValue("@a", storedBnd);
            cmdBnd.Parameters.AddWithValue("@id", memberId);
            cmdBnd.ExecuteNonQuery();
        }

        if (reverseTimeBalance > 0)
        {
            using var cmdTbd = c.CreateCommand();
            cmdTbd.Transaction = tr;
            // This gives back only the time balance settled beyond the hours actually used.
            cmdTbd.CommandText = "UPDATE Members SET TimeBalance=ROUND(TimeBalance+@a, 4) WHERE Id=@id";
            cmdTbd.Parameters.AddWithValue("@a", reverseTimeBalance);
            cmdTbd.Parameters.AddWithValue("@id", memberId);
            cmdTbd.ExecuteNonQuery();
        }

        // Soft-delete the time credit
        using var cmdV = c.CreateCommand();
        cmdV.Transaction = tr;
        // The row is kept with IsVoided=1, which excludes it from the consumers,
        // ShrinkTimeCreditToUsed, MarkTimeCreditPaid and any later void.
        cmdV.CommandText = @"UPDATE MemberTimeCredits
                SET IsVoided=1, VoidedAt=@at, VoidedBy=@emp WHERE Id=@id";
        cmdV.Parameters.AddWithValue("@at", now);
        cmdV.Parameters.AddWithValue("@emp", employeeUsername);
        cmdV.Parameters.AddWithValue("@id", creditId);
        cmdV.ExecuteNonQuery();

        // Reverse total-spent if payment was settled
        if (isPaid && paymentMethodId != null && paymentMethodId > 0)
        {
            using var cmdTS = c.CreateCommand();
            cmdTS.Transaction = tr;
            // Only a paid credit with a positive payment method id lowers TotalSpent, and it does
            // so by the full Amount. COALESCE and CAST turn a NULL or text value into a number,
            // and MAX keeps the result from going below zero.
            cmdTS.CommandText = "UPDATE Members SET TotalSpent=MAX(0, ROUND(COALESCE(CAST(TotalSpent AS REAL),0)-@a, 4)) WHERE Id=@id";
            cmdTS.Parameters.AddWithValue("@a", amount);
            cmdTS.Parameters.AddWithValue("@id", memberId);
            cmdTS.ExecuteNonQuery();
        }

        tr.Commit();
        // The tuple reports what was given back: the recorded balance and bonus deductions, the
        // time balance restored, and whether the credit had been paid.
        return (storedBD, storedBnd, reverseTimeBalance, isPaid);
    }

    // Returns time credits for a member, optionally limited to one session
    // and/or to entries added at or after the given time.
    public List<MemberTimeCredit> GetTimeCredits(int memberId, int? userSessionId = null, DateTime? since = null)
    {
        var list = new List<MemberTimeCredit>();
        using var c = Open();

        // The WHERE clause is built only from fixed fragments, and the caller's values go in as
        // parameters. Both filters are optional and combine with AND.
        string where = "WHERE mtc.MemberId=@m";
        // A given session id matches only credits tagged with it, so untied credits with a NULL
        // UserSessionId are left out here, unlike in ConsumeTimeCreditsForSession.
        if (userSessionId != null) where += " AND mtc.UserSessionId=@sid";
        if (since != null) where += " AND mtc.AddedAt >= @since";

        using var cmd = c.CreateCommand();
        // The LEFT JOIN keeps credits with no payment method, and COALESCE turns the missing name
        // and account into empty strings. Voided credits are included, and results come newest
        // first.
        cmd.CommandText = @"SELECT mtc.Id, mtc.MemberId, mtc.Amount, mtc.AmountUsed, mtc.IsPaid, mtc.AddedAt,
                mtc.PaidAt, mtc.MarkedAsPaidBy, mtc.IsVoided, mtc.VoidedAt, mtc.VoidedBy, mtc.Notes, mtc.PaymentMethodId, mtc.UserSessionId, mtc.AddedByName,
                COALESCE(pm.Name,'') AS PaymentMethodName, COALESCE(pm.BankAccount,'') AS BankAccountName
                FROM MemberTimeCredits mtc
                LEFT JOIN PaymentMethods pm ON pm.Id = mtc.PaymentMethodId
                " + where + " ORDER BY mtc.AddedAt DESC";

        cmd.Parameters.AddWithValue("@m", memberId);
        if (userSessionId != null)
            cmd.Parameters.AddWithValue("@sid", userSessionId.Value);
        if (since != null)
            cmd.Parameters.AddWithValue("@since", since.Value.ToString("o"));

        using var r = cmd.ExecuteReader();
        // Amounts are rounded to four places on read, matching the rounding used in the balance
        // updates.
        while (r.Read())
            list.Add(new MemberTimeCredit
            {
                Id = r.GetInt32(0), MemberId = r.GetInt32(1),
                Amount = Math.Round(r.GetDecimal(2), 4), AmountUsed = Math.Round(r.GetDecimal(3), 4),
                IsPaid = r.GetInt32(4) == 1, AddedAt = ParseDt(r, 5),
                PaidAt = r.IsDBNull(6) ? null : ParseDt(r, 6),
                MarkedAsPaidBy = SafeStr(r, 7),
                IsVoided = r.GetInt32(8) == 1,
                VoidedAt = r.IsDBNull(9) ? null : ParseDt(r, 9),
                VoidedBy = SafeStr(r, 10),
                Notes = SafeStr(r, 11),
                PaymentMethodId = r.IsDBNull(12) ? null : r.GetInt32(12),
                UserSessionId = r.IsDBNull(13) ? null : r.GetInt32(13),
                AddedByName = SafeStr(r, 14),
                PaymentMethodName = SafeStr(r, 15),
                BankAccountName = SafeStr(r, 16)
            });
        return list;
    }
}
