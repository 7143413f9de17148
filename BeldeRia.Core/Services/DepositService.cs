/*
 * Tracks items and gold that customers leave for work. Receive creates a Held deposit with a
 * yearly sequence number, MarkReady moves it from Held to Ready, and Return closes it and can post
 * the collected fee to an account. Delete removes a deposit that has not been returned. Each
 * change adds an audit entry to the same context, so one SaveChanges stores both. The query
 * methods read without tracking and skip the permission check, and every method opens and disposes
 * its own context.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BeldeRia.Core.Services;

public static class DepositService
{
    /// <summary>
    /// Runs before any database work in each changing method, so a session without the permission
    /// fails without side effects.
    /// </summary>
    private static void Guard()
    {
        if (!Session.Can(Perm.DepositsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية الأمانات"));
    }

    private static string NextNumber(DahabDbContext db, DateTime at)
    {
        // The year in the prefix makes numbering restart each year. Matching numbers are parsed in
        // memory, and an unparsable suffix counts as 0. Example: existing A-yyyy-0007 and
        // A-yyyy-0012 give 12, so the next number ends in 0013.
        var prefix = $"A-{at:yyyy}-";
        var last = db.CustomerDeposits.Where(d => d.Number.StartsWith(prefix)).Select(d => d.Number).ToList()
            .Select(n => int.TryParse(n[prefix.Length..], out var x) ? x : 0).DefaultIfEmpty(0).Max();
        return prefix + (last + 1).ToString("0000");
    }

    /// <summary>استلام أمانة — قطع وذهب العميل اللي بنعمل له فيها شغل ويسيبها عندنا.</summary>
    public static CustomerDeposit Receive(CustomerDeposit input)
    {
        Guard();
        if (string.IsNullOrWhiteSpace(input.CustomerName))
            throw new InvalidOperationException(L.T("اكتب اسم العميل"));
        if (input.KaratId == 0)
            throw new InvalidOperationException(L.T("اختر العيار"));
        if (input.Weight <= 0)
            throw new InvalidOperationException(L.T("الوزن يجب أن يكون أكبر من صفر"));
        if (string.IsNullOrWhiteSpace(input.Description))
            throw new InvalidOperationException(L.T("اكتب وصف القطع (مثلاً: خاتم مقاس 18 محتاج لحام)"));
        if (input.Fee < 0 || input.Pieces < 1) throw new InvalidOperationException(L.T("البيانات غير صحيحة"));

        using var db = Db.Create();
        // نربط بالعميل المسجل لو اتحدد أو موجود برقم التليفون
        var phone = string.IsNullOrWhiteSpace(input.CustomerPhone) ? null : input.CustomerPhone.Trim();
        var cid = input.CustomerId;
        // An explicit CustomerId takes priority over the phone. If that id matches no customer,
        // the deposit is stored unlinked and the phone is not tried.
        var customer = cid != null ? db.Customers.FirstOrDefault(c => c.Id == cid)
               : phone != null ? db.Customers.FirstOrDefault(c => c.Phone == phone) : null;
        var now = DateTime.Now;
        // Inputs are normalized here: names are trimmed, the fee is rounded to two decimals, the
        // due date keeps only its date part, and blank notes become null.
        var d = new CustomerDeposit
        {
            Number = NextNumber(db, now),
            CustomerId = customer?.Id,
            CustomerName = input.CustomerName.Trim(), CustomerPhone = phone,
            Kind = input.Kind, KaratId = input.KaratId, Weight = PricingEngine.Weight(input.Weight),
            Pieces = input.Pieces, Description = input.Description.Trim(),
            ReceivedAt = now, DueDate = input.DueDate?.Date,
            Fee = Math.Round(input.Fee, 2), Status = DepositStatus.Held,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            UserName = Session.UserName,
        };
        db.CustomerDeposits.Add(d);
        // First throws on an unknown karat id, and because nothing has been saved yet, no deposit
        // is left behind.
        var kar = db.Karats.First(k => k.Id == d.KaratId);
        AuditService.Add(db, L.T("استلام أمانة"), L.F("{0} — {1} — عيار {2} — {3:N3} جم — {4}", d.Number, d.CustomerName, kar.Name, d.Weight, d.KindName));
        db.SaveChanges();
        return d;
    }

    public static void MarkReady(int id)
    {
        Guard();
        using var db = Db.Create();
        var d = db.CustomerDeposits.First(x => x.Id == id);
        // Only a Held deposit can become Ready, and First throws if the id does not exist.
        if (d.Status != DepositStatus.Held) throw new InvalidOperationException(L.T("الأمانة مش في حالة «عندنا»"));
        d.Status = DepositStatus.Ready;
        AuditService.Add(db, L.T("أمانة جاهزة للتسليم"), d.Number);
        db.SaveChanges();
    }

    /// <summary>تسليم الأمانة للعميل — اسم المستلم ومبلغ الأجرة دخل للصندوق/الحساب لو اتحصلت.</summary>
    public static void Return(int id, string returnedTo, decimal feePaid, PaymentMethod method, int? accountId)
    {
        Guard();
        if (feePaid < 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        using var db = Db.Create();
        // The transaction keeps the status change, any account movement and the audit entry
        // together, so a failure in the account step leaves the deposit unreturned.
        using var tx = db.Database.BeginTransaction();
        var d = db.CustomerDeposits.First(x => x.Id == id);
        // Any deposit not already Returned can be returned, whether it is Held or Ready.
        if (d.Status == DepositStatus.Returned) throw new InvalidOperationException(L.T("الأمانة اتسلمت قبل كده"));
        d.Status = DepositStatus.Returned;
        d.ReturnedAt = DateTime.Now;
        d.ReturnedTo = string.IsNullOrWhiteSpace(returnedTo) ? d.CustomerName : returnedTo.Trim();
        d.FeePaid = Math.Round(feePaid, 2);
        if (d.FeePaid > 0)
        {
            // The fee is posted only when an account is picked. Without an account, FeePaid is
            // still stored but no money moves.
            d.AccountId = AccountService.Pick(db, accountId, method);
            if (d.AccountId is { } aid)
                AccountService.Move(db, aid, d.FeePaid, "deposit_fee", "deposit", d.Id,
                    L.F("أجرة تصليح {0} — {1}", d.Number, d.CustomerName));
        }
        AuditService.Add(db, L.T("تسليم أمانة"), L.F("{0} — لـ {1} — أجرة {2:N2}", d.Number, d.ReturnedTo, d.FeePaid));
        db.SaveChanges();
        tx.Commit();
    }

    public static void Delete(int id)
    {
        Guard();
        using var db = Db.Create();
        var d = db.CustomerDeposits.First(x => x.Id == id);
        if (d.Status == DepositStatus.Returned) throw new InvalidOperationException(L.T("الأمانة اتسلمت — مينفعش تتمسح"));
        db.CustomerDeposits.Remove(d);
        AuditService.Add(db, L.T("حذف أمانة"), L.F("{0} — {1} — {2:N3} جم", d.Number, d.CustomerName, d.Weight));
        db.SaveChanges();
    }

    public static List<CustomerDeposit> List(DepositStatus? status, string? search, bool openOnly)
    {
        using var db = Db.Create();
        var q = db.CustomerDeposits.AsNoTracking().AsQueryable();
        // A specific status takes precedence over openOnly. With neither set, deposits in every
        // status are listed.
        if (status != null) q = q.Where(d => d.Status == status);
        else if (openOnly) q = q.Where(d => d.Status != DepositStatus.Returned);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(d => d.Number.Contains(s) || d.CustomerName.Contains(s)
                || (d.CustomerPhone != null && d.CustomerPhone.Contains(s)) || d.Description.Contains(s));
        }
        return q.OrderByDescending(d => d.Id).Take(500).ToList();
    }

    /// <summary>أمانات العملاء الحالية مجمعة باسم العميل والعيار — مين عليه قطع ولسه موجودة عندنا.</summary>
    public static List<DepositBalance> Balances()
    {
        using var db = Db.Create();
        var karats = db.Karats.AsNoTracking().ToDictionary(k => k.Id, k => k.Name);
        // Open deposits are grouped in memory by phone (or by name when there is no phone) and by
        // karat. The name shown comes from the first deposit in each group. Example: two open
        // deposits under one phone in one karat, weighing 5 and 3 grams, give one row of 8 grams
        // with a count of 2. An unknown karat shows an empty name.
        return db.CustomerDeposits.AsNoTracking().Where(d => d.Status != DepositStatus.Returned).ToList()
            .GroupBy(d => new { Key = d.CustomerPhone ?? d.CustomerName, d.KaratId })
            .Select(g => new DepositBalance(g.First().CustomerName, g.First().CustomerPhone,
                karats.GetValueOrDefault(g.Key.KaratId, ""), g.Sum(d => d.Weight), g.Sum(d => d.Pieces), g.Count()))
            .OrderBy(b => b.CustomerName).ThenBy(b => b.KaratName).ToList();
    }

    /// <summary>أمانات العميل المفتوحة — عشان نسأله لو هيسلّم حاجة قبل الفاتورة.</summary>
    public static List<CustomerDeposit> OpenFor(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return new();
        using var db = Db.Create();
        var p = phone.Trim();
        // The match on the trimmed phone is exact, which works because Receive stores phones
        // trimmed.
        return db.CustomerDeposits.AsNoTracking()
            .Where(d => d.CustomerPhone == p && d.Status != DepositStatus.Returned).ToList();
    }

    /// <summary>عدد الأمانات اللي تأخر مواعيدها.</summary>
    public static int OverdueCount()
    {
        using var db = Db.Create();
        var today = DateTime.Today;
        // A deposit due today is not counted, and one with no due date is never counted.
        return db.CustomerDeposits.Count(d => d.Status != DepositStatus.Returned && d.DueDate != null && d.DueDate < today);
    }
}
