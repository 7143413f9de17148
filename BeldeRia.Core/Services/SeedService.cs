/*
 * Seeds a new shop's database and later re-localizes the seeded names. CreateInitialData writes
 * everything in one transaction: five karats priced from the 21k sell and buy prices, product and
 * expense categories, a cash account, four roles, the admin user, market settings and an audit
 * entry. LocalizeDefaultNames switches seeded names between the Arabic defaults and their English
 * counterparts from L.English, leaving alone rows whose name no longer matches a default. Both
 * methods read the same default-name arrays, so a change to those arrays affects seeding and
 * renaming alike.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>Creates the first shop + admin + sample catalogue data.</summary>
public static class SeedService
{
    // Catalogues are stored in Egyptian Arabic; shown translated when English is selected.
    private static readonly string[] DefaultCategories =
    [
        "خواتم", "دبل ومحابس", "غوايش", "أساور", "سلاسل", "كوليهات", "حلق",
        "أطقم", "تعاليق ودلايات", "خلاخيل", "سبائك", "جنيهات ذهب", "أخرى"
    ];

    /// <summary>
    /// Only the names are used for renaming; the colours are seeded once and kept.
    /// </summary>
    private static readonly (string Name, string Color)[] DefaultExpenseCategories =
    [
        ("إيجار", "#8D6E63"), ("مرتبات", "#5C6BC0"), ("كهرباء ومياه", "#FFA000"),
        ("إنترنت وتليفونات", "#26A69A"), ("دمغة ومصاريف حكومية", "#78909C"), ("صيانة", "#EF6C00"),
        ("أمن وحراسة", "#455A64"), ("ضيافة", "#A1887F"), ("نقل ومواصلات", "#7CB342"),
        ("تسويق وإعلانات", "#EC407A"), ("تأمينات", "#29B6F6"), ("زكاة وتبرعات", "#66BB6A"),
        ("مصروفات بنكية", "#7E57C2"), ("نثريات", "#BDBDBD"),
    ];

    /// <summary>
    /// Order matters: index 0 becomes the system admin role, and indices 1 to 3 get the fixed
    /// permission sets below.
    /// </summary>
    private static readonly string[] DefaultRoles = ["المدير العام", "مشرف", "بائع", "محاسب"];

    /// <summary>Translates the seeded defaults whose value was never edited into the current language.</summary>
    public static void LocalizeDefaultNames()
    {
        using var db = Db.Create();
        // With no roles, seeding has not run yet, so there is nothing to rename.
        if (!db.Roles.Any()) return;

        // The non-short-circuit | runs all three renames even when an earlier one returns true;
        // SaveChanges runs only if at least one row changed.
        if (Rename(db.ProductCategories.ToList(), DefaultCategories, c => c.Name, (c, n) => c.Name = n)
            | Rename(db.ExpenseCategories.ToList(),
                DefaultExpenseCategories.Select(e => e.Name).ToArray(), c => c.Name, (c, n) => c.Name = n)
            | Rename(db.Roles.ToList(), DefaultRoles, r => r.Name, (r, n) => r.Name = n))
            db.SaveChanges();
    }

    /// <summary>Renames each row still holding a default name in the other language,
    /// unless the target name is already taken.</summary>
    private static bool Rename<T>(List<T> rows, string[] arabicNames,
        Func<T, string> get, Action<T, string> set)
    {
        var changed = false;
        // This is a live set of current names, updated after each rename, so two defaults can
        // never end up with the same target name in one pass.
        var names = rows.Select(get).ToHashSet();
        foreach (var ar in arabicNames)
        {
            var english = L.English(ar);
            if (english == null) continue;                     // no counterpart — never renamed
            // In English mode, Arabic defaults become English; otherwise English names go back to
            // Arabic.
            var (from, to) = L.IsEnglish ? (ar, english) : (english, ar);
            // Only the first row holding the exact source name is renamed; edited names never
            // match.
            if (rows.FirstOrDefault(r => get(r) == from) is not { } row) continue;
            // Skipping here avoids a duplicate, for example when the user already created a
            // category under the translated name.
            if (names.Contains(to)) continue;                  // that name is already taken
            set(row, to);
            names.Remove(from);
            names.Add(to);
            changed = true;
        }
        return changed;
    }

    /// <summary>First-run setup. The 21k sell/buy prices anchor every other karat.</summary>
    public static void CreateInitialData(string shopName, string adminFullName, string username, string password,
        decimal price21Sell, decimal price21Buy, string market = "EG")
    {
        using var db = Db.Create();
        // Updates the setting if the key exists and inserts it otherwise, so a repeated key
        // overwrites rather than duplicates.
        void Put(string key, string value)
        {
            var s = db.Settings.Find(key);
            if (s == null) db.Settings.Add(new Setting { Key = key, Value = value });
            else s.Value = value;
        }

        // Everything below, including the intermediate SaveChanges, is committed together or not
        // at all.
        using var tx = db.Database.BeginTransaction();

        var karats = new[]
        {
            new Karat { Name = "24", Purity = 999, SortOrder = 1 },
            new Karat { Name = "22", Purity = 916, SortOrder = 2 },
            new Karat { Name = "21", Purity = 875, SortOrder = 3 },
            new Karat { Name = "18", Purity = 750, SortOrder = 4 },
            new Karat { Name = "14", Purity = 585, SortOrder = 5 },
        };
        foreach (var k in karats)
        {
            // Each karat's price comes from PricingEngine.DerivePrice, given the 21k price, the
            // 21k purity 875 and the karat's own purity.
            k.SellPrice = PricingEngine.DerivePrice(price21Sell, 875, k.Purity);
            k.BuyPrice = PricingEngine.DerivePrice(price21Buy, 875, k.Purity);
            // A sell price of zero or less leaves PriceUpdatedAt null, so prices count as never
            // set.
            k.PriceUpdatedAt = price21Sell > 0 ? DateTime.Now : null;
        }
        db.Karats.AddRange(karats);

        // SortOrder starts at 1 and follows array order. Names pass through L.T, so they are
        // stored in the current language, which LocalizeDefaultNames can later switch.
        for (int i = 0; i < DefaultCategories.Length; i++)
            db.ProductCategories.Add(new ProductCategory
            { Name = L.T(DefaultCategories[i]), SortOrder = i + 1, DefaultMakingType = MakingType.PerGram });

        foreach (var (name, color) in DefaultExpenseCategories)
            db.ExpenseCategories.Add(new ExpenseCategory { Name = L.T(name), Color = color });

        // The shop's default cash account, which takes cash until others are added.
        db.Accounts.Add(new Account { Name = L.T("الخزنة"), Type = AccountType.Cash, CreatedAt = DateTime.Now });

        // The admin role is marked IsSystem and allows a full 100% discount; no Permissions string
        // is set for it here.
        var adminRole = new Role { Name = L.T(DefaultRoles[0]), IsSystem = true, MaxDiscountPercent = 100 };
        db.Roles.Add(adminRole);
        db.Roles.Add(new Role { Name = L.T(DefaultRoles[1]), MaxDiscountPercent = 25,
            Permissions = string.Join(',', Perm.DashboardView, Perm.DashboardFinancials,
                Perm.PosSell, Perm.PosBuy, Perm.PosPriceOverride, Perm.InvoicesView, Perm.InvoicesVoid, Perm.PricesEdit,
                Perm.InventoryView, Perm.InventoryManage, Perm.InventoryAdjust,
                Perm.CustomersManage, Perm.ExpensesView, Perm.ExpensesManage,
                Perm.ReportsSales, Perm.AccountsView, Perm.SuppliersLedger, Perm.DepositsManage, Perm.PawnsManage) });
        db.Roles.Add(new Role { Name = L.T(DefaultRoles[2]), MaxDiscountPercent = 10,
            Permissions = string.Join(',', Perm.DashboardView, Perm.PosSell, Perm.PosBuy,
                Perm.InvoicesView, Perm.InventoryView, Perm.CustomersManage,
                Perm.DepositsManage, Perm.PawnsManage) });
        db.Roles.Add(new Role { Name = L.T(DefaultRoles[3]), MaxDiscountPercent = 0,
            Permissions = string.Join(',', Perm.DashboardView, Perm.DashboardFinancials, Perm.InvoicesView,
                Perm.InventoryView, Perm.InventoryCost, Perm.CustomersManage,
                Perm.ExpensesView, Perm.ExpensesManage, Perm.ReportsSales, Perm.ReportsFinancial,
                Perm.AccountsView, Perm.AccountsManage, Perm.SuppliersLedger) });
        // Saving here gives adminRole its generated Id, which the admin user needs for RoleId.
        db.SaveChanges();

        db.Users.Add(new User
        {
            Username = username.Trim().ToLowerInvariant(),
            FullName = adminFullName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            RoleId = adminRole.Id,
            CreatedAt = DateTime.Now,
        });

        Put("ShopName", shopName.Trim());
        var mkt = Markets.Get(market);
        Put("Market", mkt.Code);
        Put("Currency", mkt.CurrencyKey);
        Put("Language", L.Language);
        // The invariant culture keeps the decimal separator the same whatever the machine locale
        // is.
        Put("TaxRate", mkt.TaxRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Put("TaxBase", mkt.TaxBase.ToString());

        AuditService.Add(db, L.T("إعداد أولي"),
            L.F("إنشاء المحل «{0}» والمدير «{1}»", shopName, username), adminFullName);
        db.SaveChanges();
        // Without this commit, disposing the transaction discards all seeded rows.
        tx.Commit();
    }
}
