/*
 * Checks every report, the dashboard and the demo data against one known day. Day sets up stock, a
 * credit sale, a gold purchase and an expense, so each figure can be traced by hand. The sale is
 * 31140 with 30000 paid, the purchase is 5 g × 2900 = 14500, and 10 of the 100 g costed at 2800
 * are sold. The same day feeds ReportService and DashboardService, and voiding the sale shows it
 * dropping out of the totals.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class ReportTests : TestDb
{
    /// <summary>Today: 100 g of 21 in at 2800, a sale of 10 g (1140 left on credit), a purchase of 5 g, an expense of 500.</summary>
    void Day()
    {
        SetUpShop();
        AppSettings.AllowCreditSales = true;
        var k21 = Karat("21").Id;
        InventoryService.AddStock(k21, 100, 2800, MovementReason.Supply, null);
        // 10 g × 3000 + making 1000 + 14% of the making = 31140
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines = { new() { KaratId = k21, Input = new() { GrossWeight = 10, PricePerGram = 3000, MakingType = MakingType.PerGram, MakingValue = 100 } } },
            PaidCash = 30000, CustomerName = "سارة", CustomerPhone = "0100",
        });
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines = { new() { KaratId = k21, Input = new() { Direction = LineDirection.Buy, GrossWeight = 5, PricePerGram = 2900 } } },
            CustomerNationalId = "285",
        });
        ExpenseService.AddExpense(new Expense { CategoryId = ExpenseService.GetCategories().First().Id, Amount = 500, Date = DateTime.Today });
    }

    [Fact]
    public void EveryReport_OverPeriodWithSalesPurchasesExpenses()
    {
        Day();
        // Runs every ReportKind over the last seven days, today included.
        var r = Enum.GetValues<ReportKind>().ToDictionary(k => k, k => ReportService.Run(k, DateTime.Today.AddDays(-6), DateTime.Today));
        Assert.All(r.Values, x => Assert.NotEmpty(x.Summary));
        // Reads one cell of a report table by column name, from the first row by default.
        object Cell(ReportKind k, string column, int row = 0) => r[k].Table.Rows[row][column];

        Assert.Equal((31140m, 14500m), ((decimal)Cell(ReportKind.DailySales, "إجمالي المبيعات"), (decimal)Cell(ReportKind.DailySales, "قيمة المشتريات")));
        Assert.Equal(2, r[ReportKind.InvoicesDetail].Table.Rows.Count);
        // Net weight is bought minus sold: 5 − 10 = −5.
        Assert.Equal((10m, 5m, -5m), ((decimal)Cell(ReportKind.SalesByKarat, "الوزن المباع (جم)"), (decimal)Cell(ReportKind.SalesByKarat, "الوزن المشترى (جم)"), (decimal)Cell(ReportKind.SalesByKarat, "صافي الوزن (جم)")));
        // The line has no product, so it falls under the fallback category row.
        Assert.Equal(("بدون صنف", 31140m), ((string)Cell(ReportKind.SalesByCategory, "الصنف"), (decimal)Cell(ReportKind.SalesByCategory, "الإجمالي")));
        Assert.Equal(2, Cell(ReportKind.SalesBySeller, "عدد الفواتير"));
        Assert.Equal(("285", 14500m), ((string)Cell(ReportKind.GoldPurchases, "رقم الهوية"), (decimal)Cell(ReportKind.GoldPurchases, "المبلغ")));
        Assert.Equal(500m, Cell(ReportKind.ExpensesByCategory, "الإجمالي"));
        Assert.Equal(500m, Cell(ReportKind.ExpensesDetail, "المبلغ"));
        // ربح الذهب 30000 − 28000 + المصنعية 1000 − المصروف 500
        var pl = ReportService.CalculateProfitAndLoss(DateTime.Today, DateTime.Today);
        // Gold profit uses the 2800 cost, 10 × 3000 − 10 × 2800, and the 140 of tax stays out of
        // profit.
        Assert.Equal((2000m, 2500m, 140m, 14500m), (pl.GoldProfit, pl.NetProfit, pl.TaxCollected, pl.PurchasesPaid));
        var gold = r[ReportKind.GoldBalance].Table.Select("العيار = 'عيار 21'").Single();
        // 100 supplied + 5 bought − 10 sold = 95.
        Assert.Equal((0m, 100m, 5m, -10m, 95m), ((decimal)gold["رصيد أول المدة"], (decimal)gold["توريد وافتتاحي"], (decimal)gold["مشتريات من العملاء"], (decimal)gold["مبيعات"], (decimal)gold["رصيد آخر المدة"]));
        Assert.Contains(r[ReportKind.InventoryValuation].Table.Rows.Cast<System.Data.DataRow>(), row => (decimal)row["الوزن (جم)"] == 95);

        // الخزنة: كل عمود من صف الصافي = مجموع الصفوف اللي قبله
        var cash = r[ReportKind.CashClosing].Table.Rows.Cast<System.Data.DataRow>().Select(x => (decimal)x["نقدي"]).ToList();
        // The 30000 received, a zero row, 14500 paid for gold and 500 of expense net to 15000.
        Assert.Equal(new[] { 30000m, 0m, -14500m, -500m, 15000m }, cash);
        // The customer owes the unpaid 1140 of the sale.
        Assert.Equal(("سارة", 1140m), ((string)Cell(ReportKind.CustomerBalances, "العميل"), (decimal)Cell(ReportKind.CustomerBalances, "الرصيد المستحق")));

        // A voided invoice drops out of the totals; a period before the day has nothing.
        SalesService.VoidInvoice(SalesService.GetInvoices(DateTime.Today, DateTime.Today, "سارة", false).Single().Id, "مرتجع", "المدير");
        // After voiding, no row of the report shows sales above zero.
        Assert.Empty(ReportService.Run(ReportKind.DailySales, DateTime.Today, DateTime.Today).Table.Select("[إجمالي المبيعات] > 0"));
        Assert.Empty(ReportService.Run(ReportKind.InvoicesDetail, DateTime.Today.AddDays(-6), DateTime.Today.AddDays(-1)).Table.Rows);
    }

    [Fact]
    public void Dashboard_ShowsTheDay()
    {
        Day();
        var d = DashboardService.Get();
        // The purchase counts among the day's two invoices.
        Assert.Equal((2, 31140m, 10m, 1000m), (d.TodayInvoices, d.TodaySales, d.TodaySoldWeight, d.TodayMaking));
        // Net cash is 30000 − 14500 − 500.
        Assert.Equal((5m, 14500m, 500m, 15000m), (d.TodayBoughtWeight, d.TodayPurchases, d.TodayExpenses, d.TodayNetCash));
        Assert.Equal((31140m, 2500m), (d.MonthSales, d.MonthNetProfit));
        // The last of the fourteen days is today, holding the sale total.
        Assert.Equal(new DayValue(DateTime.Today, 31140), d.Last14Days[^1]);
        Assert.Equal(2, d.RecentInvoices.Count);
        Assert.Equal(95, d.Balances.Single(b => b.Karat.Name == "21").TotalWeight);
        // A fresh shop raises an alert about backups.
        Assert.Contains(d.Alerts, a => a.Contains("نسخة احتياطية"));
    }

    [Fact]
    public void DemoData_OnNewShop()
    {
        SetUpShop();
        DemoDataService.Seed();
        var invoices = SalesService.GetInvoices(DateTime.Today, DateTime.Today, null, false);
        // Seed adds six sales and one purchase for today, all fully paid.
        Assert.Equal((6, 1), (invoices.Count(i => i.Type == InvoiceType.Sale), invoices.Count(i => i.Type == InvoiceType.Purchase)));
        Assert.All(invoices, i => Assert.Equal(0, i.CreditAmount));
        using var db = Db.Create();
        Assert.Equal((16, 6), (db.Items.Count(), db.Items.Count(i => i.Status == ItemStatus.Sold)));
        Assert.Equal(3, db.Customers.Count());
        var d = DashboardService.Get();
        Assert.Equal((7, 41200m), (d.TodayInvoices, d.TodayExpenses));
        // Cash equals the summed PaidCash of the invoices less the 41200 of expenses.
        Assert.Equal(invoices.Sum(i => i.PaidCash) - 41200, Bal(Cash));
        // 18: opening 1000 + its pieces − those sold + 14.2 g bought
        var k18 = Karat("18");
        var sold18 = invoices.SelectMany(i => i.Lines).Where(l => l.KaratId == k18.Id && l.Direction == LineDirection.Sell).Sum(l => l.NetWeight);
        // Item weights are loaded with ToList and summed in memory.
        Assert.Equal(1000 + db.Items.Where(i => i.KaratId == k18.Id).ToList().Sum(i => i.NetWeight) - sold18 + 14.2m, k18.StockWeight);
    }
}
