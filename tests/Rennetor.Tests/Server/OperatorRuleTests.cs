using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using static Rennetor.Tests.Server.ConnectionJobTests;

namespace Rennetor.Tests.Server;

/// <summary>
/// The rules the server operator's jobs (S1–S15) rest on that live outside the WPF view model:
/// DatabaseService, BackupService, PricingEngine and the TCP server's computer list, called in
/// the order the view model's commands call them.
/// </summary>
[Collection("Database")]
public class OperatorRuleTests
{
    [Fact]
    public void S1_FirstStartSeedsAndLinksTheDefaults_SecondStartKeepsTheOperatorsData()
    {
        var db = Started(ServerHarness.FreshDatabase());
        var pricing = Assert.Single(db.GetAllPricingProfiles(), p => p.IsDefault);
        var security = Assert.Single(db.GetSecurityProfiles(), p => p.IsDefault);
        var types = db.GetDeviceTypeDefinitions();
        Assert.Equal(new[] { 0, 1, 2, 3 }, types.Select(t => t.DeviceTypeInt));
        Assert.All(types, t => Assert.Equal(((int?)pricing.Id, (int?)security.Id), (t.PricingProfileId, t.SecurityProfileId)));
        Assert.Equal(10, db.GetComputers().Count);
        Assert.All(db.GetComputers(), c => Assert.Equal(60000m, c.RatePerHour));
        Assert.Equal(db.GetDefaultMemberUserGroupId(), Assert.Single(db.GetUserGroups(), g => g.Name == "Member").Id);
        Assert.Equal(db.EnsureGuestUserGroup(), db.GetMemberByUsername("guestsales").UserGroupId);
        int groups = db.GetUserGroups().Count;

        // The operator reprices the default profile, removes a PC and adds a member.
        pricing.BaseRatePerHour = 50000m;
        db.SavePricingProfile(pricing);
        db.SyncComputerRatesFromPricingProfiles();
        db.DeleteComputer(db.GetComputers().Single(c => c.Number == 10).Id);
        AddMember(db, "sara", "pw1", 0m);

        var again = Started(new DatabaseService());
        Assert.Equal(9, again.GetComputers().Count);
        Assert.All(again.GetComputers(), c => Assert.Equal(50000m, c.RatePerHour));
        Assert.Equal(50000m, Assert.Single(again.GetAllPricingProfiles(), p => p.IsDefault).BaseRatePerHour);
        Assert.Single(again.GetSecurityProfiles(), p => p.IsDefault);
        Assert.Single(again.GetEmployees(), e => e.Username == "admin");
        Assert.Equal(groups, again.GetUserGroups().Count);
        Assert.NotNull(again.GetMemberByUsername("sara"));
    }

