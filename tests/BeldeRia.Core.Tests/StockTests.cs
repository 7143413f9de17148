/*
 * Covers the inventory side: loose gold kept by weight and average cost per karat, pieces tracked
 * one by one with barcode and RFID, movements, stock counts, low-stock and slow-item alerts, and
 * RFID shelf counts. Piece is shared with SupplierTests. It adds a piece at a cost of 2000 a gram
 * through AddPiece, so every piece raises its karat's stock weight and cost. Karat stock is loose
 * gold plus in-stock pieces, and only the loose part can be removed or turned into a piece.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class StockTests : TestDb
{
    /// <summary>
    /// Gets a category id by its position in the list GetCategories returns, so the tests depend on
    /// that order.
    /// </summary>
    static int Cat(int n) => InventoryService.GetCategories()[n].Id;

    /// <summary>
    /// An empty barcode is passed when none is given; later tests read the piece's Barcode back
    /// after AddPiece.
    /// </summary>
    internal static Item Piece(string name, string karat, decimal gross, int cat = 0, string? supplier = null,
        string? barcode = null, string? rfid = null, string? brand = null, decimal making = 0, bool post = true)
        => InventoryService.AddPiece(new Item
        {
            Name = name, KaratId = Karat(karat).Id, CategoryId = InventoryService.GetCategories()[cat].Id, GrossWeight = gross,
            CostPerGram = 2000, CostMaking = making, Supplier = supplier, Barcode = barcode ?? "", Rfid = rfid, Brand = brand
        }, postToSupplier: post);

    [Fact]
    public void Balances_And_Journal_After_Stock_Comes_In()
    {
        SetUpShop();
        InventoryService.AddStock(Karat("21").Id, 10, 2000, MovementReason.Supply, "وارد");
        Piece("خاتم", "21", 5.5m);
        InventoryService.AddStock(Karat("18").Id, 2, 0, MovementReason.OpeningBalance, null);   // من غير تكلفة: سعر الشراء

        var b21 = InventoryService.GetBalances().Single(b => b.Karat.Name == "21");
        // 10 g loose plus the 5.5 g piece = 15.5 g, all at 2000 a gram, which gives a cost of
        // 31000.
        Assert.Equal((15.5m, 1, 5.5m, 10m, 31000m), (b21.TotalWeight, b21.PiecesCount, b21.PiecesWeight, b21.LooseWeight, b21.CostValue));
        Assert.Equal(2 * Karat("18").BuyPrice, Karat("18").StockCost);

        Assert.Equal(3, InventoryService.GetMovements(DateTime.Today, DateTime.Today, null).Count);
        // Movements come newest first, so the piece's 5.5 g is listed before the 10 g supply.
        Assert.Equal(new[] { 5.5m, 10m }, InventoryService.GetMovements(DateTime.Today, DateTime.Today, Karat("21").Id).Select(m => m.Weight));
        Assert.Empty(InventoryService.GetMovements(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-1), null));
    }

    [Fact]
    public void Pieces_Filtered_By_Karat_Category_Status_Text()
    {
        SetUpShop();
        var ring = Piece("خاتم فص", "21", 3, 0, brand: "لازوردي");
        Piece("سلسلة", "18", 4, 4, rfid: "e2-00-11-22-33-44");
        var gone = Piece("غويشة", "21", 10, 2);
        InventoryService.RemovePiece(gone.Id, "كسر");

        string[] Names(PieceFilter f) => InventoryService.GetPieces(f).Select(i => i.Name).ToArray();
        // The default filter shows in-stock pieces only, newest first, so the removed piece is
        // left out.
        Assert.Equal(new[] { "سلسلة", "خاتم فص" }, Names(new PieceFilter()));
        Assert.Equal(new[] { "خاتم فص" }, Names(new PieceFilter { KaratId = Karat("21").Id }));
        Assert.Equal(new[] { "سلسلة" }, Names(new PieceFilter { CategoryId = Cat(4) }));
        Assert.Equal(new[] { "غويشة" }, Names(new PieceFilter { Status = ItemStatus.Removed }));
        // Search matches part of the brand.
        Assert.Equal(new[] { "خاتم فص" }, Names(new PieceFilter { Search = "لازورد" }));
        // RFID search ignores case and the dashes stored in the tag.
        Assert.Equal(new[] { "سلسلة" }, Names(new PieceFilter { Search = "E20011223344" }));
        Assert.Equal(new[] { "خاتم فص" }, Names(new PieceFilter { Search = RfidService.EpcFromBarcode(ring.Barcode) }));
        // A null status widens the list to include removed pieces.
        Assert.Equal(3, Names(new PieceFilter { Status = null, Search = "" }).Length);
    }

    [Fact]
    public void Piece_Add_Edit_Remove()
    {
        SetUpShop();
        var p = Piece("كوليه", "21", 8, barcode: "X1", rfid: "AABBCCDD11");
        // 8 g at 2000 a gram gives a stock cost of 16000.
        Assert.Equal((8m, 16000m), (Karat("21").StockWeight, Karat("21").StockCost));
        Assert.Throws<InvalidOperationException>(() => Piece("تاني", "21", 1, barcode: "X1"));
        // The RFID uniqueness check ignores case.
        Assert.Throws<InvalidOperationException>(() => Piece("تاني", "21", 1, rfid: "aabbccdd11"));
        Assert.Throws<InvalidOperationException>(() => Piece("تاني", "21", 0));
        // From loose gold: only what is not already in pieces.
        InventoryService.AddStock(Karat("21").Id, 2, 2000, MovementReason.Supply, null);
        // Only 2 g is loose, so a 2.5 g piece cannot be made from it. The 2 g piece below uses all
        // of it, leaving stock weight at 10 and loose weight at 0.
        Assert.Throws<InvalidOperationException>(() => InventoryService.AddPiece(new Item
        { Name = "دبلة", KaratId = Karat("21").Id, CategoryId = Cat(1), GrossWeight = 2.5m }, fromLoose: true));
        InventoryService.AddPiece(new Item { Name = "دبلة", KaratId = Karat("21").Id, CategoryId = Cat(1), GrossWeight = 2 }, fromLoose: true);
        Assert.Equal((10m, 0m), (Karat("21").StockWeight, InventoryService.LooseWeight(Karat("21").Id)));

        p.GrossWeight = 9; p.StonesWeight = 0.5m; p.Name = "كوليه فصوص";
        InventoryService.UpdatePiece(p);
        // Net weight goes from 8 to 9 − 0.5 = 8.5, so 0.5 g is added and recorded as an Adjustment
        // movement, which is the newest one.
        Assert.Equal(10.5m, Karat("21").StockWeight);
        var adj = InventoryService.GetMovements(DateTime.Today, DateTime.Today, null).First();
        Assert.Equal((MovementReason.Adjustment, 0.5m), (adj.Reason, adj.Weight));
        p.KaratId = Karat("18").Id;
        // A piece's karat cannot be changed.
        Assert.Throws<InvalidOperationException>(() => InventoryService.UpdatePiece(p));

        InventoryService.RemovePiece(p.Id, "مفقود");
        // Removing the 8.5 g piece leaves only the 2 g piece.
        Assert.Equal(2m, Karat("21").StockWeight);
        // A removed piece is still found by its barcode, with status Removed.
        Assert.Equal(ItemStatus.Removed, InventoryService.FindByBarcode("X1")!.Status);
        Assert.Throws<InvalidOperationException>(() => InventoryService.RemovePiece(p.Id, "تاني"));
        Assert.Throws<InvalidOperationException>(() => InventoryService.UpdatePiece(p));
    }

    [Fact]
    public void LooseGold_Add_Remove_Count()
    {
        SetUpShop();
        var k = Karat("24").Id;
        InventoryService.AddStock(k, 10, 3000, MovementReason.Supply, null);
        InventoryService.AddStock(k, 5, 3600, MovementReason.Supply, null);
        Assert.Throws<InvalidOperationException>(() => InventoryService.RemoveStock(k, 15.001m, MovementReason.MeltOut, null));
        InventoryService.RemoveStock(k, 3, MovementReason.MeltOut, "عينة");
        // 48000 in total over 15 g; taking out 3 g at the average cost removes 9600.
        Assert.Equal((12m, 38400m), (Karat("24").StockWeight, Karat("24").StockCost));   // بمتوسط التكلفة 3200

        // StockCount returns the counted weight minus the recorded weight: 11.25 − 12 = −0.75,
        // booked as one StockCount movement. A second count at the same weight returns 0 and adds
        // no movement.
        Assert.Equal(-0.75m, InventoryService.StockCount(k, 11.25m, "جرد"));
        Assert.Equal(0, InventoryService.StockCount(k, 11.25m, null));
        var count = InventoryService.GetMovements(DateTime.Today, DateTime.Today, k).Where(m => m.Reason == MovementReason.StockCount);
        Assert.Equal(-0.75m, Assert.Single(count).Weight);
        // Cost follows the average cost: 11.25 × 3200 = 36000.
        Assert.Equal((11.25m, 36000m), (Karat("24").StockWeight, Karat("24").StockCost));
        InventoryService.StockCount(k, 0, null);
        Assert.Equal((0m, 0m), (Karat("24").StockWeight, Karat("24").StockCost));
        Piece("سبيكة", "24", 2);
        // After counting down to zero, the new 2 g piece raises stock, but loose weight is still
        // 0, so not even 1 g can be taken out.
        Assert.Throws<InvalidOperationException>(() => InventoryService.RemoveStock(k, 1, MovementReason.MeltOut, null));
    }

    [Fact]
    public void Alerts_LowCategory_LowKarat_SlowPiece_Limits()
    {
        SetUpShop();
        var old = Piece("حلق قديم", "18", 2, 6);
        Piece("حلق", "18", 2, 6);
        using (var db = Db.Create()) { db.Items.First(i => i.Id == old.Id).CreatedAt = DateTime.Today.AddDays(-40); db.SaveChanges(); }

        // Limits: category 6 needs 3, category 0 needs 1, and category 1 gets −2. Karat 18 needs
        // 4.5 g and karat 21 gets 0. Pieces older than 30 days count as slow.
        StockAlertService.SaveLimits(new[] { (Cat(6), 3), (Cat(0), 1), (Cat(1), -2) }, new[] { (Karat("18").Id, 4.5m), (Karat("21").Id, 0m) }, 30);
        var low = Assert.Single(StockAlertService.LowCategories(), c => c.Category.Id == Cat(6));
        // The two pieces in category 6 fall below its minimum of 3.
        Assert.Equal((2, 3), (low.InStock, low.Min));
        Assert.Equal(2, StockAlertService.LowCategories().Count);   // الخواتم (0 من 1)، والمحابس بحد 0 = مقفول
        var lk = Assert.Single(StockAlertService.LowKarats());
        // Karat 18 holds 2 + 2 = 4 g, which is under 4.5; karat 21, with a limit of 0, raises no
        // alert.
        Assert.Equal(("18", 4m), (lk.Karat.Name, lk.Weight));
        var slow = Assert.Single(StockAlertService.SlowItems());
        // Only the backdated piece passes the 30-day limit, and Days is its age, 40.
        Assert.Equal((old.Id, 40), (slow.Item.Id, slow.Days));
        Assert.Equal(3, StockAlertService.DashboardLines().Count);
    }

    [Fact]
    public void RfidCount_Found_Missing_NotInStock_Unknown()
    {
        SetUpShop();
        var a = Piece("خاتم", "21", 3, rfid: "E200 0000 0000 0000 0000 0001");
        var b = Piece("سلسلة", "21", 5);
        var c = Piece("غويشة", "18", 9);
        var sold = Piece("حلق", "21", 1);
        InventoryService.RemovePiece(sold.Id, "كسر");

        // The reads are two spellings of a's tag, an EPC built from c's barcode, a removed piece's
        // barcode, an unknown tag and a blank entry.
        var reads = new[] { "e2000000000000000000 0001", "E20000000000000000000001", RfidService.EpcFromBarcode(c.Barcode), sold.Barcode, "DEADBEEF00", " " };
        var r = RfidService.Count(reads);
        // The blank entry is not counted, but both spellings of a's tag are, which gives 5.
        Assert.Equal(5, r.Reads);
        // Found holds each piece once, even though a was read twice.
        Assert.Equal(new[] { a.Id, c.Id }, r.Found.Select(i => i.Id).Order());
        Assert.Equal(b.Id, Assert.Single(r.Missing).Id);
        Assert.Equal(sold.Id, Assert.Single(r.NotInStock).Id);
        Assert.Equal(new[] { "DEADBEEF00" }, r.Unknown);
        // Found weight is 3 + 9 = 12, and missing weight is b's 5 g.
        Assert.Equal((12m, 5m), (r.FoundWeight, r.MissingWeight));

        var only21 = RfidService.Count(reads, karatId: Karat("21").Id);
        // Filtering to karat 21 drops c, leaving a found and b missing.
        Assert.Equal((1, 1), (only21.Found.Count, only21.Missing.Count));
    }

    [Fact]
    public void Lookup_By_Barcode_Rfid_And_Epc()
    {
        SetUpShop();
        var p = Piece("دبلة", "21", 4, barcode: "B-77");
        // The tag is stored without the 0x prefix and the spaces, so the plain form below collides
        // with it.
        RfidService.Assign(p.Id, "0x3000 ABCD 1234");
        Assert.Throws<InvalidOperationException>(() => RfidService.Assign(Piece("خاتم", "21", 1).Id, "3000abcd1234"));
        Assert.Throws<InvalidOperationException>(() => RfidService.Assign(p.Id, "ABC"));

        Assert.Equal(p.Id, InventoryService.FindByBarcode(" B-77 ")!.Id);
        // FindByBarcode also matches an assigned tag and an EPC built from a barcode.
        Assert.Equal(p.Id, InventoryService.FindByBarcode("3000abcd1234")!.Id);
        Assert.Equal(p.Id, InventoryService.FindByBarcode(RfidService.EpcFromBarcode("B-77"))!.Id);
        Assert.Null(InventoryService.FindByBarcode("B-78"));
        // An arbitrary EPC gives no barcode.
        Assert.Null(RfidService.BarcodeFromEpc("E20000000000000000000001"));
        // A 17-digit barcode is refused when building an EPC.
        Assert.Throws<InvalidOperationException>(() => RfidService.EpcFromBarcode(new string('9', 17)));
    }
}
