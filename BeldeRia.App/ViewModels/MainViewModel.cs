/*
 * Main window view model that builds a permission-filtered navigation list and turns the selected
 * entry into a freshly created page view model. It also keeps a karat price ticker, a clock string
 * and a trial/license badge in step for binding. The constructor order matters: the menu is built
 * and messenger handlers are registered first, then the ticker and license fields are filled, and
 * only then is the first item selected, which creates the first page. Price and module messages
 * later refresh the ticker or rebuild the menu, and the clock changes only when something calls
 * Tick.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class MainViewModel : ObservableObject, IRecipient<PricesChangedMessage>, IRecipient<ModulesChangedMessage>
{
    public void RefreshLicense()
    {
        // The badge text is formatted even when not in trial; ShowTrialBadge alone decides whether
        // it is visible.
        ShowTrialBadge = LicenseManager.IsTrial;
        TrialBadge = L.F("نسخة تجريبية — متبقي {0} يوم — فعّل الآن", LicenseManager.DaysLeft);
        LicenseLine = LicenseManager.ShortStatus;
    }
    public string UserName => Session.UserName;
    public string RoleName => Session.Role?.Name ?? "";
    public string ShopName => AppSettings.ShopName;
    public bool CanEditPrices => Session.Can(Perm.PricesEdit);

    public ObservableCollection<NavItem> NavItems { get; } = new();

    /// <summary>
    /// Assigning a different item runs OnSelectedNavChanged, which replaces CurrentPage.
    /// </summary>
    [ObservableProperty] private NavItem? _selectedNav;
    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private List<Karat> _ticker = new();
    [ObservableProperty] private string _clock = "";
    /// <summary>
    /// Only set here at construction and again on each PricesChangedMessage.
    /// </summary>
    [ObservableProperty] private bool _canUpdateOnline = Markets.OnlineUpdateAvailable;
    [ObservableProperty] private bool _showTrialBadge;
    [ObservableProperty] private string _trialBadge = "";
    [ObservableProperty] private string _licenseLine = "";

    public MainViewModel()
    {
        BuildNav();
        WeakReferenceMessenger.Default.RegisterAll(this);
        RefreshTicker();
        RefreshLicense();
        // If the user has no permitted entries this is null and no page is created.
        SelectedNav = NavItems.FirstOrDefault();
    }

    private void BuildNav()
    {
        NavItems.Clear();
        // A null permission always adds the entry, so callers pass null after checking an
        // either-of-two condition themselves (pos, accounts, accounting, reports).
        void addNav(string key, string title, string glyph, string? permission, Func<object> create)
        {
            if (permission is null || Session.Can(permission))
                NavItems.Add(new NavItem { Key = key, Title = title, Glyph = glyph, Create = create });
        }
        // Menu order follows call order, and the Create lambdas run only on selection, so each
        // visit builds a new page view model.
        addNav("dashboard", L.T("لوحة التحكم"), "\uE80F", Perm.DashboardView, () => new DashboardViewModel(this));
        if (Session.Can(Perm.PosSell) || Session.Can(Perm.PosBuy))
            addNav("pos", L.T("البيع والشراء"), "\uE7BF", null, () => new PosViewModel());
        addNav("prices", L.T("أسعار الذهب"), "\uE8C7", Perm.DashboardView, () => new PricesViewModel());
        addNav("inventory", L.T("المخزون"), "\uE8F1", Perm.InventoryView, () => new InventoryViewModel());
        addNav("suppliers", L.T("الموردين"), "\uE7B8", Perm.InventoryView, () => new SuppliersViewModel());
        addNav("invoices", L.T("الفواتير"), "\uE8A5", Perm.InvoicesView, () => new InvoicesViewModel());
        addNav("einvoice", L.T("الفاتورة الإلكترونية"), "\uE8C7", Perm.EInvoiceManage, () => new EInvoiceViewModel());
        addNav("customers", L.T("العملاء"), "\uE716", Perm.CustomersManage, () => new CustomersViewModel());
        addNav("deposits", L.T("الأمانات"), "\uE72E", Perm.DepositsManage, () => new DepositsViewModel());
        addNav("pawns", L.T("الرهن"), "\uE72E", Perm.PawnsManage, () => new PawnsViewModel());
        addNav("expenses", L.T("المصروفات"), "\uE8AB", Perm.ExpensesView, () => new ExpensesViewModel());
        if (Session.Can(Perm.AccountsView) || Session.Can(Perm.AccountsManage))
            addNav("accounts", L.T("الخزنة والحسابات"), "\uE825", null, () => new AccountsViewModel());
        // ShiftService.Enabled and AccountingService.Enabled are read only when the menu is built,
        // which is why a modules change rebuilds it.
        if (ShiftService.Enabled)
            addNav("shift", L.T("تقفيل الوردية"), "\uE823", Perm.ShiftClose, () => new ShiftViewModel());
        if (AccountingService.Enabled)
        {
            if (Session.Can(Perm.AccountingView) || Session.Can(Perm.AccountingManage))
                addNav("accounting", L.T("المحاسبة"), "\uE8EF", null, () => new AccountingViewModel());
        }
        if (Session.Can(Perm.ReportsSales) || Session.Can(Perm.ReportsFinancial))
            addNav("reports", L.T("التقارير والإحصائيات"), "\uE9D2", null, () => new ReportsViewModel());
        addNav("users", L.T("المستخدمون والصلاحيات"), "\uE77B", Perm.UsersManage, () => new UsersViewModel());
        addNav("backup", L.T("النسخ الاحتياطي"), "\uE896", Perm.BackupManage, () => new BackupViewModel());
        addNav("audit", L.T("سجل المراجعة"), "\uE81C", Perm.AuditView, () => new AuditViewModel());
        addNav("settings", L.T("الإعدادات"), "\uE713", Perm.SettingsManage, () => new SettingsViewModel());
    }

    public void Receive(ModulesChangedMessage message)
    {
        BuildNav();
        // After a rebuild the old selected item is gone, so settings is chosen, or the first entry
        // if settings is not permitted.
        SelectedNav = NavItems.FirstOrDefault(n => n.Key == "settings") ?? NavItems.FirstOrDefault();
    }

    partial void OnSelectedNavChanged(NavItem? value)
    {
        // Null arrives when the selection is cleared, for example while NavItems is being rebuilt.
        if (value is null) return;
        Guard.Run(() => CurrentPage = value.Create());
    }

    [RelayCommand]
    private void GoToPrices() => Navigate("prices");

    [RelayCommand]
    private void GoToPos() => Navigate("pos");

    public void Navigate(string key)
    {
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is null) return;
        // Reassigning the same item raises no change notification, so the page is recreated
        // directly; navigating to the current page therefore reloads it.
        if (ReferenceEquals(SelectedNav, item))
            Guard.Run(() => CurrentPage = item.Create());
        else
            SelectedNav = item;
    }

    [RelayCommand]
    private void OpenGuide()
    {
        // With "pos" selected in English the relative part is guide.php?v=desktop&c=pos&lang=en,
        // resolved against ServerUrl by standard Uri rules, so a base without a trailing slash
        // loses its last path segment.
        var key = SelectedNav?.Key ?? "dashboard";
        var url = new Uri(new Uri(BeldeRia.App.Licensing.LicenseConfig.ServerUrl),
              "guide.php?v=desktop&c=" + Uri.EscapeDataString(key) + (L.IsEnglish ? "&lang=en" : ""));
        Guard.Run(() => Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }));
    }

    [RelayCommand]
    private Task UpdatePricesOnline() => OnlinePriceUpdater.RunAsync();

    public void RefreshTicker() => Ticker = PriceService.GetKarats(true);

    public void Receive(PricesChangedMessage message)
    {
        RefreshTicker();
        CanUpdateOnline = Markets.OnlineUpdateAvailable;
    }

    /// <summary>
    /// Uses DisplayCulture names and a 12-hour clock with the culture's AM/PM designator.
    /// </summary>
    public void Tick() => Clock = DateTime.Now.ToString("dddd  yyyy/MM/dd  hh:mm tt", L.DisplayCulture);
}
