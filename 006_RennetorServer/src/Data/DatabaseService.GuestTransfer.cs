/*
 * Reads and writes member time credits, user groups and per-member user sessions in SQLite, and
 * moves a guest's open session, credits and balances onto another member. Each public method opens
 * its own connection through Open and disposes it before returning. The two guest methods hold one
 * transaction and hand the connection and transaction to every helper, so their updates all commit
 * together at the end or not at all. An open user session is a UserSessions row with Status 0;
 * closing sets Status 1. Timestamps are written as round-trip "o" strings, so date filters compare
 * text.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    public MemberTimeCredit? GetTimeCreditById(int creditId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps credits that have no payment method, and COALESCE turns the missing
        // name and bank account into empty strings.
        cmd.CommandText = @"SELECT mtc.Id, mtc.MemberId, mtc.Amount, mtc.AmountUsed, mtc.IsPaid, mtc.AddedAt,
                mtc.PaidAt, mtc.MarkedAsPaidBy, mtc.IsVoided, mtc.VoidedAt, mtc.VoidedBy, mtc.Notes, mtc.PaymentMethodId, mtc.UserSessionId, mtc.AddedByName,
                COALESCE(pm.Name,'') AS PaymentMethodName, COALESCE(pm.BankAccount,'') AS BankAccountName
                FROM MemberTimeCredits mtc
                LEFT JOIN PaymentMethods pm ON pm.Id = mtc.PaymentMethodId
                WHERE mtc.Id=@id";
        cmd.Parameters.AddWithValue("@id", creditId);
        using var r = cmd.ExecuteReader();
        // An unknown id yields null rather than an exception.
        if (!r.Read()) return null;
        // Reader ordinals follow the SELECT column order, so adding or reordering a column means
        // shifting every index after it. Both amounts are rounded to four decimals, so a stored
        // 2.50001 comes back as 2.5000.
        return new MemberTimeCredit
        {
            Id = r.GetInt32(0), MemberId = r.GetInt32(1),
            Amount = Math.Round(r.GetDecimal(2), 4), AmountUsed = Math.Round(r.GetDecimal(3), 4),
            IsPaid = r.GetInt32(4) == 1, AddedAt = ParseDt(r,5),
            PaidAt = r.IsDBNull(6) ? null : ParseDt(r,6), MarkedAsPaidBy = SafeStr(r,7),
            IsVoided = r.GetInt32(8) == 1, VoidedAt = r.IsDBNull(9) ? null : ParseDt(r,9),
            VoidedBy = SafeStr(r,10), Notes = SafeStr(r,11),
            PaymentMethodId = r.IsDBNull(12) ? null : r.GetInt32(12),
            UserSessionId   = r.IsDBNull(13) ? null : r.GetInt32(13),
            AddedByName = SafeStr(r,14), PaymentMethodName = SafeStr(r,15), BankAccountName = SafeStr(r,16)
        };
    }

    /// <summary>
    /// Bounds are inclusive at both ends and results come newest-added first. By default only
    /// AddedAt is tested. With usePaidVoidDate a credit is also included if it was paid or voided
    /// inside the range, so a credit added earlier but paid within the range still appears.
    /// </summary>
    public List<MemberTimeCredit> GetTimeCreditsInRange(DateTime from, DateTime to, bool usePaidVoidDate = false)
    {
        var list = new List<MemberTimeCredit>();
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // dateFilter is always one of two fixed literals, so @from and @to are the only values the
        // caller supplies to the SQL.
        string dateFilter = usePaidVoidDate
            ? "(mtc.AddedAt >= @from AND mtc.AddedAt <= @to) OR (mtc.PaidAt >= @from AND mtc.PaidAt <= @to) OR (mtc.VoidedAt >= @from AND mtc.VoidedAt <= @to)"
            : "mtc.AddedAt >= @from AND mtc.AddedAt <= @to";
        // The WHERE wraps dateFilter in parentheses so the three OR branches stay grouped as a
        // single condition.
        cmd.CommandText = $@"SELECT mtc.Id, mtc.MemberId, mtc.Amount, mtc.AmountUsed, mtc.IsPaid, mtc.AddedAt,
                mtc.PaidAt, mtc.MarkedAsPaidBy, mtc.IsVoided, mtc.VoidedAt, mtc.VoidedBy, mtc.Notes,
                mtc.PaymentMethodId, mtc.UserSessionId, mtc.AddedByName,
                COALESCE(pm.Name,'') AS PaymentMethodName, COALESCE(pm.BankAccount,'') AS BankAccountName,
                COALESCE(m.Username,'') AS MemberUsername, COALESCE(mtc.BalanceDeducted,'0') AS BalanceDeducted
                FROM MemberTimeCredits mtc
                LEFT JOIN PaymentMethods pm ON pm.Id = mtc.PaymentMethodId
                LEFT JOIN Members m ON m.Id = mtc.MemberId
                WHERE ({dateFilter})
                ORDER BY mtc.AddedAt DESC";
        // Both bounds are formatted with "o", so the text comparison follows time order only when
        // stored dates use that same format.
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to",   to.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // MemberUsername is empty when the member row is gone. A NULL BalanceDeducted becomes
            // '0' in SQL and then 0 through SafeDecimal.
            list.Add(new MemberTimeCredit
            {
                Id = r.GetInt32(0), MemberId = r.GetInt32(1),
                Amount = Math.Round(r.GetDecimal(2), 4), AmountUsed = Math.Round(r.GetDecimal(3), 4),
                IsPaid = r.GetInt32(4) == 1, AddedAt = ParseDt(r,5),
                PaidAt = r.IsDBNull(6) ? null : ParseDt(r,6), MarkedAsPaidBy = SafeStr(r,7),
                IsVoided = r.GetInt32(8) == 1, VoidedAt = r.IsDBNull(9) ? null : ParseDt(r,9),
                VoidedBy = SafeStr(r,10), Notes = SafeStr(r,11),
                PaymentMethodId = r.IsDBNull(12) ? null : r.GetInt32(12),
                UserSessionId   = r.IsDBNull(13) ? null : r.GetInt32(13),
                AddedByName = SafeStr(r,14), PaymentMethodName = SafeStr(r,15), BankAccountName = SafeStr(r,16),
                MemberUsername = SafeStr(r,17), BalanceDeducted = SafeDecimal(r,18,0)
            });
        }
        return list;
    }

    // ── User Groups ────────────────────────────────────────────────────────────

    public List<Shared.Models.UserGroup> GetUserGroups()
    {
        var list = new List<Shared.Models.UserGroup>();
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // COALESCE supplies defaults for NULL columns: one simultaneous session, one active offer,
        // and false for the three flags. The AllowedDeviceTypes column is read into
        // DisallowedDeviceTypes, and a NULL becomes an empty string.
        cmd.CommandText = "SELECT Id,Name,SessionDiscountPercent,ProductDiscountPercent,AllowedDeviceTypes,IsDefault,COALESCE(MaxSimultaneousSessions,1),COALESCE(MaxActiveOffers,1),COALESCE(IsSystem,0),COALESCE(ExcludeFromMilestones,0),COALESCE(HideLogoutButton,0) FROM UserGroups ORDER BY Id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Shared.Models.UserGroup
        {
            Id=SafeInt(r,0,0), Name=SafeStr(r,1),
            SessionDiscountPercent=SafeInt(r,2,0), ProductDiscountPercent=SafeInt(r,3,0),
            DisallowedDeviceTypes=r.IsDBNull(4)?"":SafeStr(r,4),
            IsDefault=SafeInt(r,5,0)==1,
            MaxSimultaneousSessions=SafeInt(r,6,0),
            MaxActiveOffers=SafeInt(r,7,0),
            IsSystem=SafeInt(r,8,0)==1,
            ExcludeFromMilestones=SafeInt(r,9,0)==1,
            HideLogoutButton=SafeInt(r,10,0)==1
        });
        return list;
    }

    /// <summary>
    /// IsDefault is always written as 0 and IsSystem is left to the column default, so groups added
    /// here are never the default. last_insert_rowid runs in the same command on the same
    /// connection and returns the new Id.
    /// </summary>
    public int AddUserGroup(Shared.Models.UserGroup g)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO UserGroups
                (Name,SessionDiscountPercent,ProductDiscountPercent,AllowedDeviceTypes,IsDefault,MaxSimultaneousSessions,MaxActiveOffers,ExcludeFromMilestones,HideLogoutButton)
                VALUES(@n,@sd,@pd,@adt,0,@mss,@mao,@efm,@hlb); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n",g.Name);cmd.Parameters.AddWithValue("@sd",g.SessionDiscountPercent);
        cmd.Parameters.AddWithValue("@pd",g.ProductDiscountPercent);cmd.Parameters.AddWithValue("@adt",g.DisallowedDeviceTypes);
        cmd.Parameters.AddWithValue("@mss",g.MaxSimultaneousSessions);cmd.Parameters.AddWithValue("@mao",g.MaxActiveOffers);
        cmd.Parameters.AddWithValue("@efm",g.ExcludeFromMilestones?1:0);
        cmd.Parameters.AddWithValue("@hlb",g.HideLogoutButton?1:0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// IsDefault and IsSystem are not in the SET list, so they cannot change here. An Id that
    /// matches no row updates nothing and raises no error.
    /// </summary>
    public void UpdateUserGroup(Shared.Models.UserGroup g)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE UserGroups SET Name=@n,SessionDiscountPercent=@sd,
                ProductDiscountPercent=@pd,AllowedDeviceTypes=@adt,
                MaxSimultaneousSessions=@mss, MaxActiveOffers=@mao, ExcludeFromMilestones=@efm,
                HideLogoutButton=@hlb WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",g.Name);cmd.Parameters.AddWithValue("@sd",g.SessionDiscountPercent);
        cmd.Parameters.AddWithValue("@pd",g.ProductDiscountPercent);cmd.Parameters.AddWithValue("@adt",g.DisallowedDeviceTypes);
        cmd.Parameters.AddWithValue("@mss",g.MaxSimultaneousSessions);cmd.Parameters.AddWithValue("@mao",g.MaxActiveOffers);
        cmd.Parameters.AddWithValue("@efm",g.ExcludeFromMilestones?1:0);
        cmd.Parameters.AddWithValue("@hlb",g.HideLogoutButton?1:0);
        cmd.Parameters.AddWithValue("@id",g.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteUserGroup(int id)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // The guard leaves default and system groups in place and does nothing without reporting
        // it. Members that point at a deleted group are not changed here; BatchMoveUserGroup can
        // reassign them.
        cmd.CommandText = "DELETE FROM UserGroups WHERE Id=@id AND IsDefault=0 AND COALESCE(IsSystem,0)=0";
        cmd.Parameters.AddWithValue("@id",id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds the system group named 'Guest' or creates it. A new one has no discounts, one
    /// simultaneous session, zero active offers, IsSystem 1 and ExcludeFromMilestones 1, and the
    /// method returns its Id.
    /// </summary>
    public int EnsureGuestUserGroup()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM UserGroups WHERE IsSystem=1 AND Name='Guest' LIMIT 1";
        var r = cmd.ExecuteScalar();
        if (r != null && r != DBNull.Value) return Convert.ToInt32(r);
        using var ins = conn.CreateCommand();
        ins.CommandText = @"INSERT INTO UserGroups
                (Name,SessionDiscountPercent,ProductDiscountPercent,AllowedDeviceTypes,IsDefault,MaxSimultaneousSessions,MaxActiveOffers,IsSystem,ExcludeFromMilestones)
                VALUES('Guest',0,0,'',0,1,0,1,1); SELECT last_insert_rowid();";
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    public int GetDefaultMemberUserGroupId()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A row must be both default and system to match. When no such row exists the method
        // returns group 1 without checking that it exists.
        cmd.CommandText = "SELECT Id FROM UserGroups WHERE IsDefault=1 AND COALESCE(IsSystem,0)=1 LIMIT 1";
        var r = cmd.ExecuteScalar();
        return r != null && r != DBNull.Value ? Convert.ToInt32(r) : 1;
    }

    public int CountMembersInGroup(int groupId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Counts only Members rows, matched by UserGroupId.
        cmd.CommandText = "SELECT COUNT(*) FROM Members WHERE UserGroupId=@g";
        cmd.Parameters.AddWithValue("@g", groupId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int BatchMoveUserGroup(int fromGroupId, int toGroupId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Returns the number of members moved. For example, five members in group 3 moved to group
        // 1 returns 5. If fromGroupId equals toGroupId, the same rows are rewritten unchanged and
        // still counted.
        cmd.CommandText = "UPDATE Members SET UserGroupId=@to WHERE UserGroupId=@from";
        cmd.Parameters.AddWithValue("@to", toGroupId);
        cmd.Parameters.AddWithValue("@from", fromGroupId);
        return cmd.ExecuteNonQuery();
    }

    // ── User Sessions (bolsa de miembro) ──────────────────────────────────────

    // Devuelve la sesión OPEN si existe; sinó la crea. Una única "bolsa" por miembro.
    public int GetOrCreateUserSession(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // If more than one open session exists, the one with the highest Id wins. A new session
        // gets Status 0 and the server's local time.
        cmd.CommandText = "SELECT Id FROM UserSessions WHERE MemberId=@mid AND Status=0 ORDER BY Id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@mid", memberId);
        var existing = cmd.ExecuteScalar();
        if (existing != null && existing != DBNull.Value) return Convert.ToInt32(existing);
        using var ins = conn.CreateCommand();
        ins.CommandText = "INSERT INTO UserSessions (MemberId,Status,CreatedAt) VALUES (@mid,0,@now); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("@mid", memberId);
        ins.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    // Intercambia la UserSession abierta de un invitado con la de otro miembro, junto con
    // sus wallets y cierres de sesión registrados.
    public void TransferGuestUserSession(int srcMemberId, int dstMemberId)
    {
        // Every step runs on one transaction, so a failed swap leaves both members as they were.
        using var conn = Open();
        using var trans = conn.BeginTransaction();

        var srcUsId = FindOpenUserSessionId(conn, trans, srcMemberId);
        // Without an open session on the source nothing is swapped, wallets and logouts included.
        if (!srcUsId.HasValue) { trans.Rollback(); return; }

        // Both session ids and both usernames are read before any change. The second swap
        // therefore targets the destination's original session, not the one just reassigned, and
        // each member gets the other's earlier username.
        var dstUsId = FindOpenUserSessionId(conn, trans, dstMemberId);
        var srcUsername = ResolveUsername(conn, trans, srcMemberId);
        var dstUsername = ResolveUsername(conn, trans, dstMemberId);

        SwapUserSessionOwner(conn, trans, srcUsId.Value, srcMemberId, dstMemberId, dstUsername);
        // When the destination has no open session, the source's session just moves over and
        // nothing comes back.
        if (dstUsId.HasValue)
            SwapUserSessionOwner(conn, trans, dstUsId.Value, dstMemberId, srcMemberId, srcUsername);
        SwapMemberWallets(conn, trans, srcMemberId, dstMemberId);
        SwapTrackedLogouts(conn, trans, srcMemberId, dstMemberId);
        ClearDismissedDebtor(conn, trans, srcMemberId);
        ClearDismissedDebtor(conn, trans, dstMemberId);

        // This is the only commit. An exception before it disposes the transaction uncommitted,
        // which rolls everything back.
        trans.Commit();
    }

    // Variante de GetOrCreateUserSession que recibe la conexión y transacción ya abiertas
    private int GetOrCreateOpenUserSession(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction trans, int memberId)
    {
        // The insert must carry trans because Microsoft.Data.Sqlite rejects a command without the
        // open transaction on that connection. Being inside the transaction also lets this step
        // roll back with the rest.
        var existing = FindOpenUserSessionId(conn, trans, memberId);
        if (existing.HasValue) return existing.Value;
        using var ins = conn.CreateCommand();
        ins.Transaction = trans;
        ins.CommandText = "INSERT INTO UserSessions (MemberId,Status,CreatedAt) VALUES (@mid,0,@now); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("@mid", memberId);
        ins.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    // Traslada al cliente las sesiones y productos sin pagar del invitado, sus bonos pendientes
    // y su saldo, y cierra la UserSession del invitado.
    public void MoveGuestDebtToMember(int guestMemberId, int destMemberId)
    {
        // One transaction covers sessions, credits, time balance, money balance and closing. The
        // destination always ends with an open session, even when the guest has nothing to move.
        using var conn = Open();
        using var trans = conn.BeginTransaction();

        // srcUsId may be null. Then no sessions or products move, and only credits with no
        // UserSessionId are considered below.
        var srcUsId = FindOpenUserSessionId(conn, trans, guestMemberId);
        var destUsId = GetOrCreateOpenUserSession(conn, trans, destMemberId);
        var newName  = ResolveUsername(conn, trans, destMemberId);
        decimal amount; // pendiente de bonos trasladado al cliente

        // ── Mover sesiones ────────────────────────────────────────────────────
        if (srcUsId.HasValue)
        {
            var sessionIds = new List<int>();
            using (var selCmd = conn.CreateCommand()) {
                selCmd.Transaction = trans;
                // Only unpaid and non-void sessions are picked; COALESCE counts NULL flags as 0.
                // Paid or void sessions stay on the guest's session and close with it.
                selCmd.CommandText = "SELECT Id FROM Sessions WHERE UserSessionId=@src AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0";
                selCmd.Parameters.AddWithValue("@src", srcUsId.Value);
                using var selR = selCmd.ExecuteReader();
                while (selR.Read()) sessionIds.Add(selR.GetInt32(0));
            }
            // Skipping an empty list also keeps the SQL from containing an empty IN ().
            if (sessionIds.Count > 0)
            {
                // The ids come from GetInt32, so the list holds only digits and commas, for
                // example "12,15" for ids 12 and 15.
                var sessionIdList = string.Join(",", sessionIds);
                using (var updCmd = conn.CreateCommand()) {
                    updCmd.Transaction = trans;
                    updCmd.CommandText = $"UPDATE Sessions SET UserSessionId=@dst, MemberId=@mid, MemberName=@mn WHERE Id IN ({sessionIdList})";
                    updCmd.Parameters.AddWithValue("@dst", destUsId);
                    updCmd.Parameters.AddWithValue("@mid", destMemberId);
                    updCmd.Parameters.AddWithValue("@mn", newName);
                    updCmd.ExecuteNonQuery();
                }
                using (var updMoves = conn.CreateCommand()) {
                    updMoves.Transaction = trans;
                    // The financial records tied to the moved sessions are re-attributed to the
                    // destination member and name; their amounts are untouched.
                    updMoves.CommandText = $"UPDATE FinancialTransactions SET MemberId=@mid, MemberName=@mn WHERE SessionId IN ({sessionIdList})";
                    updMoves.Parameters.AddWithValue("@mid", destMemberId);
                    updMoves.Parameters.AddWithValue("@mn", newName);
                    updMoves.ExecuteNonQuery();
                }
            }
            using (var updP = conn.CreateCommand()) {
                updP.Transaction = trans;
                // Products move by the guest's user session only, with the same unpaid and
                // non-void filter as sessions.
                updP.CommandText = "UPDATE SessionProducts SET UserSessionId=@dst WHERE UserSessionId=@src AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0";
                updP.Parameters.AddWithValue("@dst", destUsId);
                updP.Parameters.AddWithValue("@src", srcUsId.Value);
                updP.ExecuteNonQuery();
            }
        }

        // ── Mover bonos ───────────────────────────────────────────────────────
        object srcUsParam = (object?)srcUsId ?? DBNull.Value;

        // Adds up what is left on each non-voided guest credit that is unpaid or not fully used.
        // Example: a paid credit with Amount 10 and AmountUsed 4 gives 6, and an unpaid credit of
        // 5 with nothing used gives 5, so amount is 11. When srcUsParam is DBNull,
        // UserSessionId=@src is never true in SQL, so only credits with no session count.
        using (var sumCmd = conn.CreateCommand())
        {
            sumCmd.Transaction = trans;
            // The CAST compares used against total as numbers.
            sumCmd.CommandText = @"SELECT COALESCE(SUM(Amount - AmountUsed), 0) FROM MemberTimeCredits WHERE MemberId=@gid AND COALESCE(IsVoided,0)=0
                  AND (COALESCE(IsPaid,0)=0 OR CAST(AmountUsed AS REAL) < CAST(Amount AS REAL))
                  AND (UserSessionId=@src OR UserSessionId IS NULL)";
            sumCmd.Parameters.AddWithValue("@gid", guestMemberId);
            sumCmd.Parameters.AddWithValue("@src", srcUsParam);
            // The sum must run before the update below. That update changes MemberId, so the same
            // filter afterwards would find nothing.
            amount = Convert.ToDecimal(sumCmd.ExecuteScalar());
        }
        using (var updC = conn.CreateCommand())
        {
            updC.Transaction = trans;
            // The WHERE matches the sum exactly, so the credits moved are the ones whose remainder
            // makes up amount.
            updC.CommandText = @"UPDATE MemberTimeCredits SET UserSessionId=@dst, MemberId=@mid WHERE MemberId=@gid AND COALESCE(IsVoided,0)=0
                  AND (COALESCE(IsPaid,0)=0 OR CAST(AmountUsed AS REAL) < CAST(Amount AS REAL))
                  AND (UserSessionId=@src OR UserSessionId IS NULL)";
            updC.Parameters.AddWithValue("@dst", destUsId);
            updC.Parameters.AddWithValue("@mid", destMemberId);
            updC.Parameters.AddWithValue("@gid", guestMemberId);
            updC.Parameters.AddWithValue("@src", srcUsParam);
            updC.ExecuteNonQuery();
        }

        // ── Ajustar TimeBalance ───────────────────────────────────────────────
        if (amount != 0)
        {
            // The guest's TimeBalance drops by amount with a floor of 0, while the destination
            // rises by the full amount. Example: guest 3, amount 11 gives guest 0 and destination
            // +11.
            using (var dec = conn.CreateCommand())
            {
                dec.Transaction = trans;
                dec.CommandText = "UPDATE Members SET TimeBalance=MAX(0, ROUND(TimeBalance-@a, 4)) WHERE Id=@id";
                dec.Parameters.AddWithValue("@a", amount);
                dec.Parameters.AddWithValue("@id", guestMemberId);
                dec.ExecuteNonQuery();
            }
            using (var inc = conn.CreateCommand())
            {
                inc.Transaction = trans;
                inc.CommandText = "UPDATE Members SET TimeBalance=ROUND(TimeBalance+@a, 4) WHERE Id=@id";
                inc.Parameters.AddWithValue("@a", amount);
                inc.Parameters.AddWithValue("@id", destMemberId);
                inc.ExecuteNonQuery();
            }
        }

        // ── Saldo del invitado: pasa al cliente y se deja a cero ──────────────
        decimal guestBalance, guestBonus;
        // Reads both balances inside the transaction, before the guest is zeroed.
        using (var gb = conn.CreateCommand())
        {
            gb.Transaction = trans;
            gb.CommandText = "SELECT Balance, BonusBalance FROM Members WHERE Id=@id";
            gb.Parameters.AddWithValue("@id", guestMemberId);
            using var r = gb.ExecuteReader();
            r.Read();
            guestBalance = SafeDecimal(r, 0, 0);
            guestBonus = SafeDecimal(r, 1, 0);
        }
        // A negative balance is nonzero too, so guest debt moves as well: a guest Balance of -4
        // lowers the destination by 4.
        if (guestBalance != 0 || guestBonus != 0)
        {
            using (var dest = conn.CreateCommand())
            {
                dest.Transaction = trans;
                // Example: guest Balance 7.5 and BonusBalance 2 add 7.5 and 2 to the destination,
                // rounded to four decimals.
                dest.CommandText = "UPDATE Members SET Balance=ROUND(Balance+@b, 4), BonusBalance=ROUND(BonusBalance+@bn, 4) WHERE Id=@id";
                dest.Parameters.AddWithValue("@b", guestBalance);
                dest.Parameters.AddWithValue("@bn", guestBonus);
                dest.Parameters.AddWithValue("@id", destMemberId);
                dest.ExecuteNonQuery();
            }
            using (var regl = conn.CreateCommand())
            {
                regl.Transaction = trans;
                // The guest is zeroed only after the destination has been credited, both in the
                // same transaction.
                regl.CommandText = "UPDATE Members SET Balance=0, BonusBalance=0 WHERE Id=@id";
                regl.Parameters.AddWithValue("@id", guestMemberId);
                regl.ExecuteNonQuery();
            }
        }

        // ── Cerrar la UserSession del invitado ────────────────────────────────
        if (srcUsId.HasValue)
        {
            using (var cls = conn.CreateCommand()) {
                cls.Transaction = trans;
                // Closing marks Status 1 with the local time. Paid or void sessions and products
                // still linked to it stay on this closed session.
                cls.CommandText = "UPDATE UserSessions SET Status=1, ClosedAt=@now WHERE Id=@id";
                cls.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
                cls.Parameters.AddWithValue("@id", srcUsId.Value);
                cls.ExecuteNonQuery();
            }
        }

        // Nothing above is visible to other connections until this commit.
        trans.Commit();
    }
}
