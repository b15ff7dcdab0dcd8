/*
 * Reads and writes session data in SQLite: open and ended computer sessions, the products sold
 * against them, and the financial rows that ending or voiding a session creates. Each public
 * method opens its own connection through Open and disposes it before returning. Only EndSession
 * and VoidSession wrap their writes in one transaction, so their steps commit or roll back
 * together. Dates are stored as round-trip "o" strings and filtered in SQL by text comparison.
 * Session rows are mapped by ReadSession, which tolerates older tables that lack later columns.
 */
using System;
using System.Collections.Generic;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Sums what products cost after discounts, skipping voided rows, and returns 0 when there
        /// are none. For example, a row of 50 with discount 5 and a row of 30 with no discount give
        /// 45 + 30 = 75.
        /// </summary>
        public decimal GetSessionProductsCost(int sessionId)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // A null DiscountApplied counts as 0, and a null IsVoid counts as not voided.
            cmd.CommandText = "SELECT COALESCE(SUM(TotalPrice-COALESCE(DiscountApplied,0)),0) FROM SessionProducts WHERE SessionId=@id AND COALESCE(IsVoid,0)=0";
            cmd.Parameters.AddWithValue("@id", sessionId);
            return Convert.ToDecimal(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Lists a member's non-voided products added at or after since, newest first.
        /// </summary>
        public List<SessionProduct> GetProductsForMemberSince(int memberId, DateTime since)
        {
            var list = new List<SessionProduct>();
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Both joins are LEFT so a product matches whether it reaches the member through a
            // computer session or through a user session, and rows with neither link simply fail
            // the member filter.
            cmd.CommandText = @"SELECT sp.Id, sp.ProductName, sp.Quantity, sp.UnitPrice, sp.TotalPrice,
                    sp.AddedAt, COALESCE(sp.IsPaid,0), COALESCE(sp.IsVoid,0), COALESCE(sp.DiscountApplied,'0')
                FROM SessionProducts sp
                LEFT JOIN Sessions s ON s.Id = sp.SessionId
                LEFT JOIN UserSessions us ON us.Id = sp.UserSessionId
                WHERE (s.MemberId = @mid OR us.MemberId = @mid)
                  AND sp.AddedAt >= @since
                  AND COALESCE(sp.IsVoid, 0) = 0
                ORDER BY sp.AddedAt DESC";
            cmd.Parameters.AddWithValue("@mid", memberId);
            // AddedAt is compared as text, so this bound orders correctly only against values
            // stored in the same "o" format.
            cmd.Parameters.AddWithValue("@since", since.ToString("o"));
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new SessionProduct
            {
                Id = SafeInt(r, 0), ProductName = SafeStr(r, 1), Quantity = SafeInt(r, 2),
                UnitPrice = SafeDecimal(r, 3), TotalPrice = SafeDecimal(r, 4), AddedAt = ParseDt(r, 5),
                IsPaid = r.GetInt32(6) == 1, IsVoid = r.GetInt32(7) == 1,
                DiscountApplied = SafeDecimal(r, 8)
            });
            return list;
        }

        /// <summary>Standalone products (gaming/session products) within a date range, with full details for financial reports.</summary>
        public List<SessionProduct> GetStandaloneProductsInRange(DateTime from, DateTime to, bool usePaidVoidDate = false)
        {
            // Rows with SessionId 0 are the standalone products, not tied to a computer session.
            // Both range bounds are inclusive.
            var list = new List<SessionProduct>();
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // For financial report, we need to match sales (AddedAt), void (VoidedAt), and paid (PaidAt) split rows.
            string monthCond = usePaidVoidDate
                ? "(sp.AddedAt >= @from AND sp.AddedAt <= @to) OR (sp.PaidAt >= @from AND sp.PaidAt <= @to) OR (sp.VoidedAt >= @from AND sp.VoidedAt <= @to)"
                : "sp.AddedAt >= @from AND sp.AddedAt <= @to";
            // Include ALL standalone products, including linked-member ones
            cmd.CommandText = $@"SELECT sp.Id, sp.ProductName, sp.Quantity, sp.UnitPrice, sp.CostPrice,
                    sp.TotalPrice, sp.TaxAmount, sp.AddedAt, COALESCE(sp.IsPaid,0), COALESCE(sp.IsVoid,0),
                    sp.PaidAt, COALESCE(pm.Name,'') as PaymentMethodName, COALESCE(m.Username,'') as MemberUsername,
                    sp.VoidedAt, COALESCE(sp.DiscountApplied,'0'), COALESCE(sp.BalanceDeducted,'0'), COALESCE(sp.BonusDeducted,'0'),
                    COALESCE(pm.BankAccount,'') as PaymentMethodBankAccount, us.MemberId
                FROM SessionProducts sp
                LEFT JOIN UserSessions us ON us.Id = sp.UserSessionId
                LEFT JOIN Members m ON m.Id = us.MemberId
                LEFT JOIN PaymentMethods pm ON pm.Id = sp.PaymentMethodId
                WHERE sp.SessionId = 0 AND ({monthCond})
                ORDER BY sp.AddedAt DESC";
            // Only the two fixed condition strings are interpolated into the SQL; the dates stay
            // bound as parameters.
            cmd.Parameters.AddWithValue("@from", from.ToString("o"));
            cmd.Parameters.AddWithValue("@to", to.ToString("o"));
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                bool isPaid = r.GetInt32(8) == 1;
                string? paidAtStr = r.IsDBNull(10) ? null : r.GetString(10);
                // A paid time that is null or cannot be parsed becomes null rather than failing
                // the whole read.
                DateTime? paidAt = paidAtStr != null && DateTime.TryParse(paidAtStr, out var pa) ? pa : (DateTime?)null;
                var payName = SafeStr(r, 11);
                var memberUsername = SafeStr(r, 12);
                var voidedStr = r.IsDBNull(13) ? null : r.GetString(13);
                DateTime? voidedAt = voidedStr != null && DateTime.TryParse(voidedStr, out var va) ? va : (DateTime?)null;
                var bankAccountStr = SafeStr(r, 17);
                // MemberId is null when the product has no user session, because the join to
                // UserSessions is LEFT.
                int? memberId = r.IsDBNull(18) ? (int?)null : SafeInt(r, 18);
                list.Add(new SessionProduct
                {
                    Id = SafeInt(r, 0), SessionId = 0, ProductName = SafeStr(r, 1),
                    Quantity = SafeInt(r, 2), UnitPrice = SafeDecimal(r, 3), CostPrice = SafeDecimal(r, 4),
                    TotalPrice = SafeDecimal(r, 5), TaxAmount = SafeDecimal(r, 6), AddedAt = ParseDt(r, 7),
                    IsPaid = isPaid, IsVoid = r.GetInt32(9) == 1,
                    PaidAt = paidAt, PaymentMethodName = payName,
                    MemberUsername = memberUsername,
                    VoidedAt = voidedAt,
                    DiscountApplied = SafeDecimal(r, 14), BalanceDeducted = SafeDecimal(r, 15),
                    BonusDeducted = SafeDecimal(r, 16),
                    PaymentMethodBankAccount = bankAccountStr,
                    MemberId = memberId
                });
            }
            return list;
        }

        /// <summary>
        /// Inserts a new session and returns its row id, read by last_insert_rowid in the same
        /// command.
        /// </summary>
        public int CreateSession(Session session)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Status is written as the literal 0, which GetOpenSessions treats as open.
            cmd.CommandText = @"INSERT INTO Sessions
                (ComputerId,ComputerNumber,MemberId,MemberName,Type,Status,StartTime,AllocatedMinutes,RatePerHour,CarryOverSeconds,PlayerCount,PricingProfileId,StartFee,InitialSeconds)
                VALUES(@cid,@cn,@mid,@mn,@t,0,@st,@am,@r,@cs,@pc,@ppid,@sf,@ins); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@cid", session.ComputerId);
            cmd.Parameters.AddWithValue("@cn", session.ComputerNumber);
            // Nullable values are sent as DBNull so the column stores SQL NULL.
            cmd.Parameters.AddWithValue("@mid", session.MemberId.HasValue ? session.MemberId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@mn", session.MemberName);
            cmd.Parameters.AddWithValue("@t", (int)session.Type);
            cmd.Parameters.AddWithValue("@st", session.StartTime.ToString("o"));
            cmd.Parameters.AddWithValue("@am", session.AllocatedMinutes);
            cmd.Parameters.AddWithValue("@r", session.RatePerHour);
            cmd.Parameters.AddWithValue("@cs", session.CarryOverSeconds);
            cmd.Parameters.AddWithValue("@pc", session.PlayerCount);
            cmd.Parameters.AddWithValue("@ppid", session.PricingProfileId.HasValue ? session.PricingProfileId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@sf", session.StartFee);
            // The starting TimeRemainingSeconds goes into the InitialSeconds column, and
            // GetOpenSessions reads it back from there.
            cmd.Parameters.AddWithValue("@ins", session.TimeRemainingSeconds);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Closes a session, adds its minutes to the member's total and records an unpaid financial
        /// row, all in one transaction.
        /// </summary>
        public void EndSession(int id, int usedMinutes, decimal timeCost, decimal productsCost,
            int? pricingProfileId = null, decimal startFee = 0, DateTime? endTime = null, decimal taxAmount = 0,
            decimal? totalCost = null, decimal? actualUsedTimeCost = null)
        {
            // Without totalCost the total is time plus products: timeCost 20 and productsCost 7.5
            // give 27.5.
            decimal fullTotal = totalCost ?? (timeCost + productsCost);
            // ActualUsedTimeCost: time actually consumed (Initial - Remaining). Falls back to timeCost if not provided.
            decimal autc = actualUsedTimeCost ?? timeCost;

            using SqliteConnection conn = Open();
            using SqliteTransaction txn = conn.BeginTransaction();
            // Any failure below rolls back the session update, the member minutes and the
            // financial row together, then rethrows.
            try
            {
                using SqliteCommand cmd = conn.CreateCommand();
                cmd.Transaction = txn;
                // Status 1 marks the session ended; GetOpenSessions only returns Status 0 rows
                // with no EndTime.
                cmd.CommandText = "UPDATE Sessions SET Status=1,EndTime=@et,UsedMinutes=@um,TotalCost=@tc,ProductsCost=@pc,PricingProfileId=@ppid,StartFee=@sf,TaxAmount=@tax,ActualUsedTimeCost=@autc WHERE Id=@id";
                // A missing endTime falls back to the current local time.
                cmd.Parameters.AddWithValue("@et", (endTime ?? DateTime.Now).ToString("o"));
                cmd.Parameters.AddWithValue("@um", usedMinutes);
                cmd.Parameters.AddWithValue("@tc", fullTotal);
                cmd.Parameters.AddWithValue("@pc", productsCost);
                cmd.Parameters.AddWithValue("@ppid", pricingProfileId.HasValue ? pricingProfileId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@sf", startFee);
                cmd.Parameters.AddWithValue("@tax", taxAmount);
                cmd.Parameters.AddWithValue("@autc", autc);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();

                // GetSession opens its own connection. Only MemberId, MemberName and
                // ComputerNumber are used from it below, and the update above changes none of
                // them.
                var session = GetSession(id);
                if (session != null)
                {
                    if (session.MemberId.HasValue)
                    {
                        using SqliteCommand m = conn.CreateCommand();
                        m.Transaction = txn;
                        // Minutes accumulate on the member, so every call for the same session
                        // adds usedMinutes again.
                        m.CommandText = "UPDATE Members SET TotalMinutesUsed=TotalMinutesUsed+@m WHERE Id=@id";
                        m.Parameters.AddWithValue("@m", usedMinutes);
                        m.Parameters.AddWithValue("@id", session.MemberId.Value);
                        m.ExecuteNonQuery();
                    }
                }
                // Financial transaction for active session end (time cost)
                if (fullTotal > 0)
                {
                    // A missing session still yields a financial row, named Guest with computer
                    // number 0.
                    string mName = session?.MemberName ?? "Guest";
                    using SqliteCommand ft2 = conn.CreateCommand();
                    ft2.Transaction = txn;
                    // TotalPaid, PaymentMethod, IsPaid and IsVoid are all written as 0, so the row
                    // starts unpaid and unvoided.
                    ft2.CommandText = "INSERT INTO FinancialTransactions " +
                        "(SessionId,MemberId,MemberName,ComputerNumber,TotalAmount,ProductsCost,TotalPaid,PaymentMethod,IsPaid,IsVoid,DateTimeAdded) " +
                        "VALUES(@sid,@mid,@mn,@cn,@ta,@pc,0,0,0,0,@dt)";
                    ft2.Parameters.AddWithValue("@sid", id);
                    ft2.Parameters.AddWithValue("@mid", (object?)session?.MemberId ?? DBNull.Value);
                    ft2.Parameters.AddWithValue("@mn", mName);
                    ft2.Parameters.AddWithValue("@cn", session?.ComputerNumber ?? 0);
                    ft2.Parameters.AddWithValue("@ta", fullTotal);
                    ft2.Parameters.AddWithValue("@pc", productsCost);
                    // DateTimeAdded is the current time even when an explicit endTime was passed.
                    ft2.Parameters.AddWithValue("@dt", DateTime.Now.ToString("o"));
                    ft2.ExecuteNonQuery();
                }
                txn.Commit();
            }
            catch { txn.Rollback(); throw; }
        }

        /// <summary>Marks a session as void (permanently hidden), void its FinancialTransaction record, and records who voided it and when.</summary>
        public void VoidSession(int sessionId, int? employeeId = null, string employeeName = "")
        {
            using SqliteConnection conn = Open();
            using SqliteTransaction txn = conn.BeginTransaction();
            try
            {
                // Flags the session with who voided it and when, then voids every financial row
                // linked to it; both updates commit together or not at all.
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = txn;
                    cmd.CommandText = "UPDATE Sessions SET IsVoid=1,VoidedByName=@vn,VoidedAt=@va WHERE Id=@id";
                    cmd.Parameters.AddWithValue("@vn", employeeName);
                    cmd.Parameters.AddWithValue("@va", DateTime.Now.ToString("o"));
                    cmd.Parameters.AddWithValue("@id", sessionId);
                    cmd.ExecuteNonQuery();
                }
                using (SqliteCommand cmd2 = conn.CreateCommand())
                {
                    cmd2.Transaction = txn;
                    // This touches all rows for the session, not just one, and matches nothing if
                    // the session never created a financial row.
                    cmd2.CommandText = "UPDATE FinancialTransactions SET IsVoid=1 WHERE SessionId=@sid";
                    cmd2.Parameters.AddWithValue("@sid", sessionId);
                    cmd2.ExecuteNonQuery();
                }
                txn.Commit();
            }
            catch { txn.Rollback(); throw; }
        }

        /// <summary>
        /// Returns sessions still running: Status 0 and no EndTime.
        /// </summary>
        public List<Session> GetOpenSessions()
        {
            var list = new List<Session>();
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM Sessions WHERE Status=0 AND EndTime IS NULL";
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                var s = ReadSession(r);
                // TimeRemainingSeconds is stored in the InitialSeconds column
                try
                {
                    int idx = r.GetOrdinal("InitialSeconds");
                    // A null or missing InitialSeconds gives -1, which ReadSession itself never
                    // sets.
                    s.TimeRemainingSeconds = r.IsDBNull(idx) ? -1 : r.GetInt32(idx);
                }
                catch { s.TimeRemainingSeconds = -1; }
                // A missing or null CreditedAmount or BalanceExtendedSeconds column reads as 0, so
                // older tables still load.
                try { int ci = r.GetOrdinal("CreditedAmount"); s.CreditedAmount = r.IsDBNull(ci) ? 0m : SafeDecimal(r, ci); } catch { s.CreditedAmount = 0m; }
                try { int bi = r.GetOrdinal("BalanceExtendedSeconds"); s.BalanceExtendedSeconds = r.IsDBNull(bi) ? 0 : r.GetInt32(bi); } catch { s.BalanceExtendedSeconds = 0; }
                list.Add(s);
            }
            return list;
        }

        public Session? GetSession(int id)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Returns null when no row has that id.
            cmd.CommandText = "SELECT * FROM Sessions WHERE Id=@id"; cmd.Parameters.AddWithValue("@id", id);
            using SqliteDataReader r = cmd.ExecuteReader();
            return r.Read() ? ReadSession(r) : null;
        }

        /// <summary>
        /// Overwrites the stored remaining seconds. An unknown id changes no rows, and the
        /// affected-row count is discarded.
        /// </summary>
        public void UpdateSessionInitialSeconds(int sessionId, int newInitialSeconds)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Sessions SET InitialSeconds=@ini WHERE Id=@id";
            cmd.Parameters.AddWithValue("@ini", newInitialSeconds); cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites the credited amount. An unknown id changes no rows, and nothing is reported.
        /// </summary>
        public void UpdateSessionCreditedAmount(int sessionId, decimal creditedAmount)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Sessions SET CreditedAmount=@ca WHERE Id=@id";
            cmd.Parameters.AddWithValue("@ca", creditedAmount); cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites the seconds added from balance. An unknown id changes no rows, and nothing is
        /// reported.
        /// </summary>
        public void UpdateSessionBalanceExtendedSeconds(int sessionId, int balanceExtendedSeconds)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Sessions SET BalanceExtendedSeconds=@bes WHERE Id=@id";
            cmd.Parameters.AddWithValue("@bes", balanceExtendedSeconds); cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps a SELECT * row from Sessions. Columns 0 to 22 are read by position, so they rely on
        /// the table's column order, while later fields are found by name.
        /// </summary>
        private static Session ReadSession(SqliteDataReader r)
        {
            // Positions past 13 are guarded by FieldCount so a table without those columns yields
            // defaults: not paid, no paid date, 0 carry-over seconds, 1 player, not voided, not
            // hidden.
            var s = new Session
            {
                Id = SafeInt(r, 0), ComputerId = SafeInt(r, 1), ComputerNumber = SafeInt(r, 2),
                MemberId = r.IsDBNull(3) ? null : SafeInt(r, 3),
                MemberName = r.IsDBNull(4) ? "Guest" : SafeStr(r, 4),
                Type = (SessionType)SafeInt(r, 5),
                Status = (SessionStatus)SafeInt(r, 6),
                StartTime = ParseDt(r, 7),
                EndTime = r.IsDBNull(8) ? null : ParseDt(r, 8),
                AllocatedMinutes = SafeInt(r, 9), UsedMinutes = SafeInt(r, 10),
                RatePerHour = SafeDecimal(r, 11), TotalCost = SafeDecimal(r, 12),
                ProductsCost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                IsPaid = r.FieldCount > 14 && !r.IsDBNull(14) && SafeInt(r, 14) == 1,
                DatePaid = r.FieldCount > 15 && !r.IsDBNull(15) ? ParseDt(r, 15) : null,
                // CarryOverSeconds: safe read — old DBs may lack column 19
                CarryOverSeconds = r.FieldCount > 19 && !r.IsDBNull(19) ? SafeInt(r, 19) : 0,
                // PlayerCount: safe read (col 20)
                PlayerCount = r.FieldCount > 20 && !r.IsDBNull(20) ? SafeInt(r, 20) : 1,
                // IsVoid: safe read (col 21)
                IsVoid = r.FieldCount > 21 && !r.IsDBNull(21) && SafeInt(r, 21) == 1,
                // IsHidden: safe read (col 22)
                IsHidden = r.FieldCount > 22 && !r.IsDBNull(22) && SafeInt(r, 22) == 1,
                // BonusAmountUsed / DiscountAmountApplied / TaxAmount / Notes / TimeCreditResolved / VoidedAt: read by name if present
                BonusAmountUsed = TryReadDecimal(r, "BonusAmountUsed"),
                DiscountAmountApplied = TryReadDecimal(r, "DiscountAmountApplied"),
                TaxAmount = TryReadDecimal(r, "TaxAmount"),
                Notes = TryReadStr(r, "Notes"),
                TimeCreditResolved = TryReadBool(r, "TimeCreditResolved"),
                VoidedAt = TryReadDateTime(r, "VoidedAt"),
                UserSessionId = TryReadInt(r, "UserSessionId"),
            };
            return s;
        }

        /// <summary>
        /// Like the other TryRead helpers, this returns a default when the column is absent,
        /// because GetOrdinal throws and the catch absorbs it, or when the value is null.
        /// </summary>
        private static int? TryReadInt(SqliteDataReader r, string col)
        {
            try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetInt32(i); }
            catch { return null; }
        }

        private static bool TryReadBool(SqliteDataReader r, string col)
        {
            // Only a stored value of exactly 1 counts as true; a null, absent or other value gives
            // false.
            try { int i = r.GetOrdinal(col); return !r.IsDBNull(i) && r.GetInt32(i) == 1; }
            catch { return false; }
        }
        private static DateTime? TryReadDateTime(SqliteDataReader r, string col)
        {
            // Text that cannot be parsed as a date gives null, the same as a null column.
            try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : DateTime.TryParse(r.GetString(i), out var dt) ? dt : null; }
            catch { return null; }
        }
        private static decimal TryReadDecimal(SqliteDataReader r, string col)
        {
            // Any read error, including a value GetDecimal cannot convert, gives 0 instead of
            // throwing.
            try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? 0m : r.GetDecimal(i); }
            catch { return 0m; }
        }
        private static string TryReadStr(SqliteDataReader r, string col)
        {
            // A null or absent column gives an empty string, never null.
            try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? "" : r.GetString(i); }
            catch { return ""; }
        }

        /// <summary>Marks that the "Time credited to wallet" question has been resolved for this credited session, so it won't be offered again on future pauses.</summary>
        public void SetSessionTimeCreditResolved(int sessionId)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Sets the flag for one session; an unknown id changes no rows.
            cmd.CommandText = "UPDATE Sessions SET TimeCreditResolved=1 WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// When balance is credited to wallet (balance-paid session kept), block any future resume
        /// by that member for that vault row by marking the credited session as TimeCreditResolved=1.
        /// This prevents the Session window from re-offering the "credit or use time?" dialog
        /// after a StaffFix credit operation.
        /// </summary>
        public int BlockResumeForVoidedCreditSessions(int memberId, int? userSessionId, string creditAddedAt)
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Matches ended sessions of Type 0 for this member that still carry a positive
            // CreditedAmount and are not yet resolved. CreditedAmount is cast to REAL so a value
            // stored as text still compares as a number.
            cmd.CommandText = @"UPDATE Sessions SET TimeCreditResolved=1
                WHERE MemberId=@mid AND Type=0 AND Status=1 AND TimeCreditResolved=0
                  AND CAST(CreditedAmount AS REAL) > 0
                  AND (@usid IS NULL OR UserSessionId = @usid OR UserSessionId IS NULL)
                  AND StartTime <= @added AND (EndTime IS NULL OR EndTime >= @added)";
            cmd.Parameters.AddWithValue("@mid", memberId);
            cmd.Parameters.AddWithValue("@usid", userSessionId.HasValue ? userSessionId.Value : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@added", creditAddedAt);
            // Returns how many sessions were flagged, which is 0 when none match.
            return cmd.ExecuteNonQuery();
        }
    }
}
