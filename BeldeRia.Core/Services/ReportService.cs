/*
 * Builds read-only reports. Run maps a ReportKind to one private builder and turns the inclusive
 * from/to dates into a half-open range [start, end). It wraps the builder's DataTable and summary
 * cards in a ReportResult, with a title from Definitions and a period caption. Builders share the
 * context Run opens, except InventoryValuation and CustomerBalances, which read current state
 * through InventoryService and CustomerService and ignore the dates. Most sales builders use the
 * Invoices helper, so only Active invoices count. CalculateProfitAndLoss and CalculateCash are
 * also public for use outside Run.
 */
using System.Data;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;

namespace BeldeRia.Core.Services;

/// <summary>
/// Permission holds the Perm value a user needs to see this report; Run itself does not check it.
/// </summary>
public sealed record ReportDefinition(ReportKind Kind, string Title, string Permission, string Description);

/// <summary>
/// One summary card. Value is already formatted text, and Highlight marks the card to emphasise.
/// </summary>
public sealed record SummaryItem(string Label, string Value, bool Highlight = false);

/// <summary>
/// نتيجة تقرير: رأس + جدول (DataTable) + بطاقات ملخص.
/// </summary>
public sealed class ReportResult
{
    public string Title { get; init; } = "";
    public string Period { get; init; } = "";
    /// <summary>
    /// Column types are set per report by NewTable, so consumers should read columns by name or
    /// position, not assume a fixed schema.
    /// </summary>
    public DataTable Table { get; init; } = new();
    public List<SummaryItem> Summary { get; init; } = new();
}

/// <summary>
/// محرك التقارير: يولّد تقارير المبيعات والمخزون والمصروفات والخزنة.
/// كل تقرير جدول بيانات مع بطاقات تلخيصية.
/// </summary>
public static class ReportService
{
    /// <summary>تعريفات التقارير المتاحة، مع الصلاحية اللازمة.</summary>
    public static IReadOnlyList<ReportDefinition> Definitions =>
    [
        new(ReportKind.DailySales, L.T("المبيعات اليومية"), Perm.ReportsSales,
            L.T("إجمالي المبيعات لكل يوم في الفترة")),
        new(ReportKind.InvoicesDetail, L.T("تفصيلي الفواتير"), Perm.ReportsSales,
            L.T("كل الفواتير بالمبالغ وطرق الدفع")),
        new(ReportKind.SalesByKarat, L.T("المبيعات والمشتريات حسب العيار"), Perm.ReportsSales,
            L.T("الأوزان والقيم لكل عيار")),
        new(ReportKind.SalesByCategory, L.T("المبيعات حسب الصنف"), Perm.ReportsSales,
            L.T("أكثر الأصناف مبيعاً")),
        new(ReportKind.SalesBySeller, L.T("المبيعات حسب البائع"), Perm.ReportsSales,
            L.T("أداء كل بائع والخصومات")),
        new(ReportKind.GoldPurchases, L.T("مشتريات الذهب (الكسر)"), Perm.ReportsSales,
            L.T("الذهب المشترى من العملاء")),
        new(ReportKind.GoldBalance, L.T("ميزان الذهب (حركة المخزون)"), Perm.ReportsSales,
            L.T("رصيد أول المدة + الداخل − الخارج")),
        new(ReportKind.InventoryValuation, L.T("تقييم المخزون الحالي"), Perm.ReportsSales,
            L.T("قيمة الذهب بأسعار اليوم")),
        new(ReportKind.ExpensesByCategory, L.T("المصروفات حسب القسم"), Perm.ReportsFinancial,
            L.T("توزيع المصروفات على الأقسام")),
        new(ReportKind.ExpensesDetail, L.T("تفصيلي المصروفات"), Perm.ReportsFinancial,
            L.T("كل المصروفات في الفترة")),
        new(ReportKind.ProfitAndLoss, L.T("الأرباح والخسائر"), Perm.ReportsFinancial,
            L.T("صافي الربح للفترة")),
        new(ReportKind.CashClosing, L.T("الخزنة وتقفيل اليومية"), Perm.ReportsFinancial,
            L.T("الداخل والخارج حسب طريقة الدفع")),
        new(ReportKind.CustomerBalances, L.T("أرصدة العملاء (الآجل)"), Perm.ReportsFinancial,
            L.T("المبالغ المستحقة على العملاء")),
    ];

    /// <summary>
    /// Gram unit label appended by G to every weight shown in the summary cards.
    /// </summary>
    private static string W => L.T("جم");

