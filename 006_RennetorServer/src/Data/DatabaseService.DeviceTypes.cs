/*
 * Stores and reads device types (rows of the Rates table), dismissed debtors, tracked logouts,
 * employee groups and employees in SQLite. Each public method gets its own connection from Open(),
 * runs one or a few parameterized commands and disposes them, while the internal static overloads
 * use the caller's connection and transaction so their writes join a larger atomic change. A
 * device type has two keys: the row Id, which edits and deletes use, and the DeviceType integer,
 * which Computers rows refer to. Changing a type's pricing profile therefore also rewrites
 * RatePerHour on every computer of that DeviceType.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ================================================================
    //  Device Type Definitions
    // ================================================================
    public List<DeviceTypeDefinition> GetDeviceTypeDefinitions()
    {
        var list = new List<DeviceTypeDefinition>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // COALESCE gives one player and zero resolution or refresh rate when those columns are
        // NULL. Ordering by SortOrder then Id keeps rows with equal SortOrder in a fixed order.
        cmd.CommandText = """
SELECT Id,Name,DeviceType,HasClient,BadgeColor,TextColor,SortOrder,IsBuiltIn,
                COALESCE(MinPlayers,1),COALESCE(MaxPlayers,1),
                COALESCE(ResolutionWidth,0),COALESCE(ResolutionHeight,0),COALESCE(RefreshRate,0),
                SecurityProfileId, PricingProfileId
                FROM Rates ORDER BY SortOrder,Id
""";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DeviceTypeDefinition
            {
                Id = SafeInt(r, 0), Name = SafeStr(r, 1), DeviceTypeInt = SafeInt(r, 2),
                HasClient = r.IsDBNull(3) ? true : SafeInt(r, 3) == 1,
                BadgeColor = r.IsDBNull(4) ? "#1A1730" : SafeStr(r, 4),
                TextColor = r.IsDBNull(5) ? "#6E8BFF" : SafeStr(r, 5),
                SortOrder = r.IsDBNull(6) ? 0 : SafeInt(r, 6),
                IsBuiltIn = !r.IsDBNull(7) && SafeInt(r, 7) == 1,
                MinPlayers = SafeInt(r, 8, 1),
                MaxPlayers = SafeInt(r, 9, 1),
                ResolutionWidth = SafeInt(r, 10),
                ResolutionHeight = SafeInt(r, 11),
                RefreshRate = SafeInt(r, 12),
                SecurityProfileId = r.IsDBNull(13) ? null : SafeInt(r, 13),
                PricingProfileId = r.IsDBNull(14) ? null : SafeInt(r, 14),
            });
        return list;
    }

    /// <summary>
    /// Returns the new row Id without writing it into dt.Id. dt.DeviceTypeInt is ignored and not
    /// updated, because the SQL picks the DeviceType value itself.
    /// </summary>
    public int AddDeviceType(DeviceTypeDefinition dt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The new DeviceType is one more than the current maximum, or 4 on an empty table because
        // COALESCE(NULL,3)+1 = 4. For example, with a maximum of 7 the new type gets 8. IsBuiltIn
        // is fixed at 0, so DeleteDeviceType can later remove the row.
        cmd.CommandText = """
INSERT INTO Rates (Name,DeviceType,HasClient,BadgeColor,TextColor,SortOrder,IsBuiltIn,MinPlayers,MaxPlayers,ResolutionWidth,ResolutionHeight,RefreshRate,SecurityProfileId,PricingProfileId)
                VALUES (@n,(SELECT COALESCE(MAX(DeviceType),3)+1 FROM Rates),@hc,@bc,@tc,@so,0,@minp,@maxp,@rw,@rh,@rhz,@spid,@ppid);
                SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("@n", dt.Name);
        cmd.Parameters.AddWithValue("@hc", dt.HasClient ? 1 : 0);
        cmd.Parameters.AddWithValue("@bc", dt.BadgeColor);
        cmd.Parameters.AddWithValue("@tc", dt.TextColor);
        cmd.Parameters.AddWithValue("@so", dt.SortOrder);
        cmd.Parameters.AddWithValue("@minp", dt.MinPlayers);
        cmd.Parameters.AddWithValue("@maxp", dt.MaxPlayers);
        cmd.Parameters.AddWithValue("@rw", dt.ResolutionWidth);
        cmd.Parameters.AddWithValue("@rh", dt.ResolutionHeight);
        cmd.Parameters.AddWithValue("@rhz", dt.RefreshRate);
        // A null profile id falls back to the default profile. For pricing, that is the first
        // PricingProfiles row with IsDefault=1. If there is no default either, NULL is stored.
        var effectiveSecurityProfileId = dt.SecurityProfileId ?? GetDefaultSecurityProfileId(conn);
        var effectivePricingProfileId = dt.PricingProfileId ?? GetDefaultPricingProfileId(conn);
        cmd.Parameters.AddWithValue("@spid", effectiveSecurityProfileId.HasValue ? effectiveSecurityProfileId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@ppid", effectivePricingProfileId.HasValue ? effectivePricingProfileId.Value : DBNull.Value);
        // The resolved ids are written back into dt, so the caller's object matches the stored
        // row.
        dt.SecurityProfileId = effectiveSecurityProfileId;
        dt.PricingProfileId = effectivePricingProfileId;
        // The batch has two statements, and ExecuteScalar returns the result of the second one:
        // last_insert_rowid(), the Id of the inserted row.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// DeviceType, SortOrder and IsBuiltIn are left unchanged. The row is matched by dt.Id.
    /// </summary>
    public void UpdateDeviceType(DeviceTypeDefinition dt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE Rates SET Name=@n,HasClient=@hc,BadgeColor=@bc,TextColor=@tc,
                MinPlayers=@minp,MaxPlayers=@maxp,
                ResolutionWidth=@rw,ResolutionHeight=@rh,RefreshRate=@rhz,
                SecurityProfileId=@spid,PricingProfileId=@ppid
                WHERE Id=@id
""";
        cmd.Parameters.AddWithValue("@n", dt.Name);
        cmd.Parameters.AddWithValue("@hc", dt.HasClient ? 1 : 0);
        cmd.Parameters.AddWithValue("@bc", dt.BadgeColor);
        cmd.Parameters.AddWithValue("@tc", dt.TextColor);
        cmd.Parameters.AddWithValue("@minp", dt.MinPlayers);
        cmd.Parameters.AddWithValue("@maxp", dt.MaxPlayers);
        cmd.Parameters.AddWithValue("@rw", dt.ResolutionWidth);
        cmd.Parameters.AddWithValue("@rh", dt.ResolutionHeight);
        cmd.Parameters.AddWithValue("@rhz", dt.RefreshRate);
        cmd.Parameters.AddWithValue("@spid", dt.SecurityProfileId.HasValue ? dt.SecurityProfileId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@ppid", dt.PricingProfileId.HasValue ? dt.PricingProfileId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", dt.Id);
        cmd.ExecuteNonQuery();
        // Once the row is saved, the hourly rate is pushed to computers. Each Computers row whose
        // DeviceType matches this Rates row gets the profile's BaseRatePerHour (0 when that column
        // is NULL), or 0 when the type has no pricing profile.
        if (dt.PricingProfileId.HasValue)
        {
            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = """
UPDATE Computers SET RatePerHour =
                    (SELECT COALESCE(BaseRatePerHour, 0) FROM PricingProfiles WHERE Id = @ppid)
                    WHERE DeviceType = (SELECT DeviceType FROM Rates WHERE Id = @id)
""";
            cmd2.Parameters.AddWithValue("@ppid", dt.PricingProfileId.Value);
            cmd2.Parameters.AddWithValue("@id", dt.Id);
            cmd2.ExecuteNonQuery();
        }
        else
        {
            using var cmd3 = conn.CreateCommand();
            cmd3.CommandText = "UPDATE Computers SET RatePerHour=0 WHERE DeviceType=(SELECT DeviceType FROM Rates WHERE Id=@id)";
            cmd3.Parameters.AddWithValue("@id", dt.Id);
            cmd3.ExecuteNonQuery();
        }
    }

    // GetRates: returns all device types as Rate objects using PricePerHour=0
    public List<Rate> GetRates()
    {
        var list = new List<Rate>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,Name,DeviceType FROM Rates ORDER BY SortOrder,Id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Rate { Id = SafeInt(r, 0), Name = SafeStr(r, 1), DeviceType = (DeviceType)SafeInt(r, 2), PricePerHour = 0m });
        return list;
    }

    /// <summary>
    /// Takes the DeviceType integer, not the Rates row Id that DeleteDeviceType uses, so a caller
    /// checking usage before a delete must pass the other key.
    /// </summary>
    public int CountComputersForDeviceType(int deviceTypeInt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Computers WHERE DeviceType=@dt";
        cmd.Parameters.AddWithValue("@dt", deviceTypeInt);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void DeleteDeviceType(int rateId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A built-in row, or an Id that does not exist, matches nothing, so the call quietly
        // deletes nothing. Computers that use the type are not touched.
        cmd.CommandText = "DELETE FROM Rates WHERE Id=@id AND IsBuiltIn=0";
        cmd.Parameters.AddWithValue("@id", rateId);
        cmd.ExecuteNonQuery();
    }

    public bool GetHasClientForDeviceTypeId(int deviceTypeInt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT HasClient FROM Rates WHERE DeviceType=@dt";
        cmd.Parameters.AddWithValue("@dt", deviceTypeInt);
        var val = cmd.ExecuteScalar();
        // A missing row or a NULL column yields true. Otherwise only the stored value 1 yields
        // true.
        return val == null || val == DBNull.Value || Convert.ToInt32(val) == 1;
    }
    public PricingProfile GetPricingProfileForDeviceType(int deviceTypeInt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // LIMIT 1 takes one profile even if several Rates rows share this DeviceType.
        cmd.CommandText = """
SELECT pp.* FROM PricingProfiles pp
                JOIN Rates r ON r.PricingProfileId = pp.Id
                WHERE r.DeviceType = @dt LIMIT 1
""";
        cmd.Parameters.AddWithValue("@dt", deviceTypeInt);
        using var r = cmd.ExecuteReader();
        // Returns null when no Rates row with this DeviceType links to an existing profile.
        if (!r.Read()) return null;
        var profile = ReadPricingProfile(r);
        // The reader is closed before GetPricingTimeRules runs another command on the same
        // connection.
        r.Close();
        profile.TimeRules = GetPricingTimeRules(conn, profile.Id);
        return profile;
    }

    private static int? GetDefaultPricingProfileId(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // If several profiles have IsDefault=1, LIMIT 1 returns whichever SQLite finds first. The
        // method returns null when there is none.
        cmd.CommandText = "SELECT Id FROM PricingProfiles WHERE IsDefault=1 LIMIT 1";
        var val = cmd.ExecuteScalar();
        return val != null && val != DBNull.Value ? Convert.ToInt32(val) : null;
    }

    // ================================================================
    //  Tracked Debtors — dismiss / re-add
    // ================================================================
    public void DismissDebtor(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // INSERT OR REPLACE replaces any row that conflicts on a unique key. The timestamp is
        // local time in round-trip "o" format.
        cmd.CommandText = "INSERT OR REPLACE INTO DismissedDebtors (MemberId, DismissedAt) VALUES (@id, @at)";
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }
    public void ClearDismissedDebtor(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM DismissedDebtors WHERE MemberId=@id";
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Same delete as the public overload, but run inside the caller's transaction so it commits or
    /// rolls back with the rest of that operation.
    /// </summary>
    internal static void ClearDismissedDebtor(SqliteConnection conn, SqliteTransaction trans, int memberId)
    {
        using var cmd = conn.CreateCommand(); cmd.Transaction = trans;
        cmd.CommandText = "DELETE FROM DismissedDebtors WHERE MemberId=@id";
        cmd.Parameters.AddWithValue("@id", memberId); cmd.ExecuteNonQuery();
    }

    public List<int> GetDismissedDebtorIds()
    {
        var list = new List<int>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MemberId FROM DismissedDebtors";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt32(0));
        return list;
    }

    // ================================================================
    //  Tracked Logouts — upsert / clear / query
    // ================================================================
    public void UpsertTrackedLogout(int memberId, int computerNumber)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // As with dismissals, a conflicting row is replaced, so the latest computer number and
        // logout time win.
        cmd.CommandText = "INSERT OR REPLACE INTO TrackedLogouts (MemberId, ComputerNumber, LoggedOutAt) VALUES (@id, @pc, @at)";
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.Parameters.AddWithValue("@pc", computerNumber);
        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }
    public void ClearTrackedLogout(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM TrackedLogouts WHERE MemberId=@id";
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Atomically move TrackedLogout records to reflect a member swap.</summary>
    internal static void SwapTrackedLogouts(SqliteConnection conn, SqliteTransaction trans,
        int memberAId, int memberBId)
    {
        // Read both records
        (int, string)? logoutA = null, logoutB = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "SELECT ComputerNumber, LoggedOutAt FROM TrackedLogouts WHERE MemberId=@id";
            cmd.Parameters.AddWithValue("@id", memberAId);
            using var r = cmd.ExecuteReader();
            // LoggedOutAt is kept as the stored string, so the swapped rows copy it exactly,
            // without parsing it.
            if (r.Read()) logoutA = (r.GetInt32(0), r.GetString(1));
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            cmd.CommandText = "SELECT ComputerNumber, LoggedOutAt FROM TrackedLogouts WHERE MemberId=@id";
            cmd.Parameters.AddWithValue("@id", memberBId);
            using var r = cmd.ExecuteReader();
            if (r.Read()) logoutB = (r.GetInt32(0), r.GetString(1));
        }
        // If neither member has a record, there is nothing to move.
        if (logoutA == null && logoutB == null) return;
        // Remove both
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = trans;
            // Both rows are deleted before the re-inserts, so a plain INSERT never collides with a
            // row still held under the target member id.
            cmd.CommandText = "DELETE FROM TrackedLogouts WHERE MemberId=@a OR MemberId=@b";
            cmd.Parameters.AddWithValue("@a", memberAId);
            cmd.Parameters.AddWithValue("@b", memberBId);
            cmd.ExecuteNonQuery();
        }
        // Re-insert with swapped IDs
        if (logoutB != null)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = "INSERT INTO TrackedLogouts (MemberId, ComputerNumber, LoggedOutAt) VALUES (@id, @pc, @at)";
            cmd.Parameters.AddWithValue("@id", memberAId);
            cmd.Parameters.AddWithValue("@pc", logoutB.Value.Item1);
            cmd.Parameters.AddWithValue("@at", logoutB.Value.Item2);
            cmd.ExecuteNonQuery();
        }
        if (logoutA != null)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = "INSERT INTO TrackedLogouts (MemberId, ComputerNumber, LoggedOutAt) VALUES (@id, @pc, @at)";
            cmd.Parameters.AddWithValue("@id", memberBId);
            cmd.Parameters.AddWithValue("@pc", logoutA.Value.Item1);
            cmd.Parameters.AddWithValue("@at", logoutA.Value.Item2);
            cmd.ExecuteNonQuery();
        }
    }

    public Dictionary<int, (string DeviceName, DateTime? LogoutTime)> GetTrackedLogouts()
    {
        var dict = new Dictionary<int, (string, DateTime?)>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // When no Computers row has the tracked number, the name is built instead, for example
        // computer 7 becomes "PC-07". The LEFT JOIN keeps the logout either way.
        cmd.CommandText = """
SELECT t.MemberId,
                COALESCE(c.Name, 'PC-' || printf('%02d', t.ComputerNumber)) AS DeviceName,
                t.LoggedOutAt
                FROM TrackedLogouts t
                LEFT JOIN Computers c ON c.Number = t.ComputerNumber
""";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var devName = r.IsDBNull(1) ? "" : r.GetString(1);
            DateTime? ltime = r.IsDBNull(2) ? (DateTime?)null : ParseDt(r, 2);
            // The indexer overwrites, so if rows repeat a MemberId, the last one read is kept.
            dict[r.GetInt32(0)] = (devName, ltime);
        }
        return dict;
    }

    // ================================================================
    //  Employee Groups
    // ================================================================
    public List<EmployeeGroup> GetEmployeeGroups()
    {
        var list = new List<EmployeeGroup>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Groups are soft-deleted, so rows with IsDeleted=1 are excluded here.
        cmd.CommandText = "SELECT Id, Name, Permissions FROM EmployeeGroups WHERE IsDeleted=0 ORDER BY Name";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new EmployeeGroup { Id = r.GetInt32(0), Name = r.GetString(1), Permissions = r.IsDBNull(2) ? "" : r.GetString(2) });
        return list;
    }

    public int AddEmployeeGroup(EmployeeGroup g)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO EmployeeGroups (Name, Permissions) VALUES(@n, @p); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", g.Name);
        cmd.Parameters.AddWithValue("@p", g.Permissions ?? "");
        // last_insert_rowid() comes back as a boxed long, so it is unboxed as long and then
        // narrowed to int.
        return (int)(long)cmd.ExecuteScalar();
    }

    public void UpdateEmployeeGroup(EmployeeGroup g)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE EmployeeGroups SET Name=@n, Permissions=@p WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n", g.Name);
        cmd.Parameters.AddWithValue("@p", g.Permissions ?? "");
        cmd.Parameters.AddWithValue("@id", g.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The group row is kept and only flagged, so ids stay valid for history. Employees are
    /// unassigned first, so no active employee points at a hidden group.
    /// </summary>
    public void DeleteEmployeeGroup(int id)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // First unassign employees
        cmd.CommandText = "UPDATE Employees SET GroupId=NULL WHERE GroupId=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "UPDATE EmployeeGroups SET IsDeleted=1 WHERE Id=@id";
        cmd2.Parameters.AddWithValue("@id", id);
        cmd2.ExecuteNonQuery();
    }

    public void AssignEmployeeToGroup(int employeeId, int? groupId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Employees SET GroupId=@gid WHERE Id=@eid";
        // A null groupId stores NULL, which removes the employee from any group.
        cmd.Parameters.AddWithValue("@gid", groupId.HasValue ? groupId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@eid", employeeId);
        cmd.ExecuteNonQuery();
    }

    // ================================================================
    //  Employees
    // ================================================================
    public Employee? ValidateEmployee(string username, string password)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // The username match ignores case and considers only active, non-deleted employees. Only
        // the first matching row is read.
        cmd.CommandText = "SELECT * FROM Employees WHERE Username=@u COLLATE NOCASE AND IsActive=1 AND IsDeleted=0";
        cmd.Parameters.AddWithValue("@u", username);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var e = ReadEmployee(r);
        // Returns null both for an unknown user and for a wrong password. The stored PasswordHash
        // is compared with HashPassword of the given password.
        return e.PasswordHash == HashPassword(password) ? e : null;
    }

    public List<Employee> GetEmployees()
    {
        var list = new List<Employee>();
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // The join condition includes g.IsDeleted=0, so employees whose group is deleted or unset
        // get an empty GroupName.
        cmd.CommandText = """
SELECT e.*, COALESCE(g.Name,'') AS GroupName
                FROM Employees e LEFT JOIN EmployeeGroups g ON g.Id=e.GroupId AND g.IsDeleted=0
                WHERE e.IsDeleted=0 ORDER BY e.Name
""";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadEmployee(r));
        return list;
    }
}
