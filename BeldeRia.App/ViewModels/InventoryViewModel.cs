/*
 * Backs an inventory screen that shows per-karat stock balances with totals, a filtered list of
 * pieces, a dated movement log, and alerts for low and slow-moving stock with editable limits. The
 * constructor builds the filter option lists, selects their first entries and then loads
 * everything through Refresh and LoadAlerts. Refresh recomputes the totals and then reruns the
 * piece search and the movement query, so all three views reflect the same moment. Commands that
 * open a dialog or change stock call Refresh only when the dialog returns true or Guard.Run
 * reports success. Permission flags are read from Session once, when the view model is created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Views;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class InventoryViewModel : ObservableObject
{
    /// <summary>تنبيهات الحد الأدنى — أصناف لسه ورطة/عيار/راكدة</summary>
    [ObservableProperty] private List<LowCategory> _lowCategories = new();
    [ObservableProperty] private List<LowKarat> _lowKarats = new();
    [ObservableProperty] private List<SlowItem> _slowItems = new();
    [ObservableProperty] private List<LimitRow> _categoryLimits = new();
    [ObservableProperty] private List<LimitRow> _karatLimits = new();
    /// <summary>
    /// Starts from the service default; LoadAlerts passes it to SlowItems, and SaveLimits saves it
    /// together with the limits.
    /// </summary>
    [ObservableProperty] private int _slowDays = StockAlertService.SlowDays;
    [ObservableProperty] private string _alertsSummary = "";
    [ObservableProperty] private string _slowSummary = "";
    [RelayCommand]
    private void LoadAlerts()
    {
        LowCategories = StockAlertService.LowCategories();
        LowKarats = StockAlertService.LowKarats();
        SlowItems = StockAlertService.SlowItems(SlowDays);
        // Counts the slow pieces and totals their net weight to three decimals.
        SlowSummary = L.F("{0} قطعة — {1:N3} جم", SlowItems.Count, SlowItems.Sum(s => s.Item.NetWeight));
        // The all-clear text appears only when the three alert counts add up to zero; with 2 low
        // categories, 0 karats and 5 slow pieces, the count message gets 2, 0 and 5.
        AlertsSummary = LowCategories.Count + LowKarats.Count + SlowItems.Count == 0
            ? L.T("✔ مفيش تنبيهات — المخزون تمام")
            : L.F("{0} صنف قرب يخلص — {1} عيار تحت الحد — {2} قطعة راكدة",
                LowCategories.Count, LowKarats.Count, SlowItems.Count);

        var pieces = InventoryService.GetPieces(new PieceFilter { Status = ItemStatus.InStock });
        // Counts in-stock pieces per category; GetValueOrDefault shows 0 for a category that has
        // no pieces in stock.
        var stock = pieces.GroupBy(i => i.CategoryId).ToDictionary(g => g.Key, g => g.Count());
        CategoryLimits = InventoryService.GetCategories(true)
            .Select(c => new LimitRow
            {
                Id = c.Id,
                Name = L.T(c.Name),
                Current = L.F("{0} قطعة", stock.GetValueOrDefault(c.Id)),
                Min = c.MinPieces
            }).ToList();
        KaratLimits = PriceService.GetKarats(true)
            .Select(k => new LimitRow
            {
                Id = k.Id,
                Name = k.Name,
                Current = L.F("{0:N3} جم", k.StockWeight),
                Min = k.MinWeight
            }).ToList();
    }

    [RelayCommand]
    private void SaveLimits()
    {
        // Without manage permission the command returns silently and the edited limits stay
        // unsaved.
        if (!CanManage) return;
        if (!Guard.Run(() =>
        {
            StockAlertService.SaveLimits(
                CategoryLimits.Select(c => (c.Id, (int)Math.Round(c.Min))),
                KaratLimits.Select(k => (k.Id, k.Min)),
                SlowDays);
        })) return;
        // Reloading after the save rebuilds the rows and alert lists from stored values; this step
        // is skipped when Guard.Run returns false.
        LoadAlerts();
        Dialogs.Info(L.T("تم حفظ حدود التنبيه"));
    }

    /// <summary>
    /// Evaluated once at construction, so a later change in session permissions is not picked up by
    /// this instance.
    /// </summary>
    public bool CanManage { get; } = Session.Can(Perm.InventoryManage);
    public bool CanAdjust { get; } = Session.Can(Perm.InventoryAdjust);
    public bool ShowCost { get; } = Session.Can(Perm.InventoryCost);
    public List<Option<int?>> KaratOptions { get; }
    public List<Option<int?>> CategoryOptions { get; }
    /// <summary>
    /// InStock comes first because the constructor selects index 0; the null entry means no status
    /// filter.
    /// </summary>
    public List<Option<ItemStatus?>> StatusOptions { get; } =
    [
        new(ItemStatus.InStock, L.T("بالمخزن")),
        new(ItemStatus.Sold, L.T("مباعة")),
        new(ItemStatus.Removed, L.T("مستبعدة")),
        new(null, L.T("الكل"))
    ];

    [ObservableProperty] private List<KaratBalance> _balances = new();
    [ObservableProperty] private decimal _totalWeight;
    [ObservableProperty] private decimal _totalEq21;
    [ObservableProperty] private decimal _totalSellValue;
    [ObservableProperty] private decimal _totalCost;
    [ObservableProperty] private Option<int?>? _filterKarat;
    [ObservableProperty] private Option<int?>? _filterCategory;
    [ObservableProperty] private Option<ItemStatus?>? _filterStatus;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private int _tab;

    [ObservableProperty] private List<PieceRow> _pieces = new();
    [ObservableProperty] private PieceRow? _selectedPiece;
    [ObservableProperty] private string _piecesSummary = "";

    /// <summary>
    /// By default the movement log covers the last 30 days up to today.
    /// </summary>
    [ObservableProperty] private DateTime _movFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _movTo = DateTime.Today;
    [ObservableProperty] private Option<int?>? _movKarat;
    [ObservableProperty] private List<MovementRow> _movements = new();

    public InventoryViewModel()
    {
        var karats = PriceService.GetKarats();
        KaratOptions = [new Option<int?>(null, L.T("كل الأعيرة")), .. karats.Select(k => new Option<int?>(k.Id, k.DisplayName))];
        CategoryOptions = [new Option<int?>(null, L.T("كل الأصناف")), .. InventoryService.GetCategories().Select(c => new Option<int?>(c.Id, c.Name))];
        // Assigning the backing fields skips the generated change handlers, so no search runs
        // before Refresh performs the first one.
        _filterKarat = KaratOptions[0];
        _filterCategory = CategoryOptions[0];
        _filterStatus = StatusOptions[0];
        _movKarat = KaratOptions[0];
        Refresh();
        LoadAlerts();
    }

    [RelayCommand]
    private void Refresh()
    {
        Balances = InventoryService.GetBalances();
        // Every total is a plain sum over the balance rows that were just loaded.
        TotalWeight = Balances.Sum(b => b.TotalWeight);
        TotalEq21 = Balances.Sum(b => b.Equivalent21);
        TotalSellValue = Balances.Sum(b => b.SellValue);
        TotalCost = Balances.Sum(b => b.CostValue);
        SearchPieces();
        LoadMovements();
    }

    [RelayCommand]
    private void SearchPieces()
    {
        // An option whose Value is null sends null, which leaves that criterion unfiltered.
        var list = InventoryService.GetPieces(new PieceFilter
        {
            KaratId = FilterKarat?.Value,
            CategoryId = FilterCategory?.Value,
            Status = FilterStatus?.Value,
            Search = Search
        });
        Pieces = list.Select(i => new PieceRow(i)).ToList();
        PiecesSummary = L.F("{0} قطعة — إجمالي الوزن الصافي {1:#,0.000} جم", list.Count, list.Sum(i => i.NetWeight));
    }

    [RelayCommand]
    private void LoadMovements()
    {
        // Nothing reacts to a change in the dates or MovKarat, so new values take effect only when
        // this command or Refresh runs.
        Movements = InventoryService.GetMovements(MovFrom, MovTo, MovKarat?.Value)
            .Select(m => new MovementRow(m)).ToList();
    }

    [RelayCommand]
    private void AddPiece()
    {
        if (!CanManage) return;
        var win = new PieceWindow(null) { Owner = System.Windows.Application.Current.MainWindow };
        if (win.ShowDialog() == true) Refresh();
    }

    [RelayCommand]
    private void EditPiece()
    {
        if (!CanManage || SelectedPiece == null) return;
        // Only in-stock pieces can be edited; other statuses get an error and no window opens.
        if (SelectedPiece.Item.Status != ItemStatus.InStock)
        {
            Dialogs.Error(L.T("يمكن تعديل القطع الموجودة بالمخزن فقط"));
            return;
        }
        var win = new PieceWindow(SelectedPiece.Item) { Owner = System.Windows.Application.Current.MainWindow };
        if (win.ShowDialog() == true) Refresh();
    }

    [RelayCommand]
    private void RemovePiece()
    {
        if (SelectedPiece == null) return;
        var piece = SelectedPiece.Item;
        if (piece.Status != ItemStatus.InStock)
        {
            Dialogs.Error(L.T("القطعة ليست بالمخزن"));
            return;
        }
        // Removal needs an authorization that returns the approver, then a non-blank reason;
        // cancelling either step leaves the piece unchanged.
        var by = Dialogs.Authorize(Perm.InventoryAdjust, L.F("استبعاد القطعة {0} ({1:N3} جم) من المخزون", piece.Barcode, piece.NetWeight));
        if (by == null) return;
        var reason = Dialogs.Prompt(L.T("استبعاد قطعة"), L.T("سبب الاستبعاد (تالفة / للصهر / مرتجع للمورد...)"));
        if (string.IsNullOrWhiteSpace(reason)) return;
        // The stored note joins the reason and the approver returned by Authorize.
        if (Guard.Run(() => InventoryService.RemovePiece(piece.Id, L.F("{0} — بموافقة {1}", reason, by)))) Refresh();
    }

    [RelayCommand]
    private void PrintLabel()
    {
        if (SelectedPiece == null) return;
        Guard.Run(() => PrintService.PrintLabel(SelectedPiece.Item, SelectedPiece.KaratName));
    }

    [RelayCommand]
    private void PrintAllLabels()
    {
        // Only in-stock pieces from the list currently shown are printed, so the active filters
        // decide the batch.
        var pieces = Pieces.Where(p => p.Item.Status == ItemStatus.InStock).ToList();
        if (pieces.Count == 0)
        {
            Dialogs.Error(L.T("مفيش قطع بالمخزن في القائمة"));
            return;
        }
        if (!Dialogs.Confirm(L.F("طباعة {0} تيكيت للقطع المعروضة؟", pieces.Count))) return;
        Guard.Run(() => LabelPrinter.Print(pieces.Select(p => (p.Item, p.KaratName)).ToList()));
    }

    public bool RfidEnabled { get; } = AppSettings.RfidEnabled;

    [RelayCommand]
    private void RfidCount()
    {
        new RfidCountWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void StockOperation(string mode)
    {
        // The "add" mode needs manage permission; every other mode needs an adjust authorization,
        // and "count" picks the reconciliation prompt while any other mode uses the deduction
        // prompt.
        if (mode == "add" && !CanManage) return;
        if (mode != "add" && Dialogs.Authorize(Perm.InventoryAdjust, mode == "count" ? L.T("جرد وتسوية المخزون") : L.T("خصم ذهب من المخزون")) == null) return;

        var win = new StockWindow(mode) { Owner = System.Windows.Application.Current.MainWindow };
        if (win.ShowDialog() == true) Refresh();
    }

    /// <summary>
    /// Changing the karat, category or status filter reruns the search at once; the Search text has
    /// no such handler, so it applies only when SearchPieces runs.
    /// </summary>
    partial void OnFilterKaratChanged(Option<int?>? value) => SearchPieces();
    partial void OnFilterCategoryChanged(Option<int?>? value) => SearchPieces();
    partial void OnFilterStatusChanged(Option<ItemStatus?>? value) => SearchPieces();
}
