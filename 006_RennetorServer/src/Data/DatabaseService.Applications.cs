/*
 * Stores and reads admin device records, app categories, applications, app play logs and bookings
 * in SQLite, using parameterized ADO.NET commands. Each method opens its own connection through
 * Open, runs one or two statements and disposes everything before returning, so calls share no
 * connection or transaction state. Row mapping is by column ordinal, through SafeInt/SafeStr and
 * explicit null checks, so each SELECT's column order must match the indexes its reader uses.
 * Times are written as round-trip "o" strings from local DateTime.Now, and the booking filters
 * compare those strings as text. A play-log row is created when an app launches and is closed
 * later, either by its returned id or by finding the newest open row for a member and app.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

/// <summary>
/// Main database service. Uses ADO.NET with SQLite.
/// All methods are synchronous for simplicity in WPF context.
/// </summary>
public partial class DatabaseService
{
/// <summary>
/// Works in two steps. INSERT OR IGNORE creates the row only if the device is new, then the UPDATE
/// refreshes only the last-seen fields, so an existing Label and AllowedComputers are never
/// overwritten here. A blank deviceId returns without touching the database.
/// </summary>
public void UpsertAdminDeviceSeen(string deviceId, string ip, string employeeUsername)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // A new device starts with an empty AllowedComputers, which GetAllowedComputers reports as
        // null, meaning unscoped.
        cmd.CommandText = "INSERT OR IGNORE INTO AdminDevices (DeviceId,Label,AllowedComputers) VALUES(@d,'','')";
        cmd.Parameters.AddWithValue("@d", deviceId);
        cmd.ExecuteNonQuery();
        using var u = c.CreateCommand();
        u.CommandText = "UPDATE AdminDevices SET LastSeenAt=@now, LastIp=@ip, LastEmployee=@emp WHERE DeviceId=@d";
        // Local time in round-trip format, such as 2000-01-01T10:00:00.0000000+00:00, so it sorts
        // and compares as text.
        u.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        u.Parameters.AddWithValue("@ip", ip);
        u.Parameters.AddWithValue("@emp", employeeUsername);
        u.Parameters.AddWithValue("@d", deviceId);
        u.ExecuteNonQuery();
    }

    /// <summary>
    /// Upsert keyed on DeviceId; SQLite accepts ON CONFLICT(DeviceId) only if that column has a
    /// unique constraint or index. On an existing row only Label and AllowedComputers change, and
    /// the last-seen fields are kept.
    /// </summary>
    public void SaveAdminDeviceScope(string deviceId, string label, string allowedComputers)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"INSERT INTO AdminDevices (DeviceId,Label,AllowedComputers) VALUES(@d,@l,@a)
                ON CONFLICT(DeviceId) DO UPDATE SET Label=@l, AllowedComputers=@a";
        cmd.Parameters.AddWithValue("@d", deviceId);
        cmd.Parameters.AddWithValue("@l", label);
        cmd.Parameters.AddWithValue("@a", allowedComputers);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Once removed, the next UpsertAdminDeviceSeen call for the same id recreates the row with an
    /// empty, unscoped scope.
    /// </summary>
    public void DeleteAdminDevice(string deviceId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM AdminDevices WHERE DeviceId=@d";
        cmd.Parameters.AddWithValue("@d", deviceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns null when the device is unknown or has no computers assigned (unscoped).</summary>
    public List<int>? GetAllowedComputers(string deviceId)
    {
        // Null means unscoped, and a blank id is treated the same way as an unknown device.
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT AllowedComputers FROM AdminDevices WHERE DeviceId=@d";
        cmd.Parameters.AddWithValue("@d", deviceId);
        // A missing row gives a null scalar, and a NULL column gives DBNull, whose ToString is
        // empty. Both end up as "" and then null.
        var raw = cmd.ExecuteScalar()?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Splits on commas, trims each entry and drops any entry that is not an int. For example,
        // "3, 5,x,,7" gives [3,5,7]. A value with no parsable numbers, such as "x", gives an empty
        // list rather than null.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var n) ? n : (int?)null)
            .Where(n => n != null).Select(n => n!.Value).ToList();
    }

    /// <summary>
    /// Expects the columns Id, DeviceId, Label, AllowedComputers, LastSeenAt, LastIp, LastEmployee
    /// in that order. NULL text becomes "", except DeviceId, which is read without a null check.
    /// </summary>
    private static AdminDevice ReadAdminDevice(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0), DeviceId = r.GetString(1),
        Label = r.IsDBNull(2) ? "" : r.GetString(2),
        AllowedComputers = r.IsDBNull(3) ? "" : r.GetString(3),
        LastSeenAt = r.IsDBNull(4) ? "" : r.GetString(4),
        LastIp = r.IsDBNull(5) ? "" : r.GetString(5),
        LastEmployee = r.IsDBNull(6) ? "" : r.GetString(6),
    };

    // ── App Categories ────────────────────────────────────────────
    public List<AppCategory> GetAppCategories()
    {
        var list = new List<AppCategory>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The self-join on ParentId supplies the parent's name. Top-level categories get "" for
        // ParentName, and a NULL IsSidebar reads as 0.
        cmd.CommandText = @"SELECT c.Id,c.Name,c.ParentId,c.SortOrder,c.IsActive,COALESCE(p.Name,''),COALESCE(c.IsSidebar,0)
                FROM AppCategories c LEFT JOIN AppCategories p ON p.Id=c.ParentId ORDER BY c.SortOrder,c.Name";
        using var r = cmd.ExecuteReader();
        // ParentId is checked for NULL before SafeInt, so a top-level category keeps null instead
        // of a numeric default.
        while (r.Read()) list.Add(new AppCategory
        {
            Id=SafeInt(r,0),Name=SafeStr(r,1),
            ParentId=r.IsDBNull(2)?null:SafeInt(r,2),SortOrder=SafeInt(r,3),
            IsActive=SafeInt(r,4)==1,ParentName=SafeStr(r,5),IsSidebar=SafeInt(r,6)==1
        });
        return list;
    }

    public int AddAppCategory(AppCategory c)
    {
        using var conn=Open(); using var cmd=conn.CreateCommand();
        // New categories are always inserted as active. last_insert_rowid() runs on the same
        // connection in the same batch, so ExecuteScalar returns the new row's Id.
        cmd.CommandText="INSERT INTO AppCategories (Name,ParentId,SortOrder,IsActive,IsSidebar) VALUES(@n,@p,@s,1,@sb); SELECT last_insert_rowid();";
        // A null ParentId is sent as DBNull so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("@n",c.Name);cmd.Parameters.AddWithValue("@p",c.ParentId.HasValue?(object)c.ParentId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@s",c.SortOrder);cmd.Parameters.AddWithValue("@sb",c.IsSidebar?1:0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateAppCategory(AppCategory c)
    {
        using var conn=Open(); using var cmd=conn.CreateCommand();
        // Overwrites every column, IsActive included, so the caller must pass a fully populated
        // category and not just the changed fields.
        cmd.CommandText="UPDATE AppCategories SET Name=@n,ParentId=@p,SortOrder=@s,IsActive=@a,IsSidebar=@sb WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",c.Name);cmd.Parameters.AddWithValue("@p",c.ParentId.HasValue?(object)c.ParentId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@s",c.SortOrder);cmd.Parameters.AddWithValue("@a",c.IsActive?1:0);cmd.Parameters.AddWithValue("@sb",c.IsSidebar?1:0);
        cmd.Parameters.AddWithValue("@id",c.Id);cmd.ExecuteNonQuery();
    }

    public bool DeleteAppCategory(int id)
    {
        // Refuse to delete system sidebar categories
        var cats = GetAppCategories();
        // A sidebar match returns false and nothing is deleted. An id that matches no category
        // still runs the DELETE and returns true.
        if (cats.Any(c => c.Id == id && c.IsSidebar)) return false;
        using var c=Open(); using var cmd=c.CreateCommand();
        // Apps whose CategoryId no longer matches a row show as 'Uncategorized' in GetApps,
        // because of its LEFT JOIN and COALESCE.
        cmd.CommandText="DELETE FROM AppCategories WHERE Id=@id";cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();
        return true;
    }

    // ── Applications ──────────────────────────────────────────────
    public List<ClientApp> GetApps(bool enabledOnly = false)
    {
        var list = new List<ClientApp>();
        using var c = Open(); using var cmd = c.CreateCommand();
        // The WHERE text comes only from this fixed literal, so the interpolated query carries no
        // caller data.
        var where = enabledOnly ? "WHERE a.IsEnabled=1" : "";
        // Ordinals 0–23 here must line up with the reader indexes below. COALESCE fills defaults
        // for nullable columns; AllowLeaderboard falls back to 1, so a NULL value reads as
        // allowed. Results are ordered by SortOrder, then Name.
        cmd.CommandText = $@"SELECT a.Id,a.Name,a.CategoryId,a.Description,a.ImagePath,a.ExePath,
                a.WorkingDir,a.LaunchParams,a.IsEnabled,a.DisableSecurity,a.SortOrder,COALESCE(c.Name,'Uncategorized'),
                COALESCE(a.CategoryIds,''),COALESCE(a.AppType,0),COALESCE(a.ImageChecksum,''),COALESCE(a.AllowLeaderboard,1),
                COALESCE(a.SidebarImagePath,''),COALESCE(a.SidebarImageChecksum,''),
                COALESCE(a.LaunchUri,''),COALESCE(a.ProcessName,''),COALESCE(a.AltExePaths,''),
                COALESCE(a.SecurityProfileId,NULL),COALESCE(a.AllowExclusiveFullscreen,0),COALESCE(a.SuspendShellOnLaunch,0)
                FROM Applications a LEFT JOIN AppCategories c ON c.Id=a.CategoryId {where} ORDER BY a.SortOrder,a.Name";
        using var r = cmd.ExecuteReader();
        // CategoryName comes from the join on the single CategoryId, while CategoryIds is passed
        // through as the raw stored string.
        while (r.Read()) list.Add(new ClientApp
        {
            Id=SafeInt(r,0),Name=SafeStr(r,1),
            CategoryId=r.IsDBNull(2)?null:SafeInt(r,2),
            Description=r.IsDBNull(3)?"":SafeStr(r,3),
            ImagePath=r.IsDBNull(4)?"":SafeStr(r,4),
            ExePath=SafeStr(r,5),
            WorkingDir=r.IsDBNull(6)?"":SafeStr(r,6),
            LaunchParams=r.IsDBNull(7)?"":SafeStr(r,7),
            IsEnabled=SafeInt(r,8,0)==1,DisableSecurity=SafeInt(r,9,0)==1,
            SortOrder=SafeInt(r,10,0),CategoryName=SafeStr(r,11),
            CategoryIds=SafeStr(r,12),
            Type=(AppType)SafeInt(r,13,0),
            ImageChecksum=SafeStr(r,14),
            AllowLeaderboard=SafeInt(r,15,0)==1,
            SidebarImagePath=SafeStr(r,16),
            SidebarImageChecksum=SafeStr(r,17),
            LaunchUri=SafeStr(r,18),
            ProcessName=SafeStr(r,19),
            AltExePaths=SafeStr(r,20),
            SecurityProfileId=r.IsDBNull(21)?null:SafeInt(r,21),
            AllowExclusiveFullscreen=SafeInt(r,22,0)==1,
            SuspendShellOnLaunch=SafeInt(r,23,0)==1
        });
        return list;
    }

    /// <summary>
    /// Inserts all 22 columns and returns the new Id through last_insert_rowid(). Adding a column
    /// means changing AddApp, UpdateApp and the GetApps SELECT together, keeping the ordinals
    /// aligned.
    /// </summary>
    public int AddApp(ClientApp a)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText=@"INSERT INTO Applications
                (Name,CategoryId,CategoryIds,Description,ImagePath,ImageChecksum,ExePath,WorkingDir,LaunchParams,IsEnabled,DisableSecurity,SortOrder,AppType,AllowLeaderboard,SidebarImagePath,SidebarImageChecksum,LaunchUri,ProcessName,AltExePaths,SecurityProfileId,AllowExclusiveFullscreen,SuspendShellOnLaunch)
                VALUES(@n,@cid,@cids,@d,@img,@ics,@exe,@wd,@lp,@ie,@ds,@so,@at,@alb,@sip,@sic,@lu,@pn,@aep,@spid,@aef,@ssl); SELECT last_insert_rowid();";
        // Nullable ids are sent as DBNull so that the SQL NULL reads back as null in GetApps.
        cmd.Parameters.AddWithValue("@n",a.Name);cmd.Parameters.AddWithValue("@cid",a.CategoryId.HasValue?(object)a.CategoryId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@cids",a.CategoryIds);
        cmd.Parameters.AddWithValue("@d",a.Description);cmd.Parameters.AddWithValue("@img",a.ImagePath);
        cmd.Parameters.AddWithValue("@ics",a.ImageChecksum);
        cmd.Parameters.AddWithValue("@exe",a.ExePath);cmd.Parameters.AddWithValue("@wd",a.WorkingDir);
        cmd.Parameters.AddWithValue("@lp",a.LaunchParams);cmd.Parameters.AddWithValue("@ie",a.IsEnabled?1:0);
        cmd.Parameters.AddWithValue("@ds",a.DisableSecurity?1:0);cmd.Parameters.AddWithValue("@so",a.SortOrder);
        // The enum is stored as its int value, and GetApps casts it back, so reordering AppType
        // members would change the meaning of stored rows.
        cmd.Parameters.AddWithValue("@at",(int)a.Type);
        cmd.Parameters.AddWithValue("@alb",a.AllowLeaderboard?1:0);
        cmd.Parameters.AddWithValue("@sip",a.SidebarImagePath);
        cmd.Parameters.AddWithValue("@sic",a.SidebarImageChecksum);
        cmd.Parameters.AddWithValue("@lu",a.LaunchUri);
        cmd.Parameters.AddWithValue("@pn",a.ProcessName);
        // AltExePaths is the only string here that is coalesced to "". Every other string is
        // passed exactly as held on the object.
        cmd.Parameters.AddWithValue("@aep",a.AltExePaths??"");
        cmd.Parameters.AddWithValue("@spid",a.SecurityProfileId.HasValue?(object)a.SecurityProfileId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@aef",a.AllowExclusiveFullscreen?1:0);
        cmd.Parameters.AddWithValue("@ssl",a.SuspendShellOnLaunch?1:0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateApp(ClientApp a)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText=@"UPDATE Applications SET Name=@n,CategoryId=@cid,CategoryIds=@cids,Description=@d,ImagePath=@img,
                ImageChecksum=@ics,ExePath=@exe,WorkingDir=@wd,LaunchParams=@lp,IsEnabled=@ie,DisableSecurity=@ds,SortOrder=@so,AppType=@at,AllowLeaderboard=@alb,
                SidebarImagePath=@sip,SidebarImageChecksum=@sic,LaunchUri=@lu,ProcessName=@pn,AltExePaths=@aep,
                SecurityProfileId=@spid,AllowExclusiveFullscreen=@aef,SuspendShellOnLaunch=@ssl WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",a.Name);cmd.Parameters.AddWithValue("@cid",a.CategoryId.HasValue?(object)a.CategoryId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@cids",a.CategoryIds);
        cmd.Parameters.AddWithValue("@d",a.Description);cmd.Parameters.AddWithValue("@img",a.ImagePath);
        cmd.Parameters.AddWithValue("@ics",a.ImageChecksum);
        cmd.Parameters.AddWithValue("@exe",a.ExePath);cmd.Parameters.AddWithValue("@wd",a.WorkingDir);
        cmd.Parameters.AddWithValue("@lp",a.LaunchParams);cmd.Parameters.AddWithValue("@ie",a.IsEnabled?1:0);
        cmd.Parameters.AddWithValue("@ds",a.DisableSecurity?1:0);cmd.Parameters.AddWithValue("@so",a.SortOrder);
        cmd.Parameters.AddWithValue("@at",(int)a.Type);
        cmd.Parameters.AddWithValue("@alb",a.AllowLeaderboard?1:0);
        cmd.Parameters.AddWithValue("@sip",a.SidebarImagePath);
        cmd.Parameters.AddWithValue("@sic",a.SidebarImageChecksum);
        cmd.Parameters.AddWithValue("@lu",a.LaunchUri);
        cmd.Parameters.AddWithValue("@pn",a.ProcessName);
        cmd.Parameters.AddWithValue("@aep",a.AltExePaths??"");
        cmd.Parameters.AddWithValue("@spid",a.SecurityProfileId.HasValue?(object)a.SecurityProfileId.Value:DBNull.Value);
        cmd.Parameters.AddWithValue("@aef",a.AllowExclusiveFullscreen?1:0);
        cmd.Parameters.AddWithValue("@ssl",a.SuspendShellOnLaunch?1:0);
        cmd.Parameters.AddWithValue("@id",a.Id);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// AppPlayLogs rows keep their own copies of AppId and AppName, so earlier logs still name the
    /// app after it is deleted.
    /// </summary>
    public void DeleteApp(int id)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText="DELETE FROM Applications WHERE Id=@id";cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a play-log row with no ExitTime and returns its Id, which is meant for UpdateAppExit.
    /// The member and app names are stored next to the ids, so the row carries them on its own.
    /// </summary>
    public int InsertAppLaunch(int memberId, string memberUsername, int appId, string appName, int computerNumber, string launchTime)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText=@"INSERT INTO AppPlayLogs (MemberId,MemberUsername,AppId,AppName,ComputerNumber,LaunchTime)
                VALUES(@mid,@mun,@aid,@an,@cn,@lt); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@mid",memberId);cmd.Parameters.AddWithValue("@mun",memberUsername);
        cmd.Parameters.AddWithValue("@aid",appId);cmd.Parameters.AddWithValue("@an",appName);
        cmd.Parameters.AddWithValue("@cn",computerNumber);cmd.Parameters.AddWithValue("@lt",launchTime);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Closes one log row by Id. The caller supplies the exit time string and the duration in
    /// seconds.
    /// </summary>
    public void UpdateAppExit(int logId, string exitTime, int durationSeconds)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText="UPDATE AppPlayLogs SET ExitTime=@et, DurationSeconds=@ds WHERE Id=@id";
        cmd.Parameters.AddWithValue("@et",exitTime);cmd.Parameters.AddWithValue("@ds",durationSeconds);
        cmd.Parameters.AddWithValue("@id",logId);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// For callers without a log id: only the newest open row, the one with the highest Id for this
    /// member and app whose ExitTime is NULL, is closed. For example, with open rows 10 and 14, row
    /// 14 is updated and row 10 stays open. If no row is open, the subquery gives NULL and nothing
    /// is updated.
    /// </summary>
    public void UpdateLatestAppExit(int memberId, int appId, string exitTime, int durationSeconds)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        cmd.CommandText=@"UPDATE AppPlayLogs SET ExitTime=@et, DurationSeconds=@ds
                WHERE Id = (SELECT Id FROM AppPlayLogs
                    WHERE MemberId=@mid AND AppId=@aid AND ExitTime IS NULL
                    ORDER BY Id DESC LIMIT 1)";
        cmd.Parameters.AddWithValue("@et",exitTime);cmd.Parameters.AddWithValue("@ds",durationSeconds);
        cmd.Parameters.AddWithValue("@mid",memberId);cmd.Parameters.AddWithValue("@aid",appId);
        cmd.ExecuteNonQuery();
    }

    // ── Bookings ──────────────────────────────────────────────────
    public List<Booking> GetBookings(bool activeOnly = false)
    {
        // Both variants are capped at 200 rows. Status=0 lists the soonest start first, and the
        // full list shows the latest start first. SELECT * makes ReadBooking depend on the table's
        // physical column order.
        var list = new List<Booking>();
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = activeOnly
            ? "SELECT * FROM Bookings WHERE Status=0 ORDER BY StartTime LIMIT 200"
            : "SELECT * FROM Bookings ORDER BY StartTime DESC LIMIT 200";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadBooking(r));
        return list;
    }

    /// <summary>Bookings whose StartTime falls within [now, now+withinMinutes], not yet sent.</summary>
    public List<Booking> GetUpcomingBookings(int withinMinutes)
    {
        // Both bounds are inclusive. With withinMinutes=15 at 10:00, start times from 10:00
        // through 10:15 match. DateTime.Now is read twice, so the window edges can be a few ticks
        // apart.
        var cutoff = DateTime.Now.AddMinutes(withinMinutes).ToString("o");
        var now    = DateTime.Now.ToString("o");
        var list   = new List<Booking>();
        using var c = Open(); using var cmd = c.CreateCommand();
        // A booking keeps being returned on every call until its ReminderSent becomes nonzero.
        cmd.CommandText = "SELECT * FROM Bookings WHERE Status=0 AND ReminderSent=0 AND StartTime<=@cutoff AND StartTime>=@now";
        cmd.Parameters.AddWithValue("@cutoff", cutoff);
        cmd.Parameters.AddWithValue("@now", now);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadBooking(r));
        return list;
    }

    /// <summary>Upcoming bookings within the window, regardless of reminder-sent state — for per-PC status queries.</summary>
    public List<Booking> GetUpcomingBookingsForPc(int withinMinutes)
    {
        // Uses the same inclusive window as GetUpcomingBookings but without the ReminderSent
        // filter, so already-reminded bookings are still listed.
        var cutoff = DateTime.Now.AddMinutes(withinMinutes).ToString("o");
        var now    = DateTime.Now.ToString("o");
        var list   = new List<Booking>();
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM Bookings WHERE Status=0 AND StartTime<=@cutoff AND StartTime>=@now";
        cmd.Parameters.AddWithValue("@cutoff", cutoff);
        cmd.Parameters.AddWithValue("@now", now);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadBooking(r));
        return list;
    }

    /// <summary>Bookings that are currently running (StartTime &lt;= now, EndTime &gt; now), not completed.</summary>
    public List<Booking> GetActiveBookings()
    {
        // The start is inclusive and the end is exclusive. A booking whose EndTime equals the
        // current instant is no longer counted as active.
        var now  = DateTime.Now.ToString("o");
        var list = new List<Booking>();
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM Bookings WHERE Status=0 AND StartTime<=@now AND EndTime>@now";
        cmd.Parameters.AddWithValue("@now", now);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadBooking(r));
        return list;
    }
}
