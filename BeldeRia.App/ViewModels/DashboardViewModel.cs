/*
 * Builds the dashboard's view state from one DashboardService snapshot: per-karat balances and
 * their summed totals, recent invoices, alerts and a bar chart of the Last14Days series. Refresh
 * runs on construction, through its command and on every PricesChangedMessage. GoTo hands
 * navigation to the shared MainViewModel. ShowFinancials and Currency are read once when the view
 * model is created. DepositRow pairs a deposit with its karat name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public sealed record ChartBar(string Label, string ValueText, double BarHeight, bool IsToday);

public partial class DashboardViewModel : ObservableObject, IRecipient<PricesChangedMessage>
{
    private readonly MainViewModel _main;

    public bool ShowFinancials { get; } = Session.Can(Perm.DashboardFinancials);
    public string Currency { get; } = AppSettings.Currency;

    public DashboardViewModel(MainViewModel main)
    {
        _main = main;
        // The registration is weak, so the messenger does not keep this view model alive on its
        // own; each price change reruns Refresh through Receive.
        WeakReferenceMessenger.Default.Register<PricesChangedMessage>(this);
        Refresh();
    }

    [ObservableProperty] private List<KaratBalance> _balances = [];
    [ObservableProperty] private decimal _totalWeight;
    [ObservableProperty] private decimal _totalEq21;
    [ObservableProperty] private decimal _totalSellValue;
    [ObservableProperty] private decimal _totalBuyValue;
    [ObservableProperty] private DashboardSnapshot _snapshot = null!;
    [ObservableProperty] private List<ChartBar> _chart = [];
    [ObservableProperty] private List<Invoice> _recentInvoices = [];
    [ObservableProperty] private List<string> _alerts = [];
    [ObservableProperty] private string _updatedAt = "";

    [RelayCommand]
    private void Refresh()
    {
        var s = DashboardService.Get();
        Snapshot = s;
        Balances = s.Balances;
        TotalWeight = s.Balances.Sum(b => b.TotalWeight);
        TotalEq21 = s.Balances.Sum(b => b.Equivalent21);
        TotalSellValue = s.Balances.Sum(b => b.SellValue);
        TotalBuyValue = s.Balances.Sum(b => b.BuyValue);
        RecentInvoices = s.RecentInvoices;
        Alerts = s.Alerts;
        // An empty series gives max 0, which avoids calling Max on an empty sequence and sends
        // every bar to the 3 minimum.
        var max = s.Last14Days.Count == 0 ? 0 : s.Last14Days.Max(d => d.Value);
        // Bars scale against the largest value. With max 2000, a 500 value gets height 0.25 × 150
        // = 37.5, and no bar drops below 3. Values of 1000 or more show in thousands, so 2500
        // appears as "2.5k".
        Chart = s.Last14Days.Select(d => new ChartBar(
            d.Date.ToString("dd/MM"),
            d.Value >= 1000 ? (d.Value / 1000).ToString("#,0.#") + "k" : d.Value.ToString("#,0"),
            max > 0 ? Math.Max(3, (double)(d.Value / max) * 150) : 3,
            d.Date == DateTime.Today)).ToList();
        // The time uses the 12-hour clock with an AM/PM designator.
        UpdatedAt = L.T("آخر تحديث ") + DateTime.Now.ToString("hh:mm tt");
    }

    [RelayCommand]
    private void GoTo(string key) => _main.Navigate(key);

    public void Receive(PricesChangedMessage message) => Refresh();
}

public sealed record DepositRow(CustomerDeposit Deposit, string KaratName)
{
    /// <summary>
    /// A deposit with no due date is never overdue. Returned deposits never are either, and one due
    /// today is not yet overdue.
    /// </summary>
    public bool IsOverdue => Deposit.Status != DepositStatus.Returned && Deposit.DueDate is { } d && d < DateTime.Today;
}
