using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>ملخص مورد — للجدول فقط.</summary>
public sealed record SupplierSummary(Supplier Supplier, int Pieces, decimal Weight, DateTime? LastAt)
{
    /// <summary>حساب المورد بالعيار الموحّد (خصم له / ليه).</summary>
    public decimal Gold21 { get; init; }

    public decimal Money { get; init; }

    public string GoldText => SupplierLedgerService.GoldText(Gold21);
    public string MoneyText => SupplierLedgerService.MoneyText(Money);
}

public static class SupplierService
{
    /// <summary>الموردين مع عدد القطع اللي مسجّلة باسم كل مورد.</summary>
    public static List<SupplierSummary> GetSummaries(string? search, bool includeInactive = true)
    {
        using var db = Db.Create();
        var q = db.Suppliers.AsQueryable();
        if (!includeInactive) q = q.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(x => x.Name.Contains(s) || (x.Phone != null && x.Phone.Contains(s))
                             || (x.Address != null && x.Address.Contains(s)));
        }

        var list = q.ToList();

        var pieces = db.Items.Where(i => i.SupplierId != null).ToList();
        var stats = pieces.GroupBy(i => i.SupplierId!.Value)
            .ToDictionary(g => g.Key, g => (Pieces: g.Count(),
                Weight: g.Sum(i => i.NetWeight),
                Last: g.Max(i => i.CreatedAt)));

        var bal = SupplierLedgerService.Balances(db);

