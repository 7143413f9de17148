/*
 * Tests the double-entry ledger and the shift close on a fresh shop from TestDb. The first test
 * posts one manual opening entry dated yesterday. GenerateAuto then folds today's deposit, pawn
 * and expense into a single entry, and the ledger and trial balance are read back from both
 * entries. The second test counts cash and gold at shift close and checks that the counted figures
 * become the new balances.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class AccountingShiftTests : TestDb
{
    /// <summary>
    /// Turns an account code into its id through the chart rows; Single throws if the code is
    /// missing.
    /// </summary>
    static int Gl(string code) => AccountingService.Chart().Single(r => r.Account.Code == code).Account.Id;

    [Fact]
    public void Chart_Entries_Ledger_Trial_AutoPostings()
    {
        SetUpShop();
        var cashRow = AccountingService.Chart().Single(r => r.Account.Code == AccountingService.Cash);
        Assert.Equal((2, false), (cashRow.Level, cashRow.HasChildren));
        var today = DateTime.Today;
        var cash = Gl(AccountingService.Cash); var capital = Gl(AccountingService.Capital);

        // A 100 debit against a 90 credit is refused because the two sides differ.
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, today, "غلط", [new(cash, 100, 0), new(capital, 0, 90)]));
        // The sides balance here and the entry is still refused, so the refusal comes from account
        // 11 itself.
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, today, "مجموعة", [new(Gl("11"), 100, 0), new(capital, 0, 100)]));
        // Dated yesterday, so it falls outside today's range and becomes the opening balance
        // below.
        AccountingService.SaveEntry(0, today.AddDays(-1), "رأس المال", [new(cash, 1000, 0), new(capital, 0, 1000)]);

        // حركات اليوم: إيداع، رهن اتصرف واتسدد بربح، ومصروف
        AccountService.CashMove(Cash, false, 5000, null);
        var p = PawnService.Create(new Pawn { CustomerName = "حسن", CustomerIdNumber = "1", KaratId = Karat("21").Id, Weight = 2, Description = "سلسلة", Amount = 1000, DueDate = today }, null);
        PawnService.Redeem(p.Id, 1100, null);
        ExpenseService.AddExpense(new Expense { CategoryId = ExpenseService.GetCategories().First().Id, Amount = 200, Date = today });
        // All of today's movements fold into one automatic entry.
        Assert.Equal(1, AccountingService.GenerateAuto(today, today));
        Assert.Equal(1, AccountingService.GenerateAuto(today, today));   // إعادة التوليد بتستبدل قيد اليوم
        Assert.Single(AccountingService.Entries(today, today, null));

        var (opening, rows) = AccountingService.Ledger(cash, today, today);
        // Cash opens at yesterday's 1000, then +5000 deposit −1000 pawn loan +1100 redemption −200
        // expense = 5900.
        Assert.Equal((1000m, 5900m), (opening, rows.Last().Balance));
        var trial = AccountingService.TrialBalance(today, today);
        Assert.Equal(trial.Sum(r => r.ClosingDebit), trial.Sum(r => r.ClosingCredit));
        // The 100 received above the 1000 loan is posted as pawn income.
        Assert.Equal(100, trial.Single(r => r.Code == AccountingService.PawnIncome).ClosingCredit);
        Assert.Equal(5000, trial.Single(r => r.Code == AccountingService.Owner).ClosingCredit);
        Assert.Equal(1000, trial.Single(r => r.Code == AccountingService.Capital).OpeningCredit);
    }

    [Fact]
    public void Shift_Preview_Close_History()
    {
        SetUpShop();
        AccountService.CashMove(Cash, false, 1000, null);
        ExpenseService.AddExpense(new Expense { CategoryId = ExpenseService.GetCategories().First().Id, Amount = 100, Date = DateTime.Today });
        var pre = ShiftService.Preview();
        Assert.Equal(DateTime.Today, pre.From);
        Assert.Equal(900, pre.Accounts.Single(a => a.Id == Cash).Expected);

        var k21 = pre.Karats.Single(k => k.Name == "21");
        // Expected cash of 900 is counted as 850, and karat 21 is counted as 1.5 g.
        var s = ShiftService.Close([pre.Accounts.Single() with { Counted = 850 }], true, [k21 with { Counted = 1.5m }], true, "عد");
        Assert.Equal((1, -50m), (s.Number, s.CashDiff));
        // Closing moves the book balances to the counted figures.
        Assert.Equal((850m, 1.5m), (Bal(Cash), Karat("21").StockWeight));

        // The next preview starts at this shift's close time.
        Assert.Equal(s.ClosedAt, ShiftService.Preview().From);
        Assert.Equal(s.Id, ShiftService.History().Single().Id);
        Assert.Throws<InvalidOperationException>(() => ShiftService.Close([pre.Accounts.Single() with { Counted = -1 }], true, [], false, null));
    }
}
