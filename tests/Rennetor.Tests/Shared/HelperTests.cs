using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Tests.Shared;

public class MoneyFormatterTests
{
    [Fact]
    public void SymbolGoesBeforeOrAfterPerCurrency()
    {
        Assert.Equal("$1,234.50", MoneyFormatter.Format(1234.5m, "USD"));
        Assert.Equal("1,235 Toman", MoneyFormatter.Format(1234.5m, "IRT"));
    }

    [Fact]
    public void UnknownCodeFallsBackToFirstCatalogEntry()
        => Assert.Equal("1,000 Toman", MoneyFormatter.Format(1000m, "XXX"));
}

public class CalendarHelperTests
{
    [Fact]
    public void NowruzIsSolarNewYear()
    {
        Assert.Equal("1405/01/01", CalendarHelper.Format(new DateTime(2026, 3, 21), "Solar", "full"));
        Assert.True(CalendarHelper.TryParseDate("1405/01/01", "Solar", out var dt));
        Assert.Equal(new DateTime(2026, 3, 21), dt);
    }

    [Fact]
    public void ImpossibleSolarDateIsRefused()
        => Assert.False(CalendarHelper.TryParseDate("1405/07/31", "Solar", out _)); // months 7–11 have 30 days
}

public class RollbackRulesTests
{
    [Fact]
    public void SessionCanOnlyBeShortenedInsideItsSpan()
    {
        var anchor = new DateTime(2026, 1, 1, 12, 0, 0);
        var end = anchor.AddHours(2);

        Assert.Equal(end.AddMinutes(-5), RollbackRules.ResolveNewEnd(anchor, end, 300, null).newEnd);
        Assert.NotNull(RollbackRules.ResolveNewEnd(anchor, end, 0, end.AddMinutes(1)).problem);
        Assert.NotNull(RollbackRules.ResolveNewEnd(anchor, end, 0, anchor).problem);
    }
}

public class WalletCoverageTests
{
    [Fact]
    public void OfferCountsCashOnlyWhileProductCountsBonus()
    {
        Assert.True(WalletCoverage.CoversProduct(100m, 60m, 40m));
        Assert.False(WalletCoverage.CoversOffer(100m, 60m));
        Assert.False(WalletCoverage.CoversProduct(0m, 60m, 40m)); // nothing to charge is never "covered"
    }
}

public class LogRotatorTests
{
    [Fact]
    public void RotatesAtCapKeepingOneOld()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("rennetor-log-").FullName, "app.log");
        File.WriteAllText(path, new string('a', (int)LogRotator.MaxBytes - 2));

        LogRotator.Append(path, "bbb");   // would pass the cap: a → .old
        LogRotator.Append(path, new string('c', (int)LogRotator.MaxBytes - 2)); // again: bbb → .old, a dropped

        Assert.Equal("bbb", File.ReadAllText(path + ".old"));
        Assert.Equal(new string('c', (int)LogRotator.MaxBytes - 2), File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.old"));
    }
}

public class GuestIdentityTests
{
    [Fact]
    public void NameIsNormalisedOrFallsBackToNumber()
    {
        Assert.Equal("guest_gaming_pc_3", GuestIdentity.UsernameFor(3, " Gaming-PC 3 "));
        Assert.Equal("guest_pc07", GuestIdentity.UsernameFor(7, " "));
    }
}
