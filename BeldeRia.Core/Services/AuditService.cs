using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Security;

namespace BeldeRia.Core.Services;

/// <summary>سجل النشاط: أي حركة في البرنامج بنسجلها عشان نعرف مين عمل إيه وإمتى</summary>
public static class AuditService
{
    /// <summary>يضيف سجل جوه عملية حفظ قائمة على دي</summary>
    public static void Add(DahabDbContext db, string action, string details = null, string userName = null)
    {
        // Only stages the entry. It is written when the caller calls SaveChanges, so it commits or
        // fails together with the caller's changes. Without userName, the current Session user is
        // recorded.
        db.AuditLog.Add(new AuditEntry
        {
            CreatedAt = DateTime.Now,
            UserName = userName ?? Session.UserName,
            Action = action,
            Details = details
        });
    }

    /// <summary>يسجل حركة مستقلة في عملية منفصلة</summary>
    public static void Log(string action, string details = null, string userName = null)
    {
        using var db = Db.Create();
        Add(db, action, details, userName);
        db.SaveChanges();
    }

    public static List<AuditEntry> Query(DateTime from, DateTime to, string search)
    {
        using var db = Db.Create();
        // Makes "to" inclusive. From 1 Mar to 3 Mar covers 1 Mar 00:00 up to, but not including, 4
        // Mar 00:00.
        var end = to.Date.AddDays(1);
        var q = db.AuditLog.Where(a => a.CreatedAt >= from.Date && a.CreatedAt < end);
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(a => a.Action.Contains(search) || a.UserName.Contains(search)
                             || (a.Details != null && a.Details.Contains(search)));
        // Newest first by Id, capped at 5000 rows.
        return q.OrderByDescending(a => a.Id).Take(5000).ToList();
    }
}
