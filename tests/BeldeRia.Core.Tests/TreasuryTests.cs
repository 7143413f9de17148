/*
 * Covers expenses and money accounts: expense categories, expenses paid from cash, and account
 * deposits, withdrawals and transfers, all checked through account balances. A transfer is stored
 * as two account moves that share one TransferId.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class TreasuryTests : TestDb
{
    [Fact]
    public void Expenses_Category_Record_Period_Delete()
    {
        SetUpShop();
        ExpenseService.SaveCategory(new ExpenseCategory { Name = "إنترنت" });
        // Category names must be unique.
        Assert.Throws<InvalidOperationException>(() => ExpenseService.SaveCategory(new ExpenseCategory { Name = "إنترنت" }));
        var cat = ExpenseService.GetCategories().Single(c => c.Name == "إنترنت");

        ExpenseService.AddExpense(new Expense { CategoryId = cat.Id, Amount = 300, Date = DateTime.Today });
        ExpenseService.AddExpense(new Expense { CategoryId = cat.Id, Amount = 50, Date = DateTime.Today.AddDays(-10) });
        // Both expenses leave the cash account, which may go negative: −300 − 50 = −350.
        Assert.Equal(-350, Bal(Cash));
        Assert.Equal(300, ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, null).Single().Amount);
        Assert.Equal(2, ExpenseService.GetExpenses(DateTime.Today.AddDays(-10), DateTime.Today, cat.Id).Count);

        ExpenseService.DeleteExpense(ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, null).Single().Id);
        // Deleting the 300 expense puts it back, leaving −50.
        Assert.Equal(-50, Bal(Cash));
        Assert.Empty(ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, null));
    }

    [Fact]
    public void Accounts_Deposit_Withdraw_Transfer()
    {
        SetUpShop();
        var bank = AccountService.Save(new Account { Name = "البنك الأهلي", Type = AccountType.Bank, OpeningBalance = 1000 });
        // The first bank account becomes the default for card payments.
        Assert.Equal(bank.Id, AccountService.Default(PaymentMethod.Card));
        // false deposits and true withdraws, so 500 − 200 leaves 300 in cash.
        AccountService.CashMove(Cash, false, 500, null);
        AccountService.CashMove(Cash, true, 200, null);
        Assert.Throws<InvalidOperationException>(() => AccountService.CashMove(Cash, true, 0, null));

        Assert.Throws<InvalidOperationException>(() => AccountService.Transfer(Cash, bank.Id, 301, null));   // الرصيد 300 بس
        Assert.Throws<InvalidOperationException>(() => AccountService.Transfer(Cash, Cash, 10, null));
        AccountService.Transfer(bank.Id, Cash, 700, "توريد");
        // Bank 1000 − 700 = 300, and cash 300 + 700 = 1000.
        Assert.Equal((1000m, 300m), (Bal(Cash), Bal(bank.Id)));

        using var db = Db.Create();
        var legs = db.AccountMoves.Where(m => m.TransferId != null).ToList();
        Assert.Equal(new[] { -700m, 700m }, legs.OrderBy(m => m.Amount).Select(m => m.Amount));
        Assert.Single(legs.Select(m => m.TransferId).Distinct());
    }
}
