namespace BeldeRia.Core.Entities;

/// <summary>مستخدم البرنامج. اسم الدخول محفوظ بحروف صغيرة.</summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public int RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLogin { get; set; }
}

/// <summary>دور بصلاحيات مفصولة بفواصل. الدور النظامي (المدير العام) يقدر على كل حاجة.</summary>
public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Comma-separated <see cref="Security.Perm"/> strings.</summary>
    public string Permissions { get; set; } = "";
    public bool IsSystem { get; set; }
    public decimal MaxDiscountPercent { get; set; }

    public bool Has(string permission) =>
        IsSystem || Permissions.Split(',', StringSplitOptions.TrimEntries).Contains(permission);
}

/// <summary>سطر في سجل النشاط.</summary>
public class AuditEntry
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Details { get; set; }
}
