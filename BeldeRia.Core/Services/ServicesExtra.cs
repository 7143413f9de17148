/*
 * Builds the figures, trend and alerts for a jewellery shop's dashboard, and seeds demo data for
 * trying the program. DashboardService.Get opens one database context, loads active invoices from
 * a single start date, and computes today's, the last fourteen days' and the month's figures from
 * that in-memory list. It then adds stock balances, cash and profit figures from other services,
 * plus warning lines. DemoDataService.Seed works only through the public services: opening stock,
 * then pieces, then sales of those pieces, a scrap purchase and expenses, in that order, since
 * each step needs what the earlier one created.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>لوحة المعلومات: أرقام اليوم + الشهر + الأرصدة.</summary>
public static class DashboardService
{
    /// <summary>
    /// مصائب/تنبيهات تحتاج قراءة الصاحب في الصباح:
    /// • أسعار العيارات مش متحدثة النهارده
    /// • عيار ليس له سعر بيع (0)
    /// • رصيد مخزون سالب
    /// • لم يتم عمل نسخة احتياطية منذ يومين (أو إطلاقاً)
    /// </summary>
    public static DashboardSnapshot Get()
    {
        using var db = Db.Create();
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var from14 = today.AddDays(-13);
        // Invoices load from whichever start is earlier, so both the fourteen-day chart and the
        // month total are covered. Example: on the 5th, from14 falls thirteen days back in the
        // previous month, so loading starts there; on the 20th, from14 is the 7th, so loading
        // starts at monthStart.
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // الفواتير غير النشطة لا تُحسب في أي ملخّص.
        var invoices = db.Invoices.Include(i => i.Lines).AsSplitQuery()
            .Where(i => i.CreatedAt >= (from14 < monthStart ? from14 : monthStart) && i.Status == InvoiceStatus.Active)
            .ToList();
        // Today's invoices are always inside the loaded set, because today is never earlier than
        // either start date.
        var todayInvoices = invoices.Where(i => i.CreatedAt >= today).ToList();
        // البيع اليوم: سطور البيع والشراء منفصلة (فاتورة خليطة)
        var todaySellLines = todayInvoices.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Sell).ToList();
        // A mixed invoice can hold both sell and buy lines, so today's figures split lines by
        // direction rather than by invoice.
        var todayBuyLines = todayInvoices.SelectMany(i => i.Lines).Where(l => l.Direction == LineDirection.Buy).ToList();
        // Uses the half-open range from today up to but not including tomorrow, so time-stamped
        // expenses later in the day still count. With no expenses the sum is zero.
        var todayExpenses = db.Expenses
            .Where(e => e.Date >= today && e.Date < tomorrow)
            .Select(e => e.Amount).ToList()
            .Sum();
        var cash = ReportService.CalculateCash(db, today, tomorrow);   // صندوق اليوم

        // Yields exactly fourteen days, from13 days ago through today. Each day sums SaleTotal of
        // invoices whose date matches, and a day with no invoices gets zero, so the chart has no
        // gaps.
        var last14 = Enumerable.Range(0, 14)
            .Select(i => from14.AddDays(i))
            .Select(d => new DayValue(d, invoices.Where(inv => inv.CreatedAt.Date == d).Sum(inv => inv.SaleTotal)))
            .ToList();

        var balances = InventoryService.GetBalances(false);

        var alerts = new List<string>();
        // عيار مش له سعر بيع
        var noSell = balances.Where(b => b.Karat.SellPrice <= 0).Select(b => b.Karat.Name).ToList();
        // Any karat with a sell price of zero or less is listed by name in a single alert.
        if (noSell.Count > 0)
            alerts.Add(L.F("لم يتم إدخال سعر البيع لعيار: {0}", string.Join("، ", noSell)));
        // أسعار متحدثتش النهارده (أول تشغيل بأسعار افتراضية → ما يفضلش تحذير دايم)
        var stale = balances.Count(b => b.Karat.PriceUpdatedAt != null && b.Karat.PriceUpdatedAt.Value.Date < today);
        if (stale > 0) alerts.Add(L.T("أسعار الذهب لم تُحدَّث اليوم — راجع الأسعار قبل البيع"));
        // مخزون سالب
        var negative = balances.Where(b => b.TotalWeight < 0).Select(b => b.Karat.Name).ToList();
        // The backup alert that follows fires when no backup has ever been recorded or the last
        // one is more than two days old.
        if (negative.Count > 0)
            alerts.Add(L.F("رصيد سالب في عيار: {0} — راجع الجرد", string.Join("، ", negative)));
        // نسخة احتياطية
        if (AppSettings.LastBackupAt is null || AppSettings.LastBackupAt.Value < DateTime.Now.AddDays(-2))
            alerts.Add(L.T("لم يتم عمل نسخة احتياطية منذ أكثر من يومين"));
        // Stock alert lines come last, after the built-in checks.
        alerts.AddRange(StockAlertService.DashboardLines());

        // Month profit runs from the first of the month to today, as computed by ReportService.
        var pl = ReportService.CalculateProfitAndLoss(monthStart, today);
        return new DashboardSnapshot
        {
            Balances = balances,
            TodayInvoices = todayInvoices.Count,
            TodaySales = todaySellLines.Sum(l => l.LineTotal),
            TodaySoldWeight = todaySellLines.Sum(l => l.NetWeight),
            TodayMaking = todaySellLines.Sum(l => l.MakingAmount - l.Discount),
            TodayBoughtWeight = todayBuyLines.Sum(l => l.NetWeight),
            TodayPurchases = todayBuyLines.Sum(l => l.LineTotal),
            TodayExpenses = todayExpenses,
            TodayNetCash = cash.NetCash,
            MonthSales = invoices.Where(i => i.CreatedAt >= monthStart).Sum(i => i.SaleTotal),
            MonthNetProfit = pl.NetProfit,
            Last14Days = last14,
            RecentInvoices = db.Invoices.Include(i => i.Lines).AsSplitQuery()
                .OrderByDescending(i => i.Id).Take(8).ToList(),
            Alerts = alerts,
        };
    }
}

/// <summary>بيانات تجريبية لتجربة البرنامج شكلاً ووظيفة.</summary>
public static class DemoDataService
{
    public static void Seed()
    {
        // The lookups by name assume karats named 18, 21 and 24 exist; First throws if one is
        // missing.
        var karats = PriceService.GetKarats(true);
        Karat KaratByName(string n) => karats.First(k => k.Name == n);
        // رصيد افتتاحي بيعتمد على أسعار الشراء الحالية
        InventoryService.AddStock(KaratByName("18").Id, 1000m, KaratByName("18").BuyPrice, MovementReason.OpeningBalance, L.T("رصيد افتتاحي"));
        InventoryService.AddStock(KaratByName("21").Id, 500m, KaratByName("21").BuyPrice, MovementReason.OpeningBalance, L.T("رصيد افتتاحي"));
        InventoryService.AddStock(KaratByName("24").Id, 120m, KaratByName("24").BuyPrice, MovementReason.OpeningBalance, L.T("سبائك"));

        var cats = InventoryService.GetCategories(true);
        // A fixed seed makes the random demo weights repeat on every run.
        var rnd = new Random(7);
        var names = new[] { L.T("خاتم سوليتير"), L.T("دبلة جوازة"), L.T("غويشة مخرطة"), L.T("سلسلة كارتير"), L.T("حلق دائري"), L.T("طقم فرح"), L.T("أسورة فيونكة"), L.T("كوليه قلب") };
        var demoItems = new List<Item>();
        // Sixteen pieces are added. Indexes divisible by three (0, 3, 6, 9, 12, 15) get karat 18
        // and the other ten get karat 21. Gross weight falls between 3 and just under 25 grams.
        // Pieces 0, 5, 10 and 15 carry 0.35 g of stones, and making cost cycles through 120, 150,
        // 180 and 210 per gram.
        for (int i = 0; i < 16; i++)
        {
            // The category index needs at least one category, otherwise the modulo divides by
            // zero.
            var k = i % 3 == 0 ? karats.First(x => x.Name == "18") : karats.First(x => x.Name == "21");
            var it = new Item
            {
                Name = names[i % names.Length],
                CategoryId = cats[i % Math.Min(8, cats.Count)].Id,
                KaratId = k.Id,
                GrossWeight = Math.Round(3 + (decimal)rnd.NextDouble() * 22, 2),
                StonesWeight = i % 5 == 0 ? 0.35m : 0,
                MakingType = MakingType.PerGram,
                MakingValue = 120 + (i % 4) * 30,
                CostPerGram = k.BuyPrice,
                CostMaking = 60,
                Location = L.F("فاترينة {0}", i % 3 + 1),
            };
            demoItems.Add(InventoryService.AddPiece(it, MovementReason.Supply, false, true));
        }

        var tax = AppSettings.Tax;
        // Sells the first six pieces just added, alternating between two customers, with a
        // discount of 50 on the third sale only.
        for (int i = 0; i < 6; i++)
        {
            var it = demoItems[i];
            var k = karats.First(x => x.Id == it.KaratId);
            var req = new InvoiceRequest
            {
                CustomerName = i % 2 == 0 ? L.T("أحمد محمود") : L.T("منى علي"),
                CustomerPhone = i % 2 == 0 ? "01001234567" : "01119876543",
            };
            var line = new InvoiceLineRequest
            {
                ItemId = it.Id,
                KaratId = it.KaratId,
                Input = new LineInput
                {
                    PricePerGram = k.SellPrice, MakingType = it.MakingType, MakingValue = it.MakingValue,
                    Discount = i == 2 ? 50 : 0,
                },
            };
            // The line total is computed here with the current tax so the payment can equal it
            // exactly.
            var calc = PricingEngine.Calculate(line.Input with { GrossWeight = it.GrossWeight, StonesWeight = it.StonesWeight }, tax);
            req.Lines.Add(line);
            // The request is rebuilt with the same Lines list, adding PaidCash set to the computed
            // total, so each demo sale is fully paid.
            req = new InvoiceRequest { CustomerName = req.CustomerName, CustomerPhone = req.CustomerPhone, Lines = req.Lines, PaidCash = calc.LineTotal };   // دفعة كاملة
            SalesService.CreateInvoice(req);
        }
        // فاتورة شراء كسر مستقلة
        SalesService.CreateInvoice(new InvoiceRequest
        {
            CustomerName = L.T("حسن إبراهيم"), CustomerPhone = "01225554433", CustomerNationalId = "28501011234567",
            Lines =
            {
                new InvoiceLineRequest
                {
                    // A standalone buy line for 14.2 g of karat 18 scrap at the current buy price,
                    // less a deduction of 100.
                    KaratId = KaratByName("18").Id, Description = L.T("كسر عيار 18"),
                    Input = new LineInput
                    {
                        Direction = LineDirection.Buy, GrossWeight = 14.2m,
                        PricePerGram = KaratByName("18").BuyPrice, Deduction = 100m,
                    },
                },
            },
        });

        // Expense categories are matched by their localized names, so those categories must exist
        // under the same translated text.
        var expCats = ExpenseService.GetCategories(false);
        ExpenseCategory CategoryByName(string n) => expCats.First(x => x.Name == n);
        // All four expenses are dated today and total 41,200, so they appear in the dashboard's
        // TodayExpenses figure.
        ExpenseService.AddExpense(new Expense { CategoryId = CategoryByName(L.T("إيجار")).Id, Amount = 15000, Date = DateTime.Today, Description = L.T("إيجار الشهر") });
        ExpenseService.AddExpense(new Expense { CategoryId = CategoryByName(L.T("مرتبات")).Id, Amount = 24000, Date = DateTime.Today, Description = L.T("مرتبات البائعين") });
        ExpenseService.AddExpense(new Expense { CategoryId = CategoryByName(L.T("كهرباء ومياه")).Id, Amount = 1850, Date = DateTime.Today, Description = L.T("فاتورة الكهرباء") });
        ExpenseService.AddExpense(new Expense { CategoryId = CategoryByName(L.T("ضيافة")).Id, Amount = 350, Date = DateTime.Today, Description = L.T("ضيافة العملاء") });
    }
}

/// <summary>رصيد عربون عميل في عيار معيّن: الوزن وعدد القطع والعدد.</summary>
public sealed record DepositBalance(string CustomerName, string CustomerPhone, string KaratName, decimal Weight, int Pieces, int Count);
