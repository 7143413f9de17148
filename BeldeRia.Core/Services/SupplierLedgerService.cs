/*
 * Keeps a running ledger per supplier in which every move carries a signed 21-karat gold
 * equivalent and a signed money amount, and a supplier's balance is the sum of those two columns.
 * ReceiveGold, DeliverGold, MoneyMove and Delete check permission and input, then open a context
 * and transaction. Each adds or removes a SupplierMove and saves so the move has an Id, writes
 * linked inventory, account and audit rows that reference that Id, then saves again and commits.
 * Settle and Opening only add a move and an audit row. Piece moves come solely from SyncPiece,
 * inside the caller's own context.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>
/// دفتر المورد (عميل بالمقلوب). كل مورد عنده دفتر حسابه: رصيد ذهب
/// ورصيد فلوس، لينا ولا علينا. كل الحركات معادل 21 عشان الوزن
/// مايتكررش بين التجميعات.
/// </summary>
public static class SupplierLedgerService
{
    /// <summary>
    /// The property body builds a new dictionary on every access, so each label passes through L.T
    /// at the moment it is read rather than once.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Kinds => new Dictionary<string, string>
    {
        ["piece"] = L.T("قطع مستلمة"),
        ["gold_in"] = L.T("استلام ذهب"),
        ["gold_out"] = L.T("تسليم ذهب"),
        ["charge"] = L.T("مصنعية / فاتورة"),
        ["payment"] = L.T("دفعة للمورد"),
        ["receipt"] = L.T("استلام فلوس من المورد"),
        ["settle"] = L.T("تسوية ذهب بفلوس"),
        ["opening"] = L.T("رصيد افتتاحي"),
    };

    /// <summary>
    /// An unknown kind falls back to the raw kind string, so a statement row always has a label.
    /// </summary>
    public static string KindName(string kind) => Kinds.GetValueOrDefault(kind, kind);

    /*──────────────── الرصيد ────────────────*/

    public static Dictionary<int, SupplierBalance> Balances(DahabDbContext db) =>
        db.SupplierMoves.AsNoTracking()
            .Select(m => new { m.SupplierId, m.Gold21, m.Money })
            .ToList()
            .GroupBy(m => m.SupplierId)
            .ToDictionary(g => g.Key, g => new SupplierBalance(g.Sum(x => x.Gold21), g.Sum(x => x.Money)));

    /// <summary>
    /// Opens its own context and delegates to the overload taking a context. That overload loads
    /// only SupplierId, Gold21 and Money for every move, then groups and sums them in memory. A
    /// supplier with no moves is absent from the result, so callers must default to
    /// SupplierBalance.Zero. Example: gold +10.5 and -4 with money +1500 and -500 gives (6.5,
    /// 1000).
    /// </summary>
    public static Dictionary<int, SupplierBalance> Balances()
    {
        using var db = Db.Create();
        return Balances(db);
    }

    /// <summary>
    /// Computes every supplier's balance just to return one, and gives Zero for a supplier without
    /// moves.
    /// </summary>
    public static SupplierBalance Balance(int supplierId) =>
        Balances().GetValueOrDefault(supplierId, SupplierBalance.Zero);

    /// <summary>
    /// Gold21 comes from the explicit gold21 argument if given. Otherwise it is 0 without a karat,
    /// or the weight converted by Equivalent21 with the karat's purity. The sign of weight carries
    /// through, so a negative weight yields a negative equivalent. Weight is rounded by
    /// PricingEngine.Weight, money to 2 decimals, and blank notes become null. The move is only
    /// added to the context, so the caller must call SaveChanges.
    /// </summary>
    private static SupplierMove Add(DahabDbContext db, int supplierId, string kind, Karat? karat,
        decimal weight, decimal money, string? notes,
        string? refType = null, int? refId = null, decimal? gold21 = null)
    {
        var m = new SupplierMove
        {
            SupplierId = supplierId, Kind = kind, CreatedAt = DateTime.Now,
            KaratId = karat?.Id,
            Weight = PricingEngine.Weight(weight),
            Gold21 = gold21 ?? (karat is null ? 0 : PricingEngine.Equivalent21(weight, karat.Purity)),
            Money = Math.Round(money, 2),
            RefType = refType, RefId = refId,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            UserName = Session.UserName,
        };
        db.SupplierMoves.Add(m);
        return m;
    }

    /// <summary>
    /// A missing supplier id throws with the "choose the supplier" message, before anything is
    /// written.
    /// </summary>
    private static Supplier Supplier(DahabDbContext db, int id) =>
        db.Suppliers.FirstOrDefault(s => s.Id == id) ?? throw new InvalidOperationException(L.T("اختر المورد"));

    private static void Guard()
    {
        // Called first by every public method that changes the ledger. SyncPiece, IsPiecePosted
        // and Statement do not check it.
        if (!Session.Can(Perm.SuppliersLedger))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية حساب الموردين"));
    }

    /*──────────────── القطع المستلمة من الورشة ────────────────*/

    /// <summary>
    /// تزامن حركة المورد للقطع المستلمة في نفس transaction الحفظ، عشان ماتحصلش
    /// حالة نص-محفوظة.
    /// </summary>
    internal static void SyncPiece(DahabDbContext db, Item item, Karat karat, bool post)
    {
        // Every earlier move for this item is removed first, so re-saving an item replaces its
        // ledger line instead of duplicating it. With post false or no supplier, only the removal
        // happens. Nothing is saved here; the caller's save writes both steps together.
        foreach (var m in db.SupplierMoves.Where(m => m.RefType == "item" && m.RefId == item.Id).ToList())
            db.SupplierMoves.Remove(m);

        if (!post || item.SupplierId is not { } sid) return;
        // A piece books its net weight in its karat as gold, and its making cost as money.
        Add(db, sid, "piece", karat, item.NetWeight, item.CostMaking,
            L.F("{0} — {1}", item.Barcode, item.Name), "item", item.Id);
    }

    /// <summary>هل القطعة دي اتسجلت في دفتر المورد قبل كده؟</summary>
    public static bool IsPiecePosted(int itemId)
    {
        using var db = Db.Create();
        // Uses the same RefType "item" and item Id key that SyncPiece writes.
        return db.SupplierMoves.Any(m => m.RefType == "item" && m.RefId == itemId);
    }

    /*──────────────── استلام / تسليم ذهب ────────────────*/

    public static void ReceiveGold(int supplierId, int karatId, decimal weight, decimal making,
        decimal costPerGram, string? notes)
    {
        Guard();
        if (weight <= 0) throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        if (making < 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var s = Supplier(db, supplierId);
        // First throws if the karat id does not exist.
        var karat = db.Karats.First(k => k.Id == karatId);

        var m = Add(db, s.Id, "gold_in", karat, weight, making, notes);
        // This save assigns m.Id, which the inventory movement needs as its reference.
        db.SaveChanges();

        // A cost per gram of zero or less falls back to the karat's BuyPrice.
        InventoryService.AddMovement(db, karat, weight, MovementReason.Supply,
            costPerGram > 0 ? costPerGram : karat.BuyPrice, null, "SupplierMove", m.Id,
            L.F("استلام من {0}", s.Name) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim()));

        AuditService.Add(db, L.T("استلام ذهب من مورد"),
            L.F("{0} — عيار {1} — {2:N3} جم — مصنعية {3:N2}", s.Name, karat.Name, weight, making));
        // If any step before Commit throws, the using-disposed transaction rolls back the first
        // save too.
        db.SaveChanges();
        tx.Commit();
    }

    public static void DeliverGold(int supplierId, int karatId, decimal weight, string? notes)
    {
        Guard();
        if (weight <= 0) throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var s = Supplier(db, supplierId);
        var karat = db.Karats.First(k => k.Id == karatId);
        // Only loose gold can be handed over. The 0.0005 g tolerance absorbs rounding at three
        // decimals, so a weight shown as equal to the loose gold is still accepted.
        var loose = InventoryService.LooseWeight(db, karat);
        // Example: with loose gold at 5.0004 g, a weight of 5.0008 passes the 5.0009 limit, while
        // 5.001 is rejected.
        if (weight > loose + 0.0005m)
            throw new InvalidOperationException(L.F("الرصيد الحالي لعيار {0} هو {1:N3} جم فقط", karat.Name, loose));

        // Stored with a negative weight, so both Weight and Gold21 are negative and money is 0.
        var m = Add(db, s.Id, "gold_out", karat, -weight, 0, notes);
        db.SaveChanges();

        InventoryService.AddMovement(db, karat, -weight, MovementReason.MeltOut, null, null,
            "SupplierMove", m.Id,
            L.F("تسليم لـ {0}", s.Name) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim()));

        AuditService.Add(db, L.T("تسليم ذهب لمورد"),
            L.F("{0} — عيار {1} — {2:N3} جم", s.Name, karat.Name, weight));
        db.SaveChanges();
        tx.Commit();
    }

    /// <param name="amount">المبلغ الموجب (لو «دفعة» بيتخصم في الجذر).</param>
    public static void MoneyMove(int supplierId, string kind, decimal amount, int? accountId,
        PaymentMethod method, string? notes)
    {
        Guard();
        // Charge and receipt add the amount to the money balance, while payment subtracts it.
        if (kind is not ("charge" or "payment" or "receipt")) throw new ArgumentException(kind);
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var s = Supplier(db, supplierId);
        var money = kind == "payment" ? -amount : amount;     // دفعة للمورد بتنقص ما علينا

        var m = Add(db, s.Id, kind, null, 0, money, notes);
        // A charge touches no cash account. Payment and receipt get an account chosen by
        // AccountService.Pick from the id or method.
        if (kind != "charge")
        {
            m.AccountId = AccountService.Pick(db, accountId, method);
            // The overdraft check applies only to payments, and only while the AccAllowNegative
            // setting is false, which is its default. Example: a balance of 800 with a payment of
            // 1000 gives -200 and throws.
            if (kind == "payment" && m.AccountId is { } payId && !AppSettings.GetBool("AccAllowNegative", false))
            {
                var cur = AccountService.Balances(db).GetValueOrDefault(payId);
                if (cur - amount < 0)
                {
                    var n = db.Accounts.First(a => a.Id == payId).Name;
                    throw new InvalidOperationException(L.F("رصيد «{0}» مش كفاية ({1:N2})", n, cur));
                }
            }
        }
        db.SaveChanges();

        // The account moves by -amount for a payment and +amount for a receipt. It is keyed
        // "supplier" plus the move Id, which Delete later uses to reverse it.
        if (m.AccountId is { } accId)
            AccountService.Move(db, accId, kind == "payment" ? -amount : amount,
                "supplier", "supplier", m.Id,
                (kind == "payment" ? L.F("دفعة لـ {0}", s.Name) : L.F("من {0}", s.Name)) +
                (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim()));

        AuditService.Add(db, KindName(kind), L.F("{0} — {1:N2}", s.Name, amount));
        db.SaveChanges();
        tx.Commit();
    }

    /*──────────────── تسوية ذهب بفلوس ────────────────*/

    /// <summary>
    /// تسوية رصيد ذهب مفتوح بفلوس: بتقفل الرصيد الذهبي وبتظهر حركة فلوس بعينها
    /// بنفس المبلغ، من غير ما نلمس الحسابات اليومية.
    /// </summary>
    public static void Settle(int supplierId, decimal gold21, decimal pricePerGram21, string? notes)
    {
        Guard();
        if (gold21 <= 0 || pricePerGram21 <= 0)
            throw new InvalidOperationException(L.T("اكتب الوزن وسعر الجرام"));

        using var db = Db.Create();
        var s = Supplier(db, supplierId);
        // The balance is read before the new move is added, so it reflects saved moves only.
        var bal = Balances(db).GetValueOrDefault(s.Id) ?? SupplierBalance.Zero;
        if (bal.Gold21 == 0) throw new InvalidOperationException(L.T("مفيش رصيد ذهب للتسوية"));
        // Settling more than the absolute gold balance is refused, within the same 0.0005 g
        // tolerance.
        if (gold21 > Math.Abs(bal.Gold21) + 0.0005m)
            throw new InvalidOperationException(L.F("رصيد الذهب {0:N3} جم بس", Math.Abs(bal.Gold21)));

        // Example: a gold balance of +3 settled for 2 g at 3000 writes money +6000 and gold -2,
        // leaving gold at 1. A balance of -3 gives money -6000 and gold +2.
        var sign = bal.Gold21 > 0 ? 1 : -1;          // لو علينا نقفل بفلوس له، ولو لينا نقفل بفلوس علينا
        Add(db, s.Id, "settle", null, 0, sign * gold21 * pricePerGram21,
            L.F("{0:N3} جم × {1:N2}", gold21, pricePerGram21) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim()),
            gold21: -sign * PricingEngine.Weight(gold21));
        AuditService.Add(db, L.T("تسوية ذهب بفلوس"),
            L.F("{0} — {1:N3} جم × {2:N2}", s.Name, gold21, pricePerGram21));
        db.SaveChanges();
    }

    /// <summary>
    /// رصيد افتتاحي — للي كان شغال يدوي، أو دفتر جديد.
    /// </summary>
    public static void Opening(int supplierId, decimal gold21, decimal money, string? notes)
    {
        Guard();
        // Either amount may be negative, but at least one must be non-zero. Gold is stored
        // directly as a 21 equivalent with no karat.
        if (gold21 == 0 && money == 0) throw new InvalidOperationException(L.T("اكتب الرصيد"));

        using var db = Db.Create();
        var s = Supplier(db, supplierId);
        Add(db, s.Id, "opening", null, 0, money, notes,
            gold21: PricingEngine.Weight(gold21));
        AuditService.Add(db, L.T("رصيد افتتاحي لمورد"), L.F("{0} — ذهب {1:N3} — فلوس {2:N2}", s.Name, gold21, money));
        db.SaveChanges();
    }

    /// <summary>
    /// حذف حركة من الدفتر — ممنوع للقطع (ليها قطعة حقيقية فيها). الحركة اليدوية
    /// بترجع منها الأثر: حركة مخزون معاكسة ولو فيه قيد مالي بيتسجل له عكس.
    /// </summary>
    public static void Delete(int moveId)
    {
        Guard();
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // First throws if the move id does not exist.
        var m = db.SupplierMoves.First(x => x.Id == moveId);
        if (m.Kind == "piece")
            throw new InvalidOperationException(L.T("حركة القطعة بتتعدل من بيانات القطعة نفسها"));
        var s = Supplier(db, m.SupplierId);

        // Only gold moves that have a karat get an inventory reversal.
        if (m.Kind is "gold_in" or "gold_out" && m.KaratId is { } kid)
        {
            var karat = db.Karats.First(k => k.Id == kid);
            // Removing received gold must not take more than the karat's loose gold. The same
            // tolerance as DeliverGold applies.
            var loose = InventoryService.LooseWeight(db, karat);
            if (m.Kind == "gold_in" && m.Weight > loose + 0.0005m)
                throw new InvalidOperationException(L.F("الرصيد الحالي لعيار {0} هو {1:N3} جم فقط", karat.Name, loose));
            // Adding -m.Weight undoes the original direction. A received move's positive weight is
            // taken out, and a delivered move's negative weight is put back.
            InventoryService.AddMovement(db, karat, -m.Weight, MovementReason.Adjustment, null, null,
                "SupplierMove", m.Id, L.F("حذف حركة مورد: {0} — {1}", KindName(m.Kind), s.Name));
        }
        // Called for every non-piece kind, keyed the way MoneyMove keyed its account movement.
        AccountService.Reverse(db, "supplier", m.Id, L.F("حذف حركة مورد: {0}", s.Name));

        db.SupplierMoves.Remove(m);
        AuditService.Add(db, L.T("حذف حركة مورد"),
            L.F("{0} — {1} — {2:N3} جم — {3:N2}", s.Name, KindName(m.Kind), m.Weight, m.Money));
        db.SaveChanges();
        tx.Commit();
    }

    /*──────────────── كشف الحساب ────────────────*/

    public static List<SupplierStatementRow> Statement(int supplierId)
    {
        using var db = Db.Create();
        var karats = db.Karats.AsNoTracking().ToDictionary(k => k.Id, k => k.Name);
        decimal run21 = 0, runM = 0;
        // Rows are sorted in memory by CreatedAt, then Id, so moves with equal timestamps keep a
        // stable order. run21 and runM accumulate inside Select during the final ToList, so each
        // row carries the running totals. The last row equals the supplier's Balance.
        return db.SupplierMoves.AsNoTracking()
            .Where(m => m.SupplierId == supplierId)
            .ToList().OrderBy(m => m.CreatedAt).ThenBy(m => m.Id)
            .Select(m =>
            {
                run21 += m.Gold21; runM += m.Money;
                return new SupplierStatementRow(m, KindName(m.Kind),
                    m.KaratId is { } kid && karats.TryGetValue(kid, out var kn) ? kn : "", run21, runM);
            }).ToList();
    }

    /// <summary>الرصيد بكلام يفهمه الصنايعي: مين لينا ومين علينا.</summary>
    public static string GoldText(decimal g) => g == 0 ? L.T("خالص") :
        g > 0 ? L.F("علينا {0:N3} جم", g) : L.F("لينا {0:N3} جم", -g);

    /// <summary>
    /// Like GoldText, zero shows the settled label and a positive value shows the "owed by us"
    /// label. A negative value is shown as its absolute amount under the other label. Money uses 2
    /// decimals, gold 3.
    /// </summary>
    public static string MoneyText(decimal m) => m == 0 ? L.T("خالص") :
        m > 0 ? L.F("علينا {0:N2}", m) : L.F("لينا {0:N2}", -m);
}
