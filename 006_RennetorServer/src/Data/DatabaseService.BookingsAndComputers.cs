/*
 * Stores and reads bookings, booking audit logs, client booking requests and computer rows in
 * SQLite. Each database method opens its own connection with Open(), runs one parameterized
 * command, and disposes both when the method returns. Rows become models through the Read*
 * mappers. ReadBooking and ReadComputer depend on the column order of their SELECT, while
 * ReadClientBookingRequest looks columns up by name. Times are stored as round-trip "o" strings,
 * with booking times first marked Local by ToBookingDt. DeleteComputer soft-deletes the seat's
 * guest member before it removes the computer row.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ─── Bookings ─────────────────────────────────────────────────────────────

    public int AddBooking(Booking b)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Status and ReminderSent are written as literal 0, so every new booking starts with the
        // BookingStatus whose value is 0 and with no reminder sent. The trailing SELECT runs on
        // the same connection, so last_insert_rowid() returns this insert's Id.
        cmd.CommandText = @"INSERT INTO Bookings
                (CustomerName,Phone,ComputerId,ComputerNumber,ComputerNumbers,StartTime,EndTime,AmountPaid,Status,Notes,CreatedByEmployeeId,CreatedByName,CreatedAt,ReminderSent)
                VALUES(@cn,@ph,@cid,@cnum,@cnums,@st,@et,@ap,0,@n,@eid,@cbn,@ca,0); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@cn", b.CustomerName);
        cmd.Parameters.AddWithValue("@ph", b.Phone);
        // A missing ComputerId is stored as SQL NULL. ReadBooking maps that NULL back to null.
        cmd.Parameters.AddWithValue("@cid", b.ComputerId.HasValue ? (object)b.ComputerId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@cnum", b.ComputerNumber);
        // A null ComputerNumbers list is stored as an empty string rather than NULL.
        cmd.Parameters.AddWithValue("@cnums", b.ComputerNumbers ?? "");
        // Start and end go through ToBookingDt, so they are written as local wall-clock times
        // whatever Kind the caller's DateTime had.
        cmd.Parameters.AddWithValue("@st", ToBookingDt(b.StartTime));
        cmd.Parameters.AddWithValue("@et", ToBookingDt(b.EndTime));
        cmd.Parameters.AddWithValue("@ap", b.AmountPaid);
        cmd.Parameters.AddWithValue("@n", b.Notes);
        cmd.Parameters.AddWithValue("@eid", b.CreatedByEmployeeId.HasValue ? (object)b.CreatedByEmployeeId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@cbn", b.CreatedByName ?? "");
        // CreatedAt is the server's local time in round-trip format, including its offset.
        cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
        // ExecuteScalar returns the new rowid as a 64-bit value, and Convert.ToInt32 throws
        // OverflowException if it exceeds int.MaxValue.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateBookingStatus(int id, BookingStatus status)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Bookings SET Status=@status WHERE Id=@id";
        // The enum is stored as its integer value, and ReadBooking casts column 8 back to
        // BookingStatus.
        cmd.Parameters.AddWithValue("@status", (int)status);
        cmd.Parameters.AddWithValue("@id", id);
        // The number of affected rows is not checked, so an unknown id changes nothing and raises
        // no error.
        cmd.ExecuteNonQuery();
    }

    public void DeleteBooking(int id)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Bookings WHERE Id=@id";
        // Only rows in Bookings are targeted by this statement. An unknown id is a silent no-op.
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void MarkBookingReminderSent(int id)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // ReadBooking treats only the value 1 as true, so this is the value that marks the
        // reminder as sent.
        cmd.CommandText = "UPDATE Bookings SET ReminderSent=1 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one audit row for a booking. A null timestamp means "now", and null strings are
    /// stored as empty text.
    /// </summary>
    public void AddBookingLog(int bookingId, string employeeName, string actionType, string details, DateTime? timestamp = null)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO BookingLogs (BookingId,EmployeeName,ActionType,Details,Timestamp) VALUES(@bid,@emp,@act,@det,@ts)";
        cmd.Parameters.AddWithValue("@bid", bookingId);
        cmd.Parameters.AddWithValue("@emp", employeeName ?? "");
        cmd.Parameters.AddWithValue("@act", actionType ?? "");
        cmd.Parameters.AddWithValue("@det", details ?? "");
        cmd.Parameters.AddWithValue("@ts", (timestamp ?? DateTime.Now).ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public List<BookingLogEntry> GetBookingLogs(int bookingId)
    {
        var list = new List<BookingLogEntry>();
        using var c = Open(); using var cmd = c.CreateCommand();
        // Timestamps are stored as text, so ORDER BY sorts the "o" strings lexically. That matches
        // chronological order only while all entries share the same offset.
        cmd.CommandText = "SELECT Id,BookingId,EmployeeName,ActionType,Details,Timestamp FROM BookingLogs WHERE BookingId=@bid ORDER BY Timestamp";
        cmd.Parameters.AddWithValue("@bid", bookingId);
        using var r = cmd.ExecuteReader();
        // NULL name, action or details come back as empty strings, and a NULL or unparseable
        // Timestamp becomes DateTime.MinValue.
        while (r.Read())
            list.Add(new BookingLogEntry
            {
                Id = SafeInt(r, 0),
                BookingId = SafeInt(r, 1),
                EmployeeName = r.IsDBNull(2) ? "" : SafeStr(r, 2),
                ActionType = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                Details = r.IsDBNull(4) ? "" : SafeStr(r, 4),
                Timestamp = ParseDt(r, 5)
            });
        return list;
    }

    public void UpdateBooking(Booking b)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Status, ReminderSent, CreatedBy* and CreatedAt are not in the SET list, so an edit keeps
        // them as they were. Use UpdateBookingStatus or MarkBookingReminderSent to change those.
        cmd.CommandText = @"UPDATE Bookings SET
                CustomerName=@cn, Phone=@ph, ComputerId=@cid, ComputerNumber=@cnum, ComputerNumbers=@cnums,
                StartTime=@st, EndTime=@et, AmountPaid=@ap, Notes=@n,
                EditedByName=@ebn, EditedAt=@ea
                WHERE Id=@id";
        cmd.Parameters.AddWithValue("@cn", b.CustomerName);
        cmd.Parameters.AddWithValue("@ph", b.Phone);
        cmd.Parameters.AddWithValue("@cid", b.ComputerId.HasValue ? (object)b.ComputerId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@cnum", b.ComputerNumber);
        cmd.Parameters.AddWithValue("@cnums", b.ComputerNumbers ?? "");
        cmd.Parameters.AddWithValue("@st", ToBookingDt(b.StartTime));
        cmd.Parameters.AddWithValue("@et", ToBookingDt(b.EndTime));
        cmd.Parameters.AddWithValue("@ap", b.AmountPaid);
        cmd.Parameters.AddWithValue("@n", b.Notes);
        cmd.Parameters.AddWithValue("@ebn", b.EditedByName ?? "");
        // EditedAt is also written through ToBookingDt. A null value clears the column to NULL.
        cmd.Parameters.AddWithValue("@ea", b.EditedAt.HasValue ? (object)ToBookingDt(b.EditedAt.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", b.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Expects columns 0 to 12 in this order: Id, CustomerName, Phone, ComputerId, ComputerNumber,
    /// StartTime, EndTime, AmountPaid, Status, Notes, CreatedByEmployeeId, CreatedAt, ReminderSent.
    /// The four later fields are looked up by name instead.
    /// </summary>
    private static Booking ReadBooking(SqliteDataReader r)
    {
        var b = new Booking
        {
            Id = SafeInt(r, 0),
            CustomerName = SafeStr(r, 1),
            Phone = r.IsDBNull(2) ? "" : SafeStr(r, 2),
            ComputerId = r.IsDBNull(3) ? null : SafeInt(r, 3),
            ComputerNumber = SafeInt(r, 4),
            StartTime = ParseDt(r, 5),
            EndTime = ParseDt(r, 6),
            AmountPaid = SafeDecimal(r, 7),
            Status = (BookingStatus)SafeInt(r, 8),
            Notes = r.IsDBNull(9) ? "" : SafeStr(r, 9),
            CreatedByEmployeeId = r.IsDBNull(10) ? null : SafeInt(r, 10),
            CreatedAt = ParseDt(r, 11),
            ReminderSent = SafeInt(r, 12) == 1
        };
        // GetOrdinal throws when the SELECT lacks the named column. The empty catch then leaves
        // the model's default value, so queries without these columns can still use this mapper.
        try { var o = r.GetOrdinal("ComputerNumbers"); b.ComputerNumbers = r.IsDBNull(o) ? "" : r.GetString(o); } catch { }
        try { var o = r.GetOrdinal("CreatedByName"); b.CreatedByName = r.IsDBNull(o) ? "" : r.GetString(o); } catch { }
        try { var o = r.GetOrdinal("EditedByName"); b.EditedByName = r.IsDBNull(o) ? "" : r.GetString(o); } catch { }
        try { var o = r.GetOrdinal("EditedAt"); b.EditedAt = r.IsDBNull(o) ? null : ParseDt(r, o); } catch { }
        return b;
    }

    /// <summary>
    /// Maps NULL to "". Other column types make GetString fail.
    /// </summary>
    protected static string SafeStr(SqliteDataReader r, int ordinal)
        => r.IsDBNull(ordinal) ? "" : r.GetString(ordinal);
    /// <summary>Format a booking DateTime as a LOCAL-time ISO string. Bookings are
    /// wall-clock concepts (a clock displaying "10:00", not an absolute
    /// instant). Forcing Local avoids a date shift while leaving other DateTime uses
    /// (CreatedAt etc.) untouched.</summary>
    private static string ToBookingDt(DateTime dt)
        => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToString("o");

    /// <summary>
    /// Returns DateTime.MinValue for NULL or unparseable text. TryParse uses the current culture,
    /// and a string carrying an offset is converted to local time.
    /// </summary>
    protected static DateTime ParseDt(SqliteDataReader r, int ordinal)
        => r.IsDBNull(ordinal) ? DateTime.MinValue : (DateTime.TryParse(r.GetString(ordinal), out var d) ? d : DateTime.MinValue);
    /// <summary>
    /// Same fallback for a raw string: text that does not parse yields DateTime.MinValue.
    /// </summary>
    protected static DateTime ParseDt(string s)
        => DateTime.TryParse(s, out var d) ? d : DateTime.MinValue;
    /// <summary>
    /// def is returned for NULL. ReadComputer passes -1 so that "unknown" stays distinguishable
    /// from 0.
    /// </summary>
    protected static int SafeInt(SqliteDataReader r, int ordinal, int def = 0)
        => r.IsDBNull(ordinal) ? def : r.GetInt32(ordinal);
    protected static long SafeLong(SqliteDataReader r, int ordinal, long def = 0)
        => r.IsDBNull(ordinal) ? def : r.GetInt64(ordinal);
    /// <summary>
    /// NULL becomes def, which is 0 unless the caller passes another value.
    /// </summary>
    protected static decimal SafeDecimal(SqliteDataReader r, int ordinal, decimal def = 0)
        => r.IsDBNull(ordinal) ? def : r.GetDecimal(ordinal);
    // ─── Client booking requests ──────────────────────────────────────────────

    public int AddClientBookingRequest(ClientBookingRequestInfo req)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Status is stored here as the text 'Pending', whereas bookings store an integer status.
        cmd.CommandText = @"INSERT INTO ClientBookingRequests
                (MemberId,MemberName,ComputerNumber,ComputerNumbers,StartTime,EndTime,Notes,RequestedAt,Status)
                VALUES(@mid,@mn,@cn,@cnums,@st,@et,@nt,@ra,'Pending');
                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@mid", req.MemberId);
        cmd.Parameters.AddWithValue("@mn", req.MemberName);
        cmd.Parameters.AddWithValue("@cn", req.ComputerNumber);
        cmd.Parameters.AddWithValue("@cnums", req.ComputerNumbers);
        // These times skip ToBookingDt, so the suffix follows the caller's Kind. A Utc value gets
        // "Z", a Local value gets its offset, and an Unspecified value gets neither.
        cmd.Parameters.AddWithValue("@st", req.StartTime.ToString("o"));
        cmd.Parameters.AddWithValue("@et", req.EndTime.ToString("o"));
        // A null note is stored as SQL NULL, unlike booking notes.
        cmd.Parameters.AddWithValue("@nt", req.Notes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ra", DateTime.Now.ToString("o"));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public List<ClientBookingRequestInfo> GetClientBookingRequests(string? status = null)
    {
        var list = new List<ClientBookingRequestInfo>();
        using var c = Open(); using var cmd = c.CreateCommand();
        // Without a filter only the 200 newest requests by RequestedAt are returned. With a status
        // filter, every matching request is returned, newest first.
        cmd.CommandText = status == null
            ? "SELECT * FROM ClientBookingRequests ORDER BY RequestedAt DESC LIMIT 200"
            : "SELECT * FROM ClientBookingRequests WHERE Status=@s ORDER BY RequestedAt DESC";
        if (status != null) cmd.Parameters.AddWithValue("@s", status);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadClientBookingRequest(r));
        return list;
    }

    public ClientBookingRequestInfo? GetClientBookingRequest(int id)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM ClientBookingRequests WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return r.Read() ? ReadClientBookingRequest(r) : null;
    }

    public void UpdateClientBookingRequestStatus(int id, string status, string? adminNote)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE ClientBookingRequests SET Status=@s, AdminNote=@an WHERE Id=@id";
        cmd.Parameters.AddWithValue("@s", status);
        // Passing a null adminNote clears any earlier note to NULL.
        cmd.Parameters.AddWithValue("@an", adminNote ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads by column name, so it works with the SELECT * queries above. DateTime.Parse throws on
    /// malformed time text, and GetString throws if MemberName or Status is NULL.
    /// </summary>
    private static ClientBookingRequestInfo ReadClientBookingRequest(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        MemberId = r.GetInt32(r.GetOrdinal("MemberId")),
        MemberName = r.GetString(r.GetOrdinal("MemberName")),
        ComputerNumber = r.GetInt32(r.GetOrdinal("ComputerNumber")),
        ComputerNumbers = r.IsDBNull(r.GetOrdinal("ComputerNumbers")) ? "" : r.GetString(r.GetOrdinal("ComputerNumbers")),
        StartTime = DateTime.Parse(r.GetString(r.GetOrdinal("StartTime"))),
        EndTime = DateTime.Parse(r.GetString(r.GetOrdinal("EndTime"))),
        Notes = r.IsDBNull(r.GetOrdinal("Notes")) ? null : r.GetString(r.GetOrdinal("Notes")),
        RequestedAt = DateTime.Parse(r.GetString(r.GetOrdinal("RequestedAt"))),
        Status = r.GetString(r.GetOrdinal("Status")),
        AdminNote = r.IsDBNull(r.GetOrdinal("AdminNote")) ? null : r.GetString(r.GetOrdinal("AdminNote"))
    };

    // ─── Computers ────────────────────────────────────────────────────────────

    public List<Computer> GetComputers()
    {
        var list = new List<Computer>();
        using var c = Open(); using var cmd = c.CreateCommand();
        // COALESCE supplies defaults for columns that may be NULL. A FirewallEnabled value of -1
        // means the state was never recorded.
        cmd.CommandText = "SELECT Id,Number,Name,IpAddress,BoundIp,DeviceType,RatePerHour,IsDisabled,IsReserved,COALESCE(MacAddress,''),COALESCE(FirewallEnabled,-1),COALESCE(NetworkProfile,''),COALESCE(IsOutOfOrder,0) FROM Computers ORDER BY Number";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadComputer(r));
        // Rows come back ordered by seat Number, not by Id.
        return list;
    }

    private static Computer ReadComputer(SqliteDataReader r)
    {
        // The -1 default also covers a NULL that slips through. For example, -1 maps to null
        // (unknown), 1 to true, and 0 or any other value to false.
        int fw = SafeInt(r, 10, -1);
        // Status is always set to Offline here because the table holds no live state. Callers must
        // overlay the real status.
        return new Computer
        {
            Id = SafeInt(r, 0),
            Number = SafeInt(r, 1),
            Name = SafeStr(r, 2),
            IpAddress = r.IsDBNull(3) ? "" : SafeStr(r, 3),
            BoundIp = r.IsDBNull(4) ? "" : SafeStr(r, 4),
            DeviceType = (DeviceType)SafeInt(r, 5),
            RatePerHour = SafeDecimal(r, 6),
            IsDisabled = SafeInt(r, 7) == 1,
            IsReserved = SafeInt(r, 8) == 1,
            MacAddress = r.IsDBNull(9) ? "" : SafeStr(r, 9),
            IsOutOfOrder = SafeInt(r, 12) == 1,
            FirewallEnabled = fw >= 0 ? (bool?)(fw == 1) : null,
            NetworkProfile = SafeStr(r, 11),
            Status = ComputerStatus.Offline
        };
    }

    /// <summary>
    /// Records the last firewall and network-profile report for a computer. A null profile is
    /// stored as "".
    /// </summary>
    public void UpdateComputerNetworkStatus(int id, bool firewallEnabled, string networkProfile)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Computers SET FirewallEnabled=@fw,NetworkProfile=@np WHERE Id=@id";
        cmd.Parameters.AddWithValue("@fw", firewallEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("@np", networkProfile ?? "");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void UpdateComputerIp(int id, string ip)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Computers SET IpAddress=@ip WHERE Id=@id";
        // Overwrites the stored address with whatever the caller supplies, including an empty
        // string.
        cmd.Parameters.AddWithValue("@ip", ip);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void UpdateComputerMac(int id, string mac)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Computers SET MacAddress=@mac WHERE Id=@id";
        // The value is stored as given, with no format check in this method.
        cmd.Parameters.AddWithValue("@mac", mac);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public int AddComputer(int number, string name, DeviceType deviceType, decimal ratePerHour)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // BoundIp starts empty and every flag starts at 0. IpAddress, MacAddress, FirewallEnabled
        // and NetworkProfile are left to the table's defaults. The new Id is returned in the same
        // way as in AddBooking.
        cmd.CommandText = "INSERT INTO Computers (Number,Name,DeviceType,RatePerHour,BoundIp,IsDisabled,IsReserved,IsOutOfOrder) VALUES (@n,@nm,@dt,@r,'',0,0,0); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", number);
        cmd.Parameters.AddWithValue("@nm", name);
        cmd.Parameters.AddWithValue("@dt", (int)deviceType);
        cmd.Parameters.AddWithValue("@r", ratePerHour);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateComputer(Computer c)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Number, IpAddress, FirewallEnabled and NetworkProfile are not updated by this statement.
        // Null BoundIp and MacAddress are stored as "".
        cmd.CommandText = "UPDATE Computers SET Name=@nm,DeviceType=@dt,RatePerHour=@r,BoundIp=@bi,IsDisabled=@dis,IsReserved=@ir,IsOutOfOrder=@ooo,MacAddress=@mac WHERE Id=@id";
        cmd.Parameters.AddWithValue("@nm", c.Name);
        cmd.Parameters.AddWithValue("@dt", (int)c.DeviceType);
        cmd.Parameters.AddWithValue("@r", c.RatePerHour);
        cmd.Parameters.AddWithValue("@bi", c.BoundIp ?? "");
        cmd.Parameters.AddWithValue("@dis", c.IsDisabled ? 1 : 0);
        cmd.Parameters.AddWithValue("@ir", c.IsReserved ? 1 : 0);
        cmd.Parameters.AddWithValue("@ooo", c.IsOutOfOrder ? 1 : 0);
        cmd.Parameters.AddWithValue("@mac", c.MacAddress ?? "");
        cmd.Parameters.AddWithValue("@id", c.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteComputer(int id)
    {
        // First read the guest username and soft-delete it, so a replaced PC whose
        // new seat number happens to equal the old one can claim a fresh account
        // instead of inheriting the old balance.
        string? guestUsername = null;
        // The lookup uses its own connection, which is closed before SoftDeleteGuestMember runs
        // and before the delete opens another.
        using (var c0 = Open())
        using (var q = c0.CreateCommand())
        {
            q.CommandText = "SELECT Number,Name FROM Computers WHERE Id=@id";
            q.Parameters.AddWithValue("@id", id);
            using var r = q.ExecuteReader();
            // SQLite returns integers as 64-bit values, so Number is converted. A NULL Name is
            // treated as "" when the guest username is built.
            if (r.Read()) guestUsername = GuestIdentity.UsernameFor(Convert.ToInt32(r["Number"]), r["Name"] as string ?? "");
        }
        // If no computer has this id, no member is touched and the delete below removes nothing.
        if (guestUsername != null) SoftDeleteGuestMember(guestUsername);

        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Computers WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetComputerReserved(int id, bool reserved)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Only the reserved flag changes. UpdateComputer writes the same column along with the
        // rest of the row.
        cmd.CommandText = "UPDATE Computers SET IsReserved=@r WHERE Id=@id";
        cmd.Parameters.AddWithValue("@r", reserved ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetComputerOutOfOrder(int id, bool ooo)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Stores the out-of-order flag as 1 or 0, which ReadComputer reads back as IsOutOfOrder.
        cmd.CommandText = "UPDATE Computers SET IsOutOfOrder=@o WHERE Id=@id";
        cmd.Parameters.AddWithValue("@o", ooo ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
