using System;
using System.Collections.Generic;
using System.Linq;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Recarrega uma sessão já encerrada para reabri-la ao adicionar tempo.
        /// Reativa a sessão, atualiza os campos de tempo/computador e remove os
        /// FinancialTransactions antigos para que a mesma linha possa ser reutilizada pelo
        /// próximo encerramento (InsertFinancialTransaction usa INSERT, não ON CONFLICT).
        /// Quando <paramref name="keepPayment"/> = true as colunas de pagamento da Session
        /// são preservadas.
        /// </summary>
        public void ReopenSession(int sessionId, int computerId, int computerNumber,
            int initialSeconds, int carryOverSeconds, DateTime newStartTime,
            bool keepPayment = false)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // With keepPayment, IsPaid and DatePaid stay as they were. Without it, the
                // reopened session becomes unpaid again. In both cases EndTime is cleared and
                // Status returns to 0.
                cmd.CommandText = keepPayment
                    ? @"UPDATE Sessions SET
                        Status=0, EndTime=NULL, StartTime=@st,
                        ComputerId=@cid, ComputerNumber=@cn,
                        InitialSeconds=@ini, CarryOverSeconds=@cos
                        WHERE Id=@id"
                    : @"UPDATE Sessions SET
                        Status=0, EndTime=NULL, IsPaid=0, DatePaid=NULL, StartTime=@st,
                        ComputerId=@cid, ComputerNumber=@cn,
                        InitialSeconds=@ini, CarryOverSeconds=@cos
                        WHERE Id=@id";
                // The "o" round-trip format keeps stored times sortable as text, which the EndTime
                // filter in GetUnpaidSessions relies on.
                cmd.Parameters.AddWithValue("@st", newStartTime.ToString("o"));
                cmd.Parameters.AddWithValue("@cid", computerId);
                cmd.Parameters.AddWithValue("@cn", computerNumber);
                cmd.Parameters.AddWithValue("@ini", initialSeconds);
                cmd.Parameters.AddWithValue("@cos", carryOverSeconds);
                cmd.Parameters.AddWithValue("@id", sessionId);
                cmd.ExecuteNonQuery();

                // Limpa o FinancialTransaction da primeira finalização para que o
                // próximo encerramento possa gravar uma linha nova (INSERT, nunca ON CONFLICT).
                using var clear = conn.CreateCommand();
                clear.Transaction = tx;
                // Every FinancialTransactions row for the session is removed, including its
                // payment split and TotalPaid. A later closing starts from an empty row.
                clear.CommandText = "DELETE FROM FinancialTransactions WHERE SessionId=@sid";
                clear.Parameters.AddWithValue("@sid", sessionId);
                clear.ExecuteNonQuery();

                // The session update and the delete commit together, so a session is never
                // reopened while keeping its old transaction row.
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Atualiza apenas o campo DatePaid de uma sessão já paga,
        /// além de propagar a mesma data para a linha correspondente em FinancialTransactions.
        /// </summary>
        public bool UpdateSessionDatePaid(int sessionId, DateTime newDate)
        {
            string dt = newDate.ToString("o");
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Sessions SET DatePaid=@d WHERE Id=@id AND IsPaid=1 AND IsVoid=0";
                cmd.Parameters.AddWithValue("@d", dt);
                cmd.Parameters.AddWithValue("@id", sessionId);
                // Returns false without changes when the session does not exist, is unpaid or is
                // void.
                if (cmd.ExecuteNonQuery() == 0) { tx.Rollback(); return false; }

                using var cmd2 = conn.CreateCommand();
                cmd2.Transaction = tx;
                // Every FinancialTransactions row of the session gets the new date. No row at all
                // is not treated as a failure.
                cmd2.CommandText = "UPDATE FinancialTransactions SET DateTimePaid=@d WHERE SessionId=@sid";
                cmd2.Parameters.AddWithValue("@d", dt);
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.ExecuteNonQuery();

                tx.Commit();
                return true;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Marca uma sessão como paga na tabela Sessions E na tabela FinancialTransactions
        /// em uma única transação atômica, usando a hora atual.
        /// </summary>
        public void MarkSessionPaid(
            int sessionId,
            int? employeeId = null, string employeeName = "")
        {
            // Both tables receive the same local timestamp string, so their paid dates match
            // exactly.
            string dt = DateTime.Now.ToString("o");
            using var conn = Open();
            using var tx   = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Sessions SET IsPaid=1,DatePaid=@d,PaidByEmployeeId=@eid,PaidByName=@en WHERE Id=@id";
                cmd.Parameters.AddWithValue("@d",   dt);
                // A null employee id is stored as NULL. Passing C# null directly as a parameter
                // value would not bind as a database NULL.
                cmd.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@en",  employeeName);
                cmd.Parameters.AddWithValue("@id",  sessionId);
                cmd.ExecuteNonQuery();

                using var cmd2 = conn.CreateCommand();
                cmd2.Transaction = tx;
                cmd2.CommandText = "UPDATE FinancialTransactions SET IsPaid=1,DateTimePaid=@d,EmployeeId=@eid,EmployeeName=@en WHERE SessionId=@sid";
                cmd2.Parameters.AddWithValue("@d",   dt);
                cmd2.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
                cmd2.Parameters.AddWithValue("@en",  employeeName);
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.ExecuteNonQuery();

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Marca o tempo/custo da sessão como pago em uma data específica e com o método informado.
        /// Usado pela reconciliação de sessões antigas, onde a data provável de finalização do tempo
        /// é dada pelo EndTime; produtos continuam podendo ser pagos separadamente depois.
        /// </summary>
        public void MarkSessionTimeCostPaidAt(int sessionId, DateTime paidAt, int paymentMethodId)
        {
            string dt = paidAt.ToString("o");
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The employee columns are not touched here, so any earlier PaidBy values remain.
                cmd.CommandText = "UPDATE Sessions SET IsPaid=1,DatePaid=@d,PaymentMethod=@pm WHERE Id=@id";
                cmd.Parameters.AddWithValue("@d", dt);
                cmd.Parameters.AddWithValue("@pm", paymentMethodId);
                cmd.Parameters.AddWithValue("@id", sessionId);
                cmd.ExecuteNonQuery();

                using var cmd2 = conn.CreateCommand();
                cmd2.Transaction = tx;
                cmd2.CommandText = "UPDATE FinancialTransactions SET IsPaid=1,DateTimePaid=@d,PaymentMethod=@pm WHERE SessionId=@sid";
                cmd2.Parameters.AddWithValue("@d", dt);
                cmd2.Parameters.AddWithValue("@pm", paymentMethodId);
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.ExecuteNonQuery();

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Marca uma sessão como paga em uma data específica (ex: data em que o membro quitou
        /// a dívida), atualizando Sessions E FinancialTransactions em uma transação atômica.
        /// </summary>
        public void MarkSessionPaidAt(int sessionId, DateTime paidAt,
            int paymentMethodId = 0,
            int? employeeId = null, string employeeName = "")
        {
            string dt = paidAt.ToString("o");
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Sessions SET IsPaid=1,DatePaid=@d,PaymentMethod=@pm,PaidByEmployeeId=@eid,PaidByName=@en WHERE Id=@id";
                cmd.Parameters.AddWithValue("@d",   dt);
                // A method id of 0 is written as given. It is not turned into NULL.
                cmd.Parameters.AddWithValue("@pm",  paymentMethodId);
                cmd.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@en",  employeeName);
                cmd.Parameters.AddWithValue("@id",  sessionId);
                cmd.ExecuteNonQuery();

                using var cmd2 = conn.CreateCommand();
                cmd2.Transaction = tx;
                cmd2.CommandText = "UPDATE FinancialTransactions SET IsPaid=1,DateTimePaid=@d,PaymentMethod=@pm,EmployeeId=@eid,EmployeeName=@en WHERE SessionId=@sid";
                cmd2.Parameters.AddWithValue("@d",   dt);
                cmd2.Parameters.AddWithValue("@pm",  paymentMethodId);
                cmd2.Parameters.AddWithValue("@eid", (object?)employeeId ?? DBNull.Value);
                cmd2.Parameters.AddWithValue("@en",  employeeName);
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.ExecuteNonQuery();

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }
        /// <summary>Oculta (soft hide) uma sessão do client sem remover do banco.</summary>
        public void HideSession(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Only the IsHidden flag changes. Hidden sessions drop out of GetUnpaidSessions and
            // out of the MemberTotalDebt sum.
            cmd.CommandText = "UPDATE Sessions SET IsHidden=1 WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Clears the paid flag and date on the session and the paid flag on its transaction rows.
        /// The two updates run without a shared transaction. FinancialTransactions.DateTimePaid,
        /// PaymentMethod and the employee columns are left as they were.
        /// </summary>
        public void MarkSessionUnpaid(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Sessions SET IsPaid=0, DatePaid=NULL WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "UPDATE FinancialTransactions SET IsPaid=0 WHERE SessionId=@sid";
            cmd2.Parameters.AddWithValue("@sid", sessionId);
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Vincula uma sessão já encerrada a um membro e tenta debitar
        /// o custo da sessão do saldo do membro.
        /// Retorna true se o membro tinha saldo suficiente e a dívida foi quitada;
        /// false se o saldo era insuficiente (sessão fica com vínculo de membro, mas pendente)
        /// ou se a sessão ou o membro não existem.
        /// </summary>
        public bool TransferDebtToMember(int sessionId, int memberId, int? employeeId = null, string employeeName = "")
        {
            using var conn = Open();
            using var tx   = conn.BeginTransaction();

            // Obtém o custo da sessão
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"SELECT TotalCost, COALESCE(IsPaid,0), COALESCE(IsVoid,0),
                COALESCE((SELECT SUM(TotalPaid) FROM FinancialTransactions WHERE SessionId=@id), 0)
                + COALESCE((SELECT SUM(TotalPrice) FROM SessionProducts
                            WHERE SessionId=@id AND COALESCE(IsPaid,0)=1 AND COALESCE(IsVoid,0)=0), 0)
                FROM Sessions WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            using var r = cmd.ExecuteReader();
            // Returning here leaves the transaction uncommitted, so disposing it rolls back and
            // nothing is written. The same applies when the member is missing below.
            if (!r.Read()) return false;
            decimal cost = SafeDecimal(r, 0);
            if (r.GetInt64(1) != 0 || r.GetInt64(2) != 0) return false;
            cost = Math.Max(0m, cost - SafeDecimal(r, 3));
            r.Close();

            // Verifica saldo do membro
            using var cmd2 = conn.CreateCommand();
            cmd2.Transaction = tx;
            cmd2.CommandText = "SELECT Balance FROM Members WHERE Id=@id";
            cmd2.Parameters.AddWithValue("@id", memberId);
            using var r2 = cmd2.ExecuteReader();
            // When the member row is missing, the session is not linked to the member and false is
            // returned, the same result as for insufficient balance.
            if (!r2.Read()) return false;
            decimal memberBalance = SafeDecimal(r2, 0);
            r2.Close();

            // Sempre vincula o membro
            using var cmdLink = conn.CreateCommand();
            cmdLink.Transaction = tx;
            cmdLink.CommandText = "UPDATE Sessions SET MemberId=@mid WHERE Id=@id";
            cmdLink.Parameters.AddWithValue("@mid", memberId);
            cmdLink.Parameters.AddWithValue("@id",  sessionId);
            cmdLink.ExecuteNonQuery();

            // The debt counts as settled only when the member's balance covers the whole cost. A
            // balance exactly equal to the cost, or a zero-cost session, also counts as paid.
            bool paid = memberBalance >= cost;
            if (paid)
            {
                // Debita saldo do membro
                using var cmdBal = conn.CreateCommand();
                cmdBal.Transaction = tx;
                // The member's balance is reduced by the remaining cost in one statement. The balance
                // was already compared with the cost above, so this never takes it below zero from
                // this path alone.
                cmdBal.CommandText = "UPDATE Members SET Balance=Balance-@c WHERE Id=@id";
                cmdBal.Parameters.AddWithValue("@c",  cost);
                cmdBal.Parameters.AddWithValue("@id", memberId);
                cmdBal.ExecuteNonQuery();
            }

            // Only the link and the balance debit are committed together. The steps below run on
            // their own connections after this commit.
            tx.Commit();

            // This runs after the commit, so the member link and any debit stay in place even if
            // this call or the payment marking below throws.
            LinkSessionToUserSession(sessionId, memberId);

            // Marca como paga e attribui o usuário logado como recebedor
            if (paid)
            {
                int balanceMethodId = GetBalancePaymentMethodId();
                // The session and its products are marked paid only when a balance payment method
                // id is positive. With paid true and no such method, the balance has already been
                // debited while the session keeps IsPaid=0.
                if (balanceMethodId > 0)
                {
                    MarkSessionPaidAt(sessionId, DateTime.Now, balanceMethodId, employeeId, employeeName);
                    // Quita todos os produtos adicionados à sessão pelo mesmo meio
                    MarkAllProductsPaidForSession(sessionId, balanceMethodId);
                }
            }

            return paid;
        }

        /// <summary>
        /// Aplica um débito de saldo a uma sessão: acrescenta o valor na coluna
        /// FinancialTransactions.TotalPaid do atendimento.
        /// O saldo do membro NÃO é debitado aqui.
        /// </summary>
        public void ApplyBalanceDeduction(int sessionId, decimal amount)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE FinancialTransactions SET TotalPaid = TotalPaid + @a WHERE SessionId = @sid";
            cmd.Parameters.AddWithValue("@a", amount);
            cmd.Parameters.AddWithValue("@sid", sessionId);
            // When no transaction row exists yet, one is created holding only this amount.
            // Repeated calls then add onto that row.
            if (cmd.ExecuteNonQuery() == 0)
            {
                using var cmd2 = conn.CreateCommand();
                cmd2.CommandText = @"INSERT INTO FinancialTransactions
                    (SessionId, TotalPaid, DateTimeAdded) VALUES (@sid, @a, @dt)";
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.Parameters.AddWithValue("@a", amount);
                cmd2.Parameters.AddWithValue("@dt", DateTime.Now.ToString("o"));
                cmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Diminui o custo cobrado de uma sessão em <paramref name="unusedAmount"/> (tempo não
        /// consumido ao remover crédito parcialmente) para que o total registrado bata com o que
        /// foi de fato recebido. Aplicado tanto a Sessions.TotalCost quanto a
        /// FinancialTransactions.TotalAmount.
        /// </summary>
        public void ShrinkSessionCostByUnusedAmount(int sessionId, decimal unusedAmount)
        {
            // Zero or negative amounts are ignored, so this can never raise the cost.
            if (unusedAmount <= 0) return;

            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The cost is clamped at zero. For example, a cost of 5 with an unused amount of 8
            // becomes 0, not -3.
            cmd.CommandText = @"UPDATE Sessions SET TotalCost=MAX(0, TotalCost-@a) WHERE Id=@id";
            cmd.Parameters.AddWithValue("@a", unusedAmount);
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();

            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = @"UPDATE FinancialTransactions SET TotalAmount=MAX(0, TotalAmount-@a) WHERE SessionId=@id";
            cmd2.Parameters.AddWithValue("@a", unusedAmount);
            cmd2.Parameters.AddWithValue("@id", sessionId);
            cmd2.ExecuteNonQuery();
        }
        /// <summary>
        /// Atualiza as colunas de split de pagamento (BalanceDeducted, BonusDeducted,
        /// TimeBalanceDeducted) da FinancialTransactions de uma sessão.
        /// </summary>
        public void RecordSessionPaymentSplit(int sessionId,
            decimal balanceAmt, decimal bonusAmt, decimal timeBalAmt)
        {
            // A call where no part is positive writes nothing. Otherwise negative parts are still
            // added as given.
            if (balanceAmt <= 0 && bonusAmt <= 0 && timeBalAmt <= 0) return;

            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE FinancialTransactions SET
                BalanceDeducted = BalanceDeducted + @b,
                BonusDeducted = BonusDeducted + @bo,
                TimeBalanceDeducted = TimeBalanceDeducted + @tb
                WHERE SessionId = @sid";
            cmd.Parameters.AddWithValue("@b",  balanceAmt);
            cmd.Parameters.AddWithValue("@bo", bonusAmt);
            cmd.Parameters.AddWithValue("@tb", timeBalAmt);
            cmd.Parameters.AddWithValue("@sid", sessionId);
            // If no transaction row exists yet, the first split creates it. Later calls accumulate
            // onto the existing columns.
            if (cmd.ExecuteNonQuery() == 0)
            {
                using var cmd2 = conn.CreateCommand();
                cmd2.CommandText = @"INSERT INTO FinancialTransactions
                    (SessionId, BalanceDeducted, BonusDeducted, TimeBalanceDeducted, DateTimeAdded) VALUES (@sid, @b, @bo, @tb, @dt)";
                cmd2.Parameters.AddWithValue("@sid", sessionId);
                cmd2.Parameters.AddWithValue("@b",  balanceAmt);
                cmd2.Parameters.AddWithValue("@bo", bonusAmt);
                cmd2.Parameters.AddWithValue("@tb", timeBalAmt);
                cmd2.Parameters.AddWithValue("@dt", DateTime.Now.ToString("o"));
                cmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lê as colunas de split de pagamento (BalanceDeducted, BonusDeducted,
        /// TimeBalanceDeducted) da FinancialTransactions de uma sessão.
        /// </summary>
        public (decimal balance, decimal bonus, decimal timeBalance) GetSessionPaymentSplit(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT COALESCE(SUM(BalanceDeducted),0), COALESCE(SUM(BonusDeducted),0), COALESCE(SUM(TimeBalanceDeducted),0) FROM FinancialTransactions WHERE SessionId=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            using var r = cmd.ExecuteReader();
            // A session with no transaction row reports a zero split.
            if (!r.Read()) return (0, 0, 0);
            return (SafeDecimal(r, 0), SafeDecimal(r, 1), SafeDecimal(r, 2));
        }

        /// <summary>
        /// Reassigna a dívida de uma sessão para outro membro.
        /// Atualiza Sessions.MemberId/MemberName e FinancialTransactions.MemberId/MemberName.
        /// </summary>
        public void ReassignSessionMember(int sessionId, int newMemberId, string newMemberName)
        {
            using var conn = Open();
            using var tx   = conn.BeginTransaction();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE Sessions SET MemberId=@mid, MemberName=@mn WHERE Id=@id";
                cmd.Parameters.AddWithValue("@mid", newMemberId);
                cmd.Parameters.AddWithValue("@mn",  newMemberName);
                cmd.Parameters.AddWithValue("@id",  sessionId);
                cmd.ExecuteNonQuery();

                using var cmd2 = conn.CreateCommand();
                cmd2.Transaction = tx;
                cmd2.CommandText = @"UPDATE FinancialTransactions SET MemberId=@mid, MemberName=@mn WHERE SessionId=@id";
                cmd2.Parameters.AddWithValue("@mid", newMemberId);
                cmd2.Parameters.AddWithValue("@mn",  newMemberName);
                cmd2.Parameters.AddWithValue("@id",  sessionId);
                cmd2.ExecuteNonQuery();

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Retorna o PaymentMethodId gravado na sessão (Sessions.PaymentMethod).
        /// Retorna 0 se não encontrado.
        /// </summary>
        public int GetSessionPaymentMethodId(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT PaymentMethod FROM Sessions WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            var val = cmd.ExecuteScalar();
            // A missing session or a NULL method both yield 0, so callers cannot tell them apart.
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
        }

        /// <summary>
        /// Retorna o InitialSeconds da sessão no banco.
        /// </summary>
        public int GetSessionInitialSeconds(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT InitialSeconds FROM Sessions WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            var val = cmd.ExecuteScalar();
            // 0 is returned for a missing session as well as for a NULL value.
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
        }

        /// <summary>
        /// Retorna o valor total já pago na sessão (coluna TotalPaid de FinancialTransactions).
        /// Retorna 0 se não encontrado.
        /// </summary>
        public decimal GetSessionBalanceDeducted(int sessionId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Reads TotalPaid, the sum built up by ApplyBalanceDeduction. It does not read the
            // BalanceDeducted column.
            cmd.CommandText = "SELECT COALESCE(SUM(TotalPaid),0) FROM FinancialTransactions WHERE SessionId=@id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            var val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
        }

        public List<Session> GetUnpaidSessions()
        {
            var list = new List<Session>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // For a paid session, BalanceDeducted is the whole TotalCost. Otherwise it is
            // FinancialTransactions.TotalPaid plus the paid, non-void products. MemberTotalDebt
            // adds up, over the member's closed, unpaid, non-void, visible sessions, cost minus
            // TotalPaid minus paid products. For example, cost 10, TotalPaid 3 and paid products 2
            // give 5. When s.MemberId is NULL, the s2.MemberId comparison never matches, so the
            // debt is 0.
            cmd.CommandText = $@"SELECT s.*, m.Username as MemberUsername,
                    CASE WHEN COALESCE(s.IsPaid,0)=1 THEN s.TotalCost
                         ELSE COALESCE(ft.TotalPaid, 0) + COALESCE((SELECT SUM(sp.TotalPrice) FROM SessionProducts sp
                                   WHERE sp.SessionId=s.Id AND COALESCE(sp.IsPaid,0)=1 AND COALESCE(sp.IsVoid,0)=0), 0)
                    END as BalanceDeducted,
                    COALESCE(m.Balance, 0) as MemberBalance,
                    COALESCE((SELECT SUM(s2.TotalCost
                                - COALESCE((SELECT SUM(ft2.TotalPaid) FROM FinancialTransactions ft2 WHERE ft2.SessionId=s2.Id), 0)
                                - COALESCE((SELECT SUM(sp2.TotalPrice) FROM SessionProducts sp2
                                            WHERE sp2.SessionId=s2.Id AND COALESCE(sp2.IsPaid,0)=1 AND COALESCE(sp2.IsVoid,0)=0), 0))
                              FROM Sessions s2
                              WHERE s2.MemberId=s.MemberId AND s2.Status=1
                                AND COALESCE(s2.IsPaid,0)=0 AND COALESCE(s2.IsVoid,0)=0
                                AND COALESCE(s2.IsHidden,0)=0), 0) as MemberTotalDebt,
                    COALESCE(pm.Name, '') as PaymentMethodName,
                    COALESCE(ft.TimeBalanceDeducted, 0) as TimeBalanceDeducted,
                    COALESCE(ft.BonusDeducted, 0) as BonusDeducted,
                    COALESCE(ft.BalanceDeducted, 0) as BalanceDeducted
                FROM Sessions s
                LEFT JOIN Members m ON m.Id = s.MemberId
                LEFT JOIN {LiveTransactionTotals} ft ON ft.SessionId = s.Id
                LEFT JOIN PaymentMethods pm ON pm.Id = s.PaymentMethod
                WHERE s.Status=1
                  AND COALESCE(s.IsVoid,0)=0
                  AND COALESCE(s.IsHidden,0)=0
                  AND (COALESCE(s.IsPaid,0)=0 OR s.EndTime >= @threshold)
                ORDER BY s.EndTime DESC LIMIT 500";
            // The threshold is local time minus 24 hours, written in the same round-trip format as
            // the stored times.
            cmd.Parameters.AddWithValue("@threshold", DateTime.Now.AddHours(-24).ToString("o"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var session = ReadSession(r);
                // Each TryRead helper fills one of the extra columns selected above onto the
                // session.
                TryReadUsername(r, session);
                TryReadBalanceDeducted(r, session);
                TryReadTimeBalanceDeducted(r, session);
                TryReadBonusDeducted(r, session);
                TryReadMemberStats(r, session);
                TryReadPaymentMethodName(r, session);
                list.Add(session);
            }
            if (list.Count > 0)
            {
                // The ids are ints, so the joined list contains only digits and commas before it
                // is placed into the IN clause.
                var ids = string.Join(",", list.ConvertAll(s => s.Id));
                using var pc = conn.CreateCommand();
                pc.CommandText = $"SELECT Id,SessionId,ProductName,Quantity,UnitPrice,TotalPrice,COALESCE(IsPaid,0),COALESCE(IsVoid,0) FROM SessionProducts WHERE SessionId IN ({ids}) ORDER BY AddedAt";
                using var pr = pc.ExecuteReader();
                // The LEFT JOIN can return a session more than once when it has several
                // FinancialTransactions rows. Grouping keeps the first instance, so products
                // attach to only one object.
                var dict = list.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
                while (pr.Read())
                {
                    int sid = pr.GetInt32(1);
                    // Products are added to the first instance of each session. Any duplicate
                    // session objects in the list get no products.
                    if (dict.TryGetValue(sid, out var s))
                        s.Products.Add(new SessionProduct
                        {
                            Id=pr.GetInt32(0), SessionId=sid, ProductName=pr.GetString(2),
                            Quantity=pr.GetInt32(3), UnitPrice=pr.GetDecimal(4),
                            TotalPrice=pr.GetDecimal(5), IsPaid=pr.GetInt32(6)==1, IsVoid=pr.GetInt32(7)==1
                        });
                }
            }
            // The list holds at most 500 sessions, the most recently ended first.
            return list;
        }
    }
}
