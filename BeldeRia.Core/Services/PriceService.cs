/*
 * Reads and edits gold karat records and their prices, opening a short-lived context from
 * Db.Create in each method. UpdatePrices applies a batch of price pairs. For each pair that
 * differs from the stored prices, it writes a PriceHistory row, and it adds one audit entry for
 * the whole batch, all saved in one SaveChanges at the end. SaveKarats does the same for names,
 * purity, activity and sort order. GetKarats and GetHistory are plain ordered reads.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>
/// One requested sell/buy pair for the karat with KaratId. UpdatePrices throws on negative values
/// and skips pairs equal to the stored prices.
/// </summary>
public sealed record PriceUpdate(int KaratId, decimal SellPrice, decimal BuyPrice);

public static class PriceService
{
    public static List<Karat> GetKarats(bool activeOnly = true)
    {
        using var db = Db.Create();
        IQueryable<Karat> q = db.Karats;
        if (activeOnly) q = q.Where(k => k.IsActive);
        // Id breaks ties between equal SortOrder values, so the list order stays stable between
        // calls.
        return q.OrderBy(k => k.SortOrder).ThenBy(k => k.Id).ToList();
    }

    /// <summary>يعدّل أسعاراً مجمّعة ويسجّل التاريخ لكل تغيير.</summary>
    public static int UpdatePrices(IEnumerable<PriceUpdate> updates, string? userName = null)
    {
        using var db = Db.Create();
        // log collects one text line per changed karat, joined into a single audit entry after the
        // loop.
        int count = 0; var log = new List<string>();
        foreach (var u in updates)
        {
            // A negative price throws even when earlier updates in the batch were fine. Nothing
            // has been saved yet, so the whole batch is dropped.
            if (u.SellPrice < 0 || u.BuyPrice < 0) throw new InvalidOperationException(L.T("الأسعار لا يمكن أن تكون سالبة"));
            // First throws if no karat has this id, which also aborts the batch unsaved.
            var k = db.Karats.First(k => k.Id == u.KaratId);
            // Unchanged pairs are skipped, so they add no history row, no log line and no count.
            if (k.SellPrice == u.SellPrice && k.BuyPrice == u.BuyPrice) continue;
            // The log line is built before the assignment below, so it records old values next to
            // new ones, e.g. sell 250.00←255.00.
            log.Add(L.F("عيار {0}: بيع {1:N2}←{2:N2}، شراء {3:N2}←{4:N2}",
                k.Name, k.SellPrice, u.SellPrice, k.BuyPrice, u.BuyPrice));
            k.SellPrice = u.SellPrice; k.BuyPrice = u.BuyPrice; k.PriceUpdatedAt = DateTime.Now;
            db.PriceHistory.Add(new PriceHistory
            {
                KaratId = k.Id, SellPrice = u.SellPrice, BuyPrice = u.BuyPrice,
                CreatedAt = DateTime.Now, UserName = userName ?? Session.UserName
            });
            count++;
        }
        // When every update was unchanged, the method writes neither an audit entry nor a
        // SaveChanges, and returns 0.
        if (count > 0)
        {
            AuditService.Add(db, L.T("تحديث أسعار الذهب"), string.Join(" | ", log));
            db.SaveChanges();
        }
        return count;
    }

    public static List<PriceHistory> GetHistory(int take = 300)
    {
        using var db = Db.Create();
        // Newest entries come first by Id. Include loads each entry's Karat for display.
        return db.PriceHistory.Include(p => p.Karat).OrderByDescending(p => p.Id).Take(take).ToList();
    }

    public static void SaveKarats(IEnumerable<Karat> karats)
    {
        using var db = Db.Create();
        foreach (var input in karats)
        {
            // التحقق يتم على الكائن المستلم مباشرةً (مع اقتطاع الفراغات أولاً) حتى لو كان
            // عيار جديد غير محفوظ بعد (Id = 0) — وإلا بقي اسم فارغ يتجاوز التحقق.
            if (string.IsNullOrWhiteSpace(input.Name))
                throw new InvalidOperationException(L.T("اسم العيار مطلوب"));
            // Purity must lie in (0, 1000]. For example, 875 passes, while 0 or 1001 throws before
            // any entity is touched.
            if (input.Purity <= 0 || input.Purity > 1000)
                throw new InvalidOperationException(L.F("نقاء عيار {0} يجب أن يكون بين 1 و 1000", input.Name));

            // An Id of 0 means a new karat; any other Id must already exist or First throws.
            var k = input.Id == 0 ? new Karat() : db.Karats.First(k => k.Id == input.Id);
            if (input.Id == 0) db.Karats.Add(k);
            // Only these four fields are copied from the input; prices are left to UpdatePrices.
            k.Name = input.Name.Trim(); k.Purity = input.Purity;
            k.IsActive = input.IsActive; k.SortOrder = input.SortOrder;
        }
        // The audit entry is added even when the karats sequence is empty.
        AuditService.Add(db, L.T("تعديل الأعيرة"));
        db.SaveChanges();
    }
}