    /// <summary>توليد تقرير. التواريخ شاملة (من بداية يوم البداية إلى نهاية يوم النهاية).</summary>
    public static ReportResult Run(ReportKind kind, DateTime from, DateTime to)
    {
        // For example, from = Mar 1 and to = Mar 5 give start = Mar 1 00:00 and end = Mar 6 00:00.
        // Every record on Mar 5 falls inside, since queries use < end.
        var start = from.Date;
        var end = to.Date.AddDays(1); // حصري
        // Definitions is rebuilt on every access. First throws if a kind has no definition, before
        // any database work.
        var title = Definitions.First(d => d.Kind == kind).Title;
        // The caption shows to.Date, not the exclusive end, so the user sees the dates they
        // picked.
        var periodText = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", start, to.Date);

        using var db = Db.Create();

        // Each builder returns a table and its summary cards. An unlisted kind throws
        // ArgumentOutOfRangeException.
        var (table, summary) = kind switch
        {
            ReportKind.DailySales => DailySales(db, start, end),
            ReportKind.InvoicesDetail => InvoicesDetail(db, start, end),
            ReportKind.SalesByKarat => SalesByKarat(db, start, end),
            ReportKind.SalesByCategory => SalesByCategory(db, start, end),
            ReportKind.SalesBySeller => SalesBySeller(db, start, end),
            ReportKind.GoldPurchases => GoldPurchases(db, start, end),
            ReportKind.ExpensesByCategory => ExpensesByCategory(db, start, end),
            ReportKind.ExpensesDetail => ExpensesDetail(db, start, end),
            ReportKind.ProfitAndLoss => ProfitAndLoss(db, start, end),
            ReportKind.GoldBalance => GoldBalance(db, start, end),
            ReportKind.InventoryValuation => InventoryValuation(),
            ReportKind.CashClosing => CashClosing(db, start, end),
            ReportKind.CustomerBalances => CustomerBalances(),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        // These two reports show current state rather than a period, so the caption is replaced
        // with the current time.
        if (kind is ReportKind.InventoryValuation or ReportKind.CustomerBalances)
            periodText = L.F("حتى {0:yyyy/MM/dd HH:mm}", DateTime.Now);

        return new ReportResult { Title = title, Period = periodText, Table = table, Summary = summary };
    }

    // ===== مساعدات =====

    /// <summary>الفواتير السارية في الفترة (بأسطرها).</summary>
    private static List<Invoice> Invoices(DahabDbContext db, DateTime start, DateTime end)
        => db.Invoices.Include(i => i.Lines)
            .Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active)
            .OrderBy(i => i.CreatedAt).AsSplitQuery().ToList();

    /// <summary>كل البنود الموجودة في هذه الفواتير، في الذاكرة.</summary>
    private static List<InvoiceLine> Lines(List<Invoice> invoices, LineDirection d)
        => invoices.SelectMany(i => i.Lines).Where(l => l.Direction == d).ToList();

    /// <summary>إنشاء جدول بأعمدة.</summary>
    private static System.Data.DataTable NewTable(params (string Name, Type Type)[] columns)
    {
        // Columns are added in the order given, and each Rows.Add in a builder must pass values in
        // that same order and with matching types.
        var t = new System.Data.DataTable();
        foreach (var (name, type) in columns) t.Columns.Add(name, type);
        return t;
    }

    /// <summary>
    /// For example, 1234.5 becomes "1,234.50". G uses three decimals for weights, so 12.3456
    /// becomes "12.346" followed by the gram label.
    /// </summary>
    private static string M(decimal v) => v.ToString("#,0.00");
    private static string G(decimal v) => v.ToString("#,0.000") + " " + W;

    // ===== التقارير =====

