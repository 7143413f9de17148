/*
 * Checks startup on a fresh data folder: first-run detection, schema upgrade from an older
 * recorded version, the initial shop data, and login and logout with their audit and session
 * state. Version() reads the stored schema version through a plain SQLite connection on the
 * database file, separate from the EF context.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BeldeRia.Core.Tests;

public class StartupTests : TestDb
{
    static int Version()
    {
        using var c = new SqliteConnection($"Data Source={Db.DbPath}");
        c.Open();
        return Migrator.ReadVersion(c);
    }

    [Fact]
    public void FreshFolderIsFirstRun_AndOldSchemaIsUpgraded()
    {
        Assert.True(Db.IsFirstRun());
        Assert.Equal(7, Version());

        using (var db = Db.Create())
        {
            db.Database.ExecuteSqlRaw("DROP TABLE \"Pawns\"");
            // Dropping a table and rewinding SchemaVersion to 1 makes Initialize run the upgrade
            // path again. The upgrade must recreate Pawns and record version 7.
            db.Database.ExecuteSqlRaw("UPDATE \"Settings\" SET \"Value\" = '1' WHERE \"Key\" = 'SchemaVersion'");
        }
        Db.Initialize();

        Assert.Equal(7, Version());
        using var after = Db.Create();
        Assert.Equal(0, after.Pawns.Count());
    }

    [Fact]
    public void InitialDataMakesTheShop()
    {
        SeedService.CreateInitialData("محل", "المدير", "Admin", "secret1", 3500m, 3400m);

        Assert.False(Db.IsFirstRun());
        using var db = Db.Create();
        var k24 = db.Karats.Single(k => k.Name == "24");
        // The karat 24 price is derived from the 21 price by purity: 3500 × 999 / 875 = 3996,
        // rounded through Money.
        Assert.Equal(Pricing.PricingEngine.Money(3500m * 999 / 875), k24.SellPrice);
        Assert.Equal(3500m, db.Karats.Single(k => k.Name == "21").SellPrice);
        Assert.Equal(4, db.Roles.Count());
        var admin = db.Users.Include(u => u.Role).Single();
        // The username is stored in lowercase although it was given as Admin.
        Assert.Equal("admin", admin.Username);
        Assert.True(admin.Role.IsSystem);
    }

    [Fact]
    public void LoginLogout()
    {
        SeedService.CreateInitialData("محل", "المدير", "admin", "secret1", 3500m, 3400m);

        var err = AuthService.Login("admin", "wrong");
        Assert.NotNull(err);
        Assert.Null(Session.User);
        Assert.Contains(AuditService.Query(DateTime.Today, DateTime.Today, "admin"), a => a.Action == "محاولة دخول فاشلة");

        // The username is trimmed and matched without regard to case, and a null result means the
        // login succeeded.
        Assert.Null(AuthService.Login(" ADMIN ", "secret1"));
        Assert.Equal("المدير", Session.UserName);
        Assert.True(Session.Can(Perm.AccountingManage));

        AuthService.Logout();
        Assert.Null(Session.User);
        Assert.False(Session.Can(Perm.DashboardView));
    }
}