    [Fact]
    public async Task S3_S15_DeviceTypeAndDeviceAreStoredRatedAndListed_RemovedDeviceLeavesListAndGuest()
    {
        using var server = new ServerHarness(db => Started(db));
        var db = server.Db;
        using var admin = await server.AdminAsync();

        // AddDeviceTypeExecute: the table gives the next device-type number and the default profiles.
        var vr = new DeviceTypeDefinition { Name = "VR", HasClient = true, MinPlayers = 1, MaxPlayers = 2, DeviceTypeInt = 4, SortOrder = 4 };
        vr.Id = db.AddDeviceType(vr);
        var stored = db.GetDeviceTypeDefinitions().Single(d => d.Id == vr.Id);
        Assert.Equal(4, stored.DeviceTypeInt);
        Assert.Equal(db.GetAllPricingProfiles().Single(p => p.IsDefault).Id, stored.PricingProfileId);
        Assert.Equal(db.GetSecurityProfiles().Single(p => p.IsDefault).Id, stored.SecurityProfileId);
        LinkProfile(db, 4, new PricingProfile { Name = "VR", BaseRatePerHour = 90000m });

        // AddDevice: row, rate from the type's profile, the server's list, then the broadcast.
        int id = db.AddComputer(11, "VR-11", (DeviceType)4, 0m);
        db.SyncComputerRatesFromPricingProfiles();
        server.Tcp.AddComputerToInternalList(new Computer { Id = id, Number = 11, Name = "VR-11", DeviceType = (DeviceType)4, Status = ComputerStatus.Free });
        server.Tcp.RefreshComputerRates();
        await server.Tcp.BroadcastComputerListAsync();
        var added = (await admin.ExpectAsync(MessageType.ComputerList)).Single(c => (int)c["Number"]! == 11);
        Assert.Equal(90000m, (decimal)added["RatePerHour"]!);
        Assert.Equal("VR", (string?)added["DeviceTypeName"]);
        Assert.Equal(2, (int)added["MaxPlayers"]!);
        Assert.Equal(1, db.CountComputersForDeviceType(4));
        var oldGuest = db.GetOrCreateGuestMember(11, "VR-11");

        // RemoveDevice and EnforceDeviceLimit: row, the server's list, then the broadcast.
        db.DeleteComputer(id);
        server.Tcp.RemoveComputerFromInternalList(11);
        await server.Tcp.BroadcastComputerListAsync();
        var listed = await admin.ExpectAsync(MessageType.ComputerList);
        Assert.Equal(10, listed.Count());
        Assert.DoesNotContain(listed, c => (int)c["Number"]! == 11);
        Assert.DoesNotContain(db.GetComputers(), c => c.Number == 11);
        // A new PC under the same number and name starts on a fresh guest account.
        Assert.NotEqual(oldGuest.Id, db.GetOrCreateGuestMember(11, "VR-11").Id);

        // DeleteDeviceTypeExecute once no PC uses it; built-in types stay.
        Assert.Equal(0, db.CountComputersForDeviceType(4));
        db.DeleteDeviceType(vr.Id);
        db.DeleteDeviceType(1);
        Assert.Equal(new[] { 0, 1, 2, 3 }, db.GetDeviceTypeDefinitions().Select(t => t.DeviceTypeInt));
    }

    [Fact]
    public void S4_ProfileWithTimeRulesLoadsBack_ResaveReplacesRules_DeleteFallsBackToDefault()
    {
        var db = ServerHarness.FreshDatabase();
        db.EnsureDefaultPricingProfile();
        var evening = LinkProfile(db, 0, new PricingProfile
        {
            Name = "Evening", BaseRatePerHour = 6000m, BaseRateIncludedPlayers = 2, ExtraPlayerRatePerHour = 1500m,
            StartFee = 500m, MinimumTimeCost = 1000m, BillingBlockMinutes = 15, GracePeriodSeconds = 120,
            RoundingUnit = 500, RoundingDirection = RoundingDirection.Nearest, CarryInThreshold = 40000m,
            CarryInDiscountPct = 10, PrepaidBillForUsedTime = true,
            TimeRules =
            {
                new PricingTimeRule { Label = "Weeknights", DaysOfWeek = 0b_011_1110, StartMinute = 18 * 60, EndMinute = 22 * 60, RatePerHour = 9000m, SortOrder = 0 },
                new PricingTimeRule { Label = "Late", DaysOfWeek = 0b_110_0000, StartMinute = 22 * 60, EndMinute = 2 * 60, RatePerHour = 3000m, SortOrder = 1 },
            }
        });

        var loaded = db.GetAllPricingProfiles().Single(p => p.Id == evening.Id);
        for (int i = 0; i < evening.TimeRules.Count; i++)
            (evening.TimeRules[i].Id, evening.TimeRules[i].PricingProfileId) = (loaded.TimeRules[i].Id, evening.Id);
        Assert.Equivalent(evening, loaded, strict: true);

        // SavePricingProfile on the listed profile: same row, its rules replaced, the PCs repriced.
        evening.BaseRatePerHour = 7000m;
        evening.TimeRules = new() { new PricingTimeRule { Label = "Weekend", DaysOfWeek = 0b_100_0001, RatePerHour = 4000m } };
        Assert.Equal(evening.Id, db.SavePricingProfile(evening));
        db.SyncComputerRatesFromPricingProfiles();
        var billed = db.GetPricingProfileForDeviceType(0);
        Assert.Equal((evening.Id, 7000m), (billed.Id, billed.BaseRatePerHour));
        Assert.Equal("Weekend", Assert.Single(billed.TimeRules).Label);
        Assert.Equal(7000m, db.GetComputers().First(c => c.Number == 1).RatePerHour);

        db.DeletePricingProfile(evening.Id);
        Assert.True(db.GetPricingProfileForDeviceType(0).IsDefault);
        Assert.Equal(60000m, db.GetComputers().First(c => c.Number == 1).RatePerHour);
        Assert.DoesNotContain(db.GetAllPricingProfiles(), p => p.Id == evening.Id);

        // Deleting the default itself: the next start's default takes its rates.
        db.DeletePricingProfile(db.GetPricingProfileForDeviceType(0).Id);
        db.EnsureDefaultPricingProfile();
        Assert.True(db.GetPricingProfileForDeviceType(0).IsDefault);
    }

