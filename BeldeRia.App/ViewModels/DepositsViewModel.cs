/*
 * View model for a screen that lists customer deposits and takes in new ones. Load pulls rows,
 * per-group balances and a summary line from DepositService, filtered by Filter and Search.
 * Receive builds a CustomerDeposit from the intake fields, optionally prints a receipt, clears the
 * form and reloads. MarkReady, Return, Print and Delete act on Selected, and the first three
 * reload only when Guard.Run reports success.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>أمانات وتصليحات — عندنا إيه ولمين</summary>
public partial class DepositsViewModel : ObservableObject
{
    /// <summary>
    /// The picker shows the karats returned with true; Load also merges in the karats returned with
    /// false, so rows pointing at those karats still get a name.
    /// </summary>
    public List<Karat> Karats { get; } = PriceService.GetKarats(true);
    public List<Option<DepositKind>> Kinds { get; } = Enum.GetValues<DepositKind>().Select(k => new Option<DepositKind>(k, Display.Of(k))).ToList();
    /// <summary>
    /// -1 and -2 are sentinels, not statuses: Load turns only values of zero or more into a
    /// DepositStatus.
    /// </summary>
    public List<Option<int>> Filters { get; } = new()
    {
        new Option<int>(-1, L.T("اللي لسه عندنا")),
        new Option<int>((int)DepositStatus.Held, Display.Of(DepositStatus.Held)), new Option<int>((int)DepositStatus.Ready, Display.Of(DepositStatus.Ready)),
        new Option<int>((int)DepositStatus.Returned, Display.Of(DepositStatus.Returned)), new Option<int>(-2, L.T("الكل")),
    };

    [ObservableProperty] private Option<int> _filter;
    [ObservableProperty] private DepositRow? _selected;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<DepositRow> _deposits = new();
    [ObservableProperty] private List<DepositBalance> _balances = new();
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// This is computed, so OnBalancesChanged raises its change notice by hand whenever Balances is
    /// replaced.
    /// </summary>
    public bool HasBalances => Balances.Count > 0;

    partial void OnFilterChanged(Option<int> value) => Load();
    partial void OnBalancesChanged(List<DepositBalance> value) => OnPropertyChanged(nameof(HasBalances));

    /// <summary>
    /// Assigning Filter raises OnFilterChanged, which runs Load. Karat prefers the one named "21",
    /// then the first one, and is null if the list is empty.
    /// </summary>
    public DepositsViewModel() { Filter = Filters[0]; Kind = Kinds[0]; Karat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault(); Load(); }

    [RelayCommand]
    private void Load()
    {
        // A null Filter is treated as -1.
        var filterValue = Filter?.Value ?? -1;
        var names = Karats.ToDictionary(k => k.Id, k => k.Name);
        // TryAdd keeps the names already taken from the picker list when an Id appears in both.
        foreach (var k in PriceService.GetKarats(false)) names.TryAdd(k.Id, k.Name);
        // Filter -1 gives a null status with true as the third argument; -2 gives null with false;
        // Held gives Held with false.
        DepositStatus? status = filterValue >= 0 ? (DepositStatus)filterValue : null;
        Deposits = DepositService.List(status, Search, filterValue == -1)
            .Select(d => new DepositRow(d, names.GetValueOrDefault(d.KaratId, ""))).ToList();
        Balances = DepositService.Balances();
        // The count and weight come from Balances, but the overdue count only covers rows that the
        // current filter and search let through.
        var open = Deposits.Where(d => d.Deposit.Status != DepositStatus.Returned).ToList();
        Summary = L.F("{0} أمانة لسه عندنا — {1:N3} جم", Balances.Sum(b => b.Count), Balances.Sum(b => b.Weight))
                  + (open.Any(d => d.IsOverdue) ? " — " + L.F("{0} متأخرة", open.Count(d => d.IsOverdue)) : "");
    }

    // ===== استقبال =====
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private Option<DepositKind>? _kind;
    [ObservableProperty] private Karat? _karat;
    [ObservableProperty] private decimal _weight;
    [ObservableProperty] private int _pieces = 1;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private DateTime? _dueDate = DateTime.Today.AddDays(7);
    [ObservableProperty] private decimal _fee;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _printReceipt = true;
    [ObservableProperty] private string _customerInfo = "";

    public bool IsRepair => Kind?.Value == DepositKind.Repair;

    /// <summary>
    /// IsRepair is derived from Kind, so any view bound to it needs this notice.
    /// </summary>
    partial void OnKindChanged(Option<DepositKind>? value) => OnPropertyChanged(nameof(IsRepair));

    [RelayCommand]
    private void LookupCustomer()
    {
        // Name is filled from the customer record only while the field is empty, so typed text is
        // never overwritten.
        if (string.IsNullOrWhiteSpace(Phone)) return;
        var c = CustomerService.FindByPhone(Phone.Trim());
        if (c != null && string.IsNullOrWhiteSpace(Name)) Name = c.Name;
        var open = DepositService.OpenFor(Phone);
        CustomerInfo = c == null
            ? L.T("عميل جديد")
            : L.T("عميل مسجل") + (open.Count > 0 ? " — " + L.F("عنده {0} أمانة لسه عندنا ({1:N3} جم)", open.Count, open.Sum(d => d.Weight)) : "");
    }

    [RelayCommand]
    private void Receive()
    {
        CustomerDeposit? created = null;
        // Guard.Run returns false on failure, and created is set inside the lambda. A null Kind
        // saves as Repair, a missing karat saves Id 0, and Fee is zeroed unless the deposit is a
        // repair.
        if (!Guard.Run(() => created = DepositService.Receive(new CustomerDeposit
        {
            CustomerName = Name, CustomerPhone = Phone,
            Kind = Kind?.Value ?? DepositKind.Repair, KaratId = Karat?.Id ?? 0,
            Weight = Weight, Pieces = Pieces, Description = Description,
            Fee = IsRepair ? Fee : 0, DueDate = DueDate, Notes = Notes,
        })) || created == null) return;
        // A print failure is not checked, so the deposit stays recorded and the message still
        // shows.
        if (PrintReceipt) Guard.Run(() => PrintService.PrintDeposit(created, Karat?.Name ?? ""));
        Dialogs.Info(L.F("تم تسجيل الأمانة رقم {0}", created.Number));
        // Kind, Karat, DueDate and PrintReceipt are left as they are for the next entry.
        Name = Phone = Description = Notes = CustomerInfo = ""; Weight = Fee = 0; Pieces = 1;
        Load();
    }

    [RelayCommand]
    private void MarkReady()
    {
        if (Selected == null) return;
        if (Guard.Run(() => DepositService.MarkReady(Selected.Deposit.Id))) Load();
    }

    [RelayCommand]
    private void Return()
    {
        if (Selected == null) return;
        var row = Selected.Deposit;
        if (row.Status == DepositStatus.Returned) { Dialogs.Error(L.T("الأمانة اتسلمت قبل كده")); return; }
        decimal fee = 0;
        // For a repair, the prompt defaults to the agreed Fee, and cancelling (null) aborts. Other
        // kinds ask for confirmation instead and keep fee at 0.
        if (row.Kind == DepositKind.Repair)
        {
            var val = Dialogs.PromptNumber(L.T("تسليم الأمانة"), L.F("الأجرة المحصّلة من العميل (المتفق عليه {0:N2}) — بتدخل الخزنة", row.Fee), row.Fee);
            if (val == null) return;
            fee = val.Value;
        }
        else if (!Dialogs.Confirm(L.F("تسليم الأمانة {0} للعميل {1}؟\n{2:N3} جم — {3}", row.Number, row.CustomerName, row.Weight, row.Description))) return;
        // The handover always passes the stored customer name, cash as the payment method, and
        // null as the last argument.
        if (Guard.Run(() => DepositService.Return(row.Id, row.CustomerName, fee, PaymentMethod.Cash, null))) Load();
    }

    [RelayCommand] private void Print() { if (Selected != null) Guard.Run(() => PrintService.PrintDeposit(Selected.Deposit, Selected.KaratName)); }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        if (!Dialogs.Confirm(L.F("حذف الأمانة {0}؟ (لو اتسجلت غلط بس)", Selected.Deposit.Number))) return;
        // Once confirmed, a failed delete leaves the list unchanged, with no reload.
        if (Guard.Run(() => DepositService.Delete(Selected.Deposit.Id))) Load();
    }
}
