/*
 * Maintains expense categories and the expenses filed under them. A single save method creates or
 * edits a category depending on its Id. Adding an expense saves it and then posts a negative
 * movement to the picked account inside one transaction, while deleting one asks the account
 * service to reverse that posting. Each change writes an audit entry.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BeldeRia.Core.Services;

// =====================================================================
// إدارة المصروفات
// =====================================================================
public static class ExpenseService
{
    public static List<ExpenseCategory> GetCategories(bool includeInactive = false)
    {
        using var db = Db.Create();
        IQueryable<ExpenseCategory> q = db.ExpenseCategories.AsQueryable();
        if (!includeInactive) q = q.Where(c => c.IsActive);
        return q.OrderBy(c => c.Id).ToList();
    }

    public static void SaveCategory(ExpenseCategory input)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new InvalidOperationException(L.T("اكتب اسم القسم"));
        using var db = Db.Create();
        var name = input.Name.Trim();
        // The duplicate check uses the trimmed name and skips the category's own row, so saving it
        // unchanged passes.
        if (db.ExpenseCategories.Any(c => c.Name == name && c.Id != input.Id))
            throw new InvalidOperationException(L.T("يوجد قسم بنفس الاسم"));
        // Id 0 means a new category. Any other Id must already exist, or First throws.
        var c = input.Id == 0 ? new ExpenseCategory() : db.ExpenseCategories.First(x => x.Id == input.Id);
        if (input.Id == 0) db.ExpenseCategories.Add(c);
        c.Name = name;
        c.Color = string.IsNullOrWhiteSpace(input.Color) ? "#C9A227" : input.Color;
        c.MonthlyBudget = input.MonthlyBudget;
        c.IsActive = input.IsActive;
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة قسم مصروفات") : L.T("تعديل قسم مصروفات"), c.Name);
        db.SaveChanges();
    }

    /// <summary>مصروفات فترة زمنية</summary>
    public static List<Expense> GetExpenses(DateTime from, DateTime to, int? categoryId)
    {
        using var db = Db.Create();
        // The exclusive end bound is the day after to, so the last day is fully included. Example:
        // from the 1st to the 3rd covers everything up to midnight that starts the 4th.
        var end = to.Date.AddDays(1);
        IQueryable<Expense> q = db.Expenses.Include(e => e.Category).Where(e => e.Date >= from.Date && e.Date < end);
        if (categoryId != null) q = q.Where(e => e.CategoryId == categoryId);
        return q.OrderByDescending(e => e.Date).ThenByDescending(e => e.Id).ToList();
    }

    public static void AddExpense(Expense input)
    {
        if (input.CategoryId == 0)
            throw new InvalidOperationException(L.T("اختر قسم المصروف"));
        if (input.Amount <= 0)
            throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var category = db.ExpenseCategories.First(c => c.Id == input.CategoryId);
        var e = new Expense
        {
            CategoryId = input.CategoryId,
            Amount = input.Amount,
            // مصروف النهارده بياخد الوقت الحالي؛ أي يوم تاني بيتحفظ الساعة 12 الضهر
            Date = input.Date.Date == DateTime.Today ? DateTime.Now : input.Date.Date.AddHours(12),
            Description = input.Description?.Trim() ?? "",
            Method = input.Method,
            UserName = Session.UserName,
            CreatedAt = DateTime.Now,
            AccountId = AccountService.Pick(db, input.AccountId, input.Method),
        };
        db.Expenses.Add(e);
        AuditService.Add(db, L.T("إضافة مصروف"), $"{category.Name} — {input.Amount:N2} — {input.Description}");
        // This first save assigns the expense Id, which the account movement then uses as its
        // reference.
        db.SaveChanges();
        // The amount is passed negated and dated with the expense date. If no account was picked,
        // no movement is made.
        if (e.AccountId is { } aid)
            AccountService.Move(db, aid, -e.Amount, "expense", "expense", e.Id,
                string.IsNullOrEmpty(e.Description) ? category.Name : category.Name + " — " + e.Description,
                occurredAt: e.Date);
        db.SaveChanges();
        // The commit covers both saves, so an exception before it rolls back the expense as well.
        tx.Commit();
    }

    public static void DeleteExpense(int id)
    {
        using var db = Db.Create();
        var e = db.Expenses.Include(x => x.Category).First(x => x.Id == id);
        db.Expenses.Remove(e);
        // The reversal is keyed on the same "expense" type and Id that the posting used.
        AccountService.Reverse(db, "expense", e.Id, L.F("حذف مصروف {0}", e.Category?.Name));
        AuditService.Add(db, L.T("حذف مصروف"), $"{e.Category?.Name} — {e.Amount:N2} — {e.Date:yyyy/MM/dd} — {e.Description}");
        db.SaveChanges();
    }
}
