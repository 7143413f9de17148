/*
 * Exercises the sales service end to end against the test database, through the shared test base.
 * Each test calls SetUpShop and creates stock, pieces and accounts through the services. It then
 * builds InvoiceRequest objects and checks totals, numbering, stock weight and account balances.
 * Sell and buy invoices both go through CreateInvoice but are numbered in separate S- and P-
 * series, and purchase money is stored negative. Refused requests throw InvalidOperationException
 * and leave nothing behind, not even a used number. Voiding undoes stock, piece status and account
 * moves, and with e-invoicing on it adds a credit note.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class SalesTests : TestDb
{
    /// <summary>
    /// Invoice numbers embed the current four-digit year, so the expected numbers are built from it
    /// rather than written out.
    /// </summary>
    static string Year => DateTime.Today.ToString("yyyy");

    /// <summary>A weighed line of karat 21 at 3000 a gram, making per gram.</summary>
    static InvoiceLineRequest Gold(decimal grams, decimal making = 0, LineDirection dir = LineDirection.Sell) =>
        new() { KaratId = Karat("21").Id, Input = new() { Direction = dir, GrossWeight = grams, PricePerGram = 3000, MakingType = MakingType.PerGram, MakingValue = making } };

    /// <summary>
    /// Net weight is 10 − 0.5 stones = 9.5 g; adding the piece raises karat 21 stock by that 9.5 g,
    /// which the first test's stock figure relies on.
    /// </summary>
    static Item Piece() => InventoryService.AddPiece(new Item { Name = "خاتم", CategoryId = InventoryService.GetCategories().First().Id,
        KaratId = Karat("21").Id, GrossWeight = 10, StonesWeight = 0.5m, CostPerGram = 2800, CostMaking = 60 });

    /// <summary>
    /// Reads the piece back with its own context, so the assertions see the status stored by the
    /// service calls.
    /// </summary>
    static Item ItemOf(int id) { using var db = Db.Create(); return db.Items.Single(i => i.Id == id); }

    [Fact]
    public void Sell_PieceAndWeighedLine_TaxOnMaking_SplitPayment()
    {
        SetUpShop();   // مصر: 14% على المصنعية بس
        var k21 = Karat("21").Id;
        // 20 g of loose karat 21 gold, so the 5 g weighed line can be taken from stock.
        InventoryService.AddStock(k21, 20, 2800, MovementReason.Supply, null);
        var piece = Piece();
        var bank = AccountService.Save(new Account { Name = "البنك", Type = AccountType.Bank });

        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines =
            {
                // the piece is priced on its own 9.5 g net, not the weight typed on the line
                new() { ItemId = piece.Id, KaratId = k21, Input = new() { GrossWeight = 1, PricePerGram = 3000, MakingType = MakingType.PerGram, MakingValue = 100 } },
                new() { KaratId = k21, Input = new() { GrossWeight = 5, PricePerGram = 3000, MakingType = MakingType.Fixed, MakingValue = 200, Discount = 50 } },
            },
            PaidCash = 30000, PaidCard = 14754, AccountCard = bank.Id,
        });
        // 28500 + 950 + 14% × 950, and 15000 + (200 − 50) + 14% × 150
        Assert.Equal((InvoiceType.Sale, $"S-{Year}-000001"), (inv.Type, inv.Number));
        // Making total keeps the 200 from before the discount (950 + 200 = 1150), and the 50
        // discount comes off only the net: 43500 + 1150 − 50 + 154 = 44754. That equals the 30000
        // cash plus 14754 card, so no credit remains.
        Assert.Equal((43500m, 1150m, 154m, 44754m, 0m), (inv.GoldTotal, inv.MakingTotal, inv.TaxTotal, inv.NetTotal, inv.CreditAmount));
        // The tax base of each line is its making after discount, never the gold value.
        Assert.Equal(new[] { 950m, 150m }, inv.Lines.Select(l => l.TaxBase));
        Assert.Equal((ItemStatus.Sold, inv.Id), (ItemOf(piece.Id).Status, ItemOf(piece.Id).SoldInvoiceId));
        Assert.Equal(15, Karat("21").StockWeight);                        // 20 + 9.5 − 14.5
        // Each payment part lands in its own account: cash in the shop's cash account, and the
        // card part in the account given as AccountCard.
        Assert.Equal((30000m, 14754m), (Bal(Cash), Bal(bank.Id)));
    }

    [Fact]
    public void Sell_Refusals_Credit_And_Rollback()
    {
        SetUpShop();
        var piece = Piece();
        // The line has no weight and no making, so the piece's 9.5 g net at 3000 gives exactly the
        // 28500 paid.
        var line = new InvoiceLineRequest { ItemId = piece.Id, KaratId = piece.KaratId, Input = new() { PricePerGram = 3000 } };
        SalesService.CreateInvoice(new InvoiceRequest { Lines = { line }, PaidCash = 28500 });
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { line } }));   // اتباعت
        // Paying 3001 for a 3000 line is refused, because overpayment is not accepted.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 3001 }));
        // A sell line and a buy line on one invoice are refused even when an ID number is
        // supplied.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1), Gold(1, 0, LineDirection.Buy) }, CustomerNationalId = "1" }));
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { new() { KaratId = Karat("21").Id, Input = new() { GrossWeight = 1 } } } }));   // من غير سعر

        // A remainder needs credit sales on; the new customer saved on the way is rolled back.
        var onCredit = new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 1000, CustomerName = "سارة", CustomerPhone = "0100" };
        // Paying 1000 of 3000 leaves 2000 owed, and that is refused while AllowCreditSales is off.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(onCredit));
        Assert.Null(CustomerService.FindByPhone("0100"));
        AppSettings.AllowCreditSales = true;
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 1000 }));   // آجل من غير عميل
        var inv = SalesService.CreateInvoice(onCredit);
        Assert.Equal(2000, inv.CreditAmount);
        Assert.Equal(2000, CustomerService.GetBalance(CustomerService.FindByPhone("0100")!.Id));
        // Number 000002 shows that none of the refused attempts used up a sale number.
        Assert.Equal($"S-{Year}-000002", inv.Number);
    }

    [Fact]
    public void Buy_FromCustomer_OwnNumbering_IdRule_NoInstallments()
    {
        SetUpShop();
        var wallet = AccountService.Save(new Account { Name = "محفظة", Type = AccountType.Wallet });
        // 10 g at 2900 less a 100 deduction owes the customer 29000 − 100 = 28900.
        var buy = new InvoiceLineRequest { KaratId = Karat("21").Id, Input = new() { Direction = LineDirection.Buy, GrossWeight = 10, PricePerGram = 2900, Deduction = 100 } };
        Assert.True(AppSettings.RequireIdForBuy);
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { buy }, CustomerName = "حسن", CustomerPhone = "0122" }));
        // An installment payment is refused on a purchase.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { buy }, CustomerNationalId = "285", PaidTamara = 100 }));
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest { Lines = { buy }, CustomerNationalId = "285", PaidCash = 100 }));   // لازم يساوي المستحق

        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines = { buy }, CustomerName = "حسن", CustomerPhone = "0122", CustomerNationalId = "285",
            PaidCash = 20000, PaidTransfer = 8900, AccountTransfer = wallet.Id,
        });
        Assert.Equal((InvoiceType.Purchase, $"P-{Year}-000001"), (inv.Type, inv.Number));
        // Purchase money carries the sign of money going out: the net and each paid part are
        // negative, while PurchaseTotal stays positive.
        Assert.Equal((28900m, -28900m, -20000m, -8900m), (inv.PurchaseTotal, inv.NetTotal, inv.PaidCash, inv.PaidTransfer));
        // The ID number given on the invoice is saved onto the customer created from the name and
        // phone.
        Assert.Equal("285", CustomerService.FindByPhone("0122")!.NationalId);
        // Bought gold enters karat 21 stock at its gross 10 g.
        Assert.Equal(10, Karat("21").StockWeight);
        Assert.Equal((-20000m, -8900m), (Bal(Cash), Bal(wallet.Id)));

        // With the rule off no ID is asked; an empty split pays the whole amount out in cash.
        AppSettings.RequireIdForBuy = false;
        var second = SalesService.CreateInvoice(new InvoiceRequest { Lines = { buy } });
        Assert.Equal(($"P-{Year}-000002", -28900m), (second.Number, second.PaidCash));
        // Both purchases were paid from cash, −20000 − 28900 = −48900, and the cash balance is
        // allowed to go below zero.
        Assert.Equal(-48900, Bal(Cash));
    }

    [Fact]
    public void Archive_PeriodAndSearch_MovesOfInvoice()
    {
        SetUpShop();
        var bank = AccountService.Save(new Account { Name = "البنك", Type = AccountType.Bank });
        var old = SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 3000, CustomerName = "منى" });
        var inv = SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 1000, PaidCard = 2000, AccountCard = bank.Id });
        // Backdates the first invoice to noon ten days ago, so the period queries below can tell
        // the two invoices apart.
        using (var db = Db.Create()) { db.Invoices.Single(i => i.Id == old.Id).CreatedAt = DateTime.Today.AddDays(-10).AddHours(12); db.SaveChanges(); }

        var today = DateTime.Today;
        Assert.Equal(inv.Id, Assert.Single(SalesService.GetInvoices(today, today, null, false)).Id);
        // The search text is padded with spaces and still matches the customer name on the older
        // invoice.
        Assert.Equal(old.Id, Assert.Single(SalesService.GetInvoices(today.AddDays(-30), today, " منى ", false)).Id);
        // The range from nine days ago to yesterday leaves out both invoices, because the old one
        // sits on the tenth day back.
        Assert.Empty(SalesService.GetInvoices(today.AddDays(-9), today.AddDays(-1), null, false));

        // AccountMovesFor yields (account name, amount) pairs for one invoice. Here the 3000 was
        // split into 2000 on the bank account and 1000 on the cash account, sorted largest first.
        Assert.Equal(new[] { ("البنك", 2000m), ("الخزنة", 1000m) }, SalesService.AccountMovesFor(inv.Id).OrderBy(m => m.Amount).Reverse());
    }

    [Fact]
    public void Void_Sale_StockAndMoneyBack_CreditNote()
    {
        SetUpShop();
        // الفاتورة الإلكترونية لمصر، والسيرفر على بورت مقفول في الجهاز ده
        var dead = EInvoiceTests.DeadUrl();
        // Settings for the e-invoice link, with both service URLs pointing at the unreachable
        // address so no request can get through.
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["EInvCountry"] = "EG", ["EtaClientId"] = "demo", ["EtaClientSecret"] = "demo", ["EtaPosSerial"] = "POS-1", ["EtaRin"] = "123456789",
            ["EtaGovernate"] = "القاهرة", ["EtaCity"] = "مدينة نصر", ["EtaStreet"] = "عباس العقاد", ["EtaBuilding"] = "10",
            ["EtaGoldCode"] = "EG-123456789-G", ["EtaMakingCode"] = "EG-123456789-M", ["EtaIdUrl"] = dead, ["EtaApiUrl"] = dead,
        }) AppSettings.Set(key, value);
        EInvoiceService.Enabled = true;
        EInvoiceService.Mode = "selected";
        Assert.Equal("", EInvoiceService.Ready());

        var piece = Piece();
        // Records stock weight and cost before the sale, to check that voiding restores them
        // exactly.
        var stock = (Karat("21").StockWeight, Karat("21").StockCost);
        // 9.5 g × 3000 = 28500, plus 500 fixed making, plus 14% of 500 = 70, gives the 29070 paid.
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines = { new() { ItemId = piece.Id, KaratId = piece.KaratId, Input = new() { PricePerGram = 3000, MakingType = MakingType.Fixed, MakingValue = 500 } } },
            PaidCash = 29070, SendTax = true,
        });
        // SendTax was set, so exactly one e-invoice document exists for the sale.
        var taxInvoice = Assert.Single(EInvoiceService.DocsFor(inv.Id));
        Assert.Equal((taxInvoice.Number, "invoice"), (inv.Number, taxInvoice.Kind));
        // البيع بيبعت في الخلفية: نستنى المحاولة تخلص، ونقفل الربط عشان إرسال الإشعار الدائن ما يشتغلش
        // ورا الاختبار (ولا يمسك الإرسال أو يكتب في قاعدة الاختبار اللي بعده)
        for (int i = 0; i < 100 && EInvoiceService.DocsFor(inv.Id).Single().Attempts == 0; i++) Thread.Sleep(100);
        EInvoiceService.Enabled = false;

        // A blank reason is refused; the reason passed next is stored trimmed, as checked below.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, " ", "المدير"));
        SalesService.VoidInvoice(inv.Id, " مرتجع ", "المدير");
        // A second void of the same invoice is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, "تاني", "المدير"));

        var v = SalesService.GetInvoice(inv.Id);
        Assert.Equal((InvoiceStatus.Voided, "المدير", "مرتجع"), (v.Status, v.VoidedBy, v.VoidReason));
        Assert.Equal(stock, (Karat("21").StockWeight, Karat("21").StockCost));
        Assert.Equal((ItemStatus.InStock, (int?)null), (ItemOf(piece.Id).Status, ItemOf(piece.Id).SoldInvoiceId));
        // The cash taken in by the sale is reversed, leaving 0, and the invoice keeps no account
        // moves.
        Assert.Equal(0, Bal(Cash));
        Assert.Empty(SalesService.AccountMovesFor(inv.Id));
        // With false as the last argument, the voided sale drops out of today's list.
        Assert.Empty(SalesService.GetInvoices(DateTime.Today, DateTime.Today, null, false));
        var credit = Assert.Single(EInvoiceService.DocsFor(inv.Id), d => d.Kind == "credit");
        // The credit note refers to the original tax invoice and is left Queued; the link was
        // switched off before the void.
        Assert.Equal((taxInvoice.Id, EInvoiceService.Queued), (credit.RefDocId, credit.Status));
    }

    [Fact]
    public void Void_Purchase_And_CollectedCredit()
    {
        SetUpShop();
        // Gold(10) bought at 3000 a gram pays 30000 out of cash, since no split was given.
        var buy = SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(10, 0, LineDirection.Buy) }, CustomerNationalId = "285" });
        SalesService.VoidInvoice(buy.Id, "غلط", "المدير");
        // Voiding the purchase takes the 10 g back out of stock and returns the cash, so both end
        // at zero.
        Assert.Equal((0m, 0m), (Karat("21").StockWeight, Bal(Cash)));

        // A credit sale whose credit was partly collected is refused.
        AppSettings.AllowCreditSales = true;
        var sale = SalesService.CreateInvoice(new InvoiceRequest { Lines = { Gold(1) }, PaidCash = 1000, CustomerName = "سارة", CustomerPhone = "0100" });
        // Collecting 500 of the 2000 credit is what blocks the void below.
        CustomerService.AddPayment(sale.CustomerId!.Value, 500, PaymentMethod.Cash, null);
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(sale.Id, "مرتجع", "المدير"));
        // The refused void leaves the invoice Active.
        Assert.Equal(InvoiceStatus.Active, SalesService.GetInvoice(sale.Id).Status);
    }
}
