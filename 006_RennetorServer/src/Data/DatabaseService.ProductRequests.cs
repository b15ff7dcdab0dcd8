/*
 * Stores customer product requests and product groups in SQLite, with each method opening its own
 * connection. A request is inserted with Status 0 and DeductFromBalance 0 and is listed for the
 * owner by GetProductRequests. ResolveProductRequest then sets its Status to 1 or 2 along with the
 * balance flag. GetProductRequestsForMember returns only rows with Status 1 and DeductFromBalance
 * 1. Product groups form a tree through ParentId, and listing them resolves each parent's name
 * with a self-join.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        // ── Customer‑to‑Owner product requests (must be accepted; money not allowed
        //    until an owner approves the request) ───────────────────────────

        public int AddProductRequest(ProductRequest req)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Status and DeductFromBalance are literal zeros in the SQL, so a new request is
            // stored pending with no balance charge whatever the object holds. CreatedAt is the
            // server's local time in round-trip format.
            cmd.CommandText = @"INSERT INTO ProductRequests
                (ComputerNumber,SessionId,MemberId,MemberName,ProductId,ProductName,Quantity,UnitPrice,Status,DeductFromBalance,CreatedAt)
                VALUES(@cn,@sid,@mid,@mn,@pid,@pn,@q,@up,0,0,@ca); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@cn", req.ComputerNumber);
            // A missing session or member is stored as NULL, and the readers below map NULL back
            // to null.
            cmd.Parameters.AddWithValue("@sid", req.SessionId   .HasValue ? (object)req.SessionId   .Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@mid", req.MemberId    .HasValue ? (object)req.MemberId    .Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@mn",  req.MemberName);
            cmd.Parameters.AddWithValue("@pid", req.ProductId);
            cmd.Parameters.AddWithValue("@pn",  req.ProductName);
            cmd.Parameters.AddWithValue("@q",   req.Quantity);
            cmd.Parameters.AddWithValue("@up",  req.UnitPrice);
            cmd.Parameters.AddWithValue("@ca",  DateTime.Now.ToString("o"));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public List<ProductRequest> GetProductRequests(bool pendingOnly = true)
        {
            var list = new List<ProductRequest>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Both variants return at most the 200 newest rows, ordered by CreatedAt as text.
            // SELECT * is read by position below, so the mapping depends on the table's column
            // order being Id through CreatedAt.
            cmd.CommandText = pendingOnly
                ? "SELECT * FROM ProductRequests WHERE Status=0 ORDER BY CreatedAt DESC LIMIT 200"
                : "SELECT * FROM ProductRequests ORDER BY CreatedAt DESC LIMIT 200";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // DeductFromBalance is true only when the stored value is exactly 1.
                list.Add(new ProductRequest
                {
                    Id             = SafeInt(r,    0),
                    ComputerNumber = SafeInt(r,    1),
                    SessionId      = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    MemberId       = r.IsDBNull(3) ? (int?)null : SafeInt(r, 3),
                    MemberName     = r.IsDBNull(4) ? "" : SafeStr(r, 4),
                    ProductId      = SafeInt(r,    5),
                    ProductName    = SafeStr(r,    6),
                    Quantity       = SafeInt(r,    7),
                    UnitPrice      = SafeDecimal(r, 8),
                    Status         = (ProductRequestStatus)SafeInt(r, 9),
                    DeductFromBalance = SafeInt(r, 10) == 1,
                    CreatedAt      = ParseDt(r, 11)
                });
            }
            return list;
        }

        /// <summary>Fetch activated requests for a member since a given point in time.
        /// Used by the Member App to sync paid items once the owner has accepted them.</summary>
        public List<ProductRequest> GetProductRequestsForMember(int memberId, DateTime since)
        {
            var list = new List<ProductRequest>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Only surface requests the owner actually accepted. DeductFromBalance is
            // authoritative: Accepted AND charge-to-balance.
            cmd.CommandText = @"SELECT Id,ComputerNumber,SessionId,MemberId,MemberName,ProductId,ProductName,Quantity,UnitPrice,Status,DeductFromBalance,CreatedAt
                FROM ProductRequests
                WHERE MemberId=@m AND Status=1 AND DeductFromBalance=1 AND CreatedAt>=@since
                ORDER BY CreatedAt DESC";
            cmd.Parameters.AddWithValue("@m", memberId);
            // The comparison is textual, matching how AddProductRequest writes CreatedAt. A since
            // value of a different DateTimeKind formats with a different suffix (Z, an offset, or
            // none), which changes the comparison.
            cmd.Parameters.AddWithValue("@since", since.ToString("o"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // An explicit column list fixes the ordinals here, unlike the SELECT * in
                // GetProductRequests.
                list.Add(new ProductRequest
                {
                    Id             = SafeInt(r,    0),
                    ComputerNumber = SafeInt(r,    1),
                    SessionId      = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    MemberId       = r.IsDBNull(3) ? (int?)null : SafeInt(r, 3),
                    MemberName     = r.IsDBNull(4) ? "" : SafeStr(r, 4),
                    ProductId      = SafeInt(r,    5),
                    ProductName    = SafeStr(r,    6),
                    Quantity       = SafeInt(r,    7),
                    UnitPrice      = SafeDecimal(r, 8),
                    Status         = (ProductRequestStatus)SafeInt(r, 9),
                    DeductFromBalance = SafeInt(r, 10) == 1,
                    CreatedAt      = ParseDt(r, 11)
                });
            }
            return list;
        }

        /// <summary>
        /// Owner resolves a customer request. Acceptance is the activation step —
        /// once accepted the charge is real. <paramref name="deductFromBalance"/>
        /// charges the member balance; when false the item is a cash charge only.
        /// </summary>
        public void ResolveProductRequest(int id, bool accepted, bool deductFromBalance)
        {
            // Accepted maps to Status 1 and rejected to Status 2. The balance flag is stored as
            // given even on rejection. No current status is checked, so resolving again overwrites
            // the earlier outcome, and an unknown id changes nothing.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE ProductRequests SET Status=@s,DeductFromBalance=@d WHERE Id=@id";
            cmd.Parameters.AddWithValue("@s", accepted ? 1 : 2);
            cmd.Parameters.AddWithValue("@d", deductFromBalance ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        // ── Product Groups ────────────────────────────────────────────────

        public List<ProductGroup> GetProductGroups()
        {
            var list = new List<ProductGroup>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The LEFT JOIN keeps top-level groups, whose parent name becomes an empty string, and
            // also keeps groups whose ParentId matches no row.
            cmd.CommandText = @"SELECT g.Id,g.Name,g.ParentId,g.SortOrder,COALESCE(p.Name,'') FROM ProductGroups g
                LEFT JOIN ProductGroups p ON p.Id=g.ParentId ORDER BY g.SortOrder,g.Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new ProductGroup
                {
                    Id         = SafeInt(r, 0),
                    Name       = SafeStr(r, 1),
                    ParentId   = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    SortOrder  = SafeInt(r, 3),
                    ParentName = SafeStr(r, 4)
                });
            return list;
        }

        public int AddProductGroup(ProductGroup g)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO ProductGroups (Name,ParentId,SortOrder) VALUES(@n,@p,@s); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@n", g.Name);
            // A null ParentId is stored as NULL, which GetProductGroups reads back as a top-level
            // group.
            cmd.Parameters.AddWithValue("@p", g.ParentId.HasValue ? (object)g.ParentId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@s", g.SortOrder);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void UpdateProductGroup(ProductGroup g)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE ProductGroups SET Name=@n,ParentId=@p,SortOrder=@s WHERE Id=@id";
            cmd.Parameters.AddWithValue("@n", g.Name);
            // Nothing stops a group from naming itself or one of its descendants as its parent.
            cmd.Parameters.AddWithValue("@p", g.ParentId.HasValue ? (object)g.ParentId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@s", g.SortOrder);
            cmd.Parameters.AddWithValue("@id", g.Id);
            cmd.ExecuteNonQuery();
        }

        public void DeleteProductGroup(int id)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ProductGroups WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }


    }
}
