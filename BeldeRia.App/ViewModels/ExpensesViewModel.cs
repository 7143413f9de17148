/*
 * Drives the expenses screen. It loads the active categories and all categories, and lists
 * expenses for a date range and an optional category with a count and total. It records a new
 * expense with a payment method and an optional account, and deletes a selected expense after the
 * user confirms. A separate form edits categories. The constructor calls LoadCategories, which
 * sets the filter, so the filter's change hook also runs the first Load. Every write command first
 * checks CanManage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>المصروفات: الأقسام، تسجيل مصروف من حساب، والقائمة بالفترة والقسم، والحذف.</summary>
public partial class ExpensesViewModel : ObservableObject
{
    /// <summary>
    /// Read once when the view model is built, so a permission change in the session does not reach
    /// a screen that is already open.
    /// </summary>
    public bool CanManage { get; } = Session.Can(Perm.ExpensesManage);
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    public List<Option<PaymentMethod>> PaymentMethods => Options.PaymentMethods;

    // الأقسام: النشطة للتسجيل والفلتر، وكلها للتعديل
    [ObservableProperty] private List<ExpenseCategory> _categories = [];
    [ObservableProperty] private List<ExpenseCategory> _allCategories = [];
    /// <summary>
    /// Filter choices are a null-valued "all categories" entry followed by the active categories
    /// only, so an inactive category cannot be filtered on.
    /// </summary>
    [ObservableProperty] private List<Option<int?>> _filterCategories = [];

    // القائمة
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private Option<int?>? _filterCategory;
    [ObservableProperty] private List<Expense> _expenses = [];
    [ObservableProperty] private Expense? _selected;
    [ObservableProperty] private string _summary = "";

    // مصروف جديد
    [ObservableProperty] private ExpenseCategory? _category;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private DateTime _date = DateTime.Today;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private Option<PaymentMethod>? _method;
    [ObservableProperty] private Option<int?>? _account;

    // تعديل قسم
    [ObservableProperty] private ExpenseCategory? _selectedCategory;
    [ObservableProperty] private int _catId;
    [ObservableProperty] private string _catName = "";
    [ObservableProperty] private decimal _catBudget;
    [ObservableProperty] private bool _catActive = true;

    public ExpensesViewModel()
    {
        // Defaults the form to the first payment method and the first account choice; both lists
        // must be non-empty or the indexer throws.
        Method = PaymentMethods[0];
        Account = AccountChoices[0];
        LoadCategories();
    }

    private void LoadCategories()
    {
        Categories = ExpenseService.GetCategories();
        AllCategories = ExpenseService.GetCategories(includeInactive: true);
        // The current filter value is saved before the options are rebuilt. On the first call it
        // is null, which matches the "all" entry.
        var filter = FilterCategory?.Value;
        FilterCategories = [new Option<int?>(null, L.T("كل الأقسام")), .. Categories.Select(c => new Option<int?>(c.Id, c.Name))];
        // The lists hold new objects, so the choices are reselected by Id. Setting the filter
        // reloads the list.
        FilterCategory = FilterCategories.FirstOrDefault(o => o.Value == filter) ?? FilterCategories[0];
        // Keeps the chosen category if it is still active, else falls back to the first active
        // one, or null when there are none.
        Category = Categories.FirstOrDefault(c => c.Id == Category?.Id) ?? Categories.FirstOrDefault();
    }

    [RelayCommand]
    private void Load()
    {
        Expenses = ExpenseService.GetExpenses(From, To, FilterCategory?.Value);
        // For example, two expenses of 150 and 49.5 give a count of 2 and a total shown as 199.50
        // through N2.
        Summary = L.F("{0} مصروف — الإجمالي {1:N2}", Expenses.Count, Expenses.Sum(e => e.Amount));
    }

    partial void OnFilterCategoryChanged(Option<int?>? value) => Load();

    [RelayCommand]
    private void Add()
    {
        if (!CanManage) return;
        // A missing category is sent as Id 0 and a missing method as cash; the form is cleared
        // only when Guard.Run returns true.
        if (!Guard.Run(() => ExpenseService.AddExpense(new Expense
        {
            CategoryId = Category?.Id ?? 0, Amount = Amount, Date = Date, Description = Description,
            Method = Method?.Value ?? PaymentMethod.Cash, AccountId = Account?.Value,
        }))) return;
        // Category, date, method and account stay for the next entry.
        Amount = 0;
        Description = "";
        Load();
        Dialogs.Info(L.T("تم تسجيل المصروف"));
    }

    [RelayCommand]
    private void Delete()
    {
        if (!CanManage || Selected == null) return;
        // The selection is captured so the confirmation text and the delete both use the same
        // expense.
        var e = Selected;
        if (!Dialogs.Confirm(L.F("حذف المصروف {0:N2} ({1}) بتاريخ {2:yyyy/MM/dd}؟\nالمبلغ هيرجع الحساب بقيد عكسي.",
                e.Amount, e.Category?.Name, e.Date))) return;
        // Only a successful delete reloads the list.
        if (Guard.Run(() => ExpenseService.DeleteExpense(e.Id))) Load();
    }

    /// <summary>
    /// Picking a category copies its fields into the edit form. Clearing the selection leaves the
    /// fields alone, which is why NewCategory resets them itself.
    /// </summary>
    partial void OnSelectedCategoryChanged(ExpenseCategory? value)
    {
        if (value == null) return;
        (CatId, CatName, CatBudget, CatActive) = (value.Id, value.Name, value.MonthlyBudget, value.IsActive);
    }

    [RelayCommand]
    private void NewCategory()
    {
        // CatId 0 marks the form as a new category for SaveCategory.
        SelectedCategory = null;
        (CatId, CatName, CatBudget, CatActive) = (0, "", 0, true);
    }

    [RelayCommand]
    private void SaveCategory()
    {
        if (!CanManage) return;
        // The colour is kept as it is; a new category gets the service's default.
        var color = AllCategories.FirstOrDefault(c => c.Id == CatId)?.Color ?? "";
        if (!Guard.Run(() => ExpenseService.SaveCategory(new ExpenseCategory
        {
            Id = CatId, Name = CatName, Color = color, MonthlyBudget = CatBudget, IsActive = CatActive,
        }))) return;
        // Reloads both category lists and the filter options before clearing the form, so a
        // renamed or deactivated category shows at once.
        LoadCategories();
        NewCategory();
        Dialogs.Info(L.T("تم حفظ القسم"));
    }
}