    /// <summary>المبيعات اليومية: إجمالي وعدد الفواتير والوزن لكل يوم.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) DailySales(DahabDbContext db, DateTime start, DateTime end)
    {
        var invoices = Invoices(db, start, end);
        var t = NewTable((L.T("التاريخ"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)),
            (L.T("الوزن المباع (جم)"), typeof(decimal)), (L.T("قيمة الذهب"), typeof(decimal)),
            (L.T("المصنعية"), typeof(decimal)), (L.T("الخصم"), typeof(decimal)),
            (L.T("الضريبة"), typeof(decimal)), (L.T("إجمالي المبيعات"), typeof(decimal)),
            (L.T("الوزن المشترى (جم)"), typeof(decimal)), (L.T("قيمة المشتريات"), typeof(decimal)));

        // One row per calendar day that has at least one active invoice; days without invoices
        // produce no row.
        foreach (var g in invoices.GroupBy(i => i.CreatedAt.Date).OrderBy(g => g.Key))
        {
            var sales = g.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Sell).ToList();
            var buys = g.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Buy).ToList();
            // Buy lines are summed separately from sell lines, so purchases never reduce the sales
            // totals in the same row.
            t.Rows.Add(g.Key.ToString("yyyy/MM/dd ddd"), g.Count(),
                sales.Sum(l => l.NetWeight), sales.Sum(l => l.GoldValue), sales.Sum(l => l.MakingAmount),
                sales.Sum(l => l.Discount), sales.Sum(l => l.TaxAmount), sales.Sum(l => l.LineTotal),
                buys.Sum(l => l.NetWeight), buys.Sum(l => l.LineTotal));
        }

        // allSales comes from the whole period rather than the daily groups, but both draw on the
        // same invoices, so the cards agree with the column totals.
        var allSales = Lines(invoices, LineDirection.Sell);
        var summary = new List<SummaryItem>
        {
            new(L.T("عدد الفواتير"), invoices.Count.ToString(), false),
            new(L.T("الوزن المباع"), G(allSales.Sum(l => l.NetWeight)), false),
            new(L.T("إجمالي المبيعات"), M(allSales.Sum(l => l.LineTotal)), true),
            new(L.T("إجمالي المصنعية"), M(allSales.Sum(l => l.MakingAmount - l.Discount)), false),
            new(L.T("متوسط المبيعات اليومي"), M(allSales.Sum(l => l.LineTotal) / Math.Max(1, (end - start).Days)), false),
        };
        return (t, summary);
    }

    /// <summary>تفصيلي الفواتير: كل فاتورة في صف واحد بتفصيل طرق الدفع.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) InvoicesDetail(DahabDbContext db, DateTime start, DateTime end)
    {
        // Unlike the Invoices helper, this query has no status filter, so voided invoices appear
        // in the table and are counted separately below.
        var invoices = db.Invoices.Include(i => i.Lines)
            .Where(i => i.CreatedAt >= start && i.CreatedAt < end)
            .OrderBy(i => i.CreatedAt).AsSplitQuery().ToList();
        var t = NewTable((L.T("رقم الفاتورة"), typeof(string)), (L.T("التاريخ"), typeof(string)),
            (L.T("النوع"), typeof(string)), (L.T("الحالة"), typeof(string)),
            (L.T("العميل"), typeof(string)), (L.T("البائع"), typeof(string)),
            (L.T("وزن مباع (جم)"), typeof(decimal)), (L.T("وزن مشترى (جم)"), typeof(decimal)),
            (L.T("المبيعات"), typeof(decimal)), (L.T("المشتريات"), typeof(decimal)),
            (L.T("الصافي"), typeof(decimal)), (L.T("نقدي"), typeof(decimal)),
            (L.T("فيزا"), typeof(decimal)), (L.T("تحويل"), typeof(decimal)),
            (L.T("تمارا/تابي"), typeof(decimal)), (L.T("آجل"), typeof(decimal)));

        // Tamara and Tabby amounts share one column as a single sum.
        foreach (var i in invoices)
            t.Rows.Add(i.Number, i.CreatedAt.ToString("yyyy/MM/dd HH:mm"), i.TypeName, i.StatusName,
                i.DisplayCustomer, i.UserName, i.SoldWeight, i.BoughtWeight,
                i.SaleTotal, i.PurchaseTotal, i.NetTotal,
                i.PaidCash, i.PaidCard, i.PaidTransfer, i.PaidTamara + i.PaidTabby, i.CreditAmount);

        // The summary totals use only active invoices, so voided ones are listed but do not affect
        // the amounts.
        var live = invoices.Where(i => i.Status == InvoiceStatus.Active).ToList();
        return (t, new List<SummaryItem>
        {
            new(L.T("عدد الفواتير السارية"), live.Count.ToString(), false),
            new(L.T("الملغاة"), invoices.Count(i => i.Status == InvoiceStatus.Voided).ToString(), false),
            new(L.T("إجمالي الصافي"), M(live.Sum(i => i.NetTotal)), true),
            new(L.T("إجمالي الآجل"), M(live.Sum(i => i.CreditAmount)), false),
        });
    }

    /// <summary>المبيعات والمشتريات حسب العيار.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) SalesByKarat(DahabDbContext db, DateTime start, DateTime end)
    {
        // Both directions are kept here; each group is split into sales and buys below.
        var lines = Invoices(db, start, end).SelectMany(i => i.Lines).ToList();
        var t = NewTable((L.T("العيار"), typeof(string)), (L.T("الوزن المباع (جم)"), typeof(decimal)),
            (L.T("قيمة الذهب المباع"), typeof(decimal)), (L.T("المصنعية الصافية"), typeof(decimal)),
            (L.T("الضريبة"), typeof(decimal)), (L.T("إجمالي المبيعات"), typeof(decimal)),
            (L.T("الوزن المشترى (جم)"), typeof(decimal)), (L.T("قيمة المشتريات"), typeof(decimal)),
            (L.T("صافي الوزن (جم)"), typeof(decimal)), (L.T("صافي مكافئ 21 (جم)"), typeof(decimal)));

        // The group key includes name and purity along with the id, so lines carrying different
        // stored names or purities for one karat form separate rows. Higher purity rows come
        // first.
        foreach (var g in lines.GroupBy(l => new { l.KaratId, l.KaratName, l.KaratPurity })
            .OrderByDescending(g => g.Key.KaratPurity))
        {
            var sales = g.Where(l => l.Direction == LineDirection.Sell).ToList();
            var buy = g.Where(l => l.Direction == LineDirection.Buy).ToList();
            // This is weight bought minus weight sold, so it is negative when more gold went out
            // than came in. For example, 20 g bought and 35 g sold give −15.
            var netWeight = buy.Sum(l => l.NetWeight) - sales.Sum(l => l.NetWeight);
            t.Rows.Add(L.F("عيار {0}", g.Key.KaratName), sales.Sum(l => l.NetWeight),
                sales.Sum(l => l.GoldValue), sales.Sum(l => l.MakingAmount - l.Discount), sales.Sum(l => l.TaxAmount),
                sales.Sum(l => l.LineTotal), buy.Sum(l => l.NetWeight), buy.Sum(l => l.LineTotal),
                netWeight, PricingEngine.Equivalent21(netWeight, g.Key.KaratPurity));
        }

        // The summary converts each line by its own purity before summing, so weights of different
        // karats can be added as one 21-karat figure.
        var s = lines.Where(l => l.Direction == LineDirection.Sell).ToList();
        var b = lines.Where(l => l.Direction == LineDirection.Buy).ToList();
        return (t, new List<SummaryItem>
        {
            new(L.T("مكافئ 21 المباع"), G(s.Sum(l => PricingEngine.Equivalent21(l.NetWeight, l.KaratPurity))), false),
            new(L.T("مكافئ 21 المشترى"), G(b.Sum(l => PricingEngine.Equivalent21(l.NetWeight, l.KaratPurity))), false),
            new(L.T("إجمالي المبيعات"), M(s.Sum(l => l.LineTotal)), true),
            new(L.T("إجمالي المشتريات"), M(b.Sum(l => l.LineTotal)), false),
        });
    }

    /// <summary>المبيعات حسب الصنف — ماذا يباع أكثر.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) SalesByCategory(DahabDbContext db, DateTime start, DateTime end)
    {
        var lines = Lines(Invoices(db, start, end), LineDirection.Sell);
        var t = NewTable((L.T("الصنف"), typeof(string)), (L.T("عدد البنود"), typeof(int)),
            (L.T("الوزن (جم)"), typeof(decimal)), (L.T("قيمة الذهب"), typeof(decimal)),
            (L.T("المصنعية الصافية"), typeof(decimal)), (L.T("الإجمالي"), typeof(decimal)),
            (L.T("النسبة %"), typeof(decimal)));
        var total = lines.Sum(l => l.LineTotal);
        // Lines with no category name are grouped under one "no category" label. Names are passed
        // through L.T so groups follow the displayed text.
        foreach (var g in lines.GroupBy(l => string.IsNullOrEmpty(l.CategoryName) ? L.T("بدون صنف") : L.T(l.CategoryName)!)
            .OrderByDescending(g => g.Sum(l => l.LineTotal)))
        {
            t.Rows.Add(g.Key, g.Count(), g.Sum(l => l.NetWeight), g.Sum(l => l.GoldValue),
                g.Sum(l => l.MakingAmount - l.Discount), g.Sum(l => l.LineTotal),
                total > 0 ? Math.Round(g.Sum(l => l.LineTotal) / total * 100, 1) : 0);
        }
        return (t, new List<SummaryItem>
        {
            new(L.T("إجمالي المبيعات"), M(total), true),
            new(L.T("الوزن"), G(lines.Sum(l => l.NetWeight)), false),
        });
    }

    /// <summary>المبيعات حسب البائع — أداء الفريق والخصومات الممنوحة.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) SalesBySeller(DahabDbContext db, DateTime start, DateTime end)
    {
        var invoices = Invoices(db, start, end);
        var t = NewTable((L.T("البائع"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)),
            (L.T("الوزن المباع (جم)"), typeof(decimal)), (L.T("إجمالي المبيعات"), typeof(decimal)),
            (L.T("المصنعية"), typeof(decimal)), (L.T("الخصومات"), typeof(decimal)),
            (L.T("نسبة الخصم %"), typeof(decimal)), (L.T("الوزن المشترى (جم)"), typeof(decimal)));
        // Sellers are grouped by the invoice's UserName and ordered by their SaleTotal, while the
        // row values are summed from their sell lines.
        foreach (var g in invoices.GroupBy(i => i.UserName).OrderByDescending(g => g.Sum(i => i.SaleTotal)))
        {
            var lines = g.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Sell).ToList();
            var making = lines.Sum(l => l.MakingAmount);
            var discount = lines.Sum(l => l.Discount);
            t.Rows.Add(g.Key, g.Count(), lines.Sum(l => l.NetWeight), lines.Sum(l => l.LineTotal), making, discount,
                making > 0 ? Math.Round(discount / making * 100, 1) : 0,
                g.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Buy).Sum(l => l.NetWeight));
        }
        return (t, new List<SummaryItem> { new(L.T("عدد البائعين"), invoices.Select(i => i.UserName).Distinct().Count().ToString(), false) });
    }

    /// <summary>مشتريات الذهب من العملاء (الكسر).</summary>
    private static (System.Data.DataTable, List<SummaryItem>) GoldPurchases(DahabDbContext db, DateTime start, DateTime end)
    {
        // Only active invoices with at least one buy line are kept, and each buy line becomes its
        // own row.
        var invoices = Invoices(db, start, end)
            .Where(i => i.Lines.Any(l => l.Direction == LineDirection.Buy)).ToList();
        var t = NewTable((L.T("رقم الفاتورة"), typeof(string)), (L.T("التاريخ"), typeof(string)),
            (L.T("البائع (العميل)"), typeof(string)), (L.T("رقم الهوية"), typeof(string)),
            (L.T("العيار"), typeof(string)), (L.T("الوزن (جم)"), typeof(decimal)),
            (L.T("سعر الجرام"), typeof(decimal)), (L.T("الخصم"), typeof(decimal)),
            (L.T("المبلغ"), typeof(decimal)), (L.T("الموظف"), typeof(string)));
        foreach (var i in invoices)
            foreach (var l in i.Lines.Where(l => l.Direction == LineDirection.Buy))
                t.Rows.Add(i.Number, i.CreatedAt.ToString("yyyy/MM/dd HH:mm"), i.DisplayCustomer,
                    i.CustomerNationalId ?? "", L.F("عيار {0}", l.KaratName), l.NetWeight,
                    l.PricePerGram, l.Deduction, l.LineTotal, i.UserName);

        var lines = invoices.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Buy).ToList();
        return (t, new List<SummaryItem>
        {
            new(L.T("إجمالي الوزن"), G(lines.Sum(l => l.NetWeight)), false),
            new(L.T("مكافئ 21"), G(lines.Sum(l => PricingEngine.Equivalent21(l.NetWeight, l.KaratPurity))), false),
            new(L.T("إجمالي المدفوع"), M(lines.Sum(l => l.LineTotal)), true),
        });
    }

    /// <summary>
    /// Shared by both expense reports and by profit and loss. Category is included so names and
    /// budgets can be read without extra queries.
    /// </summary>
    private static List<Expense> ExpensesIn(DahabDbContext db, DateTime start, DateTime end)
        => db.Expenses.Include(e => e.Category)
            .Where(e => e.Date >= start && e.Date < end).OrderBy(e => e.Date).ToList();

    /// <summary>المصروفات حسب القسم، مع المقارنة بالميزانية.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) ExpensesByCategory(DahabDbContext db, DateTime start, DateTime end)
    {
        var expenses = ExpensesIn(db, start, end);
        // This is the period length in 30-day months, rounded to one decimal and never below 1.
        // For example, 10 days gives 0.3, raised to 1, and 45 days gives 1.5.
        var monthsInPeriod = Math.Max(1, Math.Round((decimal)(end - start).TotalDays / 30m, 1));
        var total = expenses.Sum(e => e.Amount);

        var t = NewTable((L.T("القسم"), typeof(string)), (L.T("عدد المصروفات"), typeof(int)),
            (L.T("الإجمالي"), typeof(decimal)), (L.T("النسبة %"), typeof(decimal)),
            (L.T("الميزانية للفترة"), typeof(decimal)), (L.T("الفرق عن الميزانية"), typeof(decimal)));

        // Expenses are grouped by the Category entity. Uncategorised expenses fall into one
        // null-keyed group with an empty name and no budget.
        foreach (var g in expenses.GroupBy(e => e.Category).OrderByDescending(g => g.Sum(e => e.Amount)))
        {
            var amount = g.Sum(e => e.Amount);
            // For example, a monthly budget of 2000 over 1.5 months gives 3000.00.
            var budget = Math.Round((g.Key?.MonthlyBudget ?? 0) * monthsInPeriod, 2);
            t.Rows.Add(g.Key?.Name ?? "", g.Count(), amount,
                total > 0 ? Math.Round(amount / total * 100, 1) : 0,
                budget, budget > 0 ? budget - amount : 0);
        }
        return (t, new List<SummaryItem> { new(L.T("إجمالي المصروفات"), M(total), true),
            new(L.T("عدد المصروفات"), expenses.Count.ToString(), false) });
    }

    /// <summary>تفصيلي المصروفات.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) ExpensesDetail(DahabDbContext db, DateTime start, DateTime end)
    {
        var expenses = ExpensesIn(db, start, end);
        var t = NewTable((L.T("التاريخ"), typeof(string)), (L.T("القسم"), typeof(string)),
            (L.T("البيان"), typeof(string)), (L.T("المبلغ"), typeof(decimal)),
            (L.T("طريقة الدفع"), typeof(string)), (L.T("بواسطة"), typeof(string)));
        foreach (var e in expenses)
            t.Rows.Add(e.Date.ToString("yyyy/MM/dd"), e.Category?.Name ?? "", e.Description,
                e.Amount, e.MethodName, e.UserName);
        return (t, new List<SummaryItem> { new(L.T("إجمالي المصروفات"), M(expenses.Sum(e => e.Amount)), true) });
    }

    /// <summary>
    /// الأرباح والخسائر لفترة، محسوبة من الفواتير والمصروفات.
    /// </summary>
    public static ProfitAndLossData CalculateProfitAndLoss(DateTime from, DateTime to)
    {
        using var db = Db.Create();
        // Converts inclusive dates to the same half-open range as Run, then reuses the private
        // overload.
        return CalculateProfitAndLoss(db, from.Date, to.Date.AddDays(1));
    }

    /// <summary>نفس <see cref="CalculateProfitAndLoss(DateTime, DateTime)"/> على سياق قاعدة بيانات مفتوح.</summary>
    private static ProfitAndLossData CalculateProfitAndLoss(DahabDbContext db, DateTime start, DateTime end)
    {
        // Sales figures come only from active invoices. Purchases are reported for information and
        // do not enter the profit.
        var invoices = Invoices(db, start, end);
        var sales = Lines(invoices, LineDirection.Sell);
        var purchases = Lines(invoices, LineDirection.Buy);
        var expenses = ExpensesIn(db, start, end);

        // الذهب: ربح فرق السعر.
        var goldSales = sales.Sum(l => l.GoldValue);
        // GoldCost is read from each sold line as stored. This method does not recompute it.
        var goldCost = sales.Sum(l => l.GoldCost);
        var goldProfit = goldSales - goldCost;

        // Making revenue is the gross charge; discounts are subtracted separately in the gross
        // profit.
        var makingRevenue = sales.Sum(l => l.MakingAmount);
        var discounts = sales.Sum(l => l.Discount);
        var makingCost = sales.Sum(l => l.MakingCost);

        // الأحجار والدمغة إيراد كامل بلا تكلفة مقابلة.
        var stonesAndStamp = sales.Sum(l => l.StonesValue + l.StampFee);

        // مجمل الربح = فرق الذهب + صافي المصنعية + الأحجار والدمغة
        var grossProfit = goldProfit + (makingRevenue - discounts - makingCost) + stonesAndStamp;

        var totalExpenses = expenses.Sum(e => e.Amount);
        // Uncategorised expenses are grouped under an empty name. Groups are listed from largest
        // to smallest.
        var expenseRows = expenses.GroupBy(e => e.Category?.Name ?? "")
            .Select(g => (Name: g.Key, Amount: g.Sum(e => e.Amount)))
            .OrderByDescending(x => x.Amount).ToList();

        return new ProfitAndLossData(goldSales, goldCost, goldProfit,
            makingRevenue, discounts, makingCost, stonesAndStamp, grossProfit,
            totalExpenses, grossProfit - totalExpenses, sales.Sum(l => l.TaxAmount),
            purchases.Sum(l => l.LineTotal), expenseRows);
    }

    /// <summary>الأرباح والخسائر كما هي على الشاشة.</summary>
    public sealed record ProfitAndLossData(
        decimal GoldSales, decimal GoldCost, decimal GoldProfit,
        decimal MakingRevenue, decimal Discounts, decimal MakingCost, decimal StonesAndStamp,
        decimal GrossProfit, decimal TotalExpenses, decimal NetProfit,
        decimal TaxCollected, decimal PurchasesPaid, List<(string Name, decimal Amount)> Expenses);

    private static (System.Data.DataTable, List<SummaryItem>) ProfitAndLoss(DahabDbContext db, DateTime start, DateTime end)
    {
        var p = CalculateProfitAndLoss(db, start, end);
        var t = NewTable((L.T("البند"), typeof(string)), (L.T("المبلغ"), typeof(decimal)), (L.T("ملاحظات"), typeof(string)));
        t.Rows.Add(L.T("قيمة الذهب المباع"), p.GoldSales, L.T("وزن × سعر البيع"));
        // Cost and deduction rows are stored as negative numbers, so the signed amounts read as a
        // running statement.
        t.Rows.Add(L.T("(−) تكلفة الذهب المباع"), -p.GoldCost, L.T("بالمتوسط المرجح لكل عيار"));
        t.Rows.Add(L.T("= ربح فرق سعر الذهب"), p.GoldProfit, "");
        t.Rows.Add(L.T("إيراد المصنعية"), p.MakingRevenue, "");
        t.Rows.Add(L.T("(−) خصومات المصنعية"), -p.Discounts, "");
        t.Rows.Add(L.T("(−) تكلفة مصنعية القطع"), -p.MakingCost, L.T("المدفوعة للمورد/الورشة"));
        t.Rows.Add(L.T("= صافي ربح المصنعية"), p.MakingRevenue - p.Discounts - p.MakingCost, "");
        t.Rows.Add(L.T("إيرادات الأحجار والدمغة"), p.StonesAndStamp, "");
        t.Rows.Add(L.T("= مجمل الربح"), p.GrossProfit, "");
        // One indented line per expense group, shown negative, in the order CalculateProfitAndLoss
        // gave them.
        foreach (var (name, amount) in p.Expenses) t.Rows.Add("   (−) " + name, -amount, L.T("مصروفات"));
        t.Rows.Add(L.T("= إجمالي المصروفات"), -p.TotalExpenses, "");
        // The label switches between profit and loss by sign, while the amount keeps its sign.
        t.Rows.Add(p.NetProfit >= 0 ? L.T("= صافي الربح") : L.T("= صافي الخسارة"), p.NetProfit, "");
        t.Rows.Add(L.T("للعلم: الضريبة المحصلة"), p.TaxCollected, L.T("مستحقة للضرائب — ليست إيراداً"));
        t.Rows.Add(L.T("للعلم: مشتريات الذهب من العملاء"), p.PurchasesPaid, L.T("تحولت لمخزون — ليست مصروفاً"));

        // ربح غير محقق في المخزون الحالي — رقم على حدة، لا يُدمج في الربح.
        var unrealized = InventoryService.GetBalances(false).Sum(b => b.UnrealizedGain);
        return (t, new List<SummaryItem>
        {
            new(L.T("ربح فرق السعر"), M(p.GoldProfit), false),
            new(L.T("صافي المصنعية"), M(p.MakingRevenue - p.Discounts - p.MakingCost), false),
            new(L.T("المصروفات"), M(p.TotalExpenses), false),
            new(p.NetProfit >= 0 ? L.T("صافي الربح") : L.T("صافي الخسارة"), M(p.NetProfit), true),
            new(L.T("ربح غير محقق في المخزون الآن"), M(unrealized), false),
        });
    }

    /// <summary>
    /// ميزان المخزون: رصيد أول المدة + الداخل − الخارج = رصيد آخر المدة،
    /// مصنفاً حسب نوع الحركة.
    /// </summary>
    private static (System.Data.DataTable, List<SummaryItem>) GoldBalance(DahabDbContext db, DateTime start, DateTime end)
    {
        // All karats are listed, inactive ones included; the loop below decides which ones to
        // show.
        var karats = db.Karats.OrderBy(k => k.SortOrder).ToList();
        // Every movement before start is summed per karat to give the opening balance, so the
        // report reads the whole movement history.
        var before = db.StockMovements.Where(m => m.CreatedAt < start).Select(m => new { m.KaratId, m.Weight }).ToList();
        var inPeriod = db.StockMovements.Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .Select(m => new { m.KaratId, m.Weight, m.Reason }).ToList();

        var t = NewTable((L.T("العيار"), typeof(string)), (L.T("رصيد أول المدة"), typeof(decimal)),
            (L.T("توريد وافتتاحي"), typeof(decimal)), (L.T("مشتريات من العملاء"), typeof(decimal)),
            (L.T("مبيعات"), typeof(decimal)), (L.T("صهر/استبعاد"), typeof(decimal)),
            (L.T("تسويات وجرد وإلغاءات"), typeof(decimal)), (L.T("رصيد آخر المدة"), typeof(decimal)),
            (L.T("مكافئ 21 آخر المدة"), typeof(decimal)));
        decimal totalNowIn21 = 0;
        foreach (var k in karats)
        {
            var opening = before.Where(m => m.KaratId == k.Id).Sum(m => m.Weight);
            var mv = inPeriod.Where(m => m.KaratId == k.Id).ToList();
            // A karat is omitted only when it is inactive and had no balance and no movement.
            // Active karats appear even with all zeros.
            if (opening == 0 && mv.Count == 0 && !k.IsActive) continue;

            // Sums the weights of in-period movements whose reason is one of r, for the current
            // karat.
            decimal Sum(params MovementReason[] r) => mv.Where(m => r.Contains(m.Reason)).Sum(m => m.Weight);
            var supply = Sum(MovementReason.Supply, MovementReason.OpeningBalance);
            var purchase = Sum(MovementReason.Purchase);
            var sale = Sum(MovementReason.Sale);
            var removal = Sum(MovementReason.MeltOut, MovementReason.PieceRemoved);
            var adjust = Sum(MovementReason.Adjustment, MovementReason.StockCount,
                MovementReason.SaleVoid, MovementReason.PurchaseVoid);
            // The closing balance is the opening plus every in-period movement weight as stored,
            // computed directly rather than from the five category columns.
            var closing = opening + mv.Sum(m => m.Weight);
            var closing21 = PricingEngine.Equivalent21(closing, k.Purity);
            // Each karat's closing weight is converted to 21-karat equivalent before adding, so
            // different purities can be combined in the total.
            totalNowIn21 += closing21;
            t.Rows.Add(L.F("عيار {0}", k.Name), opening, supply, purchase, sale, removal, adjust,
                closing, closing21);
        }
        return (t, new List<SummaryItem>
        {
            new(L.T("إجمالي الرصيد بمكافئ 21"), G(totalNowIn21), true),
        });
    }

    /// <summary>
    /// تقييم المخزون الحالي: الوزن والقيمة بسعر البيع وبسعر الشراء، لكل عيار،
    /// مع تفصيل القطع والسائب.
    /// </summary>
    private static (System.Data.DataTable, List<SummaryItem>) InventoryValuation()
    {
        var balances = InventoryService.GetBalances(false);
        // Cost and unrealised gain are only added when the current session has the inventory cost
        // permission.
        var canCost = Session.Can(Perm.InventoryCost);

        var t = NewTable((L.T("العيار"), typeof(string)), (L.T("الوزن (جم)"), typeof(decimal)),
            (L.T("قطع"), typeof(int)), (L.T("وزن القطع"), typeof(decimal)),
            (L.T("وزن سائب"), typeof(decimal)), (L.T("مكافئ 21"), typeof(decimal)),
            (L.T("سعر البيع"), typeof(decimal)), (L.T("القيمة بسعر البيع"), typeof(decimal)),
            (L.T("سعر الشراء"), typeof(decimal)), (L.T("القيمة بسعر الشراء"), typeof(decimal)));
        if (canCost)
        {
            // These columns are appended after the fixed ten, matching the two extra values each
            // row adds below.
            t.Columns.Add(L.T("التكلفة الدفترية"), typeof(decimal));
            t.Columns.Add(L.T("ربح غير محقق"), typeof(decimal));
        }

        foreach (var b in balances)
        {
            // The row is built as a list so its length can follow the column count chosen above.
            var row = new List<object>
            {
                b.Karat.DisplayName, b.TotalWeight, b.PiecesCount, b.PiecesWeight, b.LooseWeight,
                b.Equivalent21, b.Karat.SellPrice, b.SellValue, b.Karat.BuyPrice, b.BuyValue,
            };
            if (canCost) { row.Add(b.CostValue); row.Add(b.UnrealizedGain); }
            t.Rows.Add(row.ToArray());
        }

        var summary = new List<SummaryItem>
        {
            new(L.T("إجمالي الوزن"), G(balances.Sum(b => b.TotalWeight)), false),
            new(L.T("إجمالي مكافئ 21"), G(balances.Sum(b => b.Equivalent21)), false),
            new(L.T("القيمة بسعر البيع"), M(balances.Sum(b => b.SellValue)), true),
            new(L.T("القيمة بسعر الشراء"), M(balances.Sum(b => b.BuyValue)), false),
        };
        // The book-cost card follows the same permission rule as the cost columns.
        if (canCost) summary.Add(new(L.T("التكلفة الدفترية"), M(balances.Sum(b => b.CostValue)), false));
        return (t, summary);
    }

    /// <summary>ملخص الخزنة لفترة: متحصلات الفواتير حسب طريقة الدفع والتحصيلات والمصروفات وصافي النقدية.</summary>
    public sealed record CashSummary(
        decimal Cash, decimal Card, decimal Transfer,
        decimal Collections, decimal Expenses, decimal NetCash);

    /// <summary>حساب ملخص الخزنة للفترة؛ صافي النقدية = نقدي الفواتير + التحصيلات النقدية − المصروفات النقدية.</summary>
    public static CashSummary CalculateCash(DahabDbContext db, DateTime start, DateTime end)
    {
        var invoices = db.Invoices.Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active)
            .Select(i => new { i.PaidCash, i.PaidCard, i.PaidTransfer }).ToList();
        var payments = db.CustomerPayments.Where(p => p.Date >= start && p.Date < end)
            .Select(p => new { p.Amount, p.Method }).ToList();
        var expenses = db.Expenses.Where(e => e.Date >= start && e.Date < end)
            .Select(e => new { e.Amount, e.Method }).ToList();

        // Cash from all active invoices, including negative-net ones, goes into NetCash.
        var invCash = invoices.Sum(i => i.PaidCash);
        // Only cash collections and cash expenses change the drawer figure; the other methods
        // appear only in their own totals.
        var collCash = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
        var expCash = expenses.Where(e => e.Method == PaymentMethod.Cash).Sum(e => e.Amount);
        return new CashSummary(invCash, invoices.Sum(i => i.PaidCard), invoices.Sum(i => i.PaidTransfer),
            payments.Sum(p => p.Amount),
            expenses.Sum(e => e.Amount),
            invCash + collCash - expCash);
    }

    /// <summary>
    /// الخزنة وتقفيل اليومية: الداخل والخارج حسب طريقة الدفع.
    /// </summary>
    private static (System.Data.DataTable, List<SummaryItem>) CashClosing(DahabDbContext db, DateTime start, DateTime end)
    {
        var invoices = db.Invoices.Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active).ToList();
        var payments = db.CustomerPayments.Where(p => p.Date >= start && p.Date < end).ToList();
        var expenses = db.Expenses.Where(e => e.Date >= start && e.Date < end).ToList();

        var t = NewTable((L.T("البيان"), typeof(string)), (L.T("نقدي"), typeof(decimal)),
            (L.T("فيزا"), typeof(decimal)), (L.T("تحويل/محفظة"), typeof(decimal)), (L.T("الإجمالي"), typeof(decimal)));
        // Adds one table row with a total across the three methods; values are added as passed.
        void Row(string name, decimal cash, decimal card, decimal transfer)
            => t.Rows.Add(name, cash, card, transfer, cash + card + transfer);
        decimal PayOf(PaymentMethod m) => payments.Where(p => p.Method == m).Sum(p => p.Amount);
        decimal ExpOf(PaymentMethod m) => expenses.Where(e => e.Method == m).Sum(e => e.Amount);

        // الفواتير ذات الصافي الموجب متحصلات، وذات الصافي السالب مدفوعات لشراء ذهب.
        var sales = invoices.Where(i => i.NetTotal >= 0).ToList();
        // An invoice with a net of exactly zero counts as a sale, because the split uses >= 0 on
        // that side.
        var purchases = invoices.Where(i => i.NetTotal < 0).ToList();

        Row(L.T("(+) متحصلات الفواتير"),
            sales.Sum(i => i.PaidCash), sales.Sum(i => i.PaidCard), sales.Sum(i => i.PaidTransfer));
        Row(L.T("(+) تحصيلات آجل العملاء"), PayOf(PaymentMethod.Cash), PayOf(PaymentMethod.Card), PayOf(PaymentMethod.Transfer));
        Row(L.T("(−) مدفوع لشراء ذهب"),
            purchases.Sum(i => i.PaidCash), purchases.Sum(i => i.PaidCard), purchases.Sum(i => i.PaidTransfer));
        Row(L.T("(−) المصروفات"), -ExpOf(PaymentMethod.Cash), -ExpOf(PaymentMethod.Card), -ExpOf(PaymentMethod.Transfer));
        // This reruns the invoice, payment and expense queries through CalculateCash, so the cash
        // net matches what other callers of that method see.
        var s = CalculateCash(db, start, end);
        // Card and transfer nets are built here because CashSummary only carries a net for cash.
        var card = s.Card + PayOf(PaymentMethod.Card) - ExpOf(PaymentMethod.Card);
        var transfer = s.Transfer + PayOf(PaymentMethod.Transfer) - ExpOf(PaymentMethod.Transfer);
        Row(L.T("= الصافي"), s.NetCash, card, transfer);

        return (t, new List<SummaryItem>
        {
            new(L.T("صافي النقدية في الدرج"), M(s.NetCash), true),
            new(L.T("آجل جديد على العملاء"), M(invoices.Sum(i => i.CreditAmount)), false),
            new(L.T("مبيعات تمارا (مستحقة من الشركة)"), M(invoices.Sum(i => i.PaidTamara)), false),
            new(L.T("مبيعات تابي (مستحقة من الشركة)"), M(invoices.Sum(i => i.PaidTabby)), false),
            new(L.T("عدد الفواتير"), invoices.Count.ToString(), false),
        });
    }

    /// <summary>أرصدة العملاء المستحقة.</summary>
    private static (System.Data.DataTable, List<SummaryItem>) CustomerBalances()
    {
        // Customers with a zero balance are dropped, and the largest balances come first. Negative
        // balances stay and sort to the bottom.
        var customers = CustomerService.GetSummaries(null).Where(c => c.Balance != 0).OrderByDescending(c => c.Balance).ToList();
        var t = NewTable((L.T("العميل"), typeof(string)), (L.T("الهاتف"), typeof(string)),
            (L.T("عدد الفواتير"), typeof(int)), (L.T("إجمالي المشتريات"), typeof(decimal)),
            (L.T("الرصيد المستحق"), typeof(decimal)), (L.T("آخر زيارة"), typeof(string)));
        foreach (var c in customers)
            t.Rows.Add(c.Customer.Name, c.Customer.Phone ?? "", c.InvoicesCount, c.TotalPurchases,
                c.Balance, c.LastVisit?.ToString("yyyy/MM/dd") ?? "");
        return (t, new List<SummaryItem>
        {
            new(L.T("إجمالي المستحق"), M(customers.Sum(c => c.Balance)), true),
            new(L.T("عدد العملاء"), customers.Count.ToString(), false),
        });
    }
}
