/*
 * Maps employee, expense-category, expense and financial-transaction rows in SQLite to and from
 * the shared model objects. Each public method opens its own connection through Open, runs one
 * parameterised command and disposes both before returning. Reads go through private row mappers
 * that depend on fixed column positions, so each SELECT list must keep the order its mapper
 * expects. Deletes and voids only flip flags (IsDeleted, IsActive, IsVoided), so rows stay in the
 * table and later queries filter them out. Expense timestamps are written through ToExpenseDt, and
 * range filters compare those ISO strings as text.
 */
using System.Data;
using System.Globalization;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // Employees
    private static Employee ReadEmployee(SqliteDataReader r)
    {
        // Columns 0 to 13 are read by position, so any query feeding this mapper must select Id,
        // Username, PasswordHash, Name, Phone, the seven flag columns and CreatedAt in exactly
        // that order.
        var emp = new Employee
        {
            Id                 = SafeInt(r, 0, 0),
            Username           = SafeStr(r, 1),
            PasswordHash       = SafeStr(r, 2),
            Name               = SafeStr(r, 3),
            Phone              = r.IsDBNull(4) ? "" : SafeStr(r, 4),
            IsActive           = SafeInt(r, 5, 0) == 1,
            IsDeleted          = SafeInt(r, 6, 0) == 1,
            IsFullAccess       = SafeInt(r, 7, 0) == 1,
            CanAccessClient    = SafeInt(r, 8, 0) == 1,
            CanAccessAdmin     = SafeInt(r, 9, 0) == 1,
            CanAccessServer    = SafeInt(r, 10, 0) == 1,
            CanManageUserGroups= SafeInt(r, 11, 0) == 1,
            CanUseClientFree   = SafeInt(r, 12, 0) == 1,
            CreatedAt          = ParseDt(r, 13),
        };
        // Optional columns from JOIN queries
        try { var ci = r.GetOrdinal("Permissions"); emp.Permissions = r.IsDBNull(ci) ? "" : r.GetString(ci); } catch { }
        // GetOrdinal throws when the result set lacks the column, and the empty catch then leaves
        // the property at its Employee default; the same pattern lets plain Employees queries and
        // JOIN queries share this mapper.
        try { var gi = r.GetOrdinal("GroupId");     emp.GroupId = r.IsDBNull(gi) ? null : r.GetInt32(gi); } catch { }
        try { var gn = r.GetOrdinal("GroupName");   emp.GroupName = r.IsDBNull(gn) ? "" : r.GetString(gn); } catch { }
        // A NULL void limit is read as -1m, so callers see -1 rather than zero when no limit is
        // stored.
        try { var mvs = r.GetOrdinal("MaxVoidableSessionAmount"); emp.MaxVoidableSessionAmount = r.IsDBNull(mvs) ? -1m : r.GetDecimal(mvs); } catch { }
        try { var mvp = r.GetOrdinal("MaxVoidableProductAmount"); emp.MaxVoidableProductAmount = r.IsDBNull(mvp) ? -1m : r.GetDecimal(mvp); } catch { }
        return emp;
    }

    /// <summary>
    /// Returns the new row id. Throws InvalidOperationException before inserting when the username
    /// is already in use.
    /// </summary>
    public int AddEmployee(Employee emp, string password)
    {
        using var con = Open();
        // The duplicate check uses COLLATE NOCASE, so "Alice" blocks "alice". Soft-deleted
        // employees are ignored, which lets a deleted employee's username be reused.
        using (var chk = con.CreateCommand())
        {
            chk.CommandText = "SELECT COUNT(*) FROM Employees WHERE Username=@u COLLATE NOCASE AND IsDeleted=0"; chk.Parameters.AddWithValue("@u", emp.Username);
            if (Convert.ToInt32(chk.ExecuteScalar()) > 0) throw new InvalidOperationException($"Username '{emp.Username}' is already taken.");
        }
        using var cmd = con.CreateCommand();
        // IsActive is always inserted as 1 and IsDeleted as 0, whatever the incoming object says.
        // Permissions, group and void limits are not part of the insert and are only written later
        // by UpdateEmployee.
        cmd.CommandText = @"INSERT INTO Employees
                (Username,PasswordHash,Name,Phone,IsActive,IsDeleted,IsFullAccess,
                 CanAccessClient,CanAccessAdmin,CanAccessServer,CanManageUserGroups,CanUseClientFree,CreatedAt)
                VALUES(@u,@p,@n,@ph,1,0,@fa,@cl,@ad,@sv,@mg,@cf,@ca); SELECT last_insert_rowid();";
        // HashPassword's result goes into PasswordHash, and the password argument itself is not
        // bound to any column.
        cmd.Parameters.AddWithValue("@u",  emp.Username); cmd.Parameters.AddWithValue("@p",  HashPassword(password));
        cmd.Parameters.AddWithValue("@n",  emp.Name);     cmd.Parameters.AddWithValue("@ph", emp.Phone);
        cmd.Parameters.AddWithValue("@fa", emp.IsFullAccess ? 1 : 0);
        cmd.Parameters.AddWithValue("@cl", emp.CanAccessClient ? 1 : 0);
        cmd.Parameters.AddWithValue("@ad", emp.CanAccessAdmin  ? 1 : 0);
        cmd.Parameters.AddWithValue("@sv", emp.CanAccessServer ? 1 : 0);
        cmd.Parameters.AddWithValue("@mg", emp.CanManageUserGroups ? 1 : 0);
        cmd.Parameters.AddWithValue("@cf", emp.CanUseClientFree? 1 : 0);
        cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
        // last_insert_rowid() is read on the same connection that did the insert, which is what
        // makes it return this row's id.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Rewrites every editable column for the given Id but leaves Username, PasswordHash, IsDeleted
    /// and CreatedAt untouched. Because every field is sent, callers should start from a freshly
    /// read Employee so no column is overwritten with a default.
    /// </summary>
    public void UpdateEmployee(Employee emp)
    {
        using var con = Open(); using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE Employees SET Name=@n,Phone=@ph,IsActive=@ia,IsFullAccess=@fa,
                CanAccessClient=@cl,CanAccessAdmin=@ad,CanAccessServer=@sv,
                CanManageUserGroups=@mg,CanUseClientFree=@cf,Permissions=@perms,
                MaxVoidableSessionAmount=@mvs,MaxVoidableProductAmount=@mvp WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",  emp.Name);   cmd.Parameters.AddWithValue("@ph", emp.Phone);
        cmd.Parameters.AddWithValue("@ia", emp.IsActive    ? 1:0);
        cmd.Parameters.AddWithValue("@fa", emp.IsFullAccess? 1:0);
        cmd.Parameters.AddWithValue("@cl", emp.CanAccessClient ? 1:0);
        cmd.Parameters.AddWithValue("@ad", emp.CanAccessAdmin  ? 1:0);
        cmd.Parameters.AddWithValue("@sv", emp.CanAccessServer ? 1:0);
        cmd.Parameters.AddWithValue("@mg", emp.CanManageUserGroups ? 1:0);
        cmd.Parameters.AddWithValue("@cf", emp.CanUseClientFree? 1:0);
        cmd.Parameters.AddWithValue("@perms", emp.Permissions ?? "");
        // The limits are stored as given, so a -1 read back from a NULL column is written as -1,
        // not NULL.
        cmd.Parameters.AddWithValue("@mvs",   emp.MaxVoidableSessionAmount);
        cmd.Parameters.AddWithValue("@mvp",   emp.MaxVoidableProductAmount);
        cmd.Parameters.AddWithValue("@id", emp.Id); cmd.ExecuteNonQuery();
    }

    public void UpdateEmployeePassword(int id, string newPassword)
    {
        // Only PasswordHash changes. An unknown id updates no row and raises no error.
        using var con = Open(); using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE Employees SET PasswordHash=@p WHERE Id=@id";
        cmd.Parameters.AddWithValue("@p", HashPassword(newPassword)); cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteEmployee(int id)
    {
        // Soft delete: the row stays, and IsActive is cleared too so a deleted employee can never
        // appear active.
        using var con = Open(); using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE Employees SET IsDeleted=1, IsActive=0 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
    }


    // Expense categories

    /// <summary>Stores expense timestamps using DateTimeKind.Local explicitly,
    /// so reads never get double-converted to UTC by the reader.</summary>
    private static string ToExpenseDt(DateTime dt) =>
        DateTime.SpecifyKind(dt, DateTimeKind.Local).ToString("o");

    /// <summary>
    /// With activeOnly false, deactivated categories are returned as well. Rows are ordered by
    /// SortOrder, and Name breaks ties.
    /// </summary>
    public List<ExpenseCategory> GetExpenseCategories(bool activeOnly = true)
    {
        var list = new List<ExpenseCategory>();
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT Id,Name,IsActive,SortOrder FROM ExpenseCategories
                " + (activeOnly ? "WHERE IsActive=1" : "") +
                " ORDER BY SortOrder, Name";
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
            list.Add(ReadExpenseCategory(rdr));
        return list;
    }

    /// <summary>True if another active category already uses this name (case-insensitive, trimmed).</summary>
    public bool ExpenseCategoryNameExists(string name, int excludeId = 0)
    {
        // Inactive categories are not counted, so a deactivated category's name can be used again.
        // Pass the edited category's own id as excludeId when renaming so it does not match
        // itself.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT COUNT(1) FROM ExpenseCategories
                WHERE IsActive=1 AND Id<>@ex AND LOWER(TRIM(Name))=LOWER(TRIM(@n))";
        cmd.Parameters.AddWithValue("@n", name ?? "");
        cmd.Parameters.AddWithValue("@ex", excludeId);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public int CountActiveExpenseCategories()
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM ExpenseCategories WHERE IsActive=1";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The name is trimmed before storing, matching the trimmed comparison in
    /// ExpenseCategoryNameExists. New categories always start active.
    /// </summary>
    public int AddExpenseCategory(ExpenseCategory c)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO ExpenseCategories (Name,IsActive,SortOrder,CreatedAt)
                VALUES(@n,1,@s,@c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", (c.Name ?? "").Trim());
        cmd.Parameters.AddWithValue("@s", c.SortOrder);
        cmd.Parameters.AddWithValue("@c", ToExpenseDt(DateTime.Now));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// IsActive is not changed here. Reactivation has no path in this code, only
    /// DeactivateExpenseCategory.
    /// </summary>
    public void UpdateExpenseCategory(ExpenseCategory c)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE ExpenseCategories SET Name=@n, SortOrder=@s WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n", (c.Name ?? "").Trim());
        cmd.Parameters.AddWithValue("@s", c.SortOrder);
        cmd.Parameters.AddWithValue("@id", c.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Soft delete: expenses still hold the CategoryId and their own copied CategoryName, so
    /// existing records keep their category text.
    /// </summary>
    public void DeactivateExpenseCategory(int id)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE ExpenseCategories SET IsActive=0 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Column order follows the SELECT in GetExpenseCategories (Id, Name, IsActive, SortOrder).
    /// </summary>
    private static ExpenseCategory ReadExpenseCategory(SqliteDataReader r) => new()
    {
        Id        = r.GetInt32(0),
        Name      = SafeStr(r, 1),
        IsActive  = SafeInt(r, 2, 1) == 1,
        SortOrder = SafeInt(r, 3, 0),
    };

    // Expenses
    public List<Expense> GetExpensesInRange(DateTime from, DateTime to, int limit = 5000)
    {
        // Both bounds go through ToExpenseDt, and the comparison is on text, so from and to are
        // inclusive ISO strings.
        var list = new List<Expense>();
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Include voided expenses whose void date falls within the range (so void transactions appear in month totals)
        cmd.CommandText = @"SELECT Id,ExpenseDate,CategoryId,CategoryName,Description,Amount,IsRecurring,
              SubmittedByEmployeeId,SubmittedByName,CreatedAt,EditedByName,EditedAt,
              IsVoided,VoidedAt,VoidedBy FROM Expenses
                WHERE (ExpenseDate >= @from AND ExpenseDate <= @to)
                   OR (IsVoided = 1 AND VoidedAt >= @from AND VoidedAt <= @to)
                ORDER BY ExpenseDate DESC LIMIT @limit";
        cmd.Parameters.AddWithValue("@from",  ToExpenseDt(from));
        cmd.Parameters.AddWithValue("@to",    ToExpenseDt(to));
        // Rows are newest first, so when more than limit rows match, the oldest ones are dropped.
        cmd.Parameters.AddWithValue("@limit", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadExpense(r));
        return list;
    }

    public Expense? GetExpenseById(int id)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT Id,ExpenseDate,CategoryId,CategoryName,Description,Amount,IsRecurring,
              SubmittedByEmployeeId,SubmittedByName,CreatedAt,EditedByName,EditedAt,
              IsVoided,VoidedAt,VoidedBy FROM Expenses WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has this id. Voided expenses are still returned, with IsVoided
        // set.
        return r.Read() ? ReadExpense(r) : null;
    }

    public int AddExpense(Expense e)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Edit and void fields start empty: EditedByName and VoidedBy are empty strings, EditedAt
        // and VoidedAt are NULL, and IsVoided is 0.
        cmd.CommandText = @"INSERT INTO Expenses
                (ExpenseDate,CategoryId,CategoryName,Description,Amount,IsRecurring,
                 SubmittedByEmployeeId,SubmittedByName,CreatedAt,EditedByName,EditedAt,
                 IsVoided,VoidedAt,VoidedBy)
                VALUES(@date,@cid,@cname,@desc,@amt,@rec,@empid,@empname,@created,'',NULL,0,NULL,'');
                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@date",    ToExpenseDt(e.ExpenseDate));
        cmd.Parameters.AddWithValue("@cid",     e.CategoryId);
        cmd.Parameters.AddWithValue("@cname",   e.CategoryName ?? "");
        cmd.Parameters.AddWithValue("@desc",    e.Description ?? "");
        // Amount is bound as an invariant-culture string, so a value like 12.50 is written with a
        // dot in any server culture.
        cmd.Parameters.AddWithValue("@amt",     e.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@rec",     e.IsRecurring ? 1 : 0);
        // A null submitter id is stored as SQL NULL, and ReadExpense maps it back to null.
        cmd.Parameters.AddWithValue("@empid",   e.SubmittedByEmployeeId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@empname", e.SubmittedByName ?? "");
        cmd.Parameters.AddWithValue("@created", ToExpenseDt(DateTime.Now));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns false when the id does not exist or the expense is already voided, because the WHERE
    /// clause matches no row. Submitter and creation fields are never changed here.
    /// </summary>
    public bool UpdateExpense(Expense e)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE Expenses SET
                ExpenseDate=@date, CategoryId=@cid, CategoryName=@cname, Description=@desc,
                Amount=@amt, IsRecurring=@rec, EditedByName=@eby, EditedAt=@eat
                WHERE Id=@id AND IsVoided=0";
        cmd.Parameters.AddWithValue("@date",  ToExpenseDt(e.ExpenseDate));
        cmd.Parameters.AddWithValue("@cid",   e.CategoryId);
        cmd.Parameters.AddWithValue("@cname", e.CategoryName ?? "");
        cmd.Parameters.AddWithValue("@desc",  e.Description ?? "");
        cmd.Parameters.AddWithValue("@amt",   e.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@rec",   e.IsRecurring ? 1 : 0);
        cmd.Parameters.AddWithValue("@eby",   e.EditedByName ?? "");
        // EditedAt is set to the server's current time, not taken from the incoming object.
        cmd.Parameters.AddWithValue("@eat",   ToExpenseDt(DateTime.Now));
        cmd.Parameters.AddWithValue("@id",    e.Id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Voiding only succeeds once. A second call matches no row, returns false and keeps the first
    /// VoidedAt and VoidedBy.
    /// </summary>
    public bool VoidExpense(int id, string voidedBy)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE Expenses SET IsVoided=1, VoidedAt=@at, VoidedBy=@by
                WHERE Id=@id AND IsVoided=0";
        cmd.Parameters.AddWithValue("@at", ToExpenseDt(DateTime.Now));
        cmd.Parameters.AddWithValue("@by", voidedBy ?? "");
        cmd.Parameters.AddWithValue("@id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>Gets recurring expenses for a given month (by the recurring flag) that are not yet voided.</summary>
    public List<Expense> GetRecurringExpensesForMonth(DateTime month)
    {
        // Example: for any day in a 30-day month, monthStart is day 1 at 00:00 and monthEnd is day
        // 30 at 23:59:59.9999999, one tick before the next month starts.
        var monthStart = new DateTime(month.Year, month.Month, 1);
        var monthEnd   = monthStart.AddMonths(1).AddTicks(-1);
        var list = new List<Expense>();
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Only ExpenseDate decides whether a row falls in the month here. Voided rows are excluded
        // outright, unlike GetExpensesInRange.
        cmd.CommandText = @"SELECT Id,ExpenseDate,CategoryId,CategoryName,Description,Amount,IsRecurring,
              SubmittedByEmployeeId,SubmittedByName,CreatedAt,EditedByName,EditedAt,
              IsVoided,VoidedAt,VoidedBy FROM Expenses
                WHERE IsRecurring=1 AND IsVoided=0
                  AND ExpenseDate >= @from AND ExpenseDate <= @to
                ORDER BY ExpenseDate";
        cmd.Parameters.AddWithValue("@from", ToExpenseDt(monthStart));
        cmd.Parameters.AddWithValue("@to",   ToExpenseDt(monthEnd));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadExpense(r));
        return list;
    }

    /// <summary>True if an active expense with the same category, description, and amount exists in the given month.</summary>
    public bool ExpenseDuplicateExists(int categoryId, string? description, decimal amount, DateTime month)
    {
        // Uses the same whole-month window as GetRecurringExpensesForMonth.
        var monthStart = new DateTime(month.Year, month.Month, 1);
        var monthEnd   = monthStart.AddMonths(1).AddTicks(-1);
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Description is compared trimmed and lower-cased, and Amount is cast from its stored text
        // to REAL. For example, a stored "12.50" becomes 12.5 and equals (double)12.50m.
        cmd.CommandText = @"SELECT COUNT(1) FROM Expenses
                WHERE IsVoided=0 AND CategoryId=@cid
                  AND LOWER(TRIM(Description))=LOWER(TRIM(@desc))
                  AND CAST(Amount AS REAL)=@amt
                  AND ExpenseDate >= @from AND ExpenseDate <= @to";
        cmd.Parameters.AddWithValue("@cid",  categoryId);
        // A null description is compared as an empty string.
        cmd.Parameters.AddWithValue("@desc", description ?? "");
        cmd.Parameters.AddWithValue("@amt",  (double)amount);
        cmd.Parameters.AddWithValue("@from", ToExpenseDt(monthStart));
        cmd.Parameters.AddWithValue("@to",   ToExpenseDt(monthEnd));
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Column order must match the three expense SELECT lists in this class (Id through VoidedBy).
    /// The nullable EditedAt, VoidedAt and SubmittedByEmployeeId keep NULL as null.
    /// </summary>
    private static Expense ReadExpense(SqliteDataReader r) => new()
    {
        Id                   = r.GetInt32(0),
        ExpenseDate          = ParseDt(r, 1),
        CategoryId           = SafeInt(r, 2, 0),
        CategoryName         = SafeStr(r, 3),
        Description          = SafeStr(r, 4),
        Amount               = SafeDecimal(r, 5, 0),
        IsRecurring          = SafeInt(r, 6, 0) == 1,
        SubmittedByEmployeeId= r.IsDBNull(7) ? null : r.GetInt32(7),
        SubmittedByName      = SafeStr(r, 8),
        CreatedAt            = ParseDt(r, 9),
        EditedByName         = SafeStr(r, 10),
        EditedAt             = r.IsDBNull(11) ? null : ParseDt(r, 11),
        IsVoided             = SafeInt(r, 12, 0) == 1,
        VoidedAt             = r.IsDBNull(13) ? null : ParseDt(r, 13),
        VoidedBy             = SafeStr(r, 14),
    };

    // Financial transactions (unified: cash + account/unpaid)

    /// <summary>Creates a financial transaction.</summary>
    public int CreateFinancialTransaction(FinancialTransaction tx)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // IsVoid is always inserted as 0. The caller decides IsPaid and DateTimePaid, so an
        // account or unpaid entry can be written with IsPaid false and no paid time.
        cmd.CommandText = @"INSERT INTO FinancialTransactions
                (SessionId,MemberId,MemberName,ComputerNumber,TotalAmount,ProductsCost,TotalPaid,
                 PaymentMethod,IsPaid,IsVoid,EmployeeId,EmployeeName,DateTimeAdded,DateTimePaid,Note)
                VALUES(@sid,@mid,@mn,@cn,@ta,@pc,@tp,@pm,@paid,0,@eid,@en,@dt,@dtp,@note);
                SELECT last_insert_rowid();";
        // Null ids and a null DateTimePaid or Note are written as SQL NULL rather than zero or an
        // empty string.
        cmd.Parameters.AddWithValue("@sid",  tx.SessionId.HasValue ? tx.SessionId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@mid",  tx.MemberId.HasValue  ? tx.MemberId.Value  : DBNull.Value);
        cmd.Parameters.AddWithValue("@mn",   tx.MemberName);
        cmd.Parameters.AddWithValue("@cn",   tx.ComputerNumber);
        cmd.Parameters.AddWithValue("@ta",   tx.TotalAmount);
        cmd.Parameters.AddWithValue("@pc",   tx.ProductsCost);
        cmd.Parameters.AddWithValue("@tp",   tx.TotalPaid);
        cmd.Parameters.AddWithValue("@pm",   (int)tx.PaymentMethod);
        cmd.Parameters.AddWithValue("@paid", tx.IsPaid ? 1 : 0);
        cmd.Parameters.AddWithValue("@eid",  tx.EmployeeId.HasValue ? tx.EmployeeId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@en",   tx.EmployeeName);
        // DateTimeAdded is written with its own DateTimeKind in "o" format, not through
        // ToExpenseDt. GetFinancialTransactions formats its bounds the same way, so both sides
        // compare as matching ISO text.
        cmd.Parameters.AddWithValue("@dt",   tx.DateTimeAdded.ToString("o"));
        cmd.Parameters.AddWithValue("@dtp",  tx.DateTimePaid.HasValue ? tx.DateTimePaid.Value.ToString("o") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@note", tx.Note ?? (object)DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Marks an existing unpaid transaction as paid (e.g. cash payment after account).</summary>
    public void RecordPayment(int transactionId, PaymentType method)
    {
        // Also overwrites PaymentMethod, so the recorded method is the one used to settle the
        // transaction.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE FinancialTransactions
                SET IsPaid=1, DateTimePaid=@dt, PaymentMethod=@pm
                WHERE Id=@id AND IsPaid=0";
        cmd.Parameters.AddWithValue("@dt", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@pm", (int)method);
        cmd.Parameters.AddWithValue("@id", transactionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Gets non-void transactions for a date range.</summary>
    public List<FinancialTransaction> GetFinancialTransactions(DateTime from, DateTime to, bool paidOnly = false)
    {
        var list = new List<FinancialTransaction>();
        using var con = Open();
        using var cmd = con.CreateCommand();
        // paidFilter is one of two fixed fragments, so the only values that reach the SQL as
        // parameters are the dates.
        string paidFilter = paidOnly ? "AND IsPaid=1" : "";
        // Voided rows are always excluded. The range is inclusive on DateTimeAdded text, and at
        // most 2000 rows come back, newest first.
        cmd.CommandText = $@"SELECT * FROM FinancialTransactions
                WHERE IsVoid=0 {paidFilter}
                AND DateTimeAdded>=@from AND DateTimeAdded<=@to
                ORDER BY DateTimeAdded DESC LIMIT 2000";
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to",   to.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadFinancialTransaction(r));
        return list;
    }

    /// <summary>Returns a non-void transaction row for a session, or null.</summary>
    public FinancialTransaction? GetTransactionBySessionId(int sessionId)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Voided transactions for the session are skipped, so once a session's row is voided this
        // returns null. With no ORDER BY, SQLite picks which matching row comes first.
        cmd.CommandText = "SELECT * FROM FinancialTransactions WHERE SessionId=@id AND IsVoid=0 LIMIT 1";
        cmd.Parameters.AddWithValue("@id", sessionId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadFinancialTransaction(r) : null;
    }
}
