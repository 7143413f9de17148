/*
 * Lets the user edit sell and buy prices per karat, derive them all from one base karat, and save
 * them. Each PriceRow wraps a Karat, keeps the prices it was built with, and exposes the edited
 * prices along with the spread and change computed from them. Load rebuilds the rows and the
 * history from PriceService and picks the base row. Derive overwrites every row's prices from
 * BaseSell and BaseBuy. Save, Reset and a successful online update all end by calling Load again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>
/// One editable karat row. The original prices are kept so the screen can show the move each row
/// has made.
/// </summary>
public partial class PriceRow(Karat k) : ObservableObject
{
    public Karat Karat { get; } = k;
    /// <summary>
    /// OldSell and OldBuy are fixed when the row is built. Load rebuilds every row, so after a save
    /// or reset they hold the stored prices again and Change returns to 0.
    /// </summary>
    public decimal OldSell { get; } = k.SellPrice;
    public decimal OldBuy { get; } = k.BuyPrice;

    /// <summary>
    /// A new SellPrice refreshes Spread, Change and ChangeText, while a new BuyPrice refreshes only
    /// Spread, because Change depends on the sell price alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Spread))]
    [NotifyPropertyChangedFor(nameof(Change))]
    [NotifyPropertyChangedFor(nameof(ChangeText))]
    private decimal _sellPrice = k.SellPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Spread))]
    private decimal _buyPrice = k.BuyPrice;

    public decimal Spread => SellPrice - BuyPrice;
    public decimal Change => SellPrice - OldSell;
    /// <summary>
    /// With a Change of 0 the text is "—". A Change of 1250.5 gives "▲ 1,250.5" and a Change of -3
    /// gives "▼ 3", with the group separator taken from the current culture.
    /// </summary>
    public string ChangeText => Change == 0 ? "—" : (Change > 0 ? "▲ " : "▼ ") + System.Math.Abs(Change).ToString("#,0.##");
}

public partial class PricesViewModel : ObservableObject
{
    public bool CanEdit { get; } = Session.Can(Perm.PricesEdit);
    public bool CanUpdateOnline { get; } = Markets.OnlineUpdateAvailable;
    public ObservableCollection<PriceRow> Rows { get; } = [];
    [ObservableProperty] private PriceRow? _baseRow;
    [ObservableProperty] private decimal _baseSell, _baseBuy, _totalValue;
    [ObservableProperty] private List<PriceHistory> _history = [];

    public PricesViewModel()
    {
        Load();
    }

    /// <summary>
    /// Choosing a base row copies its current prices into BaseSell and BaseBuy. Later edits to
    /// those two fields do not write back to the row; they are only used by Derive.
    /// </summary>
    partial void OnBaseRowChanged(PriceRow? value)
    {
        if (value is null) return;
        BaseSell = value.SellPrice;
        BaseBuy = value.BuyPrice;
    }

    private void Load()
    {
        Rows.Clear();
        foreach (var k in PriceService.GetKarats(true))
            Rows.Add(new PriceRow(k));
        // The row named "21" is preferred as the base, and without one the first row is used. With
        // no rows BaseRow stays null, so Derive does nothing.
        BaseRow = Rows.FirstOrDefault(r => r.Karat.Name == "21") ?? Rows.FirstOrDefault();
        History = PriceService.GetHistory(300);
    }

    /// <summary>Derives every karat's prices from the base karat's prices by purity.</summary>
    [RelayCommand]
    private void Derive()
    {
        if (BaseRow is null) return;
        foreach (var r in Rows)
        {
            // Every row, the base row included, is recomputed from the base price, the base
            // karat's purity and this row's purity.
            r.SellPrice = PricingEngine.DerivePrice(BaseSell, BaseRow.Karat.Purity, r.Karat.Purity);
            r.BuyPrice = PricingEngine.DerivePrice(BaseBuy, BaseRow.Karat.Purity, r.Karat.Purity);
        }
    }

    [RelayCommand]
    private void Save()
    {
        if (!CanEdit) return;
        // A buy price above the sell price does not block saving. It only asks for confirmation,
        // and declining leaves the edits on screen.
        if (Rows.Any(r => r.BuyPrice > r.SellPrice) && !Dialogs.Confirm(L.T("يوجد عيار سعر شرائه أكبر من سعر بيعه. حفظ على أي حال؟"), null))
            return;

        int changed = 0;
        // changed is assigned inside the lambda. When Guard.Run returns false the method stops
        // before the message and the reload, so the edits stay unsaved on screen.
        if (!Guard.Run(() => changed = PriceService.UpdatePrices(Rows.Select(r => new PriceUpdate(r.Karat.Id, r.SellPrice, r.BuyPrice)), null)))
            return;
        // Listeners are told through the messenger before Load rebuilds the rows from the stored
        // prices.
        WeakReferenceMessenger.Default.Send(new PricesChangedMessage());
        Load();
        Dialogs.Info(changed == 0
            ? L.T("لم تتغير أي أسعار")
            : L.F("تم تحديث أسعار {0} عيار — وتم تحديث قيمة المخزون تلقائياً", changed), null);
    }

    [RelayCommand]
    private void Reset() => Load();

    [RelayCommand]
    private async Task UpdateOnline()
    {
        // The rows are reloaded only when the online update reports success.
        if (await OnlinePriceUpdater.RunAsync())
            Load();
    }
}
