/*
 * Backs a form that adds a new inventory piece or edits an existing one, depending on whether an
 * Item was passed to the constructor. The constructor either seeds defaults (a generated barcode,
 * the karat named "21" or else the first one, and that karat's buy price) or copies every field
 * from the item. Change hooks then re-announce the computed NetWeight and ShowPostToSupplier, and,
 * for new pieces only, pull cost and making defaults from the chosen karat and category. Save
 * builds a fresh Item from the current fields, adds or updates it through Guard.Run, and prints a
 * label only after a successful save.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>إضافة قطعة جديدة للمخزون أو تعديل بيانات قطعة موجودة.</summary>
public partial class PieceEditViewModel : ObservableObject
{
    /// <summary>
    /// A null value means adding; otherwise its Id is copied into the saved Item so the update
    /// targets the same record.
    /// </summary>
    private readonly Item? _original;
    public bool IsNew => _original is null;
    public string Title => IsNew ? Core.Localization.L.T("إضافة قطعة جديدة للمخزون") : Core.Localization.L.T("تعديل بيانات القطعة");

    public List<Option<MakingType>> MakingTypes => Options.MakingTypes;
    /// <summary>
    /// Supplier and brand lists are read once, when the view model is built.
    /// </summary>
    public List<string> Suppliers { get; } = SupplierService.GetActive().Select(s => s.Name).ToList();
    public List<string> Brands { get; } = InventoryService.GetBrands();
    /// <summary>هل يرى المستخدم السعر الشرائي والشغل.</summary>
    public bool ShowCost { get; } = Core.Security.Session.Can(Core.Security.Perm.InventoryCost) || Core.Security.Session.Can(Core.Security.Perm.InventoryManage);
    [ObservableProperty] private string _barcode = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private Karat? _karat;
    [ObservableProperty] private ProductCategory? _category;
    [ObservableProperty] private decimal _grossWeight;
    [ObservableProperty] private decimal _stonesWeight;
    [ObservableProperty] private Option<MakingType>? _makingType;
    [ObservableProperty] private decimal _makingValue;
    [ObservableProperty] private decimal _stonesValue;
    [ObservableProperty] private decimal _costPerGram;
    [ObservableProperty] private decimal _costMaking;
    [ObservableProperty] private string _supplier = "";
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _rfid = "";
    [ObservableProperty] private decimal _scaleWeight;

    public List<Karat> Karats { get; } = PriceService.GetKarats(activeOnly: true);
    public List<ProductCategory> Categories { get; } = InventoryService.GetCategories(activeOnly: true);
    public bool RfidEnabled { get; } = AppSettings.RfidEnabled;

    [ObservableProperty] private bool _printLabel = true;
    /// <summary>عند تعريف المورد يمكن تفعيل تسجيل الشراء في كشف حساب المورد.</summary>
    [ObservableProperty] private bool _postToSupplier = true;
    /// <summary>هل يظهر خيار تسجيل الشراء في حساب المورد.</summary>
    public bool ShowPostToSupplier => !string.IsNullOrWhiteSpace(Supplier) && !FromLoose;
    /// <summary>القطعة اللي دخلت من كسر (ذهب تالف) — لا تتسجل كشراء جديد.</summary>
    [ObservableProperty] private bool _fromLoose;

    public PieceEditViewModel(Item? item)
    {
        _original = item;
        // Set before the branch so a new piece starts on the first making type; for an existing
        // item it is replaced further down.
        MakingType = MakingTypes[0];
        if (item is null)
        {
            Barcode = InventoryService.GenerateBarcode();
            Karat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault();
            CostPerGram = Karat?.BuyPrice ?? 0;
            return;
        }
        Barcode = item.Barcode; Name = item.Name;
        // A karat or category deactivated since is added to its list, so the piece keeps it.
        if (Karats.All(k => k.Id != item.KaratId)) Karats.AddRange(PriceService.GetKarats(activeOnly: false).Where(k => k.Id == item.KaratId));
        if (Categories.All(c => c.Id != item.CategoryId)) Categories.AddRange(InventoryService.GetCategories(activeOnly: false).Where(c => c.Id == item.CategoryId));
        // Assigning Karat and Category here fires their hooks, but IsNew is false, so the stored
        // cost and making values copied below are not overwritten by defaults.
        Karat = Karats.FirstOrDefault(k => k.Id == item.KaratId);
        Category = Categories.FirstOrDefault(c => c.Id == item.CategoryId);
        GrossWeight = item.GrossWeight; StonesWeight = item.StonesWeight;
        // First throws if the item's making type has no matching option.
        MakingType = MakingTypes.First(m => m.Value == item.MakingType);
        MakingValue = item.MakingValue; StonesValue = item.StonesValue;
        CostPerGram = item.CostPerGram; CostMaking = item.CostMaking;
        Supplier = item.Supplier ?? ""; Location = item.Location ?? ""; Notes = item.Notes ?? "";
        Brand = item.Brand ?? ""; Rfid = item.Rfid ?? "";
        // Edits default to no label, so saving does not reprint unless the user asks;
        // PostToSupplier starts from the ledger's answer for this item's Id.
        PrintLabel = false; PostToSupplier = SupplierLedgerService.IsPiecePosted(item.Id);
    }

    /// <summary>وزن القطعة الصافي (بعد خصم الأحجار).</summary>
    public decimal NetWeight => System.Math.Max(0, GrossWeight - StonesWeight);

    /// <summary>تغيير العيار بعد الحفظ يفسد تكلفة القطعة.</summary>
    public bool CanChangeKarat => IsNew;

    partial void OnKaratChanged(Karat? value)
    {
        // Only new pieces take the karat's buy price as their cost; an edited piece keeps its
        // saved cost.
        if (IsNew && value is not null) CostPerGram = value.BuyPrice;
    }

    partial void OnCategoryChanged(ProductCategory? value)
    {
        if (value is null || !IsNew) return;
        // First throws if the category's default making type has no matching option.
        MakingType = MakingTypes.First(m => m.Value == value.DefaultMakingType);
        MakingValue = value.DefaultMakingValue;
        // The category name fills Name only when it is blank, so a typed name survives a category
        // change.
        if (string.IsNullOrWhiteSpace(Name)) Name = value.Name;
    }

    /// <summary>
    /// NetWeight and ShowPostToSupplier are computed, so the bound view only refreshes them when
    /// these hooks raise change notifications.
    /// </summary>
    partial void OnGrossWeightChanged(decimal value) => OnPropertyChanged(nameof(NetWeight));
    partial void OnStonesWeightChanged(decimal value) => OnPropertyChanged(nameof(NetWeight));
    partial void OnSupplierChanged(string value) => OnPropertyChanged(nameof(ShowPostToSupplier));
    partial void OnFromLooseChanged(bool value) => OnPropertyChanged(nameof(ShowPostToSupplier));

    [RelayCommand]
    private void TakeScale()
    {
        // When the scale is disconnected, its last error, or a fallback message, is shown and the
        // weight stays unchanged.
        if (!ScaleService.Instance.IsConnected)
        { Dialogs.Error(ScaleService.Instance.LastError ?? Core.Localization.L.T("الميزان غير متصل — فعّله من الإعدادات")); return; }
        GrossWeight = ScaleService.Instance.LastWeight;
    }

    /// <summary>يحفظ ويرجع القطعة (أو null لو فشل الحفظ). لو اخترت طباعة يطبع الليبل بعد الحفظ.</summary>
    public Item? Save()
    {
        // Missing selections become Id 0 and the PerGram making type.
        var e = new Item
        {
            Id = _original?.Id ?? 0, Barcode = Barcode, Name = Name, KaratId = Karat?.Id ?? 0,
            CategoryId = Category?.Id ?? 0, GrossWeight = GrossWeight, StonesWeight = StonesWeight,
            MakingType = MakingType?.Value ?? Core.Entities.MakingType.PerGram, MakingValue = MakingValue,
            StonesValue = StonesValue, CostPerGram = CostPerGram, CostMaking = CostMaking,
            Supplier = Supplier, Location = Location, Notes = Notes, Brand = Brand, Rfid = Rfid
        };
        Item? saved = null;
        // Save counts as successful only when Guard.Run reports success and saved was assigned
        // inside it.
        var ok = Guard.Run(() =>
        {
            // New pieces are recorded as a purchase, passing the loose and supplier flags; an
            // update returns the built Item itself.
            if (IsNew) saved = InventoryService.AddPiece(e, Core.Entities.MovementReason.Purchase, fromLoose: FromLoose,
                postToSupplier: PostToSupplier);
            else { InventoryService.UpdatePiece(e, postToSupplier: PostToSupplier); saved = e; }
        });
        if (!ok || saved is null) return null;
        // Printing runs in its own Guard.Run and its result is ignored, so a failed print still
        // returns the saved piece.
        if (PrintLabel) Guard.Run(() => PrintService.PrintLabel(saved, Karat?.Name ?? ""));
        return saved;
    }
}
