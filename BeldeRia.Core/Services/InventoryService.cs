/*
 * Keeps each karat's gold balance (weight and cost) in step with a log of stock movements, and
 * manages the individual pieces counted inside that balance. AddMovement is the shared internal
 * step that changes a karat's StockWeight and StockCost and queues a matching StockMovement. The
 * public write methods each open their own context and transaction, validate, call AddMovement
 * where weight changes, add an audit entry, save and commit. Loose gold is derived rather than
 * stored: a karat's stock weight minus the net weights of its in-stock or reserved pieces. The
 * read methods open a short-lived context and return materialised lists.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BeldeRia.Core.Services;

/// <summary>المخزن: أرصدة العيارات (ذهب سائب) وقطع الشغل، وتسوية الحركة المالية.</summary>
public static class InventoryService
{
    // ---------------- العيارات والحركات ----------------

    /// <summary>أضف/اخصم حركة من رصيد عيار. لازم يكون رصيد المخزون ومجموع الحركات متوافقين دائماً.</summary>
    /// <param name="weight">موجب = وارد، سالب = صادر.</param>
    /// <param name="costPerGram">تكلفة الجرام (للوارد) — لو مش موجودة بنستخدم متوسط التكلفة الحالي.</param>
    internal static decimal AddMovement(DahabDbContext db, Karat karat, decimal weight, MovementReason reason,
        decimal? costPerGram = null, int? itemId = null, string? refType = null, int? refId = null,
        string? notes = null, List<StockMovement>? collect = null)
    {
        // Weight is rounded first, so the zero check and all later arithmetic use the rounded
        // value. A weight that rounds to zero records nothing and returns a cost of 0.
        weight = PricingEngine.Weight(weight);
        if (weight == 0) return 0;
        decimal cost;
        if (weight > 0)
        {
            // For incoming weight, the cost is weight × costPerGram, or the karat's AverageCost
            // when no cost is passed. Example: 10 g at 2,500 gives a cost of 25,000, which is
            // added to StockCost.
            var cg = costPerGram ?? karat.AverageCost;
            cost = PricingEngine.Money(weight * cg);
            karat.StockWeight += weight;
            karat.StockCost += cost;
        }
        else
        {
            var absW = -weight;
            // Outgoing weight is costed at the current weighted average. Example: 20 g in stock
            // costing 50,000, removing 4 g → average 2,500 → cost 10,000. When stock weight is
            // zero or less, the average is 0, so the removal carries no cost.
            var avg = karat.StockWeight > 0 ? karat.StockCost / karat.StockWeight : 0m;
            // When the removal reaches or exceeds the whole stock weight, all of StockCost is
            // taken, so no rounding remainder stays behind on an empty karat.
            cost = karat.StockWeight > 0 && absW >= karat.StockWeight
                ? karat.StockCost                                  // تفريغ كامل
                : PricingEngine.Money(absW * avg);
            karat.StockWeight += weight;
            karat.StockCost -= cost;
            // Weight may go negative here, but cost is clamped to zero whenever weight drops to
            // zero or below, or whenever cost would turn negative.
            if (karat.StockWeight <= 0 || karat.StockCost < 0) karat.StockCost = 0;
        }

        // Weight and CostValue are stored signed, negative for outgoing, so summing movements
        // reproduces the karat balance. CreatedAt uses local time.
        var mv = new StockMovement
        {
            CreatedAt = DateTime.Now,
            KaratId = karat.Id,
            ItemId = itemId,
            Weight = weight,
            CostValue = weight > 0 ? cost : -cost,
            Reason = reason,
            RefType = refType,
            RefId = refId,
            Notes = notes,
            UserName = Session.UserName
        };
        // The movement is only added to the context; the caller must call SaveChanges. The collect
        // list lets a caller gather the movements it created.
        db.StockMovements.Add(mv);
        collect?.Add(mv);
        // The returned cost is always positive, whichever direction the movement goes.
        return cost;
    }

    public static List<KaratBalance> GetBalances(bool includeInactive = false)
    {
        using var db = Db.Create();
        // Karats come ordered by SortOrder, then by Id. In-stock pieces are loaded once and
        // grouped per karat in memory. Reserved pieces are not counted here, unlike LooseWeight.
        var karats = db.Karats.OrderBy(k => k.SortOrder).ThenBy(k => k.Id).ToList();
        // الوزن السائب الفعلي = رصيد العيار ناقص أوزان القطع المودعة به
        var pieces = db.Items.Where(i => i.Status == ItemStatus.InStock)
                             .Select(i => new { i.KaratId, i.NetWeight }).ToList();
        // An inactive karat is still listed while its stock weight is nonzero.
        return karats.Where(k => includeInactive || k.IsActive || k.StockWeight != 0).Select(k =>
        {
            var kp = pieces.Where(p => p.KaratId == k.Id).ToList();
            // TotalWeight is the raw karat balance, which already includes the piece weight. Loose
            // weight is therefore TotalWeight minus PiecesWeight.
            return new KaratBalance
            {
                Karat = k,
                TotalWeight = k.StockWeight,
                PiecesCount = kp.Count,
                PiecesWeight = kp.Sum(p => p.NetWeight)
            };
        }).ToList();
    }

    /// <summary>الماركات اللي اتكتبت قبل كده (تكسي للتنبيه والفلترة).</summary>
    public static List<string> GetBrands()
    {
        using var db = Db.Create();
        // Blank brands are excluded. The distinct and sort steps run as part of the database
        // query.
        return db.Items.Where(i => i.Brand != null && i.Brand != "")
                 .Select(i => i.Brand!).Distinct().OrderBy(b => b).ToList();
    }

    public static List<ProductCategory> GetCategories(bool activeOnly = true)
    {
        using var db = Db.Create();
        var q = db.ProductCategories.AsQueryable();
        // With activeOnly false, inactive categories are returned too, in the same order.
        if (activeOnly) q = q.Where(c => c.IsActive);
        return q.OrderBy(c => c.SortOrder).ThenBy(c => c.Id).ToList();
    }

    public static void SaveCategories(IEnumerable<ProductCategory> categories)
    {
        using var db = Db.Create();
        foreach (var input in categories)
        {
            // A blank name skips the row, so this method never deletes a category.
            if (string.IsNullOrWhiteSpace(input.Name)) continue;
            // Id 0 means a new category. Any other Id must exist, or First throws and nothing is
            // saved.
            var cat = input.Id == 0 ? new ProductCategory() : db.ProductCategories.First(x => x.Id == input.Id);
            if (input.Id == 0) db.ProductCategories.Add(cat);
            cat.Name = input.Name.Trim();
            cat.DefaultMakingType = input.DefaultMakingType;
            cat.DefaultMakingValue = input.DefaultMakingValue;
            cat.IsActive = input.IsActive;
            cat.SortOrder = input.SortOrder;
        }
        // A single audit entry covers the whole batch and is saved in the same SaveChanges as the
        // edits.
        AuditService.Add(db, L.T("تعديل أصناف المشغولات"), null, null);
        db.SaveChanges();
    }

    public static List<Item> GetPieces(PieceFilter f)
    {
        using var db = Db.Create();
        var q = db.Items.Include(i => i.Karat).Include(i => i.Category).AsQueryable();
        // Every filter that is set is combined with AND.
        if (f.KaratId.HasValue) q = q.Where(i => i.KaratId == f.KaratId);
        if (f.CategoryId.HasValue) q = q.Where(i => i.CategoryId == f.CategoryId);
        if (f.Status.HasValue) q = q.Where(i => i.Status == f.Status);
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var s = f.Search.Trim();
            // The search text is also tried as an RFID code. A normalised length of 24 or 32 is
            // treated as an EPC and converted to a barcode. An exact Rfid match is tried only when
            // the normalised code has at least 8 characters.
            var epc = RfidService.Normalize(s);
            var fromEpc = epc.Length is 24 or 32 ? RfidService.BarcodeFromEpc(epc) : null;
            q = q.Where(i => i.Barcode.Contains(s) || i.Name.Contains(s)
                             || (i.Notes != null && i.Notes.Contains(s))
                             || (i.Brand != null && i.Brand.Contains(s))
                             || (epc.Length >= 8 && i.Rfid == epc)
                             || (fromEpc != null && i.Barcode == fromEpc));
        }
        // Results are newest first by Id and capped at 5000 rows.
        return q.OrderByDescending(i => i.Id).Take(5000).ToList();
    }

    /// <summary>كود الشريحة بنخزنه موحد وبنمنع تكرار نفس الشريحة لقطعتين.</summary>
    private static string? RfidCode(DahabDbContext db, string? raw, int itemId)
    {
        // A blank input clears the piece's chip and returns null. itemId excludes the piece itself
        // from the duplicate check; new pieces pass 0.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var code = RfidService.Normalize(raw);
        if (code.Length < 8) throw new InvalidOperationException(L.T("كود الشريحة غير صحيح"));
        if (db.Items.Any(i => i.Id != itemId && i.Rfid == code))
            throw new InvalidOperationException(L.T("كود الشريحة مسجل لقطعة تانية"));
        return code;
    }

    public static Item? FindByBarcode(string barcode) => RfidService.Find(barcode);

    /// <summary>كود جديد فريد للقطع الجديدة.</summary>
    public static string GenerateBarcode()
    {
        using var db = Db.Create();
        // نبدأ بعد أكبر رقم قطعة ونتخطى أي كود مستخدم
        var next = db.Items.Max(i => (int?)i.Id) ?? 0;
        string code;
        // The code is "20" plus the next number padded to 8 digits. Example: highest Id 41 gives
        // "2000000042"; if that is taken, 43 is tried, and so on. The code is checked against the
        // database but not reserved.
        do { code = "20" + (next + 1).ToString("D8"); next++; }
        while (db.Items.Any(i => i.Barcode == code));
        return code;
    }

    /// <summary>رصيد الذهب السايب لعيار = رصيد المخزون ناقص أوزان القطع الموجودة أو المحجوزة.</summary>
    public static decimal LooseWeight(int karatId)
    {
        using var db = Db.Create();
        // This overload opens its own context. First throws if the karat does not exist.
        return LooseWeight(db, db.Karats.First(k => k.Id == karatId));
    }

    internal static decimal LooseWeight(DahabDbContext db, Karat karat)
    {
        var pieces = (from i in db.Items
                      where i.KaratId == karat.Id && (i.Status == ItemStatus.InStock || i.Status == ItemStatus.Reserved)
                      select i.NetWeight).ToList();
        // Reserved pieces count as still held. Example: a 100 g balance with pieces of 30 g and 25
        // g leaves 45 g loose. The result is clamped at 0.
        return Math.Max(0, karat.StockWeight - pieces.Sum());
    }

    public static Item AddPiece(Item input, MovementReason reason = MovementReason.Supply, bool fromLoose = false, bool postToSupplier = true)
    {
        // Validation runs before any database work, so invalid input never opens a transaction.
        ValidatePiece(input);
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();

        if (fromLoose)
        {
            // الذهب السايب لازم يكفي وزن القطعة
            var karat = db.Karats.First(x => x.Id == input.KaratId);
            var needed = PricingEngine.Weight(input.GrossWeight - input.StonesWeight);
            var loose = LooseWeight(db, karat);
            // A tolerance of 0.0005 g absorbs rounding at three decimals. After the check, a piece
            // without its own cost inherits the karat's average cost, rounded to 2 decimals, by
            // writing it into input.
            if (needed > loose + 0.0005m)
                throw new InvalidOperationException(
                    L.F("الوزن السائب لعيار {0} هو {1:N3} جم بس — وزن القطعة الصافي {2:N3} جم. لو القطعة ذهب جديد شيل علامة «من الوزن السائب».", karat.Name, loose, needed));
            // القطعة من الذهب السايب — بنورّثها متوسط تكلفة العيار لو ملهاش تكلفة
            if (input.CostPerGram <= 0 && karat.StockWeight > 0)
                input.CostPerGram = Math.Round(karat.StockCost / karat.StockWeight, 2);
        }

        // A generated barcode comes from a separate context. The uniqueness check below runs
        // whether the barcode was typed or generated.
        var barcode = string.IsNullOrWhiteSpace(input.Barcode) ? GenerateBarcode() : input.Barcode.Trim();
        if (db.Items.Any(i => i.Barcode == barcode))
            throw new InvalidOperationException(L.T("الباركود مستخدم لقطعة أخرى"));
        // The id 0 passes because the piece has no Id yet, so any existing piece with this chip
        // code counts as a duplicate.
        var rfid = RfidCode(db, input.Rfid, 0);

        var k = db.Karats.First(k => k.Id == input.KaratId);
        var item = new Item
        {
            Barcode = barcode,
            Name = input.Name.Trim(),
            CategoryId = input.CategoryId,
            KaratId = input.KaratId,
            GrossWeight = PricingEngine.Weight(input.GrossWeight),
            StonesWeight = PricingEngine.Weight(input.StonesWeight),
            NetWeight = PricingEngine.Weight(input.GrossWeight - input.StonesWeight),
            MakingType = input.MakingType,
            MakingValue = input.MakingValue,
            StonesValue = input.StonesValue,
            CostPerGram = input.CostPerGram,
            CostMaking = input.CostMaking,
            Supplier = input.Supplier,
            Location = input.Location,
            Notes = input.Notes,
            Brand = string.IsNullOrWhiteSpace(input.Brand) ? null : input.Brand.Trim(),
            Rfid = rfid,
            Status = ItemStatus.InStock,
            CreatedAt = DateTime.Now
        };
        SupplierService.Resolve(db, item);
        db.Items.Add(item);
        // This first save assigns item.Id, which the movement, its reference fields and the
        // supplier ledger need. The open transaction still rolls it back if a later step throws.
        db.SaveChanges();

        // A piece made from loose gold gets no movement, because its weight already sits in the
        // karat balance and another movement would count it twice.
        if (fromLoose)
        {
            // الوزن محسوب أصلاً في رصيد العيار — بنسجلها في سجل المراجعة بس من غير حركة مخزون
            AuditService.Add(db, L.T("إضافة قطعة من الوزن السائب"), L.F("{0} — {1} — عيار {2} — {3:N3} جم (الرصيد ما اتغيرش)", item.Barcode, item.Name, k.Name, item.NetWeight));
        }
        else
        {
            // The cost per gram falls back to the karat's BuyPrice, not its average cost, when the
            // piece has none.
            AddMovement(db, k, item.NetWeight, reason,
                item.CostPerGram > 0 ? item.CostPerGram : k.BuyPrice,
                item.Id, "Item", item.Id, L.F("قطعة {0} {1}", item.Barcode, item.Name));
            AuditService.Add(db, L.T("إضافة قطعة"), L.F("{0} — {1} — عيار {2} — {3:N3} جم", item.Barcode, item.Name, k.Name, item.NetWeight));
        }
        // قيد المورد للقطعة — من غير قيد لو القطعة من الوزن السائب
        SupplierLedgerService.SyncPiece(db, item, k, postToSupplier && !fromLoose);
        // The supplier ledger entry is posted only when postToSupplier is set and the piece is not
        // from loose gold. This second save persists the movement, the audit entry and the ledger
        // entry together before commit.
        db.SaveChanges();
        tx.Commit();
        return item;
    }

    /// <summary>تعديل بيانات قطعة موجودة (وزن/تكلفة/أسماء) من غير ما يبوظ الرصيد.</summary>
    public static void UpdatePiece(Item input, bool? postToSupplier = null)
    {
        ValidatePiece(input);
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var item = db.Items.First(i => i.Id == input.Id);
        // Only in-stock pieces can be edited. A karat change is refused, because the movement
        // below is recorded against the current karat.
        if (item.Status != ItemStatus.InStock) throw new InvalidOperationException(L.T("لا يمكن تعديل قطعة ليست بالمخزن"));
        if (item.KaratId != input.KaratId)
            throw new InvalidOperationException(L.T("لا يمكن تغيير عيار القطعة — استبعدها وأضفها من جديد"));

        var newNet = PricingEngine.Weight(input.GrossWeight - input.StonesWeight);
        // Example: net 10.000 → 9.850 gives a diff of −0.150, recorded as an outgoing Adjustment
        // at the average cost. Any weight change needs the InventoryAdjust permission. The piece's
        // cost per gram only affects a positive diff.
        var diff = newNet - item.NetWeight;
        if (diff != 0)
        {
            if (!Session.Can(Perm.InventoryAdjust)) throw new InvalidOperationException(L.T("تعديل الوزن يحتاج صلاحية تسوية المخزون"));
            var k = db.Karats.First(k => k.Id == item.KaratId);
            AddMovement(db, k, diff, MovementReason.Adjustment,
                item.CostPerGram > 0 ? item.CostPerGram : null, item.Id, "Item", item.Id,
                L.F("تعديل وزن القطعة {0} من {1:N3} إلى {2:N3}", item.Barcode, item.NetWeight, newNet));
        }
        // The fields are overwritten only after the movement, so its note still shows the old net
        // weight.
        item.Name = input.Name.Trim();
        item.CategoryId = input.CategoryId;
        item.GrossWeight = PricingEngine.Weight(input.GrossWeight);
        item.StonesWeight = PricingEngine.Weight(input.StonesWeight);
        item.NetWeight = newNet;
        item.MakingType = input.MakingType;
        item.MakingValue = input.MakingValue;
        item.StonesValue = input.StonesValue;
        item.CostPerGram = input.CostPerGram;
        item.CostMaking = input.CostMaking;
        item.Supplier = input.Supplier;
        // Resolve runs after Supplier is assigned so it sees the new value.
        SupplierService.Resolve(db, item);
        item.Location = input.Location;
        item.Notes = input.Notes;
        item.Brand = string.IsNullOrWhiteSpace(input.Brand) ? null : input.Brand.Trim();
        // The piece's own Id is excluded, so keeping the same chip is not a duplicate.
        item.Rfid = RfidCode(db, input.Rfid, item.Id);
        // When the caller does not say, posting continues only if the ledger already has an "item"
        // move for this piece.
        var post = postToSupplier ?? db.SupplierMoves.Any(m => m.RefType == "item" && m.RefId == item.Id);
        SupplierLedgerService.SyncPiece(db, item, db.Karats.First(k => k.Id == item.KaratId), post);
        AuditService.Add(db, L.T("تعديل قطعة"), item.Barcode + " — " + item.Name);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>استبعاد قطعة من المخزن (كسر/مفقود/مرتجع تالف) مع تسجيل السبب.</summary>
    public static void RemovePiece(int itemId, string reason)
    {
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var item = db.Items.First(i => i.Id == itemId);
        if (item.Status != ItemStatus.InStock) throw new InvalidOperationException(L.T("القطعة ليست بالمخزن"));
        var k = db.Karats.First(k => k.Id == item.KaratId);
        // The whole net weight leaves the karat at the average cost. The reason text goes into
        // both the movement note and the audit entry.
        AddMovement(db, k, -item.NetWeight, MovementReason.PieceRemoved, null, item.Id, "Item", item.Id,
            L.F("استبعاد {0}: {1}", item.Barcode, reason));
        // The status changes to Removed, which drops the piece from loose-weight and balance piece
        // counts.
        item.Status = ItemStatus.Removed;
        AuditService.Add(db, L.T("استبعاد قطعة"), L.F("{0} — {1:N3} جم — السبب: {2}", item.Barcode, item.NetWeight, reason));
        db.SaveChanges();
        tx.Commit();
    }

    private static void ValidatePiece(Item i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new InvalidOperationException(L.T("اكتب اسم/وصف القطعة"));
        if (i.KaratId == 0) throw new InvalidOperationException(L.T("اختر العيار"));
        if (i.CategoryId == 0) throw new InvalidOperationException(L.T("اختر الصنف"));
        if (i.GrossWeight <= 0) throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        // Stones must weigh less than the gross weight, so the derived net weight is always
        // positive.
        if (i.StonesWeight < 0 || i.StonesWeight >= i.GrossWeight)
            throw new InvalidOperationException(L.T("وزن الفصوص غير صحيح"));
    }

    /// <summary>وارد ذهب (توريد/استرجاع/رصيد أول).</summary>
    public static void AddStock(int karatId, decimal weight, decimal costPerGram, MovementReason reason, string? notes)
    {
        if (weight <= 0) throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var k = db.Karats.First(k => k.Id == karatId);
        // A costPerGram of 0 or less falls back to the karat's BuyPrice. The movement carries no
        // item reference.
        AddMovement(db, k, weight, reason, costPerGram > 0 ? costPerGram : k.BuyPrice, notes: notes);
        AuditService.Add(db, L.T("إضافة ذهب للمخزون"), L.F("{0} — عيار {1} — {2:N3} جم — {3}", Display.Of(reason), k.Name, weight, notes));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>صرف ذهب سايب (تلف/عينة/تسوية).</summary>
    public static void RemoveStock(int karatId, decimal weight, MovementReason reason, string? notes)
    {
        if (weight <= 0) throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var k = db.Karats.First(k => k.Id == karatId);
        // Only loose gold can go: the weight of pieces still on hand or reserved stays in stock.
        var loose = LooseWeight(db, k);
        // Unlike AddPiece, this comparison has no rounding tolerance.
        if (weight > loose) throw new InvalidOperationException(L.F("الرصيد الحالي لعيار {0} هو {1:N3} جم فقط", k.Name, loose));
        AddMovement(db, k, -weight, reason, notes: notes);
        AuditService.Add(db, L.T("خصم ذهب من المخزون"), L.F("{0} — عيار {1} — {2:N3} جم — {3}", Display.Of(reason), k.Name, weight, notes));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>جرد ذهب سايب: الوزن الفعلي، وبنعدّل الفرق ونسجله.</summary>
    public static decimal StockCount(int karatId, decimal actualWeight, string? notes)
    {
        if (actualWeight < 0) throw new InvalidOperationException(L.T("الوزن الفعلي غير صحيح"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var k = db.Karats.First(k => k.Id == karatId);
        // The difference is taken against the full karat balance, which includes piece weights.
        // Example: system 120.500, actual 120.350 → diff −0.150, recorded as an outgoing movement.
        var diff = PricingEngine.Weight(actualWeight - k.StockWeight);
        if (diff != 0)
            AddMovement(db, k, diff, MovementReason.StockCount,
                notes: L.F("جرد: النظام {0:N3} — الفعلي {1:N3}. {2}", k.StockWeight, actualWeight, notes));
        // The audit entry is written even when the difference is zero. The movement note above
        // captured StockWeight before AddMovement changed it.
        AuditService.Add(db, L.T("جرد عيار"), L.F("عيار {0} — الفعلي {1:N3} — الفرق {2:N3} جم", k.Name, actualWeight, diff));
        db.SaveChanges();
        tx.Commit();
        // The returned diff is signed: negative means weight was missing, positive means surplus.
        return diff;
    }

    public static List<StockMovement> GetMovements(DateTime from, DateTime to, int? karatId)
    {
        using var db = Db.Create();
        // Both dates are widened to whole days. Example: from day 5 to day 7 covers day 5 at 00:00
        // up to, but not including, day 8 at 00:00.
        var end = to.Date.AddDays(1);
        var q = db.StockMovements.Include(m => m.Karat)
                  .Where(m => m.CreatedAt >= from.Date && m.CreatedAt < end);
        if (karatId.HasValue) q = q.Where(m => m.KaratId == karatId);
        // Movements are returned newest first by Id and capped at 10000 rows.
        return q.OrderByDescending(m => m.Id).Take(10000).ToList();
    }
}
