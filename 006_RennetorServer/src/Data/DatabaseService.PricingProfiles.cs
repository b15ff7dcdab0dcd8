/*
 * Stores pricing profiles with their time rules, and daily spending caps, in SQLite, and keeps
 * Computers.RatePerHour in step with each profile's base rate. Saving a profile writes the profile
 * row first, then replaces all of its PricingTimeRules with the rules carried on the object.
 * Deleting a profile moves its Rates to another default profile, or to NULL if there is none.
 * EnsureDefaultPricingProfile then attaches any NULL-linked rates to a default profile it finds or
 * creates. Both of those paths end by copying base rates onto computers. Cap lookups combine the
 * cap rules, a Rates lookup by device type and a sum of today's sessions.
 */
using Microsoft.Data.Sqlite;
using Serilog;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        // ── PricingProfiles ───────────────────────────────────────────────
        public int SavePricingProfile(PricingProfile p)
        {
            // Every statement in this method runs on this one connection, which is also passed to
            // SaveTimeRule for each rule insert.
            using var conn = Open();
            int id;
            // An Id of 0 marks a new profile, and any other value updates the row with that Id. If
            // no row has that Id, the UPDATE changes nothing, but the time rules below are still
            // rewritten under that id.
            if (p.Id == 0)
            {
                using var cmd = conn.CreateCommand();
                // This INSERT has no IsDefault column, so only the UPDATE branch and
                // EnsureDefaultPricingProfile ever set that flag.
                cmd.CommandText = @"INSERT INTO PricingProfiles
                    (Name,BaseRatePerHour,ExtraPlayerRatePerHour,StartFee,MinimumTimeCost,
                     BillingBlockMinutes,GracePeriodSeconds,RoundingUnit,RoundingDirection,
                     CarryInThreshold,CarryInDiscountPct,BaseRateIncludedPlayers,PrepaidBillForUsedTime)
                    VALUES(@n,@br,@ep,@sf,@mt,@bb,@gp,@ru,@rd,@ct,@cp,@bip,@put);
                    SELECT last_insert_rowid();";
                BindProfileParams(cmd, p);
                // last_insert_rowid() from the second statement comes back as a 64-bit integer and
                // is narrowed to int here.
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"UPDATE PricingProfiles SET Name=@n,BaseRatePerHour=@br,
                    ExtraPlayerRatePerHour=@ep,StartFee=@sf,MinimumTimeCost=@mt,
                    BillingBlockMinutes=@bb,GracePeriodSeconds=@gp,RoundingUnit=@ru,
                    RoundingDirection=@rd,CarryInThreshold=@ct,CarryInDiscountPct=@cp,
                    BaseRateIncludedPlayers=@bip,PrepaidBillForUsedTime=@put,IsDefault=@def
                    WHERE Id=@id";
                BindProfileParams(cmd, p);
                cmd.Parameters.AddWithValue("@id", p.Id);
                cmd.ExecuteNonQuery();
                id = p.Id;
            }

            // Sync time rules
            using var del = conn.CreateCommand();
            // Rules are replaced rather than matched. Every stored rule for the profile is deleted
            // and each rule in p.TimeRules is inserted fresh, so rule Ids change on every save,
            // and an empty list leaves the profile with no rules.
            del.CommandText = "DELETE FROM PricingTimeRules WHERE PricingProfileId=@id";
            del.Parameters.AddWithValue("@id", id);
            del.ExecuteNonQuery();

            // TimeRules must not be null, because foreach over a null list throws.
            foreach (var rule in p.TimeRules)
                SaveTimeRule(conn, id, rule);

            // On insert this is the new row id and p.Id itself is left at 0, so callers need the
            // return value to learn the id.
            return id;
        }

        public void DeletePricingProfile(int id)
        {
            using var conn = Open();
            // Move rates on this profile to another default profile first
            using (var chk = conn.CreateCommand())
            {
                // Looks for another profile flagged as default, excluding the one being deleted;
                // if several are flagged, LIMIT 1 takes any one of them.
                chk.CommandText = "SELECT Id FROM PricingProfiles WHERE IsDefault=1 AND Id<>@id LIMIT 1";
                chk.Parameters.AddWithValue("@id", id);
                var defIdObj = chk.ExecuteScalar();
                // With no other default profile (the default itself is deleted), the rates are
                // unlinked (NULL), so EnsureDefaultPricingProfile attaches them to the default it
                // creates.
                using var mv = conn.CreateCommand();
                mv.CommandText = "UPDATE Rates SET PricingProfileId=@def WHERE PricingProfileId=@id";
                // ExecuteScalar returns null when the query finds no row, and the ?? turns that
                // into DBNull so the rates are stored as NULL.
                mv.Parameters.AddWithValue("@def", defIdObj ?? DBNull.Value);
                mv.Parameters.AddWithValue("@id", id);
                mv.ExecuteNonQuery();
            }
            using (var del1 = conn.CreateCommand())
            {
                // The time rules are removed before the profile row, so none remain pointing at
                // the deleted id.
                del1.CommandText = "DELETE FROM PricingTimeRules WHERE PricingProfileId=@id";
                del1.Parameters.AddWithValue("@id", id); del1.ExecuteNonQuery();
            }
            using (var del2 = conn.CreateCommand())
            {
                del2.CommandText = "DELETE FROM PricingProfiles WHERE Id=@id";
                del2.Parameters.AddWithValue("@id", id); del2.ExecuteNonQuery();
            }

            // Sync computer rates to the new default profile
            SyncComputerRatesFromPricingProfiles();
        }

        /// <summary>
        /// Repeated calls insert nothing more once a default exists. Each call still relinks
        /// NULL-linked rates and resyncs computer rates.
        /// </summary>
        public void EnsureDefaultPricingProfile()
        {
            using var conn = Open();
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT Id FROM PricingProfiles WHERE IsDefault=1 LIMIT 1";
            var existing = chk.ExecuteScalar();

            int defId;
            // ExecuteScalar gives null when no row matches, and the DBNull check also covers a
            // NULL Id value.
            if (existing == null || existing == DBNull.Value)
            {
                using var ins = conn.CreateCommand();
                // Only the name, the two hourly rates and IsDefault are given, so every other
                // column takes the table's defaults.
                ins.CommandText = @"INSERT INTO PricingProfiles (Name,BaseRatePerHour,ExtraPlayerRatePerHour,IsDefault)
                    VALUES('Default',60000,20000,1); SELECT last_insert_rowid();";
                defId = Convert.ToInt32(ins.ExecuteScalar());
            }
            else defId = Convert.ToInt32(existing);

            // Attach orphan rates
            using var upd = conn.CreateCommand();
            // This picks up rates unlinked by DeletePricingProfile as well as any rates that were
            // never linked.
            upd.CommandText = "UPDATE Rates SET PricingProfileId=@def WHERE PricingProfileId IS NULL";
            upd.Parameters.AddWithValue("@def", defId);
            upd.ExecuteNonQuery();

            SyncComputerRatesFromPricingProfiles();
        }

        /// <summary>
        /// For each DeviceType in Rates that has a linked PricingProfile,
        /// update Computers.RatePerHour to match the profile's BaseRatePerHour.
        /// Called when the default profile is ensured and after a profile is deleted so the session engine sees correct rates.
        /// </summary>
        public void SyncComputerRatesFromPricingProfiles()
        {
            // For each computer whose DeviceType has a Rates row with a non-NULL profile, the
            // subquery supplies that profile's BaseRatePerHour. If several Rates rows share a
            // device type, SQLite uses whichever row the subquery returns first. Computers without
            // a linked rate keep their current RatePerHour.
            using var conn = Open();
            SqliteConnectionExtensions.ExecuteNonQuery(conn, @"
                UPDATE Computers
                SET RatePerHour = (
                    SELECT pp.BaseRatePerHour
                    FROM Rates r
                    JOIN PricingProfiles pp ON pp.Id = r.PricingProfileId
                    WHERE r.DeviceType = Computers.DeviceType
                )
                WHERE EXISTS (
                    SELECT 1 FROM Rates r
                    WHERE r.DeviceType = Computers.DeviceType AND r.PricingProfileId IS NOT NULL
                )");
        }

        // ── DailyCapRules ─────────────────────────────────────────────────
        public List<DailyCapRule> GetDailyCapRules()
        {
            var list = new List<DailyCapRule>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // A NULL DeviceTypeIds becomes an empty string below, which GetDailyCapAmount treats
            // as a rule for every device type.
            cmd.CommandText = "SELECT Id,Name,Amount,DeviceTypeIds FROM DailyCapRules ORDER BY Id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new DailyCapRule
                {
                    Id = SafeInt(r, 0),
                    Name = SafeStr(r, 1),
                    Amount = SafeDecimal(r, 2),
                    DeviceTypeIds = r.IsDBNull(3) ? "" : SafeStr(r, 3)
                });
            return list;
        }

        public int SaveDailyCapRule(DailyCapRule rule)
        {
            using var conn = Open();
            // Uses the same split as SavePricingProfile, where Id 0 inserts and returns the new id
            // and any other Id updates. A null DeviceTypeIds is stored as an empty string.
            if (rule.Id == 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO DailyCapRules (Name,Amount,DeviceTypeIds) VALUES(@n,@a,@d); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", rule.Name);
                cmd.Parameters.AddWithValue("@a", rule.Amount);
                cmd.Parameters.AddWithValue("@d", rule.DeviceTypeIds ?? "");
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE DailyCapRules SET Name=@n,Amount=@a,DeviceTypeIds=@d WHERE Id=@id";
                cmd.Parameters.AddWithValue("@n", rule.Name);
                cmd.Parameters.AddWithValue("@a", rule.Amount);
                cmd.Parameters.AddWithValue("@d", rule.DeviceTypeIds ?? "");
                cmd.Parameters.AddWithValue("@id", rule.Id);
                cmd.ExecuteNonQuery();
                return rule.Id;
            }
        }

        public void DeleteDailyCapRule(int id)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM DailyCapRules WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Returns cap for a given device type int (0 if none).</summary>
        public decimal GetDailyCapAmount(int deviceTypeInt)
        {
            // Listing all rules costs one query, and a cap of 0 means no cap applies, so the Rates
            // lookup is skipped entirely when no rules exist.
            var rules = GetDailyCapRules();
            if (rules.Count == 0) return 0;
            // Which Rates.Id maps to this device type?
            int rateId = GetRateIdForDeviceType(deviceTypeInt);
            decimal best = 0;
            // A rule applies when its DeviceTypeIds is blank or lists the Rates.Id for this device
            // type. Example: rateId 5 with rules {500, ""} and {300, "2, 5"}; the first sets best
            // to 500, the second splits to ["2","5"], matches, and lowers best to 300, which is
            // returned.
            foreach (var rule in rules)
            {
                // An amount of zero or less never acts as a cap, which keeps 0 free to mean "none
                // found".
                if (rule.Amount <= 0) continue;
                bool applies = string.IsNullOrWhiteSpace(rule.DeviceTypeIds);
                // If no Rates row exists for the device type, rateId is 0 and only blank-list
                // rules can apply. Entries are compared as trimmed strings, so "05" does not match
                // 5.
                if (!applies && rateId > 0)
                    applies = Array.Exists(
                        rule.DeviceTypeIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        id => id == rateId.ToString());
                // A best of 0 stands for "nothing found yet", and after that only a smaller amount
                // replaces it, so the tightest applicable cap wins.
                if (applies && (best == 0 || rule.Amount < best))
                    best = rule.Amount;
            }
            return best;
        }

        private int GetRateIdForDeviceType(int deviceTypeInt)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id FROM Rates WHERE DeviceType=@dt LIMIT 1";
            cmd.Parameters.AddWithValue("@dt", deviceTypeInt);
            var obj = cmd.ExecuteScalar();
            // Returns 0 when no Rates row has this device type or its Id is NULL.
            return obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
        }

        public int GetComputerDeviceTypeInt(int computerId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DeviceType FROM Computers WHERE Id=@id LIMIT 1";
            cmd.Parameters.AddWithValue("@id", computerId);
            var obj = cmd.ExecuteScalar();
            // Returns -1 when the computer is missing or its DeviceType is NULL.
            return obj == null || obj == DBNull.Value ? -1 : Convert.ToInt32(obj);
        }

        public decimal GetMemberDailySpend(int memberId, int? deviceTypeInt = null)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The day bounds are round-trip strings compared as text against StartTime, so they
            // match only if StartTime is stored in the same format. DateTime.Today is local, so
            // the string includes the local UTC offset.
            string today = DateTime.Today.ToString("o");
            string tmrw  = DateTime.Today.AddDays(1).ToString("o");
            // Counted sessions have Status 1 and are not voided, with a NULL IsVoid counting as
            // not void. With a device type, the join also drops sessions whose ComputerId matches
            // no computer.
            if (deviceTypeInt.HasValue)
            {
                cmd.CommandText = @"SELECT COALESCE(SUM(s.TotalCost),0) FROM Sessions s
                    JOIN Computers c ON c.Id = s.ComputerId
                    WHERE s.MemberId=@mid AND s.Status=1 AND COALESCE(s.IsVoid,0)=0
                      AND c.DeviceType=@dt
                      AND s.StartTime >= @d AND s.StartTime < @de";
                cmd.Parameters.AddWithValue("@dt", deviceTypeInt.Value);
            }
            else
            {
                cmd.CommandText = @"SELECT COALESCE(SUM(TotalCost),0) FROM Sessions
                    WHERE MemberId=@mid AND Status=1 AND COALESCE(IsVoid,0)=0
                      AND StartTime >= @d AND StartTime < @de";
            }
            cmd.Parameters.AddWithValue("@mid", memberId);
            cmd.Parameters.AddWithValue("@d",  today);
            cmd.Parameters.AddWithValue("@de", tmrw);
            var obj = cmd.ExecuteScalar();
            // COALESCE already turns an empty SUM into 0; the null check guards the conversion
            // anyway.
            return obj == null || obj == DBNull.Value ? 0m : Convert.ToDecimal(obj);
        }

        // ── Private helpers ───────────────────────────────────────────────
        internal static PricingProfile ReadPricingProfile(SqliteDataReader r) => new PricingProfile
        {
            Id                   = SafeInt(r, 0),
            Name                 = SafeStr(r, 1),
            BaseRatePerHour      = SafeDecimal(r, 2),
            ExtraPlayerRatePerHour = SafeDecimal(r, 3),
            StartFee             = SafeDecimal(r, 4),
            MinimumTimeCost      = SafeDecimal(r, 5),
            BillingBlockMinutes  = SafeInt(r, 6),
            GracePeriodSeconds   = SafeInt(r, 7),
            RoundingUnit         = SafeInt(r, 8),
            RoundingDirection    = (RoundingDirection)SafeInt(r, 9),
            CarryInThreshold     = SafeDecimal(r, 10),
            CarryInDiscountPct   = SafeInt(r, 11),
            IsDefault            = SafeInt(r, 12) != 0,
            BaseRateIncludedPlayers = SafeInt(r, 13, 1),
            PrepaidBillForUsedTime  = SafeInt(r, 14) != 0
        };

        /// <summary>
        /// Uses the caller's connection instead of opening one. Rules come back ordered by
        /// SortOrder, with Id breaking ties, and a NULL Label becomes an empty string.
        /// </summary>
        internal static List<PricingTimeRule> GetPricingTimeRules(SqliteConnection conn, int profileId)
        {
            var list = new List<PricingTimeRule>();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id,PricingProfileId,Label,DaysOfWeek,StartMinute,EndMinute,RatePerHour,SortOrder FROM PricingTimeRules WHERE PricingProfileId=@pid ORDER BY SortOrder,Id";
            cmd.Parameters.AddWithValue("@pid", profileId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new PricingTimeRule
                {
                    Id                = SafeInt(r, 0),
                    PricingProfileId  = SafeInt(r, 1),
                    Label             = r.IsDBNull(2) ? "" : SafeStr(r, 2),
                    DaysOfWeek        = SafeInt(r, 3, 0x7F),
                    StartMinute       = SafeInt(r, 4),
                    EndMinute         = SafeInt(r, 5, 1440),
                    RatePerHour       = SafeDecimal(r, 6),
                    SortOrder         = SafeInt(r, 7)
                });
            return list;
        }

        /// <summary>
        /// The rule's own Id and PricingProfileId are ignored. SQLite assigns a new Id, and the row
        /// is tied to the profileId argument. A null Label is stored as an empty string.
        /// </summary>
        private static void SaveTimeRule(SqliteConnection conn, int profileId, PricingTimeRule rule)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO PricingTimeRules (PricingProfileId,Label,DaysOfWeek,StartMinute,EndMinute,RatePerHour,SortOrder)
                VALUES(@pid,@lbl,@dow,@sm,@em,@r,@so)";
            cmd.Parameters.AddWithValue("@pid", profileId);
            cmd.Parameters.AddWithValue("@lbl", rule.Label ?? "");
            cmd.Parameters.AddWithValue("@dow", rule.DaysOfWeek);
            cmd.Parameters.AddWithValue("@sm", rule.StartMinute);
            cmd.Parameters.AddWithValue("@em", rule.EndMinute);
            cmd.Parameters.AddWithValue("@r", rule.RatePerHour);
            cmd.Parameters.AddWithValue("@so", rule.SortOrder);
            cmd.ExecuteNonQuery();
        }

        private static void BindProfileParams(SqliteCommand cmd, PricingProfile p)
        {
            cmd.Parameters.AddWithValue("@n", p.Name);
            cmd.Parameters.AddWithValue("@br", p.BaseRatePerHour);
            cmd.Parameters.AddWithValue("@ep", p.ExtraPlayerRatePerHour);
            cmd.Parameters.AddWithValue("@sf", p.StartFee);
            cmd.Parameters.AddWithValue("@mt", p.MinimumTimeCost);
            cmd.Parameters.AddWithValue("@bb", p.BillingBlockMinutes);
            cmd.Parameters.AddWithValue("@gp", p.GracePeriodSeconds);
            cmd.Parameters.AddWithValue("@ru", p.RoundingUnit);
            cmd.Parameters.AddWithValue("@rd", (int)p.RoundingDirection);
            cmd.Parameters.AddWithValue("@ct", p.CarryInThreshold);
            cmd.Parameters.AddWithValue("@cp", p.CarryInDiscountPct);
            cmd.Parameters.AddWithValue("@bip", Math.Max(1, p.BaseRateIncludedPlayers));
            cmd.Parameters.AddWithValue("@put", p.PrepaidBillForUsedTime ? 1 : 0);
            cmd.Parameters.AddWithValue("@def", p.IsDefault ? 1 : 0);
        }
    }
}