        // Active suppliers come first because true sorts above false. Each group is then sorted by
        // name.
        return list
            .Select(x =>
            {
                var baseRow = stats.TryGetValue(x.Id, out var v)
                    ? new SupplierSummary(x, v.Pieces, v.Weight, v.Last)
                    : new SupplierSummary(x, 0, 0, null);
                // Balances are init properties, so they are set through with. Suppliers with no
                // ledger entry show 0.
                return baseRow with
                {
                    Gold21 = bal.TryGetValue(x.Id, out var b) ? b.Gold21 : 0,
                    Money = bal.TryGetValue(x.Id, out var b2) ? b2.Money : 0
                };
            })
            .OrderByDescending(x => x.Supplier.IsActive)
            .ThenBy(x => x.Supplier.Name)
            .ToList();
    }

    /// <summary>الموردين الفعّالين بس — للقوائم المنسدلة في الفواتير وعمليات الشراء.</summary>
    public static List<Supplier> GetActive()
    {
        using var db = Db.Create();
        return db.Suppliers.Where(s => s.IsActive).OrderBy(s => s.Name).ToList();
    }

    /// <summary>إضافة / تعديل مورد. لو التعديل اتغيّر اسمه بنحدّث القطع المرتبطة به.
    /// لو لسه فيه قطع مكتوب فيها اسمه نصّاً (قبل التعداد) بنربطه بيه تلقائياً.</summary>
    public static (Supplier Supplier, int LinkedPieces) Save(Supplier input)
    {
        var name = input.Name.Trim();
        if (name == "") throw new InvalidOperationException(Localization.L.T("اكتب اسم المورد"));

        using var db = Db.Create();
        var lower = name.ToLower();
        // Suppliers are loaded into memory so the trimmed, lower-cased comparison runs in C#. The
        // Id check lets a supplier keep its own name, so "Gold House " and "gold house" count as
        // one name.
        if (db.Suppliers.ToList().Any(s => s.Id != input.Id && s.Name.Trim().ToLower() == lower))
            throw new InvalidOperationException(Localization.L.T("فيه مورد بنفس الاسم"));

        Supplier s;
        if (input.Id != 0)
        {
            // First throws when the Id no longer exists, so editing a deleted supplier fails
            // before anything is saved.
            s = db.Suppliers.First(x => x.Id == input.Id);
        }
        else
        {
            s = new Supplier { CreatedAt = DateTime.Now };
        }

        if (input.Id == 0) db.Suppliers.Add(s);

        s.Name = name;
        s.Phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim();
        s.Address = string.IsNullOrWhiteSpace(input.Address) ? null : input.Address.Trim();
        s.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        s.IsActive = input.IsActive;

        AuditService.Add(db, input.Id == 0 ? Localization.L.T("إضافة مورد") : Localization.L.T("تعديل مورد"), name);
        // This first save gives a new supplier its generated Id, which the linking loop below
        // writes into pieces. The audit entry is saved in the same call.
        db.SaveChanges();

        // سحب القطع القديمة اللي الاسم فيها نص بس (من قبل التعداد) وموصولة بنفس الاسم
        var linked = 0;
        foreach (var i in db.Items.Where(i => i.SupplierId == s.Id || (i.SupplierId == null && i.Supplier != null)).ToList())
        {
            // Pieces already linked take the new name, so the typed text follows a rename.
            if (i.SupplierId == s.Id)
            {
                i.Supplier = name;
                continue;
            }
            // The query only returns unlinked pieces whose Supplier is not null, so Trim is safe
            // here.
            if (i.Supplier.Trim().ToLower() == lower)
            {
                i.SupplierId = s.Id;
                i.Supplier = name;
                linked++;
            }
        }
        db.SaveChanges();
        return (s, linked);
    }

    /// <summary>حذف مورد — محمي لو عليه قطع (بدل ما السجل يضيع). للموردين اللي مفيش عليهم حاجة بس.</summary>
    public static void Delete(int id)
    {
        using var db = Db.Create();
        var s = db.Suppliers.First(x => x.Id == id);
        // Deletion is refused while any piece or ledger move points at this supplier. Both checks
        // run before Remove.
        if (db.Items.Any(i => i.SupplierId == id))
            throw new InvalidOperationException(Localization.L.T("المورد ده عليه قطع — أوقفه بدل ما تمسحه عشان سجل القطع يفضل كامل"));
        if (db.SupplierMoves.Any(m => m.SupplierId == id))
            throw new InvalidOperationException(Localization.L.T("المورد ده عليه حركات في حسابه — أوقفه بدل ما تمسحه"));
        db.Suppliers.Remove(s);
        AuditService.Add(db, Localization.L.T("حذف مورد"), s.Name);
        db.SaveChanges();
    }

    /// <summary>القطع اللي موصولة بمورد معيّن — للقائمة داخل البطاقة.</summary>
    public static List<Item> GetPieces(int supplierId)
    {
        using var db = Db.Create();
        return db.Items.Include(i => i.Karat).Include(i => i.Category)
            .Where(i => i.SupplierId == supplierId)
            .OrderByDescending(i => i.Id).ToList();
    }

    /// <summary>الأسماء اللي القطع مكتوبة بيها كنص ولسه مش موصولة بمورد — تقدر تدمج الاسم القديم في مورد واحد فيها كلها.</summary>
    public static List<(string Name, int Pieces)> UnregisteredNames()
    {
        using var db = Db.Create();
        // Names are trimmed after loading, so "Ali" and "Ali " group together. Case is not folded.
        // Only the 20 names with the most pieces are returned.
        return db.Items.Where(i => i.SupplierId == null && i.Supplier != null && i.Supplier != "")
            .Select(i => i.Supplier).ToList()
            .Select(n => n!.Trim())
            .GroupBy(n => n).Select(g => (Name: g.Key, Pieces: g.Count()))
            .OrderByDescending(x => x.Pieces).Take(20).ToList();
    }

    /// <summary>يربط قطعة قبل الحفظ: لو الاسم بيطابق مورد مسجّل بيتربط تلقائياً، لو لأ بيفضل نص.
    /// الاستدعاء بيحصل داخل DbContext واحد مع العملية.</summary>
    internal static void Resolve(DahabDbContext db, Item item)
    {
        var name = item.Supplier?.Trim();
        // A null or blank name clears both the text and the link.
        if (string.IsNullOrEmpty(name)) { item.Supplier = null; item.SupplierId = null; return; }

        var lower = name.ToLower();
        // Matching ignores case and outer spaces and does not check IsActive, so an inactive
        // supplier still matches. On a match the registered spelling replaces the typed text.
        var match = db.Suppliers.ToList().FirstOrDefault(s => s.Name.Trim().ToLower() == lower);
        item.SupplierId = match?.Id;
        item.Supplier = match?.Name ?? name; // الاسم دايماً = النص الفعلي (عشان الفلتر والطباعة يفضلوا شغالين)
    }
}
