/*
 * Backs the users and roles screen: it lists users and roles, edits one user and one role at a
 * time through form fields, and edits a role's permissions as a fixed list of check boxes.
 * Selecting a user or role copies its values into the form, and the New commands clear the
 * selection and reset the form, with Id 0 standing for a record not yet saved. After each save or
 * delete the lists are reloaded from AuthService and the selection is found again, by Id or, for a
 * new record, by its name. The constructor loads first so NewUser can choose a default role from
 * the loaded list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>صلاحية واحدة في نموذج الدور: متعلمة ولا لأ.</summary>
public partial class PermChoice : ObservableObject
{
    /// <summary>
    /// The Perm constant written into the role's comma-separated permission string.
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// NewRole clears it and OnSelectedRoleChanged sets it from the selected role.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
}

/// <summary>المستخدمون والأدوار وصلاحيات كل دور.</summary>
public partial class UsersViewModel : ObservableObject
{
    [ObservableProperty] private List<User> _users = [];
    [ObservableProperty] private User? _selectedUser;
    [ObservableProperty] private List<Role> _roles = [];
    [ObservableProperty] private Role? _selectedRole;

    // تحرير مستخدم
    [ObservableProperty] private int _userId;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private Role? _userRole;
    [ObservableProperty] private bool _userActive = true;
    /// <summary>
    /// Sent alongside the user on save; it is cleared after a save, on selecting a user and by
    /// NewUser, so it does not carry over to another user.
    /// </summary>
    [ObservableProperty] private string _newPassword = "";

    // تحرير دور
    [ObservableProperty] private int _roleId;
    [ObservableProperty] private string _roleName = "";
    [ObservableProperty] private decimal _roleDiscount;
    /// <summary>
    /// The order of this array is the order of the check boxes and of the keys SaveRole writes.
    /// Keys a role holds that are not in this list are dropped when that role is saved.
    /// </summary>
    public List<PermChoice> Permissions { get; } = new (string Key, string Label)[]
    {
        (Perm.DashboardView, L.T("لوحة التحكم وأسعار الذهب")),
        (Perm.DashboardFinancials, L.T("أرقام لوحة التحكم المالية")),
        (Perm.PosSell, L.T("البيع")),
        (Perm.PosBuy, L.T("الشراء من العملاء")),
        (Perm.PosPriceOverride, L.T("تعديل السعر في البيع")),
        (Perm.InvoicesView, L.T("عرض الفواتير")),
        (Perm.InvoicesVoid, L.T("إلغاء الفواتير")),
        (Perm.PricesEdit, L.T("تعديل أسعار الذهب")),
        (Perm.InventoryView, L.T("عرض المخزون والموردين")),
        (Perm.InventoryManage, L.T("إدارة المخزون والموردين")),
        (Perm.InventoryAdjust, L.T("تسوية وجرد المخزون")),
        (Perm.InventoryCost, L.T("رؤية التكلفة")),
        (Perm.CustomersManage, L.T("العملاء")),
        (Perm.ExpensesView, L.T("عرض المصروفات")),
        (Perm.ExpensesManage, L.T("تسجيل المصروفات")),
        (Perm.ReportsSales, L.T("تقارير المبيعات")),
        (Perm.ReportsFinancial, L.T("التقارير المالية")),
        (Perm.AccountsView, L.T("عرض الخزنة والحسابات")),
        (Perm.AccountsManage, L.T("إدارة الخزنة والحسابات")),
        (Perm.AccountingView, L.T("عرض المحاسبة")),
        (Perm.AccountingManage, L.T("إدارة المحاسبة والقيود")),
        (Perm.SuppliersLedger, L.T("حسابات الموردين")),
        (Perm.DepositsManage, L.T("الأمانات")),
        (Perm.PawnsManage, L.T("الرهن")),
        (Perm.ShiftClose, L.T("تقفيل الوردية")),
        (Perm.EInvoiceManage, L.T("الفاتورة الإلكترونية")),
        (Perm.UsersManage, L.T("المستخدمون والصلاحيات")),
        (Perm.SettingsManage, L.T("الإعدادات")),
        (Perm.BackupManage, L.T("النسخ الاحتياطي")),
        (Perm.AuditView, L.T("سجل المراجعة")),
    }.Select(p => new PermChoice { Key = p.Key, Label = p.Label }).ToList();

    public UsersViewModel()
    {
        Load();
        NewUser();
        NewRole();
    }

    [RelayCommand]
    private void Load()
    {
        // Capture the selected Ids before the lists are replaced.
        var (userId, roleId) = (SelectedUser?.Id, SelectedRole?.Id);
        Roles = AuthService.GetRoles();
        Users = AuthService.GetUsers();
        // The reloaded lists hold new objects, so the selections are found again by Id.
        SelectedUser = Users.FirstOrDefault(u => u.Id == userId);
        SelectedRole = Roles.FirstOrDefault(r => r.Id == roleId);
        // Keeps the form's role on the same Id; if that role is gone it becomes null.
        UserRole = Roles.FirstOrDefault(r => r.Id == UserRole?.Id);
    }

    // ----- المستخدمون -----

    partial void OnSelectedUserChanged(User? value)
    {
        if (value == null) return;
        (UserId, Username, FullName, UserActive, NewPassword) = (value.Id, value.Username, value.FullName, value.IsActive, "");
        // The role is matched by RoleId among the loaded roles and becomes null if it is not
        // there.
        UserRole = Roles.FirstOrDefault(r => r.Id == value.RoleId);
    }

    [RelayCommand]
    private void NewUser()
    {
        SelectedUser = null;
        (UserId, Username, FullName, UserActive, NewPassword) = (0, "", "", true, "");
        // A new user starts on the last role, which is not the system one in a seeded shop.
        UserRole = Roles.LastOrDefault();
    }

    [RelayCommand]
    private void SaveUser()
    {
        // Read before the save so a new user, with Id 0, can be found again afterwards by name.
        var id = UserId;
        if (!Guard.Run(() => AuthService.SaveUser(new User
        {
            Id = UserId, Username = Username, FullName = FullName, RoleId = UserRole?.Id ?? 0, IsActive = UserActive,
        }, NewPassword))) return;
        // Trimmed and lower-cased for the lookup after reload, so " Cashier1 " is searched as
        // "cashier1"; the match relies on the stored username having that form.
        var name = Username.Trim().ToLowerInvariant();
        NewPassword = "";
        Load();
        // An existing user is reselected by Id, a new one by the normalised name; no match leaves
        // nothing selected.
        SelectedUser = Users.FirstOrDefault(u => id == 0 ? u.Username == name : u.Id == id);
        Dialogs.Info(L.T("تم حفظ المستخدم"));
    }

    // ----- الأدوار -----

    partial void OnSelectedRoleChanged(Role? value)
    {
        if (value == null) return;
        (RoleId, RoleName, RoleDiscount) = (value.Id, value.Name, value.MaxDiscountPercent);
        // Each box is ticked from the role's own Has check for that key.
        foreach (var p in Permissions) p.IsChecked = value.Has(p.Key);
    }

    [RelayCommand]
    private void NewRole()
    {
        SelectedRole = null;
        (RoleId, RoleName, RoleDiscount) = (0, "", 0);
        foreach (var p in Permissions) p.IsChecked = false;
    }

    [RelayCommand]
    private void SaveRole()
    {
        var id = RoleId;
        // Only trimmed, not lower-cased, so a new role is found after reload by its exact trimmed
        // name.
        var name = RoleName.Trim();
        if (!Guard.Run(() => AuthService.SaveRole(new Role
        {
            Id = RoleId, Name = RoleName, MaxDiscountPercent = RoleDiscount,
            Permissions = string.Join(',', Permissions.Where(p => p.IsChecked).Select(p => p.Key)),
        }))) return;
        Load();
        SelectedRole = Roles.FirstOrDefault(r => id == 0 ? r.Name == name : r.Id == id);
        Dialogs.Info(L.T("تم حفظ الدور"));
    }

    [RelayCommand]
    private void DeleteRole()
    {
        if (SelectedRole == null) return;
        var role = SelectedRole;
        if (!Dialogs.Confirm(L.F("حذف الدور «{0}»؟", role.Name))) return;
        if (!Guard.Run(() => AuthService.DeleteRole(role.Id))) return;
        // The form is reset before reloading so Load does not look for the deleted role's Id
        // again.
        NewRole();
        Load();
    }
}
