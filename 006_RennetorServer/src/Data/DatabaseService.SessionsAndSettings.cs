/*
 * Reads and writes sessions, settings and stock reports in the shared SQLite file, each public
 * method opening its own connection through Open and disposing it before returning. Session reads
 * join member names, summed live transaction totals and payment method details onto each row, then
 * copy those optional columns through the TryRead helpers, which leave a property untouched when a
 * column is absent or null. Settings are stored as key/value text rows, and tax settings and time
 * credit presets are typed views built on GetSetting and SetSetting. Stock reports compare counted
 * quantities with current stock, log each counted product and return the mismatches.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Data;
using System.Globalization;

namespace Rennetor.Server.Data;

/// <summary>
/// Server-side database service — wraps the same SQLite file used by the client,
/// providing typed CRUD operations for all server management tasks.
/// Uses Microsoft.Data.Sqlite (no WPF dependency).
/// </summary>
public partial class DatabaseService
{
	// ===================================================================
	// Sessions — date-range queries
	// ===================================================================

	public List<Session> GetSessionsInRange(DateTime from, DateTime to, bool usePaidVoidDate = false)
	{
		var list = new List<Session>();
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// With usePaidVoidDate, a session also qualifies when its DatePaid falls inside the range,
		// so one started before from but paid within it is included; otherwise only StartTime
		// counts. The whole fragment is wrapped in parentheses below so the OR cannot escape the
		// s.Status=1 condition.
		string dateCols = usePaidVoidDate
			? "(s.StartTime >= @from AND s.StartTime <= @to) OR (s.DatePaid >= @from AND s.DatePaid <= @to)"
			: "s.StartTime >= @from AND s.StartTime <= @to";
		// Here the BalanceDeducted alias carries the summed TotalPaid, while BalanceOnlyDeducted
		// carries the summed BalanceDeducted column; GetMemberSessions maps BalanceDeducted to the
		// balance column instead. The derived table groups by SessionId, so the LEFT JOIN adds at
		// most one row per session, and the COALESCEs turn sessions without live transactions into
		// zeros and empty names.
		cmd.CommandText = $@"SELECT s.*, m.Username as MemberUsername,
                    COALESCE(ft.TotalPaid, 0) as BalanceDeducted,
                    COALESCE(ft.BalanceDeducted, 0) as BalanceOnlyDeducted,
                    COALESCE(ft.TimeBalanceDeducted, 0) as TimeBalanceDeducted,
                    COALESCE(ft.BonusDeducted, 0) as BonusDeducted,
                    COALESCE(pm.Name, '') as PaymentMethodName,
                    COALESCE(pm.BankAccount, '') as PaymentMethodBankAccount
                FROM Sessions s
                LEFT JOIN Members m ON m.Id = s.MemberId
                LEFT JOIN {LiveTransactionTotals} ft ON ft.SessionId = s.Id
                LEFT JOIN PaymentMethods pm ON pm.Id = s.PaymentMethod
                WHERE s.Status=1 AND ({dateCols})
                ORDER BY s.StartTime DESC";
		// Bounds are bound as round-trip ("o") text, so SQLite compares them as strings against
		// the stored timestamps, and matching relies on those values being written in the same
		// format.
		cmd.Parameters.AddWithValue("@from", from.ToString("o"));
		cmd.Parameters.AddWithValue("@to", to.ToString("o"));
		using var r = cmd.ExecuteReader();
		while (r.Read())
		{
			// ReadSession maps the s.* columns; each TryRead call afterwards fills one joined
			// alias by name.
			var s = ReadSession(r);
			TryReadUsername(r, s);
			TryReadBalanceDeducted(r, s);
			TryReadBalanceOnlyDeducted(r, s);
			TryReadTimeBalanceDeducted(r, s);
			TryReadBonusDeducted(r, s);
			TryReadPaymentMethodName(r, s);
			TryReadPaymentMethodBankAccount(r, s);
			list.Add(s);
		}
		// Load products for each session
		if (list.Count > 0)
		{
			// Session ids are integers joined into a comma list so all products for the loaded
			// sessions come back in one query rather than one per session; ids 12, 9 and 4 become
			// IN (12,9,4).
			var sessionIds = string.Join(",", list.ConvertAll(s => s.Id));
			using var pCmd = conn.CreateCommand();
			// Columns are read by position below, so their order here must stay in step with
			// indices 0 to 17 in the initializer. Flags default to 0 and money columns to the text
			// '0' so GetInt32 and SafeDecimal do not meet NULL there, and ordering by AddedAt
			// leaves each session's Products list in the order the items were added.
			pCmd.CommandText = $@"SELECT sp.Id, sp.SessionId, sp.ProductName, sp.Quantity,
                    sp.UnitPrice, sp.TotalPrice, COALESCE(sp.IsPaid,0), COALESCE(sp.IsVoid,0),
                    COALESCE(sp.CostPrice,'0'), COALESCE(pm.Name,''),
                    sp.AddedAt, sp.PaidAt, sp.VoidedAt, COALESCE(sp.DiscountApplied,'0'),
                    COALESCE(pm.BankAccount,''), COALESCE(sp.TaxAmount,'0'),
                    COALESCE(sp.BalanceDeducted,'0'), COALESCE(sp.BonusDeducted,'0')
                    FROM SessionProducts sp
                    LEFT JOIN PaymentMethods pm ON pm.Id = sp.PaymentMethodId
                    WHERE sp.SessionId IN ({sessionIds}) ORDER BY sp.AddedAt";
			using var pr = pCmd.ExecuteReader();
			// Grouping before ToDictionary keeps a single entry for each session id.
			var sessionLookup = list.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
			while (pr.Read())
			{
				// Column 1 is SessionId; a row whose id has no loaded session is skipped.
				int sid = pr.GetInt32(1);
				if (sessionLookup.TryGetValue(sid, out var session))
				{
					// A missing AddedAt becomes DateTime.MinValue, while missing PaidAt and
					// VoidedAt stay null.
					var p = new SessionProduct
					{
						Id = pr.GetInt32(0),
						SessionId = sid,
						ProductName = pr.GetString(2),
						Quantity = pr.GetInt32(3),
						UnitPrice = pr.GetDecimal(4),
						TotalPrice = pr.GetDecimal(5),
						IsPaid = pr.GetInt32(6) == 1,
						IsVoid = pr.GetInt32(7) == 1,
						CostPrice = SafeDecimal(pr, 8),
						PaymentMethodName = pr.GetString(9),
						AddedAt = pr.IsDBNull(10) ? DateTime.MinValue : ParseDt(pr, 10),
						PaidAt = pr.IsDBNull(11) ? null : ParseDt(pr, 11),
						VoidedAt = pr.IsDBNull(12) ? null : ParseDt(pr, 12),
						DiscountApplied = SafeDecimal(pr, 13),
						PaymentMethodBankAccount = pr.GetString(14),
						TaxAmount = SafeDecimal(pr, 15),
						BalanceDeducted = SafeDecimal(pr, 16),
						BonusDeducted = SafeDecimal(pr, 17),
					};
					session.Products.Add(p);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Each session's non-void transaction rows summed into one row, so a join on it lists a
	/// session with several rows once.
	/// </summary>
	private const string LiveTransactionTotals = @"(SELECT SessionId, SUM(TotalPaid) AS TotalPaid, SUM(BalanceDeducted) AS BalanceDeducted,
                        SUM(TimeBalanceDeducted) AS TimeBalanceDeducted, SUM(BonusDeducted) AS BonusDeducted
                    FROM FinancialTransactions WHERE COALESCE(IsVoid,0)=0 GROUP BY SessionId)";

	/// <summary>
	/// Returns a member's sessions newest first, of any status since no Status filter is applied. A
	/// limit of zero or less omits the LIMIT clause and returns every session; limit 100 yields at
	/// most the 100 latest. BalanceDeducted here is the summed balance column rather than TotalPaid
	/// as in GetSessionsInRange, and no payment method or product data is loaded.
	/// </summary>
	public List<Session> GetMemberSessions(int memberId, int limit = 100)
	{
		var list = new List<Session>();
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = $@"SELECT s.*, m.Username as MemberUsername,
                    COALESCE(ft.TimeBalanceDeducted, 0) as TimeBalanceDeducted,
                    COALESCE(ft.BonusDeducted, 0) as BonusDeducted,
                    COALESCE(ft.BalanceDeducted, 0) as BalanceDeducted
                FROM Sessions s
                LEFT JOIN Members m ON m.Id = s.MemberId
                LEFT JOIN {LiveTransactionTotals} ft ON ft.SessionId = s.Id
                WHERE s.MemberId=@mid
                ORDER BY s.StartTime DESC" + (limit > 0 ? " LIMIT @lim" : "");
		cmd.Parameters.AddWithValue("@mid", memberId);
		if (limit > 0) cmd.Parameters.AddWithValue("@lim", limit);
		using var r = cmd.ExecuteReader();
		while (r.Read())
		{
			var s = ReadSession(r);
			TryReadUsername(r, s);
			TryReadTimeBalanceDeducted(r, s);
			TryReadBonusDeducted(r, s);
			TryReadBalanceDeducted(r, s);
			list.Add(s);
		}
		return list;
	}

	/// <summary>
	/// Overwrites StartedByName for one session; an unknown id updates no row and raises no error.
	/// </summary>
	public void SetSessionStartedBy(int sessionId, string employeeName)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "UPDATE Sessions SET StartedByName=@n WHERE Id=@id";
		cmd.Parameters.AddWithValue("@n", employeeName);
		cmd.Parameters.AddWithValue("@id", sessionId);
		cmd.ExecuteNonQuery();
	}

	/// <summary>
	/// Replaces the Notes text; like SetSessionStartedBy it affects nothing when the id does not
	/// exist.
	/// </summary>
	public void SetSessionNotes(int sessionId, string notes)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "UPDATE Sessions SET Notes=@n WHERE Id=@id";
		cmd.Parameters.AddWithValue("@n", notes);
		cmd.Parameters.AddWithValue("@id", sessionId);
		cmd.ExecuteNonQuery();
	}

	/// <summary>Returns SUM(TotalCost) of all unpaid, non-hidden, active sessions for a guest member.</summary>
	public decimal GetGuestUnpaidDebt(int guestMemberId)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// Only active (Status=1), unpaid, unvoided, unhidden sessions count, with NULL flags
		// treated as 0; COALESCE makes a member with no such session return 0 rather than NULL, so
		// the conversion never receives DBNull.
		cmd.CommandText = @"SELECT COALESCE(SUM(TotalCost), 0) FROM Sessions
                WHERE MemberId=@mid AND Status=1
                  AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0 AND COALESCE(IsHidden,0)=0";
		cmd.Parameters.AddWithValue("@mid", guestMemberId);
		return Convert.ToDecimal(cmd.ExecuteScalar());
	}

	// --- UserSession financial queries ---

	/// <summary>Returns the unpaid remainder of the other sessions in the same UserSession (all except the current session).</summary>
	public decimal GetPriorUserSessionCost(int sessionId)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// Each sibling session contributes its TotalCost minus what its live transactions already
		// covered from balance, bonus and time balance, capped by MIN at TotalCost so it never
		// goes negative: cost 50 with 20 deducted adds 30, cost 50 with 70 deducted adds 0. If the
		// given session has no UserSessionId, the comparison with NULL matches nothing and the
		// result is 0.
		cmd.CommandText = @"
                SELECT COALESCE(SUM(
                    s2.TotalCost - MIN(s2.TotalCost, COALESCE((SELECT SUM(ft.BalanceDeducted+ft.BonusDeducted+ft.TimeBalanceDeducted)
                                                                FROM FinancialTransactions ft WHERE ft.SessionId=s2.Id AND COALESCE(ft.IsVoid,0)=0), 0))
                ), 0)
                FROM Sessions s2
                WHERE s2.UserSessionId = (SELECT UserSessionId FROM Sessions WHERE Id=@sid)
                  AND s2.Id != @sid
                  AND s2.Status = 1
                  AND COALESCE(s2.IsPaid,  0) = 0
                  AND COALESCE(s2.IsVoid,  0) = 0
                  AND s2.UserSessionId IS NOT NULL";
		cmd.Parameters.AddWithValue("@sid", sessionId);
		var val = cmd.ExecuteScalar();
		return (val == null || val == DBNull.Value) ? 0m : Convert.ToDecimal(val);
	}

	/// <summary>Marks all other sessions in the same UserSession, and their transactions, as paid with the given payment method.</summary>
	public void MarkUserSessionSessionsPaid(int sessionId, int paymentMethodId)
	{
		using var conn = Open();
		// Get the UserSessionId for this session
		int? usId;
		using (var r0 = conn.CreateCommand())
		{
			r0.CommandText = "SELECT UserSessionId FROM Sessions WHERE Id=@sid";
			r0.Parameters.AddWithValue("@sid", sessionId);
			var obj = r0.ExecuteScalar();
			usId = (obj == null || obj == DBNull.Value) ? null : Convert.ToInt32(obj);
		}
		// Without a UserSessionId there are no siblings to settle, so the method returns before
		// writing anything.
		if (!usId.HasValue) return;

		// One timestamp is shared by both updates so sessions and their transactions record the
		// same payment time.
		var now = DateTime.Now.ToString("o");
		// Mark sessions paid
		using (var cmd1 = conn.CreateCommand())
		{
			// Siblings that are already paid or voided keep their earlier DatePaid and
			// PaymentMethod, and the session passed in is excluded.
			cmd1.CommandText = @"UPDATE Sessions SET IsPaid=1, DatePaid=@now, PaymentMethod=@pm
                WHERE UserSessionId=@usid AND Id != @sid AND Status=1
                  AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0";
			cmd1.Parameters.AddWithValue("@now", now);
			cmd1.Parameters.AddWithValue("@pm", paymentMethodId);
			cmd1.Parameters.AddWithValue("@usid", usId.Value);
			cmd1.Parameters.AddWithValue("@sid", sessionId);
			cmd1.ExecuteNonQuery();
		}
		// Mark transactions paid
		using (var cmd2 = conn.CreateCommand())
		{
			// This update has to run after the session update, and its subquery has no IsPaid
			// filter because the sessions just marked are now IsPaid=1. As a result, unpaid
			// transactions of siblings paid earlier also get this method and time, while
			// transactions of voided sessions are not touched.
			cmd2.CommandText = @"UPDATE FinancialTransactions SET IsPaid=1, DateTimePaid=@now, PaymentMethod=@pm
                WHERE SessionId IN (
                    SELECT Id FROM Sessions
                    WHERE UserSessionId=@usid AND Id != @sid AND Status=1
                      AND COALESCE(IsVoid,0)=0
                ) AND COALESCE(IsPaid,0)=0";
			cmd2.Parameters.AddWithValue("@now", now);
			cmd2.Parameters.AddWithValue("@pm", paymentMethodId);
			cmd2.Parameters.AddWithValue("@usid", usId.Value);
			cmd2.Parameters.AddWithValue("@sid", sessionId);
			cmd2.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Each TryRead helper looks its column up by name; GetOrdinal throws when the query has no
	/// such alias and the empty catch makes that a no-op, so one helper set serves queries with
	/// different column lists. A NULL value also leaves the property at its prior value.
	/// </summary>
	private static void TryReadUsername(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("MemberUsername");
			if (!r.IsDBNull(o)) s.MemberUsername = r.GetString(o);
		}
		catch { }
	}

	private static void TryReadBalanceDeducted(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("BalanceDeducted");
			if (!r.IsDBNull(o)) s.BalanceDeducted = r.GetDecimal(o);
		}
		catch { }
	}

	private static void TryReadBalanceOnlyDeducted(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("BalanceOnlyDeducted");
			if (!r.IsDBNull(o)) s.BalanceOnlyDeducted = r.GetDecimal(o);
		}
		catch { }
	}

	private static void TryReadTimeBalanceDeducted(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("TimeBalanceDeducted");
			if (!r.IsDBNull(o)) s.TimeBalanceDeducted = r.GetDecimal(o);
		}
		catch { }
	}

	private static void TryReadBonusDeducted(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("BonusDeducted");
			if (!r.IsDBNull(o)) s.BonusDeducted = r.GetDecimal(o);
		}
		catch { }
	}

	private static void TryReadMemberStats(SqliteDataReader r, Session s)
	{
		// The two columns are tried separately, so a missing MemberBalance does not stop
		// MemberTotalDebt from being read.
		try
		{
			int o = r.GetOrdinal("MemberBalance");
			if (!r.IsDBNull(o)) s.MemberBalance = r.GetDecimal(o);
		}
		catch { }
		try
		{
			int o = r.GetOrdinal("MemberTotalDebt");
			if (!r.IsDBNull(o)) s.MemberTotalDebt = r.GetDecimal(o);
		}
		catch { }
	}

	private static void TryReadPaymentMethodName(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("PaymentMethodName");
			if (!r.IsDBNull(o)) s.PaymentMethodName = r.GetString(o);
		}
		catch { }
	}

	private static void TryReadPaymentMethodBankAccount(SqliteDataReader r, Session s)
	{
		try
		{
			int o = r.GetOrdinal("PaymentMethodBankAccount");
			if (!r.IsDBNull(o)) s.PaymentMethodBankAccount = r.GetString(o);
		}
		catch { }
	}

	// ===================================================================
	// Settings
	// ===================================================================

	public string GetSetting(string key, string defaultValue = "")
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT Value FROM Settings WHERE Key=@k";
		cmd.Parameters.AddWithValue("@k", key);
		// ExecuteScalar gives null only when no row matches, which is the one case that returns
		// defaultValue; a row whose Value is NULL yields DBNull's empty string instead.
		object? val = cmd.ExecuteScalar();
		return val?.ToString() ?? defaultValue;
	}

	public Dictionary<string, string> GetAllSettings()
	{
		var settings = new Dictionary<string, string>();
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT Key,Value FROM Settings";
		using var r = cmd.ExecuteReader();
		while (r.Read()) settings[SafeStr(r, 0)] = SafeStr(r, 1);
		return settings;
	}

	public void SetSetting(string key, string value)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// INSERT OR REPLACE removes any row that conflicts on a unique constraint before
		// inserting, so with Key unique each call leaves one row for that key.
		cmd.CommandText = "INSERT OR REPLACE INTO Settings (Key,Value) VALUES(@k,@v)";
		cmd.Parameters.AddWithValue("@k", key);
		cmd.Parameters.AddWithValue("@v", value);
		cmd.ExecuteNonQuery();
	}

	public TaxSettings GetTaxSettings()
	{
		// Rates parse with the invariant culture so "7.5" reads the same under any locale,
		// matching how SaveTaxSettings writes them, and a malformed stored rate makes
		// decimal.Parse throw. Any mode text other than exactly "Included" falls back to Excluded.
		return new TaxSettings
		{
			Enabled = GetSetting("TaxEnabled", "0") == "1",
			SessionRate = decimal.Parse(GetSetting("SessionTaxRate", "0"), System.Globalization.CultureInfo.InvariantCulture),
			SessionMode = GetSetting("SessionTaxMode", "Excluded") == "Included" ? TaxMode.Included : TaxMode.Excluded,
			ProductRate = decimal.Parse(GetSetting("ProductTaxRate", "0"), System.Globalization.CultureInfo.InvariantCulture),
			ProductMode = GetSetting("ProductTaxMode", "Excluded") == "Included" ? TaxMode.Included : TaxMode.Excluded
		};
	}

	public void SaveTaxSettings(TaxSettings tax)
	{
		// Each key is written through its own SetSetting call and connection; modes are stored as
		// their enum names, which GetTaxSettings compares against "Included".
		SetSetting("TaxEnabled", tax.Enabled ? "1" : "0");
		SetSetting("SessionTaxRate", tax.SessionRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
		SetSetting("SessionTaxMode", tax.SessionMode.ToString());
		SetSetting("ProductTaxRate", tax.ProductRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
		SetSetting("ProductTaxMode", tax.ProductMode.ToString());
	}

	public List<Rennetor.Shared.Models.TimeCreditPreset> GetTimeCreditPresets()
	{
		var json = GetSetting("TimeCreditPresets", "[]");
		// Malformed JSON yields an empty list instead of an exception, and a stored literal null
		// also becomes an empty list through the ?? fallback.
		try { return JsonConvert.DeserializeObject<List<Rennetor.Shared.Models.TimeCreditPreset>>(json) ?? new(); }
		catch { return new(); }
	}

	public void SaveTimeCreditPresets(List<Rennetor.Shared.Models.TimeCreditPreset> presets)
		=> SetSetting("TimeCreditPresets", JsonConvert.SerializeObject(presets));

	/// <summary>
	/// Key under which the dismissed version is kept in Settings.
	/// </summary>
	private const string DismissedUpdateVersionKey = "DismissedUpdateVersion";

	/// <summary>Returns the update version the user dismissed, or empty string if none.</summary>
	public string GetDismissedUpdateVersion() => GetSetting(DismissedUpdateVersionKey, "");

	/// <summary>Records that the given version has been dismissed by the user.</summary>
	public void SetDismissedUpdateVersion(string version) => SetSetting(DismissedUpdateVersionKey, version);

	// ===================================================================
	// Stock Reports
	// ===================================================================

	/// <summary>Persists the stock counts from an employee report and returns the differences (missing items).</summary>
	public List<StockReportEntry> SubmitStockReport(Dictionary<int, int> counts, int employeeId, string employeeName)
	{
		var diffs = new List<StockReportEntry>();
		var products = GetProducts(false);
		// All log rows from one submission share this timestamp, whereas the returned entries
		// carry DateTime.Now taken as each one is built.
		string ts = DateTime.Now.ToString("o");
		using var conn = Open();
		foreach (var p in products)
		{
			// Only products with an entry in counts are processed; ids in counts that match no
			// loaded product are ignored.
			if (!counts.TryGetValue(p.Id, out int counted)) continue;
			// Positive means fewer counted than the stock figure, negative means more: stock 10
			// counted 7 gives 3, counted 12 gives -2. Stock itself is not changed here, only
			// LastReportedStock and Delta.
			int missing = p.Stock - counted;
			// Update product metadata
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "UPDATE Products SET LastReportedStock=@lrs, Delta=@delta WHERE Id=@id";
				cmd.Parameters.AddWithValue("@lrs", counted);
				cmd.Parameters.AddWithValue("@delta", missing);
				cmd.Parameters.AddWithValue("@id", p.Id);
				cmd.ExecuteNonQuery();
			}
			// Log the report entry
			using (var cmd = conn.CreateCommand())
			{
				// Each counted product is logged, including matches with Missing 0.
				cmd.CommandText = @"INSERT INTO StockReports (Timestamp,EmployeeId,EmployeeName,ProductId,ProductName,StockAtReport,CountedQty,Missing)
                    VALUES(@ts,@eid,@ename,@pid,@pname,@stock,@counted,@missing);";
				cmd.Parameters.AddWithValue("@ts", ts);
				cmd.Parameters.AddWithValue("@eid", employeeId);
				cmd.Parameters.AddWithValue("@ename", employeeName);
				cmd.Parameters.AddWithValue("@pid", p.Id);
				cmd.Parameters.AddWithValue("@pname", p.Name);
				cmd.Parameters.AddWithValue("@stock", p.Stock);
				cmd.Parameters.AddWithValue("@counted", counted);
				cmd.Parameters.AddWithValue("@missing", missing);
				cmd.ExecuteNonQuery();
				// Only nonzero differences, shortages or surpluses, are returned to the caller.
				if (missing != 0)
					diffs.Add(new StockReportEntry { Timestamp = DateTime.Now, EmployeeId = employeeId, EmployeeName = employeeName, ProductId = p.Id, ProductName = p.Name, StockAtReport = p.Stock, CountedQty = counted, Missing = missing });
			}
		}
		return diffs;
	}

	/// <summary>Returns all stock report entries within a date range.</summary>
	public List<StockReportEntry> GetStockReportHistory(DateTime from, DateTime to, int limit = 5000)
	{
		var list = new List<StockReportEntry>();
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// Ascending order with LIMIT means that when more rows fall in the range, the earliest
		// ones are kept and the latest dropped.
		cmd.CommandText = @"SELECT Id,Timestamp,EmployeeId,EmployeeName,ProductId,ProductName,StockAtReport,CountedQty,Missing
                FROM StockReports WHERE Timestamp >= @from AND Timestamp <= @to ORDER BY Timestamp ASC LIMIT @limit";
		// Bounds use the same round-trip text format that SubmitStockReport writes into Timestamp,
		// since the comparison is on strings.
		cmd.Parameters.AddWithValue("@from", from.ToString("o"));
		cmd.Parameters.AddWithValue("@to", to.ToString("o"));
		cmd.Parameters.AddWithValue("@limit", limit);
		using var r = cmd.ExecuteReader();
		while (r.Read())
		{
			// An unparseable timestamp becomes DateTime.MinValue instead of failing the whole
			// read.
			list.Add(new StockReportEntry
			{
				Id = SafeInt(r, 0),
				Timestamp = DateTime.TryParse(SafeStr(r, 1), out var ts) ? ts : DateTime.MinValue,
				EmployeeId = SafeInt(r, 2),
				EmployeeName = SafeStr(r, 3),
				ProductId = SafeInt(r, 4),
				ProductName = SafeStr(r, 5),
				StockAtReport = SafeInt(r, 6),
				CountedQty = SafeInt(r, 7),
				Missing = SafeInt(r, 8)
			});
		}
		return list;
	}
}
