/*
 * Backs one of three stock operations, chosen by the mode string: "add", "remove", or anything
 * else as a scale count. The constructor fills the reason list for the mode, selects its first
 * reason, and picks a default karat. Changes to karat or weight raise change notifications for the
 * computed comparison properties. Execute checks that a karat is chosen, then runs the matching
 * InventoryService call inside Guard.Run and returns its result.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>إضافة ذهب للمخزون / خصم / جرد عيار.</summary>
public partial class StockOperationViewModel : ObservableObject
{
    public string Mode { get; }
    public bool IsAdd => Mode == "add";
    public bool IsRemove => Mode == "remove";
    public bool IsCount => Mode == "count";
    public string Title => Mode switch
    {
        "add" => L.T("إضافة ذهب للمخزون (توريد / رصيد افتتاحي)"),
        "remove" => L.T("خصم ذهب من المخزون"),
        _ => L.T("جرد عيار بالميزان")
    };
    public string Hint => Mode switch
    {
        "add" => L.T("استخدمها لإدخال رصيدك الحالي أول مرة (مثلاً: عيار 18 = 1000 جم، عيار 21 = 500 جم) أو لتوريد ذهب سائب من تاجر."),
        "remove" => L.T("استخدمها عند إرسال كسر للصهر أو للتاجر أو لتسوية وزن."),
        _ => L.T("زِن كل ذهب العيار الموجود بالمحل (قطع + سائب) واكتب الوزن الفعلي. البرنامج يحسب العجز أو الزيادة ويسجل تسوية.")
    };

    public List<Option<MovementReason>> Reasons { get; }
    /// <summary>
    /// With no karat selected this is 0, so Difference equals the entered weight.
    /// </summary>
    public decimal SystemWeight => Karat?.StockWeight ?? 0;
    public decimal Difference => Weight - SystemWeight;
    /// <summary>
    /// Example: system 100 g and entered 98.5 g give Difference -1.5, shown as a shortage of 1.500
    /// g; a positive value is shown as a surplus.
    /// </summary>
    public string DifferenceText => Difference == 0 ? L.T("مطابق ✓") : (Difference > 0 ? L.F("زيادة {0:#,0.000} جم", Difference) : L.F("عجز {0:#,0.000} جم", -Difference));
    public bool ShowCost { get; } = Session.Can(Perm.InventoryCost) || Session.Can(Perm.InventoryManage);
    public List<Karat> Karats { get; } = PriceService.GetKarats(true);

    [ObservableProperty] private Karat? _karat;
    [ObservableProperty] private decimal _weight;
    [ObservableProperty] private decimal _costPerGram;
    [ObservableProperty] private Option<MovementReason> _reason = null!;
    [ObservableProperty] private string _notes = "";

    public StockOperationViewModel(string mode)
    {
        Mode = mode;
        // Any mode other than "add", count included, gets the melt-out/adjustment list, although
        // the count branch of Execute never reads Reason.
        Reasons = mode == "add"
            ? new() {
                new(MovementReason.OpeningBalance, L.T("رصيد افتتاحي")),
                new(MovementReason.Supply, L.T("توريد من تاجر/ورشة")) }
            : new() {
                new(MovementReason.MeltOut, L.T("إرسال للصهر/التاجر")),
                new(MovementReason.Adjustment, L.T("تسوية")) };
        Reason = Reasons[0];
        // Prefers the karat named "21"; if none has that name it takes the first, or null when the
        // list is empty.
        Karat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault();
    }

    partial void OnKaratChanged(Karat? value)
    {
        // عند الإضافة: سعر الشراء الحالي كسعر افتراضي للوحدة
        if (value != null && IsAdd) CostPerGram = value.BuyPrice;
        // These three are computed properties with no backing field, so they must be notified by
        // hand here and in OnWeightChanged.
        OnPropertyChanged(nameof(SystemWeight)); OnPropertyChanged(nameof(Difference)); OnPropertyChanged(nameof(DifferenceText));
    }
    partial void OnWeightChanged(decimal value) { OnPropertyChanged(nameof(Difference)); OnPropertyChanged(nameof(DifferenceText)); }

    [RelayCommand]
    private void TakeScale()
    {
        if (!ScaleService.Instance.IsConnected) { Dialogs.Error(ScaleService.Instance.LastError ?? L.T("الميزان غير متصل — فعّله من الإعدادات")); return; }
        // In count mode each reading is added to the current weight, so stock can be weighed in
        // batches (300 g then 200 g gives 500 g). Other modes replace the weight.
        Weight = IsCount ? Weight + ScaleService.Instance.LastWeight : ScaleService.Instance.LastWeight;
    }

    public bool Execute()
    {
        // Checked before Guard.Run, so a missing karat returns false without calling any service.
        if (Karat == null) { Dialogs.Error(L.T("اختر العيار")); return false; }
        return Guard.Run(() =>
        {
            switch (Mode)
            {
                case "add":
                    InventoryService.AddStock(Karat.Id, Weight, CostPerGram, Reason.Value, Notes);
                    Dialogs.Info(L.F("تمت إضافة {0:#,0.000} جم لعيار {1}", Weight, Karat.Name));
                    break;
                case "remove":
                    InventoryService.RemoveStock(Karat.Id, Weight, Reason.Value, Notes);
                    Dialogs.Info(L.F("تم خصم {0:#,0.000} جم من عيار {1}", Weight, Karat.Name));
                    break;
                default: // جرد
                    // Declining throws OperationCanceledException, so StockCount is not called.
                    if (!Dialogs.Confirm(L.F("الوزن بالنظام {0:#,0.000} — الفعلي {1:#,0.000}\n{2}\n\nتسجيل نتيجة الجرد؟", SystemWeight, Weight, DifferenceText))) throw new System.OperationCanceledException();
                    {
                        // Receives the actual weighed total; a returned difference of 0 means the
                        // count matched.
                        var diff = InventoryService.StockCount(Karat.Id, Weight, Notes);
                        Dialogs.Info(diff == 0 ? L.T("الجرد مطابق ✓") : L.F("تم تسجيل تسوية جرد بفرق {0:#,0.000} جم", diff));
                    }
                    break;
            }
        });
    }
}
