/*
 * Handles login, approval by a second user, user and role maintenance, and password changes. Each
 * method opens its own context and adds its audit entry with `AuditService.Add`, so the entry is
 * committed in the same `SaveChanges` as the change. Usernames are trimmed and lower-cased both
 * when stored and when looked up. A successful `Login` starts the session that `Logout` ends.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>تسجيل الدخول وإدارة المستخدمين والأدوار</summary>
public static class AuthService
{
    /// <summary>يدخل المستخدم. ترجع رسالة الخطأ، أو null لو الدخول تم</summary>
    public static string Login(string username, string password)
    {
        using var db = Db.Create();
        // Matches the trimmed, lower-case form that `SaveUser` stores.
        var name = username.Trim().ToLowerInvariant();
        var user = db.Users.Include(u => u.Role).FirstOrDefault(u => u.Username == name);
        // An unknown user and a wrong password give the same message. The failed attempt is saved
        // under the typed name.
        if (user == null || !PasswordHasher.Verify(password, user.PasswordHash))
        {
            AuditService.Add(db, L.T("محاولة دخول فاشلة"), L.F("اسم المستخدم: {0}", name), name);
            db.SaveChanges();
            return L.T("اسم المستخدم أو كلمة المرور غير صحيحة");
        }
        // Checked only after the password matches. A disabled user gets no audit entry and nothing
        // is saved.
        if (!user.IsActive)
            return L.T("هذا المستخدم موقوف — راجع المدير");
        user.LastLogin = DateTime.Now;
        AuditService.Add(db, L.T("تسجيل دخول"), userName: user.FullName);
        db.SaveChanges();
        // The session starts only after the last-login time and audit entry are saved.
        Session.Start(user, user.Role);
        return null;
    }

    public static void Logout()
    {
        if (Session.User != null)
            AuditService.Log(L.T("تسجيل خروج"));
        Session.End();
    }

    /// <summary>
    /// يتحقق من شخص تاني غير اللي عامل الحركة (زي المدير يعتمد خصم الكاشير).
    /// بيرجع المستخدم لو الاسم والباسورد صح ودوره يقدر يعمل الحركة دي.
    /// </summary>
    public static User VerifyApprover(string username, string password, Func<Role, bool> canApprove)
    {
        using var db = Db.Create();
        var name = username.Trim().ToLowerInvariant();
        // Disabled users are filtered out in the query, so they return null just like a wrong
        // password.
        var user = db.Users.Include(u => u.Role).FirstOrDefault(u => u.Username == name && u.IsActive);
        if (user == null || !PasswordHasher.Verify(password, user.PasswordHash))
            return null;
        // The caller's predicate decides whether the role may approve. A valid login without that
        // right still gives null.
        return canApprove(user.Role) ? user : null;
    }

    public static List<User> GetUsers()
    {
        using var db = Db.Create();
        return db.Users.Include(u => u.Role).OrderBy(u => u.Id).ToList();
    }

    public static List<Role> GetRoles()
    {
        using var db = Db.Create();
        return db.Roles.OrderBy(r => r.Id).ToList();
    }

    public static void SaveUser(User input, string newPassword)
    {
        using var db = Db.Create();
        var username = input.Username.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(username))
            throw new InvalidOperationException(L.T("اكتب اسم المستخدم"));
        if (string.IsNullOrWhiteSpace(input.FullName))
            throw new InvalidOperationException(L.T("اكتب الاسم بالكامل"));
        // Excludes the user's own Id so that an edit keeping the same username passes.
        if (db.Users.Any(u => u.Username == username && u.Id != input.Id))
            throw new InvalidOperationException(L.T("اسم المستخدم مستخدم من قبل"));
        // An empty password means keep the current one on edit. One to three characters are
        // rejected.
        if (!string.IsNullOrEmpty(newPassword) && newPassword.Length < 4)
            throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));
        var newRole = db.Roles.Find(input.RoleId)
            ?? throw new InvalidOperationException(L.T("اختر الدور"));

        User user;
        // An Id of 0 marks a new user, which requires a password.
        if (input.Id == 0)
        {
            if (string.IsNullOrEmpty(newPassword))
                throw new InvalidOperationException(L.T("اكتب كلمة المرور للمستخدم الجديد"));
            user = new User { CreatedAt = DateTime.Now };
            db.Users.Add(user);
        }
        else
        {
            user = db.Users.Include(u => u.Role).First(u => u.Id == input.Id);
            // Blocks moving the last active system-role user out of a system role, or disabling
            // it. With two active admins, disabling one finds a count of 1 and is allowed. With
            // one, the count is 0 and it throws.
            if (user.Role.IsSystem && (!newRole.IsSystem || !input.IsActive)
                && db.Users.Count(u => u.IsActive && u.Role.IsSystem && u.Id != user.Id) == 0)
                throw new InvalidOperationException(L.T("لا يمكن إلغاء آخر مدير عام نشط في النظام"));
        }
        user.Username = username;
        user.FullName = input.FullName.Trim();
        user.RoleId = newRole.Id;
        user.IsActive = input.IsActive;
        // The hash changes only when a new password is given.
        if (!string.IsNullOrEmpty(newPassword))
            user.PasswordHash = PasswordHasher.Hash(newPassword);
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة مستخدم") : L.T("تعديل مستخدم"),
            L.F("{0} ({1}) — الدور: {2}{3}", user.FullName, username, newRole.Name,
                string.IsNullOrEmpty(newPassword) ? "" : " — تغيير كلمة المرور"));
        db.SaveChanges();
    }

    /// <summary>طوارئ: إعادة تعيين كلمة سر المدير باستخدام كود من سيرفر التراخيص</summary>
    public static string ResetAdminPassword(string newPassword)
    {
        // Length is checked before the database is opened.
        if (newPassword.Length < 4)
            throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));
        using var db = Db.Create();
        // Picks the system-role user with the lowest Id, resets its password and re-enables it.
        var admin = db.Users.Include(u => u.Role)
                .Where(u => u.Role != null && u.Role.IsSystem)
                .OrderBy(u => u.Id).FirstOrDefault()
            ?? throw new InvalidOperationException(L.T("مفيش مستخدم مدير عام في البرنامج"));
        admin.PasswordHash = PasswordHasher.Hash(newPassword);
        admin.IsActive = true;
        AuditService.Add(db, L.T("إعادة تعيين كلمة سر المدير"), L.T("بكود من سيرفر التراخيص"), admin.FullName);
        db.SaveChanges();
        return admin.Username;
    }

    public static void ChangeOwnPassword(string oldPassword, string newPassword)
    {
        using var db = Db.Create();
        // `First` throws if the session's user Id is not in the table.
        var user = db.Users.First(u => u.Id == Session.UserId);
        if (!PasswordHasher.Verify(oldPassword, user.PasswordHash))
            throw new InvalidOperationException(L.T("كلمة المرور الحالية غير صحيحة"));
        if (newPassword.Length < 4)
            throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        AuditService.Add(db, L.T("تغيير كلمة المرور"));
        db.SaveChanges();
    }

    public static void SaveRole(Role input)
    {
        using var db = Db.Create();
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new InvalidOperationException(L.T("اكتب اسم الدور"));
        if (input.MaxDiscountPercent < 0 || input.MaxDiscountPercent > 100)
            throw new InvalidOperationException(L.T("نسبة الخصم يجب أن تكون بين 0 و 100"));
        Role role;
        if (input.Id == 0)
        {
            role = new Role();
            db.Roles.Add(role);
        }
        else
        {
            role = db.Roles.First(r => r.Id == input.Id);
        }
        role.Name = input.Name.Trim();
        // System roles keep their permissions and discount limit, so only the name changes. The 0
        // to 100 range is still validated beforehand.
        if (!role.IsSystem)
        {
            role.Permissions = input.Permissions;
            role.MaxDiscountPercent = input.MaxDiscountPercent;
        }
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة دور") : L.T("تعديل دور"),
            L.F("{0}: {1} — خصم {2}%", role.Name, role.Permissions, role.MaxDiscountPercent));
        db.SaveChanges();
    }

    public static void DeleteRole(int roleId)
    {
        using var db = Db.Create();
        var role = db.Roles.First(r => r.Id == roleId);
        if (role.IsSystem)
            throw new InvalidOperationException(L.T("لا يمكن حذف دور المدير العام"));
        // Any assigned user, active or not, blocks the delete.
        if (db.Users.Any(u => u.RoleId == roleId))
            throw new InvalidOperationException(L.T("يوجد مستخدمون على هذا الدور — انقلهم أولاً"));
        db.Roles.Remove(role);
        AuditService.Add(db, L.T("حذف دور"), role.Name);
        db.SaveChanges();
    }
}
