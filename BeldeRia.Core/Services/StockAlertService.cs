/*
 * Builds stock alerts: active categories whose in-stock piece count is below their minimum, active
 * karats whose stock weight is below their minimum, and in-stock items older than a set number of
 * days. Each query opens its own database context and returns detached data. SaveLimits stores the
 * minimums and the slow-day threshold. DashboardLines combines the three checks with the overdue
 * deposit and due pawn counts into display lines.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>أصناف أو أرصدة قربت تخلص + قطع راكدة بقالها كتير ما اتباعتش</summary>
public static class StockAlertService
{
    public static int SlowDays
    {
        // A missing, unparsable, zero or negative setting falls back to 180 days.
        get => int.TryParse(AppSettings.Get("SlowDays", ""), out var v) && v > 0 ? v : 180;
        // The value is clamped to 7–3650, so setting 5 stores 7.
        set => AppSettings.Set("SlowDays", Math.Clamp(value, 7, 3650).ToString());
    }

    public static List<LowCategory> LowCategories()
    {
        using var db = Db.Create();
        // Counting is grouped in the database. Categories with no in-stock items have no key, so
        // GetValueOrDefault gives them 0.
        var counts = db.Items.Where(i => i.Status == ItemStatus.InStock)
            .GroupBy(i => i.CategoryId).Select(g => new { g.Key, C = g.Count() })
            .ToDictionary(x => x.Key, x => x.C);
        // Categories with MinPieces 0 never alert. For example, a minimum of 5 with 3 in stock
        // gives an entry, and results are sorted with the fewest in stock first.
        return db.ProductCategories.AsNoTracking().Where(c => c.IsActive && c.MinPieces > 0).ToList()
            .Select(c => new LowCategory(c, counts.GetValueOrDefault(c.Id), c.MinPieces))
            .Where(x => x.InStock < x.Min).OrderBy(x => x.InStock).ToList();
    }

    public static List<LowKarat> LowKarats()
    {
        using var db = Db.Create();
        return db.Karats.AsNoTracking().Where(k => k.IsActive)
            .ToList().Where(k => k.MinWeight > 0 && k.StockWeight < k.MinWeight)
            .Select(k => new LowKarat(k, k.StockWeight, k.MinWeight)).ToList();
    }

    public static List<SlowItem> SlowItems(int? days = null)
    {
        var d = days ?? SlowDays;
        // With 180 days, only items created before today minus 180 days are included.
        var before = DateTime.Today.AddDays(-d);
        using var db = Db.Create();
        return db.Items.AsNoTracking().Include(i => i.Karat).Include(i => i.Category)
            .Where(i => i.Status == ItemStatus.InStock && i.CreatedAt < before)
            .OrderBy(i => i.CreatedAt).Take(1000).ToList()
            .Select(i => new SlowItem(i, i.Karat?.Name ?? "",
                L.T(i.Category?.Name ?? ""), (int)(DateTime.Today - i.CreatedAt.Date).TotalDays))
            .ToList();
    }

    public static void SaveLimits(IEnumerable<(int id, int min)> categories,
        IEnumerable<(int id, decimal min)> karats, int slowDays)
    {
        using var db = Db.Create();
        foreach (var (id, min) in categories)
        {
            var c = db.ProductCategories.FirstOrDefault(x => x.Id == id);
            // Unknown ids are skipped, and negative minimums become 0.
            if (c != null) c.MinPieces = Math.Max(0, min);
        }
        foreach (var (id, min) in karats)
        {
            var k = db.Karats.FirstOrDefault(x => x.Id == id);
            // Weights are rounded to three decimals, so 2.34567 becomes 2.346, and negative values
            // become 0.
            if (k != null) k.MinWeight = Math.Max(0, Math.Round(min, 3));
        }
        // The audit entry is added before SaveChanges, so it is saved together with the limit
        // changes.
        AuditService.Add(db, L.T("حدود تنبيه المخزون"),
            L.F("الركود بعد {0} يوم", slowDays), null);
        db.SaveChanges();
        // This runs only after the save succeeds. The setter clamps the value, but the audit text
        // shows slowDays as it was passed.
        SlowDays = slowDays;
    }

    /// <summary>تنبيهات عريضة للوحة الرئيسية</summary>
    public static List<string> DashboardLines()
    {
        var lines = new List<string>();
        var cats = LowCategories();
        if (cats.Count > 0)
            lines.Add(L.F("أصناف قربت تخلص: {0}",
                string.Join("، ", cats.Take(5).Select(c =>
                    L.F("{0} ({1} من {2})", L.T(c.Category.Name), c.InStock, c.Min))))); 
        var karats = LowKarats();
        if (karats.Count > 0)
            lines.Add(L.F("رصيد عيار قل عن الحد: {0}",
                string.Join("، ", karats.Select(k =>
                    L.F("{0} ({1:N1} جم)", k.Karat.Name, k.Weight)))));
        // Counted in the database, since SlowItems lists at most 1000 pieces.
        var before = DateTime.Today.AddDays(-SlowDays);
        int slow;
        using (var db = Db.Create()) slow = db.Items.Count(i => i.Status == ItemStatus.InStock && i.CreatedAt < before);
        if (slow > 0)
            lines.Add(L.F("{0} قطعة راكدة بقالها أكتر من {1} يوم ما اتباعتش", slow, SlowDays));
        var overdue = DepositService.OverdueCount();
        if (overdue > 0)
            lines.Add(L.F("{0} أمانة عدّت ميعاد تسليمها", overdue));
        var due = PawnService.DueCount();
        if (due > 0)
            lines.Add(L.F("{0} رهن جه ميعاده وما اتسدّدش — تقدر تتصرف فيه من شاشة الرهن", due));
        return lines;
    }
}

/// <param name="InStock">رصيد الصنف حالياً</param>
/// <param name="Min">الحد الأدنى المحدد</param>
public sealed record LowCategory(ProductCategory Category, int InStock, int Min);

/// <param name="Min">الحد الأدنى بالجرام</param>
public sealed record LowKarat(Karat Karat, decimal Weight, decimal Min);

/// <param name="Days">عدد الأيام في المخزن من يوم الشراء</param>
public sealed record SlowItem(Item Item, string KaratName, string CategoryName, int Days);
