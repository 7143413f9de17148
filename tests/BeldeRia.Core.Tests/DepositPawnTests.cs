/*
 * Tests how the shop holds customer gold as deposits and pawns. A deposit moves through receive,
 * ready and return, and only the return touches cash, by the fee paid. A pawn pays its loan out of
 * cash, so creating one needs enough cash in the till. Redeeming brings back the loan plus profit,
 * forfeiting turns the gold into stock at the loan amount, and cancelling refunds the loan.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class DepositPawnTests : TestDb
{
    static CustomerDeposit Dep(DateTime due) => DepositService.Receive(new CustomerDeposit
    { CustomerName = "منى", CustomerPhone = "0111", KaratId = Karat("21").Id, Weight = 4.5m, Description = "خاتم", Fee = 150, DueDate = due });

    [Fact]
    public void Deposit_Receive_Ready_ReturnWithFee_Overdue()
    {
        SetUpShop();
        var late = Dep(DateTime.Today.AddDays(-1));
        Dep(DateTime.Today.AddDays(3));
        // Only the deposit due yesterday counts as overdue.
        Assert.Equal(1, DepositService.OverdueCount());
        // Both deposits are karat 21, so one balance row sums 4.5 + 4.5 g.
        Assert.Equal((9m, 2), (DepositService.Balances().Single().Weight, DepositService.Balances().Single().Count));

        DepositService.MarkReady(late.Id);
        // A deposit that is already ready cannot be marked again.
        Assert.Throws<InvalidOperationException>(() => DepositService.MarkReady(late.Id));
        DepositService.Return(late.Id, "", 150, PaymentMethod.Cash, null);

        Assert.Equal(150, Bal(Cash));
        Assert.Equal(0, DepositService.OverdueCount());
        Assert.Equal(DepositStatus.Returned, DepositService.List(null, "A-", false).First(d => d.Id == late.Id).Status);
        // A returned deposit can be neither returned again nor deleted.
        Assert.Throws<InvalidOperationException>(() => DepositService.Return(late.Id, "", 0, PaymentMethod.Cash, null));
        Assert.Throws<InvalidOperationException>(() => DepositService.Delete(late.Id));
    }

    static Pawn NewPawn(decimal amount, DateTime due) => PawnService.Create(new Pawn
    { CustomerName = "حسن", CustomerIdNumber = "285", KaratId = Karat("21").Id, Weight = 2, Description = "غويشة", Amount = amount, DueDate = due }, null);

    [Fact]
    public void Pawn_Create_Redeem_Forfeit_Cancel()
    {
        SetUpShop();
        Assert.Throws<InvalidOperationException>(() => NewPawn(5000, DateTime.Today));   // الخزنة فاضية
        // The refused pawn leaves no record behind.
        Assert.Empty(PawnService.List(null, null));
        AccountService.CashMove(Cash, false, 10000, null);

        var p = NewPawn(5000, DateTime.Today);
        Assert.Equal(5000, Bal(Cash));
        PawnService.Redeem(p.Id, 5300, null);
        // Cash is 5000 + 5300 = 10300, and the profit is 5300 − 5000.
        Assert.Equal((10300m, 300m), (Bal(Cash), PawnService.Get(p.Id)!.Profit));
        Assert.Throws<InvalidOperationException>(() => PawnService.Redeem(p.Id, 5300, null));

        var f = NewPawn(2000, DateTime.Today);
        PawnService.Forfeit(f.Id, null);
        // The forfeited gold enters stock as 2 g costed at the 2000 loan.
        Assert.Equal((2m, 2000m), (Karat("21").StockWeight, Karat("21").StockCost));
        Assert.Equal(PawnStatus.Forfeited, PawnService.Get(f.Id)!.Status);

        var c = NewPawn(1000, DateTime.Today.AddDays(7));
        Assert.Throws<InvalidOperationException>(() => PawnService.Forfeit(c.Id, null));   // قبل الميعاد
        // 10300 − 2000 − 1000 = 7300 after the two later loans.
        Assert.Equal(7300, Bal(Cash));
        PawnService.Cancel(c.Id, "غلط");
        Assert.Equal(8300, Bal(Cash));
        Assert.Equal(PawnStatus.Cancelled, PawnService.Get(c.Id)!.Status);
        // No pawn stays open after the redeem, the forfeit and the cancel.
        Assert.Equal(0, PawnService.Summary().Count);
    }
}