    [Fact]
    public void S4_DailyCapsApplyToTheTickedDeviceTypes_LowestCapWins()
    {
        var db = ServerHarness.FreshDatabase();
        // The cap editor ticks device types by their Rates row id: row 2 is Mid Range (device type 1).
        int all = db.SaveDailyCapRule(new DailyCapRule { Name = "All", Amount = 50000m });
        int mid = db.SaveDailyCapRule(new DailyCapRule { Name = "Mid", Amount = 30000m, DeviceTypeIds = "2" });
        Assert.Equal(30000m, db.GetDailyCapAmount(1));
        Assert.Equal(50000m, db.GetDailyCapAmount(2));

        // Edited above the global cap and widened to the PlayStation row (4, device type 3).
        db.SaveDailyCapRule(new DailyCapRule { Id = mid, Name = "Mid", Amount = 80000m, DeviceTypeIds = "2, 4" });
        Assert.Equal(50000m, db.GetDailyCapAmount(1));
        Assert.Equal(2, db.GetDailyCapRules().Count);

        db.DeleteDailyCapRule(all);
        Assert.Equal(80000m, db.GetDailyCapAmount(3));
        Assert.Equal(0m, db.GetDailyCapAmount(0));
    }

    [Fact]
    public void S14_Calculator_NightRuleRunsPastMidnightOnItsTickedDayOnly()
    {
        // As the editor ticks it: Sun = bit 0 … Sat = bit 6, so Friday is bit 5.
        var profile = new PricingProfile
        {
            Name = "Calc", BaseRatePerHour = 6000m,
            TimeRules = { new PricingTimeRule { Label = "Fri night", DaysOfWeek = 1 << 5, StartMinute = 22 * 60, EndMinute = 2 * 60, RatePerHour = 3000m } }
        };
        var friday = new DateTime(2025, 1, 3, 21, 0, 0);
        Assert.Equal(DayOfWeek.Friday, friday.DayOfWeek);

        // 21:00–01:00: one hour at the base rate, then three at the night rate, past midnight.
        Assert.Equal(6000m + 9000m, PricingEngine.Calculate(profile, friday, friday.AddHours(4)).TotalCost);
        // The same hours from Saturday are all at the base rate.
        var saturday = friday.AddDays(1);
        Assert.Equal(24000m, PricingEngine.Calculate(profile, saturday, saturday.AddHours(4)).TotalCost);
    }

