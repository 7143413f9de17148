/*
 * Covers suppliers, their gold and money ledger, and karat prices. Pieces carry a free-text
 * supplier name, and saving a supplier links the pieces whose name matches after trimming. Pieces
 * added under a registered name are linked, and when posted they are booked in the ledger. Ledger
 * balances are kept as karat-21-equivalent gold and as money, and deleting a move reverses its
 * stock or cash effect. Pieces are added through StockTests.Piece via the static import.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Services;
using Xunit;
using static BeldeRia.Core.Tests.StockTests;

namespace BeldeRia.Core.Tests;

public class SupplierTests : TestDb
{
    [Fact]
    public void Supplier_Links_FreeText_Pieces_Posts_Piece_Delete()
    {
        SetUpShop();
        var old = Piece("سوار", "21", 3, supplier: "ورشة النور ");
        Piece("حلق", "21", 1, supplier: "ورشة الأمل");
        Assert.Null(old.SupplierId);
        // Neither piece is linked yet, so both names are listed as unregistered.
        Assert.Equal(2, SupplierService.UnregisteredNames().Count);

        var (s, linked) = SupplierService.Save(new Supplier { Name = " ورشة النور", Phone = " " });
        // The name is trimmed, a blank phone becomes null, and the one existing piece with that
        // name is linked.
        Assert.Equal((1, "ورشة النور", (string?)null), (linked, s.Name, s.Phone));
        Assert.Equal(old.Id, Assert.Single(SupplierService.GetPieces(s.Id)).Id);
        Assert.Equal("ورشة الأمل", Assert.Single(SupplierService.UnregisteredNames()).Name);
        // Duplicate names are compared after trimming.
        Assert.Throws<InvalidOperationException>(() => SupplierService.Save(new Supplier { Name = "ورشة النور  " }));
        Assert.False(SupplierLedgerService.IsPiecePosted(old.Id));   // الربط مش بيقيّد في الدفتر

        // A new piece typed with the registered name is linked, and posted when asked.
        var posted = Piece("كوليه", "18", 7, supplier: "ورشة النور", making: 350);
        Piece("دبلة", "21", 2, supplier: "ورشة النور", making: 99, post: false);
        Assert.Equal(s.Id, posted.SupplierId);
        // A posted piece owes the supplier its gold as a karat-21 equivalent plus its making of
        // 350, while the unposted piece adds nothing.
        Assert.Equal(new SupplierBalance(PricingEngine.Equivalent21(7, 750), 350), SupplierLedgerService.Balance(s.Id));
        var sum = Assert.Single(SupplierService.GetSummaries("النور"));
        // The summary counts all three linked pieces (3 + 7 + 2 = 12 g) but takes gold and money
        // only from the posted one: 7 × 750 / 875 = 6.
        Assert.Equal((3, 12m, 6m, 350m), (sum.Pieces, sum.Weight, sum.Gold21, sum.Money));

        SupplierService.Save(new Supplier { Id = s.Id, Name = "النور للذهب", IsActive = true });
        // Renaming the supplier rewrites the free-text name on its linked pieces.
        Assert.All(SupplierService.GetPieces(s.Id), i => Assert.Equal("النور للذهب", i.Supplier));
        Assert.Throws<InvalidOperationException>(() => SupplierService.Delete(s.Id));
        var move = SupplierLedgerService.Statement(s.Id).Single().Move;
        // A move posted from a piece cannot be deleted on its own.
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.Delete(move.Id));
        var empty = SupplierService.Save(new Supplier { Name = "مورد فاضي" }).Supplier;
        SupplierService.Delete(empty.Id);
        Assert.DoesNotContain(SupplierService.GetSummaries(null), x => x.Supplier.Id == empty.Id);
    }

    [Fact]
    public void Ledger_Gold_Money_Settle_Opening_Statement_Delete()
    {
        SetUpShop();
        var s = SupplierService.Save(new Supplier { Name = "ورشة" }).Supplier.Id;
        var k18 = Karat("18").Id;
        SupplierLedgerService.ReceiveGold(s, k18, 10, 500, 2400, "سبيكة");
        // 10 g at 2400 a gram gives a stock cost of 24000.
        Assert.Equal((10m, 24000m), (Karat("18").StockWeight, Karat("18").StockCost));
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.DeliverGold(s, Karat("21").Id, 1, null));
        SupplierLedgerService.DeliverGold(s, k18, 3, null);
        Assert.Equal(7m, Karat("18").StockWeight);

        // Cash is still 0, so a 300 payment is refused; an unknown kind throws ArgumentException
        // instead.
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.MoneyMove(s, "payment", 300, Cash, PaymentMethod.Cash, null));
        Assert.Throws<ArgumentException>(() => SupplierLedgerService.MoneyMove(s, "gift", 300, Cash, PaymentMethod.Cash, null));
        AccountService.CashMove(Cash, false, 1000, null);
        SupplierLedgerService.MoneyMove(s, "payment", 300, null, PaymentMethod.Cash, "دفعة");
        SupplierLedgerService.MoneyMove(s, "charge", 100, Cash, PaymentMethod.Cash, null);
        SupplierLedgerService.MoneyMove(s, "receipt", 50, Cash, PaymentMethod.Cash, null);
        // 1000 is deposited, 300 is paid out (a null account uses cash) and 50 is received, while
        // the charge changes only the ledger: 1000 − 300 + 50 = 750.
        Assert.Equal(750, Bal(Cash));

        // The gold balance is 6, so settling 6.01 is refused.
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.Settle(s, 6.01m, 3000, null));
        SupplierLedgerService.Settle(s, 2, 3000, null);
        SupplierLedgerService.Opening(s, -1, 0, "دفتر قديم");
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.Opening(s, 0, 0, null));

        var st = SupplierLedgerService.Statement(s);
        Assert.Equal(new[] { "gold_in", "gold_out", "payment", "charge", "receipt", "settle", "opening" }, st.Select(r => r.Move.Kind));
        // Receiving gold gives 10 × 750 / 875 = 8.571. Delivering 3 g of karat 18 takes 2.571 off,
        // leaving 6. Settling 2 leaves 4, and the −1 opening leaves 3.
        Assert.Equal(new[] { 8.571m, 6m, 6m, 6m, 6m, 4m, 3m }, st.Select(r => r.Gold21Balance));
        // Money starts at the 500 making, then −300 payment, +100 charge and +50 receipt. Settling
        // 2 g at 3000 then adds 6000.
        Assert.Equal(new[] { 500m, 500m, 200m, 300m, 350m, 6350m, 6350m }, st.Select(r => r.MoneyBalance));
        Assert.Equal(new SupplierBalance(3, 6350), SupplierLedgerService.Balance(s));

        SupplierLedgerService.Delete(st[2].Move.Id);   // الدفعة بترجع للخزنة
        SupplierLedgerService.Delete(st[1].Move.Id);   // الذهب المسلّم بيرجع المخزن
        Assert.Equal((1050m, 10m), (Bal(Cash), Karat("18").StockWeight));
        // Undoing the payment adds 300 back to money owed (6650), and undoing the delivery adds
        // 2.571 back to gold (5.571).
        Assert.Equal(new SupplierBalance(5.571m, 6650), SupplierLedgerService.Balance(s));
        InventoryService.RemoveStock(k18, 5, MovementReason.MeltOut, null);
        Assert.Throws<InvalidOperationException>(() => SupplierLedgerService.Delete(st[0].Move.Id));   // الوارد اتصرف منه
    }

    [Fact]
    public void Prices_Update_History_Derive_By_Purity()
    {
        SetUpShop();
        var karats = PriceService.GetKarats();
        // Each karat's prices are derived from 3500 sell and 3400 buy at purity 875.
        var updates = karats.Select(k => new PriceUpdate(k.Id, PricingEngine.DerivePrice(3500, 875, k.Purity), PricingEngine.DerivePrice(3400, 875, k.Purity))).ToList();

        Assert.Equal(5, PriceService.UpdatePrices(updates));
        Assert.Equal((3500m, 3400m), (Karat("21").SellPrice, Karat("21").BuyPrice));
        // 3500 × 999 / 875 = 3996, and 3400 × 750 / 875 = 2914.2857, rounded to 2914.29.
        Assert.Equal((3996m, 2914.29m), (Karat("24").SellPrice, Karat("18").BuyPrice));
        var h = PriceService.GetHistory();
        Assert.Equal(5, h.Count);
        Assert.All(h, r => Assert.Equal("المدير", r.UserName));

        // Unchanged prices count as no update and add no history.
        Assert.Equal(0, PriceService.UpdatePrices(updates));
        Assert.Equal(1, PriceService.UpdatePrices(new[] { updates[0] with { SellPrice = 4100 } }, "التحديث التلقائي"));
        // The whole batch is refused when it holds an invalid row.
        Assert.Throws<InvalidOperationException>(() => PriceService.UpdatePrices(new[] { updates[2] with { SellPrice = 1 }, updates[3] with { BuyPrice = -1 } }));
        Assert.Equal(3500m, Karat("21").SellPrice);
        // History lists the newest entry first and records the name passed as the user.
        Assert.Equal(("التحديث التلقائي", 4100m), (PriceService.GetHistory(1)[0].UserName, PriceService.GetHistory(1)[0].SellPrice));
    }
}
