/*
 * Server-side data access for user sessions, the billing unit that groups a member's computer
 * sessions, product purchases, financial transactions and time credits. It is a part of
 * DatabaseService and uses that class's Open, SafeDecimal, ParseDt and ReadMemberOffer helpers.
 * The private helpers take the caller's connection and transaction, so multi-step changes such as
 * swapping wallets or moving a user session to another member commit or roll back as one unit. The
 * public methods open their own connection and start no explicit transaction. A user session
 * counts as open while its Status is 0, and CloseUserSession sets it to 1.
 */
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

using System.Text;


namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Λόγω του ίδιου member,
    /// Πολύ απλή λειτουργία.
    /// Απλά κάνω swap μεταξύ τους τα balances του(Balance,Bonus)
    /// MemberA --> MemberB
    /// MemberB --> MemberA
    /// Κάνει το swap ΑΝΕΞΑΡΤΗΤΑ αν ο member είναι μέλος μιας active user session ή όχι.
    /// </summary>
    private void SwapMemberWallets(SqliteConnection conn, SqliteTransaction trans, int memberAId, int memberBId)
    {
        // Both members' values are read in full before either row is written; writing A first
        // would overwrite the figures B needs. If memberAId equals memberBId, each UPDATE writes
        // back the values just read, so nothing changes.
        decimal aBalance, aBonus, bBalance, bBonus;

        using (var cmd = conn.CreateCommand())
        {
            // Every command is attached to the caller's transaction so the reads see earlier
            // uncommitted changes and the two writes stand or fall together.
            cmd.Transaction = trans;
            cmd.CommandText = "SELECT Balance, BonusBalance FROM Members WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", memberAId);
            using var r = cmd.ExecuteReader(); r.Read();
            aBalance = SafeDecimal(r, 0); aBonus = SafeDecimal(r, 1);
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "SELECT Balance, BonusBalance FROM Members WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", memberBId);
            using var r = cmd.ExecuteReader(); r.Read();
            bBalance = SafeDecimal(r, 0); bBonus = SafeDecimal(r, 1);
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "UPDATE Members SET Balance=@b, BonusBalance=@bn WHERE Id=@id";
            // Member A receives B's previous Balance and BonusBalance; the next block gives B the
            // values of A that were captured above.
            cmd.Parameters.AddWithValue("@b", bBalance);
            cmd.Parameters.AddWithValue("@bn", bBonus);
            cmd.Parameters.AddWithValue("@id", memberAId);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "UPDATE Members SET Balance=@b, BonusBalance=@bn WHERE Id=@id";
            cmd.Parameters.AddWithValue("@b", aBalance);
            cmd.Parameters.AddWithValue("@bn", aBonus);
            cmd.Parameters.AddWithValue("@id", memberBId);
            cmd.ExecuteNonQuery();
        }
    }

    // =====================================================================
    // ██  USER SESSION — BILLING UNIT METHODS (Server-side)
    // =====================================================================

    /// <summary>Find the single OPEN (Status=0) user session for a member.</summary>
    private int? FindOpenUserSessionId(SqliteConnection conn, SqliteTransaction trans, int memberId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = trans;
        // If more than one open row exists, ORDER BY Id DESC LIMIT 1 returns the most recently
        // created one.
        cmd.CommandText = "SELECT Id FROM UserSessions WHERE MemberId=@mid AND Status=0 ORDER BY Id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@mid", memberId);
        var o = cmd.ExecuteScalar();
        // Returns null when no open row exists; Convert.ToInt32 turns SQLite's 64-bit integer
        // result into an int.
        return o != null && o != DBNull.Value ? Convert.ToInt32(o) : null;
    }

    /// <summary>Username of a member, or its id as text when none is found.</summary>
    private string ResolveUsername(SqliteConnection conn, SqliteTransaction trans, int memberId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = trans;
        cmd.CommandText = "SELECT Username FROM Members WHERE Id=@mid";
        cmd.Parameters.AddWithValue("@mid", memberId);
        var o = cmd.ExecuteScalar();
        // A missing member row or a NULL Username both fall back to the id as text, for example
        // member 42 becomes "42", so callers always get a non-null name.
        return o != null && o != DBNull.Value ? o.ToString()! : memberId.ToString();
    }

    /// <summary>
    /// Moves a user session, its sessions, transactions and unused time credits to a new owner.
    /// </summary>
    private void SwapUserSessionOwner(SqliteConnection conn, SqliteTransaction trans, int usId, int oldOwnerId, int newOwnerId, string newOwnerName)
    {
        decimal remainingTime;

        // The steps run in order inside the caller's transaction: the user session row first, then
        // its non-void sessions, then the financial transactions of all its sessions, then the
        // unused time credits.
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "UPDATE UserSessions SET MemberId=@mid WHERE Id=@id";
            cmd.Parameters.AddWithValue("@mid", newOwnerId);
            cmd.Parameters.AddWithValue("@id", usId);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            // Sessions flagged IsVoid keep their old MemberId and MemberName; NULL IsVoid counts
            // as not void.
            cmd.CommandText = @"UPDATE Sessions SET MemberId=@mid, MemberName=@mn
                    WHERE UserSessionId=@usid AND COALESCE(IsVoid,0)=0";
            cmd.Parameters.AddWithValue("@mid", newOwnerId);
            cmd.Parameters.AddWithValue("@mn", newOwnerName);
            cmd.Parameters.AddWithValue("@usid", usId);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            // This UPDATE has no IsVoid filter, so transactions of every session in the user
            // session get the new owner, including those of voided sessions.
            cmd.CommandText = @"UPDATE FinancialTransactions SET MemberId=@mid, MemberName=@mn
                    WHERE SessionId IN (SELECT Id FROM Sessions WHERE UserSessionId=@usid)";
            cmd.Parameters.AddWithValue("@mid", newOwnerId);
            cmd.Parameters.AddWithValue("@mn", newOwnerName);
            cmd.Parameters.AddWithValue("@usid", usId);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            // Unused time is the sum of Amount minus AmountUsed over the non-voided credits. For
            // example, a credit of 2.0 with 0.5 used plus a credit of 1.0 unused gives 2.5; with
            // no rows COALESCE yields 0.
            cmd.CommandText = @"SELECT COALESCE(SUM(Amount - AmountUsed), 0) FROM MemberTimeCredits
                    WHERE UserSessionId=@usid AND COALESCE(IsVoided,0)=0";
            cmd.Parameters.AddWithValue("@usid", usId);
            remainingTime = Convert.ToDecimal(cmd.ExecuteScalar());
        }
        // When nothing is left unused, the credit rows and both TimeBalance values are left
        // untouched.
        if (remainingTime != 0m)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"UPDATE MemberTimeCredits SET MemberId=@mid
                        WHERE UserSessionId=@usid AND COALESCE(IsVoided,0)=0";
                cmd.Parameters.AddWithValue("@mid", newOwnerId);
                cmd.Parameters.AddWithValue("@usid", usId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                // The old owner's TimeBalance is reduced and rounded to 4 places but never goes
                // below 0. With a balance of 1.0 and 2.5 moved, it becomes 0 while the new owner
                // still gains the full 2.5.
                cmd.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
                cmd.Parameters.AddWithValue("@a", remainingTime);
                cmd.Parameters.AddWithValue("@id", oldOwnerId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "UPDATE Members SET TimeBalance=ROUND(TimeBalance+@a, 4) WHERE Id=@id";
                cmd.Parameters.AddWithValue("@a", remainingTime);
                cmd.Parameters.AddWithValue("@id", newOwnerId);
                cmd.ExecuteNonQuery();
            }
        }
    }



    /// <summary>
    /// Ανακτά τα δεδομένα για μία ανοικτή user session μέσα από ένα ErpDialog.
    /// Το ErpDialog θα τα ανακτήσει μέσα από έναν StateBag.
    /// </summary>
    public UserSession? GetUserSessionData(int memberId)
    {
        // Opens its own connection, so this read does not see uncommitted changes from another
        // connection's transaction.
        using var conn = Open();

        UserSession? us = null;
        using (var cmd = conn.CreateCommand())
        {
            // Loads the newest open user session header; the member's closed user sessions are
            // never returned here.
            cmd.CommandText = "SELECT Id,MemberId,Status,CreatedAt,ClosedAt FROM UserSessions WHERE MemberId=@mid AND Status=0 ORDER BY Id DESC LIMIT 1";
            cmd.Parameters.AddWithValue("@mid", memberId);
            using var r = cmd.ExecuteReader();
            if (r.Read()) us = new UserSession
            {
                Id = r.GetInt32(0),
                MemberId = r.GetInt32(1),
                Status = (UserSessionStatus)r.GetInt32(2),
                CreatedAt = ParseDt(r, 3),
                ClosedAt = r.IsDBNull(4) ? null : ParseDt(r, 4),
            };
        }
        // A member with no open user session gets null, and none of the later queries or the
        // time-credit update below run.
        if (us == null) return null;

        using (var cmd = conn.CreateCommand())
        {
            // LiveTransactionTotals is spliced into the SQL text as the source joined under alias
            // ft, and its columns feed the last three fields. The correlated subquery reuses the
            // alias ft for FinancialTransactions and sums every deduction kind for the session
            // into AlreadyPaidAmount.
            cmd.CommandText = $@"SELECT s.Id,s.ComputerNumber,s.Type,s.StartTime,s.EndTime,s.UsedMinutes,
                        s.RatePerHour,s.TotalCost,COALESCE(s.ProductsCost,0),
                        COALESCE(s.IsPaid,0),COALESCE(s.IsVoid,0),s.Status,COALESCE(s.PaymentMethod,0),
                        COALESCE(s.PaidByName,''),COALESCE(s.StartedByName,''),COALESCE(s.VoidedByName,''),
                        COALESCE(pm.Name,''),COALESCE(pm.BankAccount,''),COALESCE(s.Notes,''),
                        COALESCE(s.ActualUsedTimeCost,0),
                        COALESCE((SELECT SUM(ft.BalanceDeducted+ft.BonusDeducted+ft.TimeBalanceDeducted)
                                  FROM FinancialTransactions ft WHERE ft.SessionId=s.Id),0) AS AlreadyPaidAmount,
                        COALESCE(s.AllocatedMinutes,0),COALESCE(s.PlayerCount,1),
                        COALESCE(ft.TimeBalanceDeducted,0) as TimeBalanceDeducted,
                        COALESCE(ft.BonusDeducted,0) as BonusDeducted,
                        COALESCE(ft.BalanceDeducted,0) as BalanceDeducted
                    FROM Sessions s
                    LEFT JOIN PaymentMethods pm ON pm.Id = s.PaymentMethod
                    LEFT JOIN {LiveTransactionTotals} ft ON ft.SessionId = s.Id
                    WHERE s.UserSessionId=@usId
                    ORDER BY s.StartTime";
            cmd.Parameters.AddWithValue("@usId", us.Id);
            using var r = cmd.ExecuteReader();
            // Sessions come back ordered by StartTime. The COALESCE defaults let the reader call
            // GetInt32 and GetString without null checks, so PlayerCount defaults to 1 and the
            // names default to empty strings.
            while (r.Read()) us.Sessions.Add(new UserSessionSession
            {
                Id = r.GetInt32(0),
                UserSessionId = us.Id,
                ComputerNumber = r.GetInt32(1),
                Type = (SessionType)r.GetInt32(2),
                StartTime = ParseDt(r, 3),
                EndTime = r.IsDBNull(4) ? null : ParseDt(r, 4),
                UsedMinutes = r.GetInt32(5),
                RatePerHour = r.GetDecimal(6),
                TotalCost = r.GetDecimal(7),
                ProductsCost = r.GetDecimal(8),
                IsPaid = r.GetInt32(9) == 1,
                IsVoid = r.GetInt32(10) == 1,
                IsActive = r.GetInt32(11) == 0,
                PaymentMethodId = r.GetInt32(12),
                PaidByName = r.GetString(13),
                StartedByName = r.GetString(14),
                VoidedByName = r.GetString(15),
                PaymentMethodName = r.GetString(16),
                BankAccountName = r.GetString(17),
                Notes = r.GetString(18),
                ActualUsedTimeCost = r.GetDecimal(19),
                AlreadyPaidAmount = r.GetDecimal(20),
                AllocatedMinutes = r.GetInt32(21),
                PlayerCount = r.GetInt32(22),
                TimeBalanceDeducted = r.GetDecimal(23),
                BonusDeducted = r.GetDecimal(24),
                BalanceDeducted = r.GetDecimal(25),
            });
        }

        using (var cmd = conn.CreateCommand())
        {
            // Products are matched either by their own UserSessionId or, when that is NULL,
            // through the session they belong to. Untagged products on this user session's
            // sessions are included. TimeBalanceDeducted is a constant 0 because products here
            // carry only balance and bonus deductions.
            cmd.CommandText = @"SELECT sp.Id,sp.SessionId,sp.ProductName,sp.Quantity,sp.UnitPrice,sp.TotalPrice,
                        COALESCE(sp.IsPaid,0),COALESCE(sp.IsVoid,0),COALESCE(sp.PaymentMethodId,0),sp.AddedAt,
                        COALESCE(sp.PaidByName,''),COALESCE(sp.AddedByName,''),COALESCE(sp.UserSessionId,0),
                        COALESCE(pm.Name,''),COALESCE(pm.BankAccount,''),COALESCE(sp.DiscountApplied,'0'),sp.DiscountOfferId,
                        0 as TimeBalanceDeducted,
                        COALESCE(sp.BonusDeducted,0) as BonusDeducted,
                        COALESCE(sp.BalanceDeducted,0) as BalanceDeducted
                    FROM SessionProducts sp
                    LEFT JOIN PaymentMethods pm ON pm.Id = sp.PaymentMethodId
                    WHERE sp.UserSessionId = @usId
                       OR (sp.UserSessionId IS NULL AND sp.SessionId IN (SELECT Id FROM Sessions WHERE UserSessionId=@usId))
                    ORDER BY sp.AddedAt";
            cmd.Parameters.AddWithValue("@usId", us.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) us.Products.Add(new UserSessionProduct
            {
                Id = r.GetInt32(0),
                SessionId = r.GetInt32(1),
                ProductName = r.GetString(2),
                Quantity = r.GetInt32(3),
                UnitPrice = r.GetDecimal(4),
                TotalPrice = r.GetDecimal(5),
                IsPaid = r.GetInt32(6) == 1,
                IsVoid = r.GetInt32(7) == 1,
                PaymentMethodId = r.GetInt32(8),
                AddedAt = ParseDt(r, 9),
                PaidByName = r.GetString(10),
                AddedByName = r.GetString(11),
                UserSessionId = r.GetInt32(12) > 0 ? r.GetInt32(12) : (int?)null,
                PaymentMethodName = r.GetString(13),
                BankAccountName = r.GetString(14),
                DiscountApplied = r.GetDecimal(15),
                DiscountOfferId = r.IsDBNull(16) ? (int?)null : r.GetInt32(16),
                TimeBalanceDeducted = r.GetDecimal(17),
                BonusDeducted = r.GetDecimal(18),
                BalanceDeducted = r.GetDecimal(19),
            });
        }

        using (var cmd = conn.CreateCommand())
        {
            // The read also writes: non-voided time credits the member holds with no user session
            // are attached to this one. The update runs on every call, so credits added later are
            // picked up on the next load.
            cmd.CommandText = @"UPDATE MemberTimeCredits SET UserSessionId=@usId WHERE MemberId=@mid AND UserSessionId IS NULL AND IsVoided=0";
            cmd.Parameters.AddWithValue("@usId", us.Id);
            cmd.Parameters.AddWithValue("@mid", us.MemberId);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            // The joined OfferPackages columns at the end are why ReadMemberOffer is called with
            // hasPkgCols set to true.
            cmd.CommandText = @"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                        mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                        mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                        mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                        mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining,
                        op.AppliesToSessions,op.AppliesToProducts,op.PercentValue,op.AmountValue
                    FROM MemberOffers mo
                    LEFT JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                    WHERE mo.MemberId=@mid AND mo.Status=0
                      AND (mo.EndDate IS NULL OR mo.EndDate > @now)
                    ORDER BY mo.AssignedAt ASC";
            cmd.Parameters.AddWithValue("@mid", us.MemberId);
            // EndDate is compared as text against the current local time in round-trip ("o")
            // format, and offers with no EndDate are always kept.
            cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
            using var r = cmd.ExecuteReader();
            while (r.Read()) us.ActiveOffers.Add(ReadMemberOffer(r, hasPkgCols: true));
        }
        return us;
    }


    /// <summary>
    /// Link a session to the member's current user session.
    /// </summary>
    public void LinkSessionToUserSession(int sessionId, int memberId)
    {
        // GetOrCreateUserSession supplies the user session id first, and only then is a separate
        // connection opened for the update. The two steps are not in one shared transaction.
        var usId = GetOrCreateUserSession(memberId);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Sessions SET UserSessionId=@usId WHERE Id=@sid";
        cmd.Parameters.AddWithValue("@usId", usId);
        cmd.Parameters.AddWithValue("@sid", sessionId);
        // If no session has this id, the UPDATE matches nothing and the call returns without
        // error.
        cmd.ExecuteNonQuery();
    }


    // =====================================================================
    // ██  SessionProduct — per-product payment (new)
    // =====================================================================
    public void MarkProductPaid(int productId, int paymentMethodId,
                                int? employeeId = null,
                                string employeeName = "",
                                decimal discountApplied = 0m,
                                decimal balanceDeducted = 0m, decimal bonusDeducted = 0m)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only a non-void product row is changed; voiding wins, and a voided or missing id leaves
        // the table as it was with no error. PaidAt is stamped with the current local time in
        // round-trip format.
        cmd.CommandText = @"UPDATE SessionProducts SET IsPaid=1,PaymentMethodId=@pm,PaidByEmployeeId=@eid,PaidByName=@en,PaidAt=@pa,DiscountApplied=@da,
                BalanceDeducted=@bd,BonusDeducted=@bnd WHERE Id=@id AND COALESCE(IsVoid,0)=0";
        cmd.Parameters.AddWithValue("@pm", paymentMethodId);
        // A null employeeId is stored as NULL rather than 0.
        cmd.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@en", employeeName);
        cmd.Parameters.AddWithValue("@pa", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@da", discountApplied);
        cmd.Parameters.AddWithValue("@bd", balanceDeducted);
        cmd.Parameters.AddWithValue("@bnd", bonusDeducted);
        cmd.Parameters.AddWithValue("@id", productId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns how much of a product's payment came from Balance versus Bonus as recorded by
    /// MarkProductPaid or MarkAllProductsPaidForSession.
    /// </summary>
    public (decimal balanceDeducted, decimal bonusDeducted) GetProductPaymentSplit(int productId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(BalanceDeducted,0), COALESCE(BonusDeducted,0) FROM SessionProducts WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", productId);
        using var r = cmd.ExecuteReader();
        // An unknown product id yields (0, 0) rather than an exception.
        if (!r.Read()) return (0m, 0m);
        return (SafeDecimal(r, 0), SafeDecimal(r, 1));
    }

    /// <summary>
    /// Save custom date for a product payment.
    /// </summary>
    public bool UpdateProductPaidAt(int productId, DateTime newDate)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The date changes only for a product that is paid and not voided.
        cmd.CommandText = "UPDATE SessionProducts SET PaidAt=@d WHERE Id=@id AND COALESCE(IsPaid,0)=1 AND COALESCE(IsVoid,0)=0";
        cmd.Parameters.AddWithValue("@d", newDate.ToString("o"));
        cmd.Parameters.AddWithValue("@id", productId);
        // True only when a row matched, so false covers a missing id as well as an unpaid or
        // voided product.
        return cmd.ExecuteNonQuery() > 0;
    }

    public void VoidProduct(int productId, int? employeeId = null,
                            string employeeName = "")
    {
        // Read ProductId + Quantity so we can restore stock.
        using var conn = Open();
        {
            // These defaults stand when the product is already void or missing. That leaves
            // spProductId at 0, so the stock-restore block below is skipped and stock is not
            // restored twice.
            int spProductId = 0, qty = 0; bool trackStock = false;
            using (var r0 = conn.CreateCommand())
            {
                // TrackStock defaults to 1 when the product row is missing from the LEFT JOIN, and
                // the later ProductId > 0 check governs restocking then.
                r0.CommandText = @"SELECT sp.ProductId, sp.Quantity, COALESCE(p.TrackStock,1)
                                     FROM SessionProducts sp
                                     LEFT JOIN Products p ON p.Id = sp.ProductId
                                     WHERE sp.Id=@id AND COALESCE(sp.IsVoid,0)=0";
                r0.Parameters.AddWithValue("@id", productId);
                using var rd = r0.ExecuteReader();
                if (rd.Read())
                {
                    spProductId = rd.IsDBNull(0) ? 0 : rd.GetInt32(0);
                    qty = rd.GetInt32(1);
                    trackStock = rd.GetInt32(2) == 1;
                }
            }
            using var cmd = conn.CreateCommand();
            // The void itself is not filtered on IsVoid, so voiding again refreshes VoidedAt and
            // the employee fields. The voiding employee is written into the PaidByEmployeeId and
            // PaidByName columns.
            cmd.CommandText = @"UPDATE SessionProducts SET IsVoid=1,VoidedAt=@vat,PaidByEmployeeId=@eid,PaidByName=@en WHERE Id=@id";
            cmd.Parameters.AddWithValue("@vat", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@en", employeeName);
            cmd.Parameters.AddWithValue("@id", productId);
            cmd.ExecuteNonQuery();
            // Restore stock (linked product with TrackStock=1).
            if (spProductId > 0 && qty > 0 && trackStock)
            {
                using var restore = conn.CreateCommand();
                restore.CommandText = "UPDATE Products SET Stock=Stock+@qty WHERE Id=@id";
                restore.Parameters.AddWithValue("@qty", qty);
                restore.Parameters.AddWithValue("@id", spProductId);
                restore.ExecuteNonQuery();
            }
        }
    }
    public void MarkAllProductsPaidForSession(int sessionId, int paymentMethodId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only unpaid, non-void products of the session change. Each one records its full
        // TotalPrice as BalanceDeducted, so GetProductPaymentSplit later reports the whole price
        // as balance and none as bonus.
        cmd.CommandText = @"UPDATE SessionProducts SET IsPaid=1,PaymentMethodId=@pm,BalanceDeducted=TotalPrice WHERE SessionId=@sid AND COALESCE(IsVoid,0)=0 AND COALESCE(IsPaid,0)=0";
        cmd.Parameters.AddWithValue("@pm", paymentMethodId);
        cmd.Parameters.AddWithValue("@sid", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void CloseUserSession(int userSessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Closing sets Status to 1 and stamps ClosedAt, after which FindOpenUserSessionId and
        // GetUserSessionData no longer find this user session. Closing an already closed one only
        // moves ClosedAt forward.
        cmd.CommandText = "UPDATE UserSessions SET Status=1,ClosedAt=@now WHERE Id=@id";
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id", userSessionId);
        cmd.ExecuteNonQuery();
    }

}