    [Fact]
    public void S14_Cleanup_RemovesTheChosenKindsPastTheAge_KeepsFinancialUnsettledAndRecent()
    {
        var db = ServerHarness.FreshDatabase();
        var old = DateTime.Now.AddDays(-40);
        db.AddLog(new ActivityLog { DateTime = old, Action = "remote_control" });
        db.AddLog(new ActivityLog { DateTime = old, Action = "member_login" });
        db.AddLog(new ActivityLog { DateTime = old, Action = "topup", IsFinancial = true, Cost = 1000m, IsPaid = false });
        db.AddLog(new ActivityLog { Action = "member_login" });
        long oldPaid = Session(db, old, paid: true), oldUnpaid = Session(db, old, paid: false), recentPaid = Session(db, DateTime.Now, paid: true);
        Exec(db, "INSERT INTO SessionProducts (SessionId,ProductName) VALUES (@s,'Pepsi')", ("@s", oldPaid));
        db.AddTrafficSnapshot(1, 1);
        db.AddTrafficSnapshot(2, 2);
        Exec(db, "UPDATE TrafficSnapshots SET SnapshotTime=@t WHERE ActiveSessions=1", ("@t", old.ToString("yyyy-MM-dd HH:mm:ss")));
        int memberId = AddMember(db, "sara", "pw1", 0m);
        int package = db.AddOfferPackage(new OfferPackage { Name = "Bonus", Type = OfferType.BonusCharge, AmountValue = 1000m });
        // The member group holds one active offer at a time: the first is voided before the second.
        int voided = db.AssignOfferToMember(memberId, package);
        db.VoidMemberOffer(voided, 1);
        int active = db.AssignOfferToMember(memberId, package);
        Exec(db, "UPDATE MemberOffers SET AssignedAt=@t; UPDATE MemberOffers SET VoidedAt=@t WHERE VoidedAt IS NOT NULL", ("@t", old.ToString("o")));
        int pepsi = db.GetProducts(false).Single(p => p.Name == "Pepsi").Id;
        db.SubmitStockReport(new Dictionary<int, int> { [pepsi] = 90 }, 1, "admin");
        Exec(db, "UPDATE StockReports SET Timestamp=@t", ("@t", old.ToString("o")));
        db.SubmitStockReport(new Dictionary<int, int> { [pepsi] = 80 }, 1, "admin");

        // Only the remote-support logs are chosen first.
        Assert.Equal(1, db.CleanupOldData(30, false, false, cleanRemoteLogs: true));
        Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM ActivityLogs WHERE Action IN ('member_login','topup')"));

        // Then every kind: the old plain log, the old snapshot, the old settled session with its
        // product, the old voided offer and the old stock count.
        Assert.Equal(6, db.CleanupOldData(30, true, true, true, true, true, true));
        Assert.Equal(new[] { "member_login", "topup" }, db.GetLogs().Select(l => l.Action).Where(a => a is "member_login" or "topup" or "remote_control").Order());
        Assert.True(db.GetLogs().Single(l => l.Action == "member_login").DateTime > old.AddDays(1));
        Assert.Null(db.GetSession((int)oldPaid));
        Assert.NotNull(db.GetSession((int)oldUnpaid));
        Assert.NotNull(db.GetSession((int)recentPaid));
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM SessionProducts"));
        Assert.Equal(2, Count(db, "SELECT SUM(ActiveSessions) FROM TrafficSnapshots"));
        Assert.Equal(active, Assert.Single(db.GetMemberOffers(memberId)).Id);
        Assert.Equal(80, Assert.Single(db.GetStockReportHistory(old.AddDays(-1), DateTime.Now.AddMinutes(1))).CountedQty);
    }

    [Fact]
    public void S13_RestoreBringsBackTheBackedUpDatabase_DeleteRemovesTheFile()
    {
        var db = ServerHarness.FreshDatabase();
        var backups = new BackupService(db);
        foreach (var f in Directory.GetFiles(backups.BackupDir, "Rennetor_*.db")) File.Delete(f);
        AddMember(db, "before", "pw1", 0m);
        backups.RunBackup("manual");
        var file = Assert.Single(backups.ListBackups()).FileName;
        AddMember(db, "after", "pw1", 0m);

        Assert.True(backups.RestoreBackup(file, out var error), error);
        // The operator restarts the server on the restored file.
        var restored = new DatabaseService();
        Assert.NotNull(restored.GetMemberByUsername("before"));
        Assert.Null(restored.GetMemberByUsername("after"));
        Assert.False(backups.RestoreBackup("Rennetor_missing.db", out _));

        backups.DeleteBackup(file);
        Assert.Empty(backups.ListBackups());
    }

    /// <summary>What the server's start does after opening the database: both default profiles are ensured.</summary>
    private static DatabaseService Started(DatabaseService db)
    {
        db.EnsureDefaultPricingProfile();
        db.EnsureDefaultSecurityProfile();
        return db;
    }

    /// <summary>An ended session on PC 1 that ended at the given time.</summary>
    private static long Session(DatabaseService db, DateTime end, bool paid)
    {
        using var conn = db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO Sessions (ComputerId,ComputerNumber,Type,Status,StartTime,EndTime,IsPaid) VALUES (1,1,0,1,@s,@e,@p); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@s", end.AddHours(-1).ToString("o"));
        cmd.Parameters.AddWithValue("@e", end.ToString("o"));
        cmd.Parameters.AddWithValue("@p", paid ? 1 : 0);
        return (long)cmd.ExecuteScalar()!;
    }

    private static void Exec(DatabaseService db, string sql, params (string Name, object Value)[] args)
    {
        using var conn = db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    private static long Count(DatabaseService db, string sql)
    {
        using var conn = db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return (long)cmd.ExecuteScalar()!;
    }
}
