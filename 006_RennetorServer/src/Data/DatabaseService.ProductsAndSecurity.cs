/*
 * Persists the product catalogue, per-device-type security profiles and products sold into
 * sessions in SQLite, using short-lived connections from Open. Product and sale rows are mapped
 * through the SafeInt, SafeStr and SafeDecimal helpers, with COALESCE supplying defaults for
 * nullable columns. Stock is either replaced outright (UpdateProduct) or shifted inside SQL
 * (AdjustProductStock, DecrementProductStock, AddProductToSession). The sale path reads the
 * product, decrements stock and inserts the sale row in one transaction. Security profiles are
 * stored as JSON beside Id, Name and IsDefault columns, the columns overriding the JSON on read,
 * and each Rates row points at one profile through SecurityProfileId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Rennetor.Server.Data;

/// <summary>
/// Product, product inventory, security profile and session product methods for <see cref="DatabaseService"/>.
/// </summary>
public partial class DatabaseService
{
    // ─── Products ────────────────────────────────────────────────────────────
    public List<Product> GetProducts(bool activeOnly = false)
    {
        var list = new List<Product>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The filter comes from two fixed literals only, so the interpolated SQL carries no caller
        // text; activeOnly hides rows soft-deleted by DeleteProduct.
        string where = activeOnly ? "WHERE p.IsActive=1" : "";
        // COALESCE makes a NULL CostPrice read as 0, NULL TrackStock, ShowInAdmin and ShowInClient
        // read as 1 (on), and NULL LastReportedStock and Delta read as 0. The LEFT JOIN keeps
        // ungrouped products with an empty GroupName, and the column order must match the ordinals
        // used below.
        cmd.CommandText = $@"SELECT p.Id,p.Name,p.Price,COALESCE(p.CostPrice,'0'),p.Category,p.GroupId,p.Stock,p.IsActive,
                COALESCE(g.Name,''),COALESCE(p.CategoryIds,''),COALESCE(p.TrackStock,1),COALESCE(p.ImagePath,''),COALESCE(p.LastReportedStock,0),COALESCE(p.Delta,0),
                COALESCE(p.ShowInAdmin,1),COALESCE(p.ShowInClient,1)
                FROM Products p LEFT JOIN ProductGroups g ON g.Id=p.GroupId {where} ORDER BY p.Name";  // nosemgrep
        using var r = cmd.ExecuteReader();
        // GroupId stays null when the column is NULL, and each flag becomes true only for an exact
        // 1.
        while (r.Read()) list.Add(new Product
        {
            Id = SafeInt(r, 0), Name = SafeStr(r, 1), Price = SafeDecimal(r, 2), CostPrice = SafeDecimal(r, 3),
            Category = r.IsDBNull(4) ? "" : SafeStr(r, 4), GroupId = r.IsDBNull(5) ? null : SafeInt(r, 5),
            Stock = SafeInt(r, 6), IsActive = SafeInt(r, 7) == 1, GroupName = SafeStr(r, 8), CategoryIds = SafeStr(r, 9),
            TrackStock = SafeInt(r, 10) == 1, ImagePath = SafeStr(r, 11), LastReportedStock = SafeInt(r, 12), Delta = SafeInt(r, 13),
            ShowInAdmin = SafeInt(r, 14) == 1, ShowInClient = SafeInt(r, 15) == 1
        });
        return list;
    }

    public int AddProduct(Product p)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // New rows are always inserted active, and ImagePath, LastReportedStock and Delta are not
        // written by this insert. The trailing last_insert_rowid runs on the same connection, so
        // it yields this insert's Id.
        cmd.CommandText = "INSERT INTO Products (Name,Price,CostPrice,Category,GroupId,CategoryIds,Stock,TrackStock,IsActive,ShowInAdmin,ShowInClient) VALUES(@n,@p,@cp,@c,@g,@cids,@s,@ts,1,@sia,@sic); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n",p.Name);cmd.Parameters.AddWithValue("@p",p.Price);cmd.Parameters.AddWithValue("@cp",p.CostPrice);
        // A missing GroupId is sent as DBNull.Value, which ADO.NET needs in order to store SQL
        // NULL.
        cmd.Parameters.AddWithValue("@c",p.Category);cmd.Parameters.AddWithValue("@g",p.GroupId.HasValue?p.GroupId.Value:(object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@cids",p.CategoryIds);cmd.Parameters.AddWithValue("@s",p.Stock);cmd.Parameters.AddWithValue("@ts",p.TrackStock?1:0);
        cmd.Parameters.AddWithValue("@sia",p.ShowInAdmin?1:0);cmd.Parameters.AddWithValue("@sic",p.ShowInClient?1:0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateProduct(Product p)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Every listed column is overwritten from p, including the absolute Stock, IsActive and
        // ImagePath, so a Product holding an old Stock replaces the stored count, whereas
        // AdjustProductStock shifts it. An unknown Id updates no rows and raises no error.
        cmd.CommandText = "UPDATE Products SET Name=@n,Price=@p,CostPrice=@cp,Category=@c,GroupId=@g,CategoryIds=@cids,Stock=@s,TrackStock=@ts,IsActive=@a,ImagePath=@img,LastReportedStock=@lrs,Delta=@delta,ShowInAdmin=@sia,ShowInClient=@sic WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",p.Name);cmd.Parameters.AddWithValue("@p",p.Price);cmd.Parameters.AddWithValue("@cp",p.CostPrice);
        cmd.Parameters.AddWithValue("@c",p.Category);cmd.Parameters.AddWithValue("@g",p.GroupId.HasValue?p.GroupId.Value:(object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@cids",p.CategoryIds);cmd.Parameters.AddWithValue("@s",p.Stock);cmd.Parameters.AddWithValue("@ts",p.TrackStock?1:0);
        cmd.Parameters.AddWithValue("@a",p.IsActive?1:0);cmd.Parameters.AddWithValue("@img",p.ImagePath);cmd.Parameters.AddWithValue("@lrs",p.LastReportedStock);cmd.Parameters.AddWithValue("@delta",p.Delta);
        cmd.Parameters.AddWithValue("@sia",p.ShowInAdmin?1:0);cmd.Parameters.AddWithValue("@sic",p.ShowInClient?1:0);
        cmd.Parameters.AddWithValue("@id",p.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Adjusts a single product's stock by delta (positive = added stock, negative = sold/used).</summary>
    public void AdjustProductStock(int productId, int delta)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The change is applied inside one statement, with no read in C#. Nothing stops stock
        // going below zero: 5 with delta -8 becomes -3, and an unknown productId changes nothing.
        cmd.CommandText = "UPDATE Products SET Stock=Stock+@delta WHERE Id=@id";
        cmd.Parameters.AddWithValue("@delta", delta);
        cmd.Parameters.AddWithValue("@id", productId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns a product's current on-hand stock count.</summary>
    public int GetProductStock(int productId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Stock FROM Products WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", productId);
        var v = cmd.ExecuteScalar();
        // A missing product and a NULL Stock both report 0, the same as a real zero count.
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }

    public int CountProductsInGroup(int groupId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CategoryIds is a comma list, padded with commas at both ends so only whole entries
        // match. For CategoryIds "3,12", the text ",3,12," matches groupId 12 but not groupId 2 or
        // 1. Only active products are counted.
        cmd.CommandText = "SELECT COUNT(*) FROM Products WHERE IsActive=1 AND (',' || CategoryIds || ',' LIKE '%,' || @g || ',%')";
        cmd.Parameters.AddWithValue("@g",groupId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Deletes a product by hiding it (IsActive=0); the row is kept so sales history
    /// (SessionProducts) that references it stays valid.
    /// </summary>
    public void DeleteProduct(int id)
    {
        // Once hidden, the product is skipped by GetProducts(true), CountProductsInGroup,
        // AddProductToSession and DecrementProductStock. An UpdateProduct call with IsActive true
        // makes it visible again.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Soft-disable (hide from catalogue) rather than hard delete, so historic sales, which reference Products(Id),
        // remain referentially valid. Sales history still displays the captured product names.
        cmd.CommandText = "UPDATE Products SET IsActive=0 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id",id);
        cmd.ExecuteNonQuery();
    }
    #region Security Profiles / per-device-type kills
    // Security profiles are named, reusable kill configurations (stored as JSON in SecurityProfiles).
    // Each device type (Rate) is assigned one profile. Built-in kills live in SecurityProfile.BuiltInKills.

    public List<SecurityProfile> GetSecurityProfiles()
    {
        var list = new List<SecurityProfile>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, ProfileJson, IsDefault FROM SecurityProfiles ORDER BY Id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The JSON gives the profile body; Id, Name and IsDefault are then taken from the
            // columns, replacing whatever copies the JSON held.
            var p = DeserializeProfile(SafeStr(r, 2));
            p.Id = SafeInt(r, 0); p.Name = SafeStr(r, 1); p.IsDefault = SafeInt(r, 3) != 0;
            list.Add(p);
        }
        return list;
    }

    public SecurityProfile? GetSecurityProfile(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, ProfileJson, IsDefault FROM SecurityProfiles WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id yields null rather than an empty profile.
        if (!r.Read()) return null;
        var p = DeserializeProfile(SafeStr(r, 2));
        p.Id = SafeInt(r, 0); p.Name = SafeStr(r, 1); p.IsDefault = SafeInt(r, 3) != 0;
        return p;
    }

    /// <summary>Inserts (Id == 0) or updates a profile. Returns the new Id on insert, 0 on update.</summary>
    public int SaveSecurityProfile(SecurityProfile profile)
    {
        // The whole object is serialized, Id, Name and IsDefault included, but reads take those
        // three from the columns.
        string json = JsonConvert.SerializeObject(profile);
        using var conn = Open();
        if (profile.Id == 0)
        {
            using var cmd = conn.CreateCommand();
            // The IsDefault column is not written here, on insert or on update, so this method
            // cannot change which profile is the default.
            cmd.CommandText = "INSERT INTO SecurityProfiles (Name, ProfileJson) VALUES (@n, @j); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@n", profile.Name);
            cmd.Parameters.AddWithValue("@j", json);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        else
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE SecurityProfiles SET Name=@n, ProfileJson=@j WHERE Id=@id";
            cmd.Parameters.AddWithValue("@n", profile.Name);
            cmd.Parameters.AddWithValue("@j", json);
            cmd.Parameters.AddWithValue("@id", profile.Id);
            cmd.ExecuteNonQuery();
            // 0 is returned on update even when no row matched profile.Id.
            return 0;
        }
    }

    /// <summary>Deletes a profile (never the built-in default). Device types that reference it are unassigned (NULL).</summary>
    public void DeleteSecurityProfile(int id)
    {
        using var conn = Open();
        using var chk = conn.CreateCommand();
        chk.CommandText = "SELECT IsDefault FROM SecurityProfiles WHERE Id=@id";
        chk.Parameters.AddWithValue("@id", id);
        var v = chk.ExecuteScalar();
        // A row with IsDefault 1 stops here. An id with no row gives null and continues, and the
        // unassign and delete then affect nothing.
        if (v != null && v != DBNull.Value && Convert.ToInt32(v) != 0) return;          // never delete the default
        using var un = conn.CreateCommand();
        // Rates are unassigned before the delete so no Rates row is left pointing at a removed Id.
        // Those device types then resolve through the default fallback and are reassigned by the
        // next EnsureDefaultSecurityProfile call.
        un.CommandText = "UPDATE Rates SET SecurityProfileId=NULL WHERE SecurityProfileId=@id";
        un.Parameters.AddWithValue("@id", id);
        un.ExecuteNonQuery();
        using var del = conn.CreateCommand();
        del.CommandText = "DELETE FROM SecurityProfiles WHERE Id=@id";
        del.Parameters.AddWithValue("@id", id);
        del.ExecuteNonQuery();
    }

    /// <summary>Ensures a seeded default profile exists, and assigns the device types to it if their
    /// assignment is unset (NULL). Idempotent; never overwrites an explicit assignment.</summary>
    public void EnsureDefaultSecurityProfile()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM SecurityProfiles WHERE IsDefault=1 LIMIT 1";
        int def;
        var existing = cmd.ExecuteScalar();
        // If several rows carry IsDefault=1, LIMIT 1 takes whichever row SQLite returns first.
        if (existing != null && existing != DBNull.Value) def = Convert.ToInt32(existing);
        else
        {
            // Name and IsDefault are set before serializing so the stored JSON agrees with the
            // columns being inserted.
            var p = SecurityProfile.AllOn;
            p.Id = 0;
            p.Name = "Default";
            p.IsDefault = true;
            string json = JsonConvert.SerializeObject(p);
            using var ins = conn.CreateCommand();
            ins.CommandText = "INSERT INTO SecurityProfiles (Name, ProfileJson, IsDefault) VALUES (@n, @j, 1); SELECT last_insert_rowid();";
            ins.Parameters.AddWithValue("@n", p.Name);
            ins.Parameters.AddWithValue("@j", json);
            def = Convert.ToInt32(ins.ExecuteScalar());
        }
        using var up = conn.CreateCommand();
        // This runs on both branches and fills only NULL assignments, so explicit choices survive
        // and repeated calls change nothing further.
        up.CommandText = "UPDATE Rates SET SecurityProfileId=@def WHERE SecurityProfileId IS NULL";
        up.Parameters.AddWithValue("@def", def);
        up.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs on the caller's open connection rather than opening one, and returns null when no
    /// default row exists.
    /// </summary>
    private static int? GetDefaultSecurityProfileId(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM SecurityProfiles WHERE IsDefault=1 LIMIT 1";
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
    }

    /// <summary>Sets which security profile a device type (Rate) uses. Pass null for the built-in default.</summary>
    public void SetDeviceTypeSecurityProfile(int rateId, int? profileId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Rates SET SecurityProfileId=@p WHERE Id=@id";
        // null is stored as NULL. Lookups for that device type then fall back to the default
        // profile, and EnsureDefaultSecurityProfile would later write the default's Id into it.
        cmd.Parameters.AddWithValue("@p", (object?)profileId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("@id", rateId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the security profile for a device type by its integer DeviceType value, falling back to the
    /// default profile if the device type has no explicit assignment. Returns null if no profile exists.
    /// </summary>
    public SecurityProfile? GetSecurityProfileForDeviceTypeInt(int deviceTypeInt)
    {
        using var conn = Open();
        // The using block disposes the first reader before the fallback query runs on the same
        // connection.
        using (var cmd = conn.CreateCommand())
        {
            // The inner join returns no row when the rate's SecurityProfileId is NULL or names a
            // missing profile, which sends control to the fallback. If several Rates share a
            // DeviceType, LIMIT 1 takes the first one returned.
            cmd.CommandText = @"SELECT sp.Id, sp.Name, sp.ProfileJson, sp.IsDefault
                    FROM Rates r JOIN SecurityProfiles sp ON r.SecurityProfileId = sp.Id
                    WHERE r.DeviceType=@dt LIMIT 1";
            cmd.Parameters.AddWithValue("@dt", deviceTypeInt);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                var p = DeserializeProfile(SafeStr(r, 2));
                p.Id = SafeInt(r, 0); p.Name = SafeStr(r, 1); p.IsDefault = SafeInt(r, 3) != 0;
                return p;
            }
        }
        // For example, a device type whose rate has SecurityProfileId NULL gets the IsDefault=1
        // profile here, and with no default row the result is null.
        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "SELECT Id, Name, ProfileJson, IsDefault FROM SecurityProfiles WHERE IsDefault=1 LIMIT 1";
        using var r2 = cmd2.ExecuteReader();
        if (!r2.Read()) return null;
        var result = DeserializeProfile(SafeStr(r2, 2));
        result.Id = SafeInt(r2, 0); result.Name = SafeStr(r2, 1); result.IsDefault = SafeInt(r2, 3) != 0;
        return result;
    }

    // Deserializes a stored profile JSON and backfills any built-in-kill keys added after it was
    // saved (by merging in the current defaults without overwriting stored values).
    private static SecurityProfile DeserializeProfile(string? json)
    {
        try
        {
            // An empty, whitespace or "{}" value skips parsing and yields a fresh SecurityProfile.
            if (!string.IsNullOrWhiteSpace(json) && json != "{}")
            {
                var p = JsonConvert.DeserializeObject<SecurityProfile>(json);
                if (p != null)
                {
                    // The merge only adds missing keys. Stored kills {A:false} with defaults
                    // {A:true, B:true} become {A:false, B:true}.
                    foreach (var kv in SecurityProfile.DefaultBuiltInKills())
                        if (!p.BuiltInKills.ContainsKey(kv.Key)) p.BuiltInKills[kv.Key] = kv.Value;
                    return p;
                }
            }
        }
        catch { }
        return new SecurityProfile();
    }
    #endregion

    public Rennetor.Shared.Models.SessionProduct AddProductToSession(int sessionId, int productId, int qty, string addedByName = "", int? userSessionId = null, int? memberId = null)
    {
        // A zero or negative quantity is rejected before any database work.
        if(qty <= 0) throw new ArgumentOutOfRangeException(nameof(qty), "Quantity must be positive.");
        // Resolve the stable user_session_id up-front (outside the transaction) when we don't have it directly.
        if(!userSessionId.HasValue && sessionId > 0)
        {
            using var lookupConn = Open();
            using var lookupCmd = lookupConn.CreateCommand();
            lookupCmd.CommandText = "SELECT UserSessionId FROM Sessions WHERE Id=@id";
            lookupCmd.Parameters.AddWithValue("@id", sessionId);
            var v = lookupCmd.ExecuteScalar();
            if(v != null && v != DBNull.Value) userSessionId = Convert.ToInt32(v);
        }
        // Member-initiated sale with no session at all (idle member): open the stable per-member user session directly.
        if(!userSessionId.HasValue && memberId.HasValue) userSessionId = GetOrCreateUserSession(memberId.Value);
        using var conn = Open();
        // Reading the product, decrementing stock and inserting the sale share one transaction, so
        // any exception in that span rolls all three back.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable); // ensures product read+decrement+insert is atomic
        try
        {
            using var productCmd = conn.CreateCommand();
            productCmd.Transaction = tx;
            // An inactive or unknown product gives "Product not found". A NULL TrackStock counts
            // as tracked.
            productCmd.CommandText = "SELECT Name,Price,CostPrice,Stock,COALESCE(TrackStock,1) FROM Products WHERE Id=@id AND IsActive=1";
            productCmd.Parameters.AddWithValue("@id", productId);
            using var r = productCmd.ExecuteReader();
            if(!r.Read()) throw new Exception("Product not found.");
            string pn = r.GetString(0);
            decimal price = r.GetDecimal(1);
            decimal costPrice = r.GetDecimal(2);
            bool trackStock = r.GetInt32(4) == 1;
            // The reader is closed before further commands run on the same connection and
            // transaction.
            r.Close();

            // Price 2.50 × qty 3 gives 7.50. ApplyProduct returns the taxed figure and the tax
            // portion, and the taxed figure replaces total and is stored as TotalPrice, while
            // UnitPrice keeps the untaxed 2.50.
            decimal total = price * qty;
            var (taxedTotal, tax) = GetTaxSettings().ApplyProduct(total);
            total = taxedTotal;

            // Untracked products keep their stock. Tracked stock has no floor and can go negative.
            if(trackStock)
            {
                using var stockCmd = conn.CreateCommand();
                stockCmd.Transaction = tx;
                stockCmd.CommandText = "UPDATE Products SET Stock=Stock-@qty WHERE Id=@id";
                stockCmd.Parameters.AddWithValue("@qty", qty);
                stockCmd.Parameters.AddWithValue("@id", productId);
                stockCmd.ExecuteNonQuery();
            }

            using var insertCmd = conn.CreateCommand();
            insertCmd.Transaction = tx;
            insertCmd.CommandText = @"INSERT INTO SessionProducts
                    (SessionId,ProductId,ProductName,Quantity,UnitPrice,CostPrice,TotalPrice,TaxAmount,AddedAt,AddedByName,UserSessionId)
                    VALUES(@sid,@pid,@pn,@q,@up,@cp,@tp,@tax,@at,@abn,@usid); SELECT last_insert_rowid();";
            insertCmd.Parameters.AddWithValue("@sid", sessionId);
            insertCmd.Parameters.AddWithValue("@pid", productId);
            insertCmd.Parameters.AddWithValue("@pn", pn);
            insertCmd.Parameters.AddWithValue("@q", qty);
            insertCmd.Parameters.AddWithValue("@up", price);
            insertCmd.Parameters.AddWithValue("@cp", costPrice);
            insertCmd.Parameters.AddWithValue("@tp", total);
            insertCmd.Parameters.AddWithValue("@tax", tax);
            // AddedAt is stored as a local round-trip ("o") string, and GetSessionProducts orders
            // by that text.
            insertCmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            insertCmd.Parameters.AddWithValue("@abn", addedByName);
            // SessionId is stored as given, even for a member sale with no session. UserSessionId
            // is NULL when none was resolved.
            insertCmd.Parameters.AddWithValue("@usid", (object?)userSessionId ?? DBNull.Value);
            int newId = Convert.ToInt32(insertCmd.ExecuteScalar());

            // The commit comes before the discount step, so the sale row and the stock change stay
            // in place whatever that step does.
            tx.Commit();

            // Per-member product discount, stamped on the committed row over a separate connection.
            decimal discountApplied = 0m;
            int? discountOfferId = null;
            if (memberId.HasValue)
            {
                // The discount is computed from the taxed total and written only when positive.
                // TotalPrice is not reduced, and the discount lives in its own columns.
                var (d, offerId) = ComputeProductDiscount(memberId.Value, total);
                discountApplied = d;
                discountOfferId = offerId;
                if (discountApplied > 0m)
                {
                    using var dc = Open();
                    using var ucmd = dc.CreateCommand();
                    ucmd.CommandText = "UPDATE SessionProducts SET DiscountApplied=@da, DiscountOfferId=@doi WHERE Id=@id";
                    ucmd.Parameters.AddWithValue("@da", discountApplied);
                    ucmd.Parameters.AddWithValue("@doi", (object?)discountOfferId ?? DBNull.Value);
                    ucmd.Parameters.AddWithValue("@id", newId);
                    ucmd.ExecuteNonQuery();
                }
            }
            // The result is built from in-memory values, and AddedAt is read from the clock again
            // here rather than from the stored row.
            return new Rennetor.Shared.Models.SessionProduct
            {
                Id = newId,
                SessionId = sessionId,
                UserSessionId = userSessionId,
                ProductId = productId,
                ProductName = pn,
                Quantity = qty,
                UnitPrice = price,
                CostPrice = costPrice,
                TotalPrice = total,
                TaxAmount = tax,
                AddedAt = DateTime.Now,
                DiscountApplied = discountApplied,
                DiscountOfferId = discountOfferId,
            };
        }
        catch
        {
            // A failing rollback is ignored so the original exception is the one rethrown.
            try { tx.Rollback(); } catch {}
            throw;
        }
    }

    /// <summary>
    /// Decrements an active product's stock (only when the product tracks stock) without recording a sale.
    /// </summary>
    public void DecrementProductStock(int productId, int qty)
    {
        // Same checks and decrement as the sale path, but nothing is inserted into
        // SessionProducts.
        if(qty <= 0) throw new ArgumentOutOfRangeException(nameof(qty), "Quantity must be positive.");
        using var conn = Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            using (var productCmd = conn.CreateCommand())
            {
                productCmd.Transaction = tx;
                productCmd.CommandText = "SELECT COALESCE(TrackStock,1) FROM Products WHERE Id=@id AND IsActive=1";
                productCmd.Parameters.AddWithValue("@id", productId);
                using var r = productCmd.ExecuteReader();
                // An inactive or unknown product throws, and the catch below rolls back and
                // rethrows.
                if (!r.Read()) throw new Exception("Product not found.");
                bool trackStock = r.GetInt32(0)==1;
                r.Close();

                if (trackStock)
                {
                    using var stockCmd = conn.CreateCommand();
                    stockCmd.Transaction = tx;
                    stockCmd.CommandText = "UPDATE Products SET Stock=Stock-@qty WHERE Id=@id";
                    stockCmd.Parameters.AddWithValue("@qty", qty);
                    stockCmd.Parameters.AddWithValue("@id", productId);
                    stockCmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch {}
            throw;
        }
    }

    public List<SessionProduct> GetSessionProducts(int sessionId)
    {
        var list = new List<SessionProduct>();
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Void rows are returned too, flagged by IsVoid. Missing tax, cost and discount values
        // read as 0, and rows come back ordered by the AddedAt text.
        cmd.CommandText="SELECT Id,SessionId,ProductId,ProductName,Quantity,UnitPrice,TotalPrice,AddedAt,COALESCE(IsVoid,0),COALESCE(TaxAmount,'0'),COALESCE(CostPrice,'0'),COALESCE(DiscountApplied,'0'),DiscountOfferId FROM SessionProducts WHERE SessionId=@id ORDER BY AddedAt";
        cmd.Parameters.AddWithValue("@id",sessionId);
        using var r=cmd.ExecuteReader();
        while(r.Read()) list.Add(new SessionProduct
        {
            Id=SafeInt(r,0), SessionId=SafeInt(r,1), ProductId=SafeInt(r,2), ProductName=SafeStr(r,3),
            Quantity=SafeInt(r,4), UnitPrice=SafeDecimal(r,5), TotalPrice=SafeDecimal(r,6),
            AddedAt=ParseDt(r,7), IsVoid=r.GetInt32(8)==1, TaxAmount=SafeDecimal(r,9), CostPrice=SafeDecimal(r,10),
            DiscountApplied=SafeDecimal(r,11), DiscountOfferId=r.IsDBNull(12)?null:r.GetInt32(12),
        });
        return list;
    }
}
