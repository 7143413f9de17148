using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;
using Xunit;

// Db, Session and AppSettings are static: the tests share them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeRia.Core.Tests;

/// <summary>A fresh SQLite database in a temporary folder for each test.</summary>
public abstract class TestDb : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "belderia-tests", Guid.NewGuid().ToString("N"));

    protected TestDb()
    {
        Session.End();
        L.SetLanguage("ar");
        Db.UseDataFolder(Folder);
        Db.Initialize();
        AppSettings.Load();
    }

    /// <summary>A set-up shop, logged in as its admin.</summary>
    protected void SetUpShop(string market = "EG")
    {
        SeedService.CreateInitialData("محل الاختبار", "المدير", "admin", "secret1", 3000m, 2900m, market);
        AppSettings.Load();
        Assert.Null(AuthService.Login("admin", "secret1"));
    }

    /// <summary>The shop's default cash account, made at setup.</summary>
    protected static int Cash => AccountService.Default(Entities.PaymentMethod.Cash)!.Value;
    protected static decimal Bal(int accountId) => AccountService.Balances()[accountId];
    protected static Entities.Karat Karat(string name) { using var db = Db.Create(); return db.Karats.Single(k => k.Name == name); }

    public void Dispose()
    {
        Session.End();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
