/*
 * Runs a point-of-sale screen that builds a gold invoice line by line, either selling to or buying
 * from a customer, and saves it through SalesService. The line fields (weight, karat price, making
 * charge, stones, discount, fees) feed BuildInput, and changing any of them re-runs
 * PricingEngine.Calculate to refresh Preview. AddLine repeats that calculation, collects approvals
 * for price overrides and large discounts, and appends a PosLine. UpdateTotals then sums the lines
 * and resets payments to all-cash, while UpdateRemaining keeps Remaining in step with each payment
 * field. Save checks payments against the credit rules, sends an InvoiceRequest, and Reset clears
 * the screen; the constructor subscribes to the scale singleton's event, and Detach removes that
 * subscription.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class PosViewModel : ObservableObject
{
    public List<Karat> Karats { get; }
    public List<ProductCategory> Categories { get; }
    /// <summary>
    /// The constructor reads MakingTypes[0], so this list must not be empty; category and item
    /// lookups use First on it and throw if a making type is missing.
    /// </summary>
    public List<Option<MakingType>> MakingTypes => Options.MakingTypes;

    /// <summary>
    /// Maps an empty path to null. It is not observable on its own, so OnIdImagePathChanged raises
    /// its change notification.
    /// </summary>
    public string IdImagePreview => string.IsNullOrEmpty(IdImagePath) ? null : IdImagePath;
    /// <summary>
    /// Decides the line direction, whether the karat's SellPrice or BuyPrice is loaded, and whether
    /// stamp fee or deduction reaches the engine. The constructor sets it from CanSell, so a user
    /// without sell permission starts in buy mode.
    /// </summary>
    [ObservableProperty] private bool _isSellMode = true;

    [ObservableProperty] private Karat? _selectedKarat;
    [ObservableProperty] private ProductCategory? _selectedCategory;

    [ObservableProperty] private string _barcode = "";
    /// <summary>
    /// Set only by ScanBarcode. While it is non-null, category changes keep the item's making
    /// settings, scale weight is not applied, AddLine skips the stock check, and the line records
    /// the item's Id and barcode.
    /// </summary>
    [ObservableProperty] private Item? _scannedItem;

    [ObservableProperty] private decimal _weight;
    [ObservableProperty] private decimal _stonesWeight;
    [ObservableProperty] private decimal _pricePerGram;
    [ObservableProperty] private Option<MakingType>? _makingType;
    [ObservableProperty] private decimal _makingValue;
    [ObservableProperty] private decimal _discount;
    [ObservableProperty] private decimal _stonesValue;
    [ObservableProperty] private decimal _stampFee;
    [ObservableProperty] private decimal _deduction;
    [ObservableProperty] private string _description = "";

    /// <summary>
    /// Null whenever Weight is zero or less, or when the engine throws ArgumentException; in that
    /// case the message goes to PreviewError.
    /// </summary>
    [ObservableProperty] private LineResult? _preview;
    [ObservableProperty] private string _previewError = "";
    /// <summary>
    /// Set from the service at construction and forced to true by every reading; nothing in this
    /// class sets it back to false.
    /// </summary>
    [ObservableProperty] private bool _scaleConnected;
    [ObservableProperty] private decimal _scaleWeight;
    [ObservableProperty] private bool _scaleStable;

    [ObservableProperty] private string _customerPhone = "";
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _customerNationalId = "";
    [ObservableProperty] private string _idImagePath = "";
    [ObservableProperty] private Account? _accountCash;
    [ObservableProperty] private Account? _accountCard;
    [ObservableProperty] private Account? _accountTransfer;
    /// <summary>
    /// Loaded once at construction. DefaultAccount only picks accounts from this list, so a default
    /// account that is not active resolves to null.
    /// </summary>
    public List<Account> Accounts { get; } = AccountService.GetActive();
    public bool ShowAccounts => Accounts.Count > 1;
    [ObservableProperty] private string _customerTaxId = "";
    [ObservableProperty] private bool _sendTax = EInvoiceService.DefaultChecked;
    public bool EInvOn => EInvoiceService.On;
    public bool EInvSelected => EInvoiceService.Mode == "selected";
    public string TaxIdLabel => EInvoiceService.Country == "SA"
        ? L.T("الرقم الضريبي للمنشأة (فاتورة قياسية)")
        : L.T("رقم التسجيل الضريبي للشركة");
    [ObservableProperty] private string _customerInfo = "";
    /// <summary>
    /// Set only when LookupCustomer finds a match, and cleared whenever the phone text changes.
    /// Editing the phone after a lookup therefore sends a null CustomerId unless the lookup is run
    /// again.
    /// </summary>
    private int? _customerId;
    public bool ShowTamara { get; } = AppSettings.TamaraEnabled;
    public bool ShowTabby { get; } = AppSettings.TabbyEnabled;

    [ObservableProperty] private decimal _saleTotal;
    [ObservableProperty] private decimal _purchaseTotal;
    [ObservableProperty] private decimal _netTotal;
    [ObservableProperty] private decimal _taxTotal;
    [ObservableProperty] private decimal _weightOut;
    [ObservableProperty] private decimal _weightIn;

    [ObservableProperty] private decimal _paidCash;
    [ObservableProperty] private decimal _paidCard;
    [ObservableProperty] private decimal _paidTransfer;
    [ObservableProperty] private decimal _paidTamara;
    [ObservableProperty] private decimal _paidTabby;
    [ObservableProperty] private decimal _remaining;
    [ObservableProperty] private bool _printAfterSave = AppSettings.PrintAfterSave;
    [ObservableProperty] private string _statusMessage = "";

    public bool ShowInstallments => ShowTamara || ShowTabby;

    /// <summary>
    /// Permissions are read once, when the view model is built; later session changes do not update
    /// them.
    /// </summary>
    public bool CanSell { get; } = Session.Can(Perm.PosSell);
    public bool CanBuy { get; } = Session.Can(Perm.PosBuy);
    public string Currency { get; } = AppSettings.Currency;
    public string RemainingLabel { get; } = AppSettings.AllowCreditSales
        ? L.T("المتبقي (آجل)") : L.T("المتبقي (يجب أن يكون صفراً)");
    public string TaxInfo { get; } = AppSettings.TaxBase == TaxBase.None
        ? L.T("بدون ضريبة")
        : L.F("ضريبة {0:0.##}% {1}", AppSettings.TaxRate, Display.Of(AppSettings.TaxBase));

    /// <summary>
    /// All lines share one direction. AddLine and SwitchMode refuse to mix sale and purchase lines.
    /// </summary>
    public ObservableCollection<PosLine> Lines { get; } = new();

    public PosViewModel()
    {
        Karats = PriceService.GetKarats(true);
        Categories = InventoryService.GetCategories(true);
        // If CanSell is false, this fires OnIsSellModeChanged before a karat is chosen.
        // ApplyKaratPrice then returns early, and the price is loaded when SelectedKarat is set
        // two lines below.
        IsSellMode = CanSell;
        MakingType = MakingTypes[0];
        // Prefers the karat named "21" and falls back to the first one. If there are no karats,
        // SelectedKarat stays null, PricePerGram stays 0, and AddLine stops at its karat check.
        SelectedKarat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault();
        StampFee = AppSettings.DefaultStampFee;
        AccountCash = DefaultAccount(PaymentMethod.Cash);
        AccountCard = DefaultAccount(PaymentMethod.Card);
        AccountTransfer = DefaultAccount(PaymentMethod.Transfer);

        ScaleConnected = ScaleService.Instance.IsConnected;
        // The singleton's event holds a delegate to this instance until Detach removes it.
        ScaleService.Instance.WeightReceived += OnScaleWeight;
    }

    public void Detach() => ScaleService.Instance.WeightReceived -= OnScaleWeight;

    /// <summary>
    /// Only stores the reading. Weight changes only when TakeScaleWeight copies ScaleWeight into
    /// it.
    /// </summary>
    private void OnScaleWeight(decimal weight, bool stable)
    {
        ScaleConnected = true;
        ScaleWeight = weight;
        ScaleStable = stable;
    }

    public bool IsBuyMode => !IsSellMode;
    public string ModeTitle => IsSellMode ? L.T("بيع للعميل") : L.T("شراء ذهب من العميل (كسر)");
    public string ModeHint => IsSellMode
        ? L.T("لو العميل معه ذهب قديم: اشترِه منه أولاً بفاتورة شراء (F2) وادفع له ثمنه، ثم اعمل فاتورة البيع هذه.")
        : L.T("فاتورة شراء مستقلة — يُدفع للعميل ثمن ذهبه كاملاً. بعد الحفظ يمكنك فتح فاتورة بيع منفصلة له.");

    /// <summary>
    /// ClearScanned runs before ApplyKaratPrice, so a scanned sale item is dropped before the price
    /// switches to the other side of the karat table.
    /// </summary>
    partial void OnIsSellModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBuyMode));
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(ModeHint));
        ClearScanned();
        ApplyKaratPrice();
        Recalculate();
    }

    partial void OnSelectedKaratChanged(Karat? value)
    {
        ApplyKaratPrice();
        Recalculate();
    }

    partial void OnSelectedCategoryChanged(ProductCategory? value)
    {
        // Category defaults apply only when no scanned item is shown, so a scanned piece keeps its
        // own making type and value.
        if (value is not null && ScannedItem is null)
        {
            MakingType = MakingTypes.First(m => m.Value == value.DefaultMakingType);
            MakingValue = value.DefaultMakingValue;
        }
        Recalculate();
    }

    private void ApplyKaratPrice()
    {
        // With no karat selected, the previous PricePerGram is left unchanged.
        if (SelectedKarat is null) return;
        PricePerGram = IsSellMode ? SelectedKarat.SellPrice : SelectedKarat.BuyPrice;
    }

    /// <summary>
    /// Every input that BuildInput reads triggers a fresh preview.
    /// </summary>
    partial void OnWeightChanged(decimal value) => Recalculate();
    partial void OnStonesWeightChanged(decimal value) => Recalculate();
    partial void OnPricePerGramChanged(decimal value) => Recalculate();
    partial void OnMakingTypeChanged(Option<MakingType>? value) => Recalculate();
    partial void OnMakingValueChanged(decimal value) => Recalculate();
    partial void OnDiscountChanged(decimal value) => Recalculate();
    partial void OnStonesValueChanged(decimal value) => Recalculate();
    partial void OnStampFeeChanged(decimal value) => Recalculate();
    partial void OnDeductionChanged(decimal value) => Recalculate();

    /// <summary>
    /// Stamp fee applies only to sales and deduction only to purchases, so a value left in the
    /// hidden field never reaches the engine. A null making type falls back to PerGram.
    /// </summary>
    private LineInput BuildInput() => new()
    {
        Direction = IsSellMode ? LineDirection.Sell : LineDirection.Buy,
        GrossWeight = Weight,
        StonesWeight = StonesWeight,
        PricePerGram = PricePerGram,
        MakingType = MakingType?.Value ?? BeldeRia.Core.Entities.MakingType.PerGram,
        MakingValue = MakingValue,
        Discount = Discount,
        StonesValue = StonesValue,
        StampFee = IsSellMode ? StampFee : 0m,
        Deduction = IsSellMode ? 0m : Deduction,
    };

    private void Recalculate()
    {
        try
        {
            // The Weight > 0 gate keeps an empty entry from reaching the engine; for example,
            // after ClearScanned sets Weight to 0, Preview becomes null with no error. Only
            // ArgumentException is caught, so other exceptions propagate.
            Preview = Weight > 0 ? PricingEngine.Calculate(BuildInput(), AppSettings.Tax) : null;
            PreviewError = "";
        }
        catch (ArgumentException ex)
        {
            Preview = null;
            PreviewError = ex.Message;
        }
    }

    // ---- Commands ---------------------------------------------------------

    [RelayCommand]
    private void SetSell() => SwitchMode(true);

    [RelayCommand]
    private void SetBuy() => SwitchMode(false);

    private void SwitchMode(bool sell)
    {
        // Returns quietly when the user lacks permission for the requested direction.
        if (sell ? !CanSell : !CanBuy) return;
        // Once lines exist, switching direction is refused. The change notifications for the
        // unchanged values make bound controls re-read them, so a toggle that was clicked returns
        // to the current mode.
        if (sell != IsSellMode && Lines.Count > 0)
        {
            Dialogs.Error(SalesService.MixedInvoiceMessage + L.T("\n\nاحفظ الفاتورة الحالية أو امسحها أولاً."));
            OnPropertyChanged(nameof(IsSellMode));
            OnPropertyChanged(nameof(IsBuyMode));
            return;
        }
        IsSellMode = sell;
    }

    [RelayCommand]
    private void SelectKarat(Karat karat) => SelectedKarat = karat;

    [RelayCommand]
    private void TakeScaleWeight()
    {
        // Checks the service's live connection rather than the ScaleConnected flag.
        if (!ScaleService.Instance.IsConnected)
        {
            Dialogs.Error(ScaleService.Instance.LastError ?? L.T("الميزان غير متصل — فعّله من الإعدادات"));
            return;
        }
        if (!ScaleStable && !Dialogs.Confirm(L.T("قراءة الميزان غير ثابتة بعد. استخدامها؟"))) return;
        // لا يُكتب الوزن فوق قطعة ممسوحة
        if (ScannedItem is not null) return;
        // Copies the last reading delivered by the scale event, whatever its age.
        Weight = ScaleWeight;
    }

    [RelayCommand]
    private void ScanBarcode()
    {
        // Leading and trailing spaces are ignored, and a blank field does nothing.
        var code = Barcode.Trim();
        if (code.Length == 0) return;

        if (!IsSellMode)
        {
            Dialogs.Error(L.T("مسح الباركود متاح في وضع البيع فقط"));
            return;
        }

        var item = InventoryService.FindByBarcode(code);
        if (item is null)
        {
            Dialogs.Error(L.F("لا توجد قطعة بالباركود {0}", code));
            return;
        }
        if (item.Status != ItemStatus.InStock)
        {
            Dialogs.Error(L.F("القطعة {0} حالتها: {1}", code, Display.Of(item.Status)));
            return;
        }
        // The same stock item cannot appear twice on one invoice.
        if (Lines.Any(l => l.Request.ItemId == item.Id))
        {
            Dialogs.Error(L.T("القطعة مضافة بالفعل للفاتورة"));
            return;
        }

        // ScannedItem is set first so that the category change two lines below skips category
        // defaults; the item's own making settings are then applied. Each setter also triggers
        // Recalculate.
        ScannedItem = item;
        // If the item's karat is not in the list, the current karat stays. Setting the karat
        // reloads PricePerGram from the table's sell price.
        SelectedKarat = Karats.FirstOrDefault(k => k.Id == item.KaratId) ?? SelectedKarat;
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == item.CategoryId);
        Weight = item.GrossWeight;
        StonesWeight = item.StonesWeight;
        MakingType = MakingTypes.First(m => m.Value == item.MakingType);
        MakingValue = item.MakingValue;
        StonesValue = item.StonesValue;
        Description = item.Name;
        Barcode = "";
        // Covers the case where every value matched the previous one, so no setter fired.
        Recalculate();
    }

    [RelayCommand]
    private void ClearScanned()
    {
        // Keeps karat, category, price per gram and stamp fee. Making settings go back to the
        // category defaults, or stay as they are when no category is selected.
        ScannedItem = null;
        Weight = 0;
        StonesWeight = 0;
        Discount = 0;
        StonesValue = 0;
        Deduction = 0;
        Description = "";
        if (SelectedCategory is { } cat)
        {
            MakingType = MakingTypes.First(m => m.Value == cat.DefaultMakingType);
            MakingValue = cat.DefaultMakingValue;
        }
    }

    [RelayCommand]
    private void AddLine()
    {
        // The checks run from cheapest to costliest, and approval dialogs come only after the
        // engine accepts the input.
        if (SelectedKarat is null) { Dialogs.Error(L.T("اختر العيار")); return; }
        // Rejects a buy line while in sell mode and a sale line while in buy mode.
        if (Lines.Any(l => l.IsBuy == IsSellMode)) { Dialogs.Error(SalesService.MixedInvoiceMessage); return; }
        if (Weight <= 0) { Dialogs.Error(L.T("اكتب الوزن أو خذه من الميزان")); return; }
        if (PricePerGram <= 0) { Dialogs.Error(L.F("سعر جرام عيار {0} غير محدد — حدّث الأسعار", SelectedKarat.Name)); return; }

        if (IsSellMode && !CanSell || !IsSellMode && !CanBuy)
        {
            Dialogs.Error(L.T("ليس لديك صلاحية هذه العملية"));
            return;
        }

        var input = BuildInput();
        LineResult computed;
        try { computed = PricingEngine.Calculate(input, AppSettings.Tax); }
        catch (ArgumentException ex) { Dialogs.Error(ex.Message); return; }

        // Without override permission, any price that differs from the table needs an approver.
        // For example, a table sell price of 250 and a typed price of 245 opens an approval
        // request, and cancelling it abandons the line.
        if (!Session.Can(Perm.PosPriceOverride))
        {
            var tablePrice = IsSellMode ? SelectedKarat.SellPrice : SelectedKarat.BuyPrice;
            if (PricePerGram != tablePrice)
            {
                var approver = Dialogs.RequestApproval(
                    L.F("تعديل سعر جرام عيار {0} من {1:N2} إلى {2:N2}", SelectedKarat.Name, tablePrice, PricePerGram),
                    r => r.Has(Perm.PosPriceOverride));
                if (approver is null) return;
                _approvals.Add(approver);
            }
        }

        // For example, a DiscountPercent of 12 with a session limit of 10 needs an approver who is
        // a system user or whose own limit is at least 12.
        if (computed.Discount > 0 && computed.DiscountPercent > Session.MaxDiscountPercent)
        {
            var pct = computed.DiscountPercent;
            var approver = Dialogs.RequestApproval(
                L.F("خصم {0:0.##}% على المصنعية ({1:N2}) — الحد المسموح لك {2:0.##}%",
                    pct, computed.Discount, Session.MaxDiscountPercent),
                r => r.IsSystem || r.MaxDiscountPercent >= pct);
            if (approver is null) return;
            _approvals.Add(approver);
        }

        if (IsSellMode && ScannedItem is null)
        {
            // بيع قطع وزنية: تنبيه عند تجاوز رصيد المخزن
            var alreadyOnInvoice = Lines.Where(l => !l.IsBuy && l.Request.KaratId == SelectedKarat.Id).Sum(l => l.NetWeight);
            // Reads stock fresh rather than from the cached Karats; First throws if the karat has
            // disappeared.
            var stock = PriceService.GetKarats(false).First(k => k.Id == SelectedKarat.Id).StockWeight;
            // For example, with 100 g in stock, 60 g already on sale lines and a new line of 45 g,
            // the total of 105 exceeds stock and needs confirmation.
            if (alreadyOnInvoice + computed.NetWeight > stock
                && !Dialogs.Confirm(L.F("رصيد عيار {0} بالمخزن {1:N3} جم فقط. متابعة البيع؟", SelectedKarat.Name, stock)))
                return;
        }

        // The stored Input is the same object that produced Result. An empty description falls
        // back to the category name, then to a karat-based label that differs by direction.
        Lines.Add(new PosLine
        {
            Request = new InvoiceLineRequest
            {
                ItemId = ScannedItem?.Id,
                KaratId = SelectedKarat.Id,
                CategoryId = SelectedCategory?.Id,
                Description = string.IsNullOrWhiteSpace(Description)
                    ? SelectedCategory?.Name ?? (IsSellMode ? L.F("ذهب عيار {0}", SelectedKarat.Name) : L.F("كسر عيار {0}", SelectedKarat.Name))
                    : Description.Trim(),
                Input = input,
            },
            Result = computed,
            KaratName = SelectedKarat.Name,
            Barcode = ScannedItem?.Barcode,
        });

        // UpdateTotals also resets the payment split to all cash.
        ClearScanned();
        StatusMessage = "";
        UpdateTotals();
    }

    [RelayCommand]
    private void RemoveLine(PosLine? line)
    {
        if (line is null) return;
        Lines.Remove(line);
        UpdateTotals();
    }

    private void UpdateTotals()
    {
        // Example: sale lines of 1,000 and 300 with no buy lines give SaleTotal 1,300, NetTotal
        // 1,300, PaidCash 1,300 and Remaining 0. A buy-only invoice of 800 gives NetTotal -800 and
        // PaidCash 800.
        SaleTotal = Lines.Where(l => !l.IsBuy).Sum(l => l.Result.LineTotal);
        PurchaseTotal = Lines.Where(l => l.IsBuy).Sum(l => l.Result.LineTotal);
        TaxTotal = Lines.Sum(l => l.Result.TaxAmount);
        WeightOut = Lines.Where(l => !l.IsBuy).Sum(l => l.NetWeight);
        WeightIn = Lines.Where(l => l.IsBuy).Sum(l => l.NetWeight);

        NetTotal = SaleTotal - PurchaseTotal;

        // Any manual payment split is discarded whenever the lines change. Each Paid setter calls
        // UpdateRemaining, and the final call covers the case where none of the values changed.
        PaidCash = Math.Abs(NetTotal);
        PaidCard = 0;
        PaidTransfer = 0;
        PaidTamara = 0;
        PaidTabby = 0;
        UpdateRemaining();
    }

    /// <summary>
    /// Returns null when no default is configured or when the default is not among the active
    /// accounts.
    /// </summary>
    private Account? DefaultAccount(PaymentMethod m) =>
        AccountService.Default(m) is int id ? Accounts.FirstOrDefault(a => a.Id == id) : null;

    partial void OnCustomerPhoneChanged(string value)
    {
        // A changed phone no longer matches the looked-up customer, so the link and the info text
        // are dropped.
        _customerId = null;
        CustomerInfo = "";
    }

    partial void OnIdImagePathChanged(string value) => OnPropertyChanged(nameof(IdImagePreview));

    public string NetLabel => NetTotal >= 0 ? L.T("المطلوب من العميل") : L.T("المدفوع للعميل");

    partial void OnNetTotalChanged(decimal value) => OnPropertyChanged(nameof(NetLabel));

    partial void OnPaidCashChanged(decimal value) => UpdateRemaining();
    partial void OnPaidCardChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTransferChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTamaraChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTabbyChanged(decimal value) => UpdateRemaining();

    private void UpdateRemaining()
    {
        // Uses the absolute net, so the same rule serves both directions. For example, NetTotal
        // -800 with PaidCash 500 leaves 300; a negative result means overpayment.
        Remaining = Math.Abs(NetTotal) - PaidCash - PaidCard - PaidTransfer - PaidTamara - PaidTabby;
    }

    [RelayCommand]
    private void PayAllCash()
    {
        PaidCash = Math.Abs(NetTotal); PaidCard = 0; PaidTransfer = 0;
        PaidTamara = 0; PaidTabby = 0;
    }

    [RelayCommand]
    private void PayAllCard()
    {
        PaidCash = 0; PaidCard = Math.Abs(NetTotal); PaidTransfer = 0;
        PaidTamara = 0; PaidTabby = 0;
    }

    [RelayCommand]
    private void PayAllInstallment(string provider)
    {
        // Refused for purchases and for an empty invoice. Any provider other than "tabby" is
        // booked to Tamara.
        if (NetTotal <= 0)
        {
            Dialogs.Error(L.T("تمارا وتابي للبيع بس — شراء الذهب بيتدفع نقدي أو تحويل"));
            return;
        }
        PaidCash = 0; PaidCard = 0; PaidTransfer = 0; PaidTamara = 0; PaidTabby = 0;
        if (provider == "tabby") PaidTabby = NetTotal; else PaidTamara = NetTotal;
    }

    [RelayCommand]
    private void LookupCustomer()
    {
        // With no match, the typed name is kept and only the link is cleared. The info text stays
        // blank when the phone is blank.
        var c = CustomerService.FindByPhone(CustomerPhone);
        if (c is null)
        {
            _customerId = null;
            CustomerInfo = string.IsNullOrWhiteSpace(CustomerPhone)
                ? "" : L.T("عميل جديد — سيتم تسجيله مع الفاتورة");
            return;
        }

        _customerId = c.Id;
        // The name is always overwritten, but national and tax ids are replaced only when the
        // record holds a value, so typed ids survive.
        CustomerName = c.Name;
        if (!string.IsNullOrWhiteSpace(c.NationalId)) CustomerNationalId = c.NationalId;
        if (!string.IsNullOrWhiteSpace(c.TaxId)) CustomerTaxId = c.TaxId;
        var balance = CustomerService.GetBalance(c.Id);
        CustomerInfo = balance > 0
            ? L.F("عميل مسجل — عليه آجل {0:N2}", balance)
            : L.T("عميل مسجل");
    }

    [RelayCommand]
    private void AttachIdImage()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("اختر صورة بطاقة العميل"),
            Filter = L.T("صور") + " (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
        };
        // Only the path is stored; Save passes it as IdImageSource, or null when it is blank.
        if (dlg.ShowDialog() == true) IdImagePath = dlg.FileName;
    }

    [RelayCommand]
    private void ClearIdImage() => IdImagePath = "";

    [RelayCommand]
    private void ClearInvoice()
    {
        // Confirmation is asked only when there is something to lose.
        if (Lines.Count > 0 && !Dialogs.Confirm(L.T("مسح الفاتورة الحالية؟"))) return;
        Reset();
    }

    /// <summary>
    /// Holds the strings returned by Dialogs.RequestApproval for this invoice. Save joins the
    /// distinct ones into ApprovedBy, and they are cleared only by Reset.
    /// </summary>
    private readonly List<string> _approvals = [];

    /// <summary>
    /// Keeps the mode, karat, category, price, stamp fee, payment accounts and print choice.
    /// Clearing the phone also fires OnCustomerPhoneChanged, and UpdateTotals zeroes all totals and
    /// payments.
    /// </summary>
    private void Reset()
    {
        Lines.Clear();
        _approvals.Clear();
        ClearScanned();
        CustomerPhone = "";
        CustomerName = "";
        CustomerNationalId = "";
        IdImagePath = "";
        CustomerTaxId = "";
        SendTax = BeldeRia.Core.EInvoice.EInvoiceService.DefaultChecked;
        CustomerInfo = "";
        _customerId = null;
        UpdateTotals();
    }

    [RelayCommand]
    private void Save()
    {
        if (Lines.Count == 0) { Dialogs.Error(L.T("الفاتورة فارغة")); return; }
        // Example: NetTotal 1,000 with payments of 1,100 gives Remaining -100 and is refused.
        if (Remaining < 0) { Dialogs.Error(L.T("المدفوع أكبر من المطلوب — راجع المبالغ")); return; }
        // Example: NetTotal 1,000 paid 700 leaves 300. That is refused when credit sales are off;
        // otherwise it needs a name, a phone and confirmation.
        if (NetTotal >= 0 && Remaining > 0 && !AppSettings.AllowCreditSales)
        {
            Dialogs.Error(L.F("المتبقي {0:N2} — ", Remaining) + SalesService.CreditDisabledMessage);
            return;
        }
        if (NetTotal >= 0 && Remaining > 0)
        {
            if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(CustomerPhone))
            {
                Dialogs.Error(L.F("يوجد متبقي {0:N2} سيُسجل آجل — اكتب اسم وهاتف العميل", Remaining));
                return;
            }
            if (!Dialogs.Confirm(L.F("سيتم تسجيل {0:N2} آجل على العميل {1}. متابعة؟", Remaining, CustomerName)))
                return;
        }
        // عند الشراء يجب أن يُسلَّم للعميل بالضبط ما يستحقه
        if (NetTotal < 0 && Remaining != 0)
        {
            Dialogs.Error(L.F("المبلغ المدفوع للعميل يجب أن يساوي {0:N2}", Math.Abs(NetTotal)));
            return;
        }

        var request = new InvoiceRequest
        {
            Lines = Lines.Select(l => l.Request).ToList(),
            CustomerId = _customerId,
            CustomerName = CustomerName,
            CustomerPhone = CustomerPhone,
            CustomerNationalId = CustomerNationalId,
            CustomerTaxId = CustomerTaxId,
            SendTax = SendTax,
            PaidCash = PaidCash,
            PaidCard = PaidCard,
            PaidTransfer = PaidTransfer,
            PaidTamara = PaidTamara,
            PaidTabby = PaidTabby,
            AccountCash = AccountCash?.Id,
            AccountCard = AccountCard?.Id,
            AccountTransfer = AccountTransfer?.Id,
            IdImageSource = string.IsNullOrWhiteSpace(IdImagePath) ? null : IdImagePath,
            ApprovedBy = _approvals.Count > 0
                ? string.Join(L.T("، "), _approvals.Distinct()) : null,
        };

        Invoice? invoice = null;
        // On failure, or if no invoice comes back, the method returns before Reset, so the invoice
        // stays on screen for another try.
        if (!Guard.Run(() => { invoice = SalesService.CreateInvoice(request); }) || invoice is null) return;

        // The checkbox choice is saved as the new default after each successful save. Printing
        // fetches the stored invoice by id, and a print failure does not undo the save.
        AppSettings.PrintAfterSave = PrintAfterSave;
        if (PrintAfterSave)
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(invoice!.Id)));

        StatusMessage = L.F("✔ تم حفظ الفاتورة {0} — الصافي {1:N2} {2}",
            invoice.Number, Math.Abs(invoice.NetTotal), Currency);

        // Captured before Reset wipes them, so a follow-up sale can reuse them.
        var wasPhone = CustomerPhone;
        var wasName = CustomerName;
        var wasNational = CustomerNationalId;

        Reset();

        // شراء ذهب من عميل ⇒ عرض طبيعي أن يطلب هو شراء ذهب جديد فوراً
        if (invoice.Type == InvoiceType.Purchase && CanSell &&
            Dialogs.Confirm(
                L.F("تم شراء ذهب العميل ودفع {0:N2} {1} له.\n\n",
                    Math.Abs(invoice.NetTotal), Currency) +
                L.T("هل يريد العميل شراء ذهب جديد؟ سيتم فتح فاتورة بيع منفصلة لنفس العميل يدفع فيها ثمن الذهب الجديد."),
                L.T("فاتورة بيع جديدة")))
        {
            // Lines are empty after Reset, so the mode change is allowed and loads sell prices.
            // Restoring the phone clears _customerId, and LookupCustomer then re-links the
            // customer.
            IsSellMode = true;
            CustomerPhone = wasPhone;
            CustomerName = wasName;
            CustomerNationalId = wasNational;
            LookupCustomer();
            StatusMessage += L.T(" — ابدأ فاتورة البيع");
        }
    }
}
