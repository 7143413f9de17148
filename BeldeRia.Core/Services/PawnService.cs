/*
 * Manages the life of a pawn. Create validates input, checks the chosen account's balance, stores
 * an Active pawn with a yearly sequential number, and pays its amount out of that account. Redeem,
 * Forfeit and Cancel each close an Active pawn in one of three ways: crediting an account, moving
 * the weight into inventory at the paid cost, or reversing the pawn's account movement. Every
 * changing method first passes Guard and does its work inside one database transaction, so an
 * exception before Commit leaves nothing stored. The read methods open their own untracked
 * context, and the two Suggested methods only compute amounts.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;
using L = BeldeRia.Core.Localization.L;

namespace BeldeRia.Core.Services;

/// <summary>نتيجة الملخّص</summary>
public sealed record PawnSummary(int Count, decimal Weight, decimal Amount, int DueCount);

/// <summary>الرهن</summary>
public static class PawnService
{
    /// <summary>
    /// Runs first in every method that changes pawns, before any context is opened, so a user
    /// without the pawn permission fails without touching the database.
    /// </summary>
    private static void Guard()
    {
        if (!Session.Can(Perm.PawnsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية الرهن"));
    }

    /// <summary>رقم «R-السنة-التسلسل»</summary>
    private static string NextNumber(DahabDbContext db, DateTime at)
    {
        var prefix = $"R-{at:yyyy}-";
        // Loads every number of the year that starts with the prefix, parses the part after the
        // prefix in memory and takes the highest. A tail that is not an integer counts as 0, and
        // no match gives 0. Example: tails 0007 and 0012 give 12, so the next number ends in 0013.
        var last = db.Pawns.Where(p => p.Number.StartsWith(prefix)).Select(p => p.Number).ToList()
            .Select(n =>
            {
                var tail = n[prefix.Length..];
                return int.TryParse(tail, out var v) ? v : 0;
            })
            .DefaultIfEmpty(0).Max();
        // The 0000 format pads to four digits but does not cut longer values, so 10000 prints in
        // full.
        return prefix + (last + 1).ToString("0000");
    }

    /// <summary>المبلغ المقترح: وزن × سعر الشراء.</summary>
    public static decimal SuggestedAmount(Karat karat, decimal weight)
        => PricingEngine.Money(PricingEngine.Weight(weight) * karat.BuyPrice);

    /// <summary>
    /// قيمة الاسترداد المقترحة.
    /// رهن برسوم (أو بلا سعر بيع): المبلغ + الرسوم. غير ذلك:
    /// الأكبر بين «المبلغ» وبين «الوزن × سعر البيع وقت الطلب».
    /// </summary>
    public static decimal SuggestedRedeem(Pawn p, Karat? karat)
    {
        // Fee-based pawns, pawns with any fee, a missing karat and a non-positive sell price all
        // fall back to principal plus fee, e.g. 10000 + 500 = 10500.
        if (p.Kind == PawnKind.Fee || p.Fee > 0 || karat is null || karat.SellPrice <= 0)
            return p.Amount + p.Fee;

        // Otherwise the larger of principal and metal value wins: 5 g at sell price 2500 is 12500,
        // above a 10000 principal, so 12500 is suggested; at 1800 the value is 9000 and the
        // principal 10000 is returned.
        var byMetal = PricingEngine.Money(p.Weight * karat.SellPrice);
        return Math.Max(p.Amount, byMetal);
    }

    /// <summary>يسجّل رهناً ويصرف مبلغه من الحساب المختار.</summary>
    public static Pawn Create(Pawn input, int? accountId)
    {
        Guard();

        // Checks run in this order and stop at the first failure, all before any database work;
        // the due date is compared by date only, so today is allowed.
        if (string.IsNullOrWhiteSpace(input.CustomerName))
            throw new InvalidOperationException(L.T("اكتب اسم العميل"));
        if (input.KaratId == 0)
            throw new InvalidOperationException(L.T("اختر العيار"));
        if (input.Weight <= 0)
            throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        if (string.IsNullOrWhiteSpace(input.Description))
            throw new InvalidOperationException(L.T("اكتب وصف القطع (مثلاً: غويشة + سلسلة)"));
        if (input.Amount <= 0)
            throw new InvalidOperationException(L.T("اكتب المبلغ اللي هيتدفع للعميل"));
        if (input.Fee < 0 || input.Pieces < 1)
            throw new InvalidOperationException(L.T("البيانات غير صحيحة"));
        if (input.DueDate is null)
            throw new InvalidOperationException(L.T("حدد التاريخ اللي بعده المحل يقدر يتصرف في الرهن"));
        if (input.DueDate.Value.Date < DateTime.Today)
            throw new InvalidOperationException(L.T("ميعاد التصرف لازم يكون النهارده أو بعده"));

        // The identity number is required only when the RequireIdForBuy setting is on.
        if (AppSettings.RequireIdForBuy && string.IsNullOrWhiteSpace(input.CustomerIdNumber))
            throw new InvalidOperationException(L.T("الرهن يتطلب تسجيل رقم هوية العميل (الرقم القومي / الهوية / الإقامة)"));

        using var db = Db.Create();
        // If any later step throws, the transaction is disposed uncommitted, and the pawn row,
        // account movement and audit entry are rolled back together.
        using var tx = db.Database.BeginTransaction();

        // الحركة المالية قد ترفض (حساب غير مختار / رصيد غير كافٍ) فيُلغى الرهن كله.
        var acc = AccountService.Pick(db, accountId, PaymentMethod.Cash) ?? throw new InvalidOperationException(L.T("اختار الحساب اللي هيتصرف منه المبلغ"));
        var acct = db.Accounts.First(a => a.Id == acc);
        // The balance is read before the pawn is added, and an account missing from the balances
        // counts as 0. Overdraft is blocked unless AccAllowNegative is true; e.g. a balance of
        // 8000 with an amount of 10000 fails.
        var bal = AccountService.Balances(db).GetValueOrDefault(acc);
        if (!AppSettings.GetBool("AccAllowNegative", false) && bal - input.Amount < 0)
            throw new InvalidOperationException(L.F("رصيد «{0}» مش كفاية ({1:N2})", acct.Name, bal));

        var phone = string.IsNullOrWhiteSpace(input.CustomerPhone) ? null : input.CustomerPhone.Trim();
        // A given CustomerId takes precedence even when no such customer exists, which leaves the
        // link null. Otherwise the trimmed phone is matched exactly, and a blank phone links no
        // customer.
        var customer = input.CustomerId is int cid
            ? db.Customers.FirstOrDefault(c => c.Id == cid)
            : phone is null
                ? null
                : db.Customers.FirstOrDefault(c => c.Phone == phone);

        var karat = db.Karats.First(k => k.Id == input.KaratId);
        var at = DateTime.Now;

        // Amount and Fee are rounded to two decimals, the due date loses its time part, and the
        // weight passes through PricingEngine.Weight like SuggestedAmount.
        var p = new Pawn
        {
            Number = NextNumber(db, at),
            CustomerId = customer?.Id,
            CustomerName = input.CustomerName.Trim(),
            CustomerPhone = phone,
            CustomerIdNumber = string.IsNullOrWhiteSpace(input.CustomerIdNumber) ? null : input.CustomerIdNumber.Trim(),
            Kind = input.Kind,
            KaratId = karat.Id,
            Weight = PricingEngine.Weight(input.Weight),
            Pieces = input.Pieces,
            Description = input.Description.Trim(),
            CreatedAt = at,
            Amount = Math.Round(input.Amount, 2),
            Fee = Math.Round(input.Fee, 2),
            DueDate = input.DueDate.Value.Date,
            Status = PawnStatus.Active,
            AccountId = acc,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            UserName = Session.UserName
        };
        db.Pawns.Add(p);
        // Saving here gives the pawn its Id, which the account movement and the audit entry use as
        // their reference.
        db.SaveChanges();

        // المبلغ يُصرف من الحساب.
        AccountService.Move(db, acc, -p.Amount, "pawn_out", "pawn", p.Id,
            L.F("رهن {0} — {1}", p.Number, p.CustomerName));

        AuditService.Add(db, L.T("تسجيل رهن"),
            L.F("{0} — {1} — عيار {2} — {3:N3} جم — {4:N2} — {5}",
                p.Number, p.CustomerName, karat.Name, p.Weight, p.Amount, p.KindName));
        db.SaveChanges();
        tx.Commit();
        return p;
    }

    /// <summary>استرداد رهن: يغلق الرهن ويُدخل المبلغ المدفوع إلى الحساب المختار.</summary>
    public static void Redeem(int id, decimal total, int? accountId)
    {
        Guard();
        // Any positive total is accepted as entered; it is not compared with SuggestedRedeem.
        if (total <= 0)
            throw new InvalidOperationException(L.T("اكتب المبلغ اللي العميل دفعه"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // First throws when the id does not exist. Only Active pawns pass the status check, so a
        // pawn is redeemed, forfeited or cancelled at most once.
        var p = db.Pawns.First(x => x.Id == id);
        if (p.Status != PawnStatus.Active)
            throw new InvalidOperationException(L.F("الرهن {0} مش مفتوح ({1})", p.Number, p.StatusName));

        var acc = AccountService.Pick(db, accountId, PaymentMethod.Cash) ?? throw new InvalidOperationException(L.T("اختار الحساب اللي هيدخل فيه المبلغ"));

        p.Status = PawnStatus.Redeemed;
        p.ClosedAt = DateTime.Now;
        p.ClosedBy = Session.UserName;
        p.RedeemTotal = Math.Round(total, 2);
        p.RedeemAccountId = acc;
        AccountService.Move(db, acc, p.RedeemTotal, "pawn_in", "pawn", p.Id,
            L.F("استرداد رهن {0} — {1}", p.Number, p.CustomerName));

        // The audit shows the excess over the principal as RedeemTotal minus Amount, e.g. 10500
        // paid on 10000 shows 500.
        AuditService.Add(db, L.T("استرداد رهن"),
            L.F("{0} — {1} — دفع {2:N2} (الأصل {3:N2} + {4:N2})", p.Number, p.CustomerName, p.RedeemTotal, p.Amount, p.RedeemTotal - p.Amount));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>التصرف في رهن بعد ميعاده: يدخل الذهب المخزون.</summary>
    public static void Forfeit(int id, string? notes)
    {
        Guard();

        // لا يُتصرَّف في الرهن قبل حلول الميعاد.

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Pawns.First(x => x.Id == id);
        if (p.Status != PawnStatus.Active)
            throw new InvalidOperationException(L.F("الرهن {0} مش مفتوح ({1})", p.Number, p.StatusName));
        // A pawn with no due date passes this check, and one due today can be forfeited, because
        // only a later date blocks it.
        if (p.DueDate is { } due && due.Date > DateTime.Today)
            throw new InvalidOperationException(L.F("لسه ما جاش ميعاد التصرف في الرهن ({0:yyyy/MM/dd})", due));

        // The cost per gram is the principal over the weight, with the fee excluded: 10000 over 4
        // g gives 2500. A zero weight gives cost 0 instead of dividing by zero.
        var karat = db.Karats.First(k => k.Id == p.KaratId);
        // إدخال في المخزون: تكلفة الغرام هي المبلغ المدفوع للعميل (من غير الرسوم).
        InventoryService.AddMovement(db, karat, p.Weight, MovementReason.PawnForfeit,
            costPerGram: p.Weight > 0 ? p.Amount / p.Weight : 0,
            refType: "pawn", refId: p.Id,
            notes: L.F("رهن {0} — {1}", p.Number, p.CustomerName) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes!.Trim()));

        p.Status = PawnStatus.Forfeited;
        p.ClosedAt = DateTime.Now;
        p.ClosedBy = Session.UserName;
        // Forfeit notes are appended to any existing notes after a dash separator, not replacing
        // them.
        if (!string.IsNullOrWhiteSpace(notes))
            p.Notes = string.IsNullOrEmpty(p.Notes) ? notes.Trim() : p.Notes + " — " + notes.Trim();

        AuditService.Add(db, L.T("التصرف في رهن"),
            L.F("{0} — {1} — {2:N3} جم عيار {3} دخلت المخزون بتكلفة {4:N2}", p.Number, p.CustomerName, p.Weight, karat.Name, p.Amount));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>إلغاء رهن مسجّل بالخطأ — يبطل حركته المالية ويعيد المبلغ.</summary>
    public static void Cancel(int id, string reason)
    {
        Guard();
        // The reason is required because it goes into the reversal text, the pawn notes and the
        // audit entry.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException(L.T("اكتب سبب الإلغاء"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Pawns.First(x => x.Id == id);
        if (p.Status != PawnStatus.Active)
            throw new InvalidOperationException(L.F("الرهن {0} مش مفتوح ({1})", p.Number, p.StatusName));

        // يعكس الحركة المالية للرهن.
        AccountService.Reverse(db, "pawn", p.Id, L.F("إلغاء رهن {0} — {1}", p.Number, reason.Trim()));
        // Only the account side is undone, located by the pawn reference and Id; no inventory
        // movement is made here.
        p.Status = PawnStatus.Cancelled;
        p.ClosedAt = DateTime.Now;
        p.ClosedBy = Session.UserName;
        p.Notes = string.IsNullOrEmpty(p.Notes) ? reason.Trim() : p.Notes + " — " + reason.Trim();

        AuditService.Add(db, L.T("إلغاء رهن"), L.F("{0} — {1} — {2}", p.Number, p.CustomerName, reason.Trim()));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>الرهون الأحدث — بحث بالرقم أو اسم العميل أو هاتفه أو رقم الهوية أو الوصف، وبحالة.</summary>
    public static List<Pawn> List(PawnStatus? status, string? search, bool openOnly = false)
    {
        using var db = Db.Create();
        var q = db.Pawns.AsNoTracking().AsQueryable();
        // An explicit status takes precedence, and openOnly applies only when status is null.
        if (status is { } s)
            q = q.Where(p => p.Status == s);
        else if (openOnly)
            q = q.Where(p => p.Status == PawnStatus.Active);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            // One trimmed term is matched as a substring against five fields; null phone and ID
            // fields are skipped rather than compared.
            q = q.Where(p => p.Number.Contains(t) || p.CustomerName.Contains(t) ||
                             (p.CustomerPhone != null && p.CustomerPhone.Contains(t)) ||
                             (p.CustomerIdNumber != null && p.CustomerIdNumber.Contains(t)) ||
                             p.Description.Contains(t));
        }

        // Returns the newest first by Id, capped at 500 rows.
        return q.OrderByDescending(p => p.Id).Take(500).ToList();
    }

    /// <summary>
    /// Returns an untracked pawn, or null when the id does not exist.
    /// </summary>
    public static Pawn? Get(int id)
    {
        using var db = Db.Create();
        return db.Pawns.AsNoTracking().FirstOrDefault(p => p.Id == id);
    }

    /// <summary>ملخّص الرهون المفتوحة للشاشة.</summary>
    public static PawnSummary Summary()
    {
        using var db = Db.Create();
        // Loads the open pawns into memory so IsDue can be evaluated per row; weight and amount
        // are plain sums over the same rows.
        var open = db.Pawns.AsNoTracking().Where(p => p.Status == PawnStatus.Active).ToList();
        return new PawnSummary(open.Count,
            open.Sum(p => p.Weight),
            open.Sum(p => p.Amount),
            open.Count(p => p.IsDue));
    }

    /// <summary>الرهون المفتوحة برقم هاتف — لتذكير العميل عند تسجيل رهن جديد.</summary>
    public static List<Pawn> OpenFor(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return new List<Pawn>();
        using var db = Db.Create();
        // The phone is trimmed to match how Create stores phones, and the comparison is exact
        // rather than a substring.
        var p = phone.Trim();
        return db.Pawns.AsNoTracking()
            .Where(x => x.CustomerPhone == p && x.Status == PawnStatus.Active)
            .ToList();
    }

    /// <summary>عدد الرهون المستحقة (حل ميعادها) — للتنبيه.</summary>
    public static int DueCount()
    {
        using var db = Db.Create();
        // Comparing with tomorrow's midnight counts pawns due today or earlier, whatever time is
        // stored; pawns without a due date are never counted.
        var tomorrow = DateTime.Today.AddDays(1);
        return db.Pawns.Count(p => p.Status == PawnStatus.Active && p.DueDate != null && p.DueDate < tomorrow);
    }
}
