using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Security;

/// <summary>المستخدم الداخل حالياً ودوره. الدور النظامي يقدر على كل حاجة.</summary>
public static class Session
{
    public static User? User { get; private set; }
    public static Role? Role { get; private set; }

    public static int UserId => User?.Id ?? 0;
    public static string UserName => User?.FullName ?? "";
    public static decimal MaxDiscountPercent => Role?.MaxDiscountPercent ?? 0;

    public static void Start(User user, Role role)
    {
        User = user;
        Role = role;
    }

    public static void End()
    {
        User = null;
        Role = null;
    }

    public static bool Can(string permission) => Role?.Has(permission) == true;
}
