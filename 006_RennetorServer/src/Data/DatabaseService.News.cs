/*
 * Stores and reads news posts in the News table. GetNewsItems builds its query from optional
 * active and limit clauses, returns the newest posts first, and decodes each row through
 * ReadNewsItem. AddNews stamps the creation time on the server and returns the new Id. UpdateNews
 * and DeleteNews locate their row by Id.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ── News ──────────────────────────────────────────────────────────────────
    public List<NewsItem> GetNewsItems(bool activeOnly = false, int? limit = null)
    {
        var list = new List<NewsItem>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // A post is active when its flag is 1 and it either has no expiry or expires after now.
        // The comparison is textual against a round-trip timestamp, so stored ExpiresAt values
        // must use a form that sorts the same way.
        string where = activeOnly
            ? @"WHERE IsActive=1 AND (ExpiresAt IS NULL OR ExpiresAt > @now)"
            : "";
        // With no limit, every matching post is returned.
        string limitSql = limit.HasValue ? "LIMIT @limit" : "";
        // Only fixed SQL fragments are interpolated here, and all values go through parameters.
        cmd.CommandText = $@"SELECT Id,Title,Body,IsActive,CreatedAt,ExpiresAt
                FROM News {where} ORDER BY CreatedAt DESC {limitSql}";
        if (activeOnly)
            cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        if (limit.HasValue)
            cmd.Parameters.AddWithValue("@limit", limit.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadNewsItem(r));
        return list;
    }

    public int AddNews(NewsItem n)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO News (Title,Body,IsActive,CreatedAt,ExpiresAt)
                VALUES(@t,@b,@a,@created,@exp); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@t", n.Title);
        cmd.Parameters.AddWithValue("@b", n.Body);
        cmd.Parameters.AddWithValue("@a", n.IsActive ? 1 : 0);
        // CreatedAt is always set to the current time, so any value in n.CreatedAt is ignored.
        // UpdateNews never changes it.
        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
        // A null ExpiresAt is stored as NULL, which the active filter treats as never expiring.
        cmd.Parameters.AddWithValue("@exp", (object?)n.ExpiresAt ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateNews(NewsItem n)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"UPDATE News SET Title=@t, Body=@b, IsActive=@a, ExpiresAt=@exp WHERE Id=@id";
        cmd.Parameters.AddWithValue("@t", n.Title);
        cmd.Parameters.AddWithValue("@b", n.Body);
        cmd.Parameters.AddWithValue("@a", n.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@exp", (object?)n.ExpiresAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", n.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteNews(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM News WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null Body or CreatedAt reads as an empty string, and a null ExpiresAt stays null.
    /// </summary>
    private static NewsItem ReadNewsItem(SqliteDataReader r) => new()
    {
        Id        = r.GetInt32(0),
        Title     = r.GetString(1),
        Body      = r.IsDBNull(2) ? "" : r.GetString(2),
        IsActive  = r.GetInt32(3) == 1,
        CreatedAt = r.IsDBNull(4) ? "" : r.GetString(4),
        ExpiresAt = r.IsDBNull(5) ? null : r.GetString(5)
    };
}
