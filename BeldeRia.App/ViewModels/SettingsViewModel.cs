/*
 * Backs the settings screen. Each observable field is seeded from the static AppSettings, or from
 * the ShiftService and AccountingService flags, and is edited in memory until Save validates it
 * and writes it back. The label fields drive a live preview by swapping the label settings in
 * AppSettings for a moment and then restoring them. The constructor sets _loaded and _labelsReady
 * only after its initial selections, so change handlers skip their side effects during setup.
 * After writing, Save restarts the scale, reloads karats and categories, broadcasts messages, and
 * then either restarts the app for a new language or offers an online price refresh after a market
 * change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.App.Views;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Licensing;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// These initializers read AppSettings once, when the view model is built. Edits stay in these
    /// fields until Save copies them back, so leaving without saving discards them.
    /// </summary>
    [ObservableProperty] private string _shopName = AppSettings.ShopName;
    [ObservableProperty] private string _shopPhone = AppSettings.ShopPhone;
    [ObservableProperty] private string _shopAddress = AppSettings.ShopAddress;
    [ObservableProperty] private string _taxNumber = AppSettings.TaxNumber;
    [ObservableProperty] private string _commercialRegister = AppSettings.CommercialRegister;
    [ObservableProperty] private string _currency = AppSettings.Currency;
    public List<string> CurrencyOptions { get; } = Markets.CurrencyOptions();
    [ObservableProperty] private string _onlineHint = "";
    [ObservableProperty] private bool _autoOnlinePrices = AppSettings.AutoOnlinePrices;
    /// <summary>
    /// Starts from the global availability flag. Once _loaded is set, UpdateOnlineHint recalculates
    /// it against the chosen market and currency.
    /// </summary>
    [ObservableProperty] private bool _canAutoOnline = Markets.OnlineUpdateAvailable;
    /// <summary>
    /// Set partway through the constructor. UpdateOnlineHint and OnSelectedMarketChanged return
    /// early while it is false, so the constructor's SelectedMarket assignment neither overwrites
    /// Currency nor shows the tax prompt.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The constructor picks the entry matching L.Language with First, so construction throws
    /// unless the current language is one of these two codes.
    /// </summary>
    public List<Option<string>> Languages { get; } = new()
    {
        new("ar", "العربية"),
        new("en", "English"),
    };

    [ObservableProperty] private Option<string>? _selectedLanguage;
    [ObservableProperty] private Market? _selectedMarket;

    [ObservableProperty] private string _receiptFooter = AppSettings.ReceiptFooter;

    [ObservableProperty] private decimal _taxRate = AppSettings.TaxRate;
    /// <summary>
    /// Starts null; the constructor selects the entry whose value equals AppSettings.TaxBase.
    /// </summary>
    [ObservableProperty] private Option<TaxBase>? _taxBase;
    public List<Option<TaxBase>> TaxBases => Options.TaxBases;
    public IReadOnlyList<Market> MarketOptions => Markets.All;
    [ObservableProperty] private decimal _defaultStampFee = AppSettings.DefaultStampFee;
    [ObservableProperty] private bool _requireIdForBuy = AppSettings.RequireIdForBuy;
    [ObservableProperty] private bool _allowCreditSales = AppSettings.AllowCreditSales;
    [ObservableProperty] private bool _shiftCloseEnabled = ShiftService.Enabled;
    [ObservableProperty] private bool _accountingEnabled = AccountingService.Enabled;

    [ObservableProperty] private string _receiptPaper = AppSettings.ReceiptPaper;
    [ObservableProperty] private bool _printDirect = AppSettings.PrintDirect;
    [ObservableProperty] private bool _printAfterSave = AppSettings.PrintAfterSave;

    [ObservableProperty] private bool _tamaraEnabled = AppSettings.TamaraEnabled;
    [ObservableProperty] private bool _tabbyEnabled = AppSettings.TabbyEnabled;
    /// <summary>مقاس التيكيت — القيمة القصيرة معروضة بوصف واضح.</summary>
    [ObservableProperty] private Option<string>? _labelSize;
    public IReadOnlyList<Option<string>> LabelSizes => LabelPrinter.Sizes;
    /// <summary>
    /// IsCustomLabel and IsZpl are computed, so their change notifications are raised by hand in
    /// OnLabelSizeChanged and OnLabelModeChanged.
    /// </summary>
    public bool IsCustomLabel => LabelSize?.Value == "custom";
    public bool IsZpl => LabelMode?.Value == "zpl";
    [ObservableProperty] private decimal _labelWidth = AppSettings.LabelWidthMm;
    [ObservableProperty] private decimal _labelHeight = AppSettings.LabelHeightMm;
    [ObservableProperty] private bool _labelShowShop = AppSettings.LabelShowShop;
    [ObservableProperty] private bool _labelShowStones = AppSettings.LabelShowStones;
    [ObservableProperty] private bool _labelShowMaking = AppSettings.LabelShowMaking;
    [ObservableProperty] private Option<string>? _labelMode;
    public List<Option<string>> LabelModes { get; } = new()
    {
        new("windows", L.T("تعريف الطابعة العادي (أي طابعة تيكيت)")),
        new("zpl", L.T("Zebra ZPL مباشرة (لازم لكتابة شريحة RFID)")),
    };

    [ObservableProperty] private string _labelPrinterName = AppSettings.LabelPrinter;
    public List<int> Dpis { get; } = new() { 203, 300, 600 };
    [ObservableProperty] private int _labelDpi = AppSettings.LabelDpi;
    [ObservableProperty] private bool _rfidEnabled = AppSettings.RfidEnabled;
    [ObservableProperty] private bool _rfidEncode = AppSettings.RfidEncode;
    [ObservableProperty] private List<string> _printers = new();
    [ObservableProperty] private object? _labelPreview;
    /// <summary>
    /// Keeps RefreshPreview idle until the constructor has chosen LabelSize and LabelMode and
    /// loaded printers, so the preview is drawn once at the end rather than on each initial
    /// assignment.
    /// </summary>
    private bool _labelsReady;

    /// <summary>
    /// Writes the on-screen label settings into AppSettings for good. A null size falls back to
    /// "50x25", a null mode to "windows", and a null printer name becomes an empty string before
    /// trimming.
    /// </summary>
    private void ApplyLabelSettings()
    {
        AppSettings.LabelSize = LabelSize?.Value ?? "50x25";
        AppSettings.LabelWidthMm = LabelWidth;
        AppSettings.LabelHeightMm = LabelHeight;
        AppSettings.LabelShowShop = LabelShowShop;
        AppSettings.LabelShowStones = LabelShowStones;
        AppSettings.LabelShowMaking = LabelShowMaking;
        AppSettings.LabelMode = LabelMode?.Value ?? "windows";
        AppSettings.LabelPrinter = (LabelPrinterName ?? "").Trim();
        AppSettings.LabelDpi = LabelDpi;
        AppSettings.RfidEnabled = RfidEnabled;
        AppSettings.RfidEncode = RfidEncode;
    }

    private void RefreshPreview()
    {
        if (!_labelsReady) return;
        // Saves the six size and content settings in a tuple and writes the on-screen values in
        // their place before calling Preview. The finally block puts the tuple back even if
        // Preview throws, so stored settings stay unchanged until Save. Mode, printer, DPI and
        // RFID are not swapped here.
        var keep = (AppSettings.LabelSize, AppSettings.LabelWidthMm, AppSettings.LabelHeightMm,
                AppSettings.LabelShowShop, AppSettings.LabelShowStones, AppSettings.LabelShowMaking);
        try
        {
            AppSettings.LabelSize = LabelSize?.Value ?? "50x25";
            AppSettings.LabelWidthMm = LabelWidth;
            AppSettings.LabelHeightMm = LabelHeight;
            AppSettings.LabelShowShop = LabelShowShop;
            AppSettings.LabelShowStones = LabelShowStones;
            AppSettings.LabelShowMaking = LabelShowMaking;
            LabelPreview = LabelPrinter.Preview();
        }
        finally
        {
            (AppSettings.LabelSize, AppSettings.LabelWidthMm, AppSettings.LabelHeightMm,
             AppSettings.LabelShowShop, AppSettings.LabelShowStones, AppSettings.LabelShowMaking) = keep;
        }
    }

    partial void OnLabelSizeChanged(Option<string>? value)
    {
        OnPropertyChanged(nameof(IsCustomLabel));
        RefreshPreview();
    }
    /// <summary>
    /// Each dimension or content toggle redraws the preview; a mode change only raises IsZpl, since
    /// the preview does not swap the mode.
    /// </summary>
    partial void OnLabelWidthChanged(decimal value) => RefreshPreview();
    partial void OnLabelHeightChanged(decimal value) => RefreshPreview();
    partial void OnLabelShowShopChanged(bool value) => RefreshPreview();
    partial void OnLabelShowStonesChanged(bool value) => RefreshPreview();
    partial void OnLabelShowMakingChanged(bool value) => RefreshPreview();
    partial void OnLabelModeChanged(Option<string>? value) => OnPropertyChanged(nameof(IsZpl));

    [RelayCommand]
    private void RefreshPrinters()
    {
        // If the configured printer is not in the returned list, it is inserted at the top so the
        // selection survives. A blank name is not inserted.
        var list = LabelPrinter.Printers();
        if (!string.IsNullOrWhiteSpace(LabelPrinterName) && !list.Contains(LabelPrinterName))
            list.Insert(0, LabelPrinterName);
        Printers = list;
    }

    [RelayCommand]
    private void TestLabel()
    {
        // TestLabel prints with the current on-screen values by writing them into AppSettings
        // first. Those writes remain even if Save is never run.
        ApplyLabelSettings();
        var sample = new Item
        {
            Barcode = "2000000123",
            Name = L.T("خاتم سوليتير"),
            NetWeight = 4.250m,
            StonesWeight = 0.150m,
            MakingType = MakingType.PerGram,
            MakingValue = 120,
        };
        // The sample item is passed paired with the string "21" as a single entry. Guard.Run keeps
        // a print failure from escaping the command.
        Guard.Run(() => LabelPrinter.Print([(sample, "21")]));
    }

    // ===================== الترخيص =====================
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseDetails = "";

    /// <summary>
    /// Full details appear only when the state is Licensed and a payload exists. Otherwise the text
    /// explains how to move the license to another device.
    /// </summary>
    private void RefreshLicenseInfo()
    {
        LicenseStatus = LicenseManager.StatusText;
        var p = LicenseManager.Payload;
        LicenseDetails = LicenseManager.State == LicenseState.Licensed && p is not null
            ? $"{L.F("العميل: {0}", p.Customer)} — {L.F("الإصدار: {0} — الأجهزة المسموحة: {1}", p.EditionName, p.MaxDevices)}"
            : L.T("لنقل الترخيص لجهاز تاني: «إلغاء التفعيل من هذا الجهاز» من نافذة الترخيص، وبعدين فعّل بنفس المفتاح على الجهاز الجديد.");
    }

    [RelayCommand]
    private void OpenLicense()
    {
        // ShowDialog blocks until the license window closes, so the refresh below sees any
        // activation or deactivation made there. The main view model is refreshed too, when it is
        // the main window's DataContext.
        new LicenseWindow(false) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        RefreshLicenseInfo();
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel main) main.RefreshLicense();
    }

    // ===================== تحديث البرنامج =====================
    [ObservableProperty] private string _updateStatus = "";
    public string AppVersionText => L.F("نسخة البرنامج: {0}", UpdateService.CurrentText);

    [ObservableProperty]
    private bool _checkingUpdate;

    [RelayCommand]
    private async Task CheckUpdate()
    {
        // CheckingUpdate is true for the whole check. The finally block clears it on every path,
        // including the early return and the exception. A null result means no newer version; any
        // exception is logged and shown as a connection message.
        CheckingUpdate = true;
        UpdateStatus = L.T("جارٍ البحث عن تحديث...");
        try
        {
            var info = await UpdateService.CheckAsync();
            if (info is null)
            {
                UpdateStatus = L.T("✔ عندك آخر نسخة");
                return;
            }
            UpdateStatus = L.F("فيه نسخة جديدة: {0}", info.Version);
            UpdateWindow.Offer(info, System.Windows.Application.Current.MainWindow);
        }
        catch (Exception ex)
        {
            Guard.Log(ex);
            UpdateStatus = L.T("مش قادر أوصل للموقع — اتأكد من الإنترنت");
        }
        finally
        {
            CheckingUpdate = false;
        }
    }

    // ===================== الطابعة والميزان =====================
    public List<string> Papers { get; } = ["80mm", "A4"];
    public List<int> BaudRates { get; } = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    [ObservableProperty] private bool _scaleEnabled = AppSettings.ScaleEnabled;
    [ObservableProperty] private string _scalePort = AppSettings.ScalePort;
    [ObservableProperty] private int _scaleBaud = AppSettings.ScaleBaud;
    [ObservableProperty] private List<string> _ports = new();
    [ObservableProperty] private string _scaleStatus = "";

    [RelayCommand]
    private void RefreshPorts()
    {
        var list = ScaleService.AvailablePorts().ToList();
        // Keeps the saved port in the list even when it is not currently present, so the selection
        // is not lost.
        if (!list.Contains(ScalePort)) list.Insert(0, ScalePort);
        Ports = list;
    }

    [RelayCommand]
    private void TestScale()
    {
        // Start takes no arguments, so the three scale settings are written into AppSettings
        // first. They stay written even if Save is never run. On failure the status shows
        // LastError, or else a message that depends on whether the scale is enabled.
        AppSettings.ScaleEnabled = ScaleEnabled;
        AppSettings.ScalePort = ScalePort;
        AppSettings.ScaleBaud = ScaleBaud;
        var ok = ScaleService.Instance.Start();
        ScaleStatus = ok
            ? L.T("تم فتح المنفذ ✓ — ضع وزناً على الميزان وتابع القراءة في شاشة البيع")
            : ScaleService.Instance.LastError ?? (ScaleEnabled ? L.T("تعذر الاتصال") : L.T("الميزان غير مفعّل"));
    }

    public ObservableCollection<Karat> Karats { get; } = [];
    public ObservableCollection<ProductCategory> Categories { get; } = [];

    public SettingsViewModel()
    {
        // First throws if the stored tax base has no matching option.
        TaxBase = TaxBases.First(t => t.Value == AppSettings.TaxBase);
        SelectedMarket = Markets.Current;
        SelectedLanguage = Languages.First(x => x.Value == L.Language);
        // _loaded is set after TaxBase and SelectedMarket are assigned, so those assignments cause
        // no currency overwrite or tax prompt.
        _loaded = true;
        RefreshLicenseInfo();
        UpdateOnlineHint();
        RefreshPorts();
        foreach (var k in PriceService.GetKarats(activeOnly: false)) Karats.Add(k);
        foreach (var c in InventoryService.GetCategories(activeOnly: false)) Categories.Add(c);
        ScaleStatus = ScaleService.Instance.IsConnected
            ? L.T("متصل ✓")
            : ScaleService.Instance.LastError ?? L.T("غير متصل");
        // An unknown stored label size falls back to the first size. The mode uses First, so an
        // unknown stored mode throws.
        LabelSize = LabelSizes.FirstOrDefault(s => s.Value == AppSettings.LabelSize) ?? LabelSizes[0];
        LabelMode = LabelModes.First(m => m.Value == AppSettings.LabelMode);
        RefreshPrinters();
        _labelsReady = true;
        // The first real preview, drawn now that all label selections are in place.
        RefreshPreview();
    }

    /// <summary>
    /// Auto online prices are possible only when the market supports them and the typed currency,
    /// trimmed and normalized, equals the market's CurrencyKey. For example, typing a currency that
    /// normalizes to a different key turns CanAutoOnline off and switches the hint to manual entry.
    /// </summary>
    private void UpdateOnlineHint()
    {
        if (!_loaded) return; // قبل التحميل المحل الحالي هو اللي محفوظ — مش دي عملة جديدة
        var market = SelectedMarket ?? Markets.Current;
        CanAutoOnline = market.OnlineSupported && Markets.NormalizeCurrency(Currency?.Trim() ?? "") == market.CurrencyKey;
        OnlineHint = CanAutoOnline
            ? L.F("✓ تحديث الأسعار تلقائياً من الإنترنت متاح بالـ{0}", market.Currency)
            : L.T("التحديث التلقائي غير متاح لهذه الدولة/العملة — أدخل أسعار الذهب يدوياً. لإضافة عملة جديدة اكتب رمزها هنا.");
    }

    partial void OnCurrencyChanged(string value) => UpdateOnlineHint();

    partial void OnSelectedMarketChanged(Market? value)
    {
        // Non-custom markets overwrite Currency, which itself calls UpdateOnlineHint through
        // OnCurrencyChanged. The user is then asked whether to take the market's suggested tax
        // rate and base.
        if (!_loaded || value is null) return;
        if (value.Code != Markets.CustomCode) Currency = value.Currency;
        UpdateOnlineHint();
        if (Dialogs.Confirm(L.F("تطبيق الضريبة المقترحة لـ{0}؟\n\n{1}\n\n(يمكنك تعديلها يدوياً بعد ذلك)", value.Name, value.TaxNote), L.T("الضريبة")))
        {
            TaxRate = value.TaxRate;
            TaxBase = TaxBases.First(t => t.Value == value.TaxBase);
        }
    }

    /// <summary>
    /// A new karat defaults to purity 750 and goes last. Karats left with a blank name are dropped
    /// at Save.
    /// </summary>
    [RelayCommand]
    private void AddKarat()
        => Karats.Add(new Karat { Name = "", Purity = 750, IsActive = true, SortOrder = Karats.Count + 1 });

    [RelayCommand]
    private void AddCategory()
        => Categories.Add(new ProductCategory { Name = "", IsActive = true, SortOrder = Categories.Count + 1 });

    [RelayCommand]
    private async Task Save()
    {
        // These checks run before anything is written. The tax rate must lie between 0 and 100
        // inclusive: 14 passes, while 101 or -1 is rejected.
        if (string.IsNullOrWhiteSpace(ShopName))
        {
            Dialogs.Error(L.T("اسم المحل مطلوب"));
            return;
        }

        if (TaxRate is < 0 or > 100)
        {
            Dialogs.Error(L.T("نسبة الضريبة غير صحيحة"));
            return;
        }

        if (string.IsNullOrWhiteSpace(Currency))
        {
            Dialogs.Error(L.T("اكتب رمز العملة"));
            return;
        }

        // These flags are taken before the write block, because it overwrites AppSettings.Market.
        // A null market is treated as "EG", both here and when saving.
        var marketChanged = (SelectedMarket?.Code ?? "EG") != AppSettings.Market;
        var newLanguage = SelectedLanguage?.Value ?? "ar";
        var langChanged = newLanguage != L.Language;
        var modulesChanged = false;

        var ok = Guard.Run(() =>
        {
            // Throwing inside Guard.Run makes ok false, so nothing is saved and the restart,
            // reload and messages below are skipped. Custom sizes must be at least 15 mm wide
            // and 8 mm high.
            if (LabelSize?.Value == "custom" && (LabelWidth < 15 || LabelHeight < 8))
                throw new InvalidOperationException(L.T("مقاس التيكيت صغير جداً"));
            PriceService.SaveKarats(Karats.Where(k => !string.IsNullOrWhiteSpace(k.Name)));
            InventoryService.SaveCategories(Categories);

            AppSettings.ShopName = ShopName.Trim();
            AppSettings.ShopPhone = ShopPhone.Trim();
            AppSettings.ShopAddress = ShopAddress.Trim();
            AppSettings.TaxNumber = TaxNumber.Trim();
            AppSettings.CommercialRegister = CommercialRegister.Trim();
            AppSettings.Market = SelectedMarket?.Code ?? "EG";
            AppSettings.Language = newLanguage;
            AppSettings.Currency = Currency.Trim();
            // A currency that is not known to Markets is added to CustomCurrencies once; later
            // saves find it already there.
            if (!Markets.IsKnownCurrency(Currency.Trim()) && !AppSettings.CustomCurrencies.Contains(Currency.Trim()))
                AppSettings.CustomCurrencies = AppSettings.CustomCurrencies.Append(Currency.Trim()).ToList();
            AppSettings.ReceiptFooter = ReceiptFooter.Trim();
            AppSettings.TaxRate = TaxRate;
            AppSettings.TaxBase = TaxBase?.Value ?? default;
            AppSettings.DefaultStampFee = DefaultStampFee;
            AppSettings.RequireIdForBuy = RequireIdForBuy;
            AppSettings.AllowCreditSales = AllowCreditSales;
            // Auto prices stay on only when online updates are available at all. A change resets
            // LastAutoPricesAt and is written to the audit log.
            var wantAutoPrices = AutoOnlinePrices && Markets.OnlineUpdateAvailable;
            if (AppSettings.AutoOnlinePrices != wantAutoPrices)
            {
                AppSettings.AutoOnlinePrices = wantAutoPrices;
                AppSettings.LastAutoPricesAt = null;
                Core.Services.AuditService.Log(L.T("تحديث الأسعار التلقائي"), wantAutoPrices ? L.T("مفعّل") : L.T("متوقف"));
            }
            // The module flags are written and logged only when one differs. modulesChanged then
            // triggers ModulesChangedMessage after the save.
            if (ShiftService.Enabled != ShiftCloseEnabled || AccountingService.Enabled != AccountingEnabled)
            {
                ShiftService.Enabled = ShiftCloseEnabled;
                AccountingService.Enabled = AccountingEnabled;
                Core.Services.AuditService.Log(L.T("الأقسام الاختيارية"),
                    L.F("تقفيل الوردية: {0} — المحاسبة: {1}",
                        ShiftCloseEnabled ? L.T("مفعّل") : L.T("مقفول"),
                        AccountingEnabled ? L.T("مفعّل") : L.T("مقفول")));
                modulesChanged = true;
            }

            AppSettings.ReceiptPaper = ReceiptPaper;
            AppSettings.PrintDirect = PrintDirect;
            AppSettings.PrintAfterSave = PrintAfterSave;
            AppSettings.ScaleEnabled = ScaleEnabled;
            AppSettings.ScalePort = ScalePort;
            AppSettings.ScaleBaud = ScaleBaud;
            AppSettings.TamaraEnabled = TamaraEnabled;
            AppSettings.TabbyEnabled = TabbyEnabled;
            ApplyLabelSettings();

            Core.Services.AuditService.Log(L.T("تعديل الإعدادات"),
                L.F("الضريبة {0}% {1} — البيع الآجل: {2}", TaxRate, Display.Of(AppSettings.TaxBase), AllowCreditSales ? "مسموح" : "ممنوع"));
        });

        if (!ok)
            return;

        // Restarts the scale with the settings just saved.
        ScaleService.Instance.Start();

        // Other views are told that prices changed. Both lists are then reloaded from storage, so
        // they show what was actually saved, without the blank-named karats.
        WeakReferenceMessenger.Default.Send(new PricesChangedMessage());
        Karats.Clear();
        foreach (var k in PriceService.GetKarats(activeOnly: false)) Karats.Add(k);
        Categories.Clear();
        foreach (var c in InventoryService.GetCategories(activeOnly: false)) Categories.Add(c);

        // The message is chosen directly by the new language, since L still holds the old one.
        // Restart and return skip the ModulesChanged message and the price prompt.
        if (langChanged)
        {
            Dialogs.Info(newLanguage == "en"
                ? "Settings saved. The program will restart now in English."
                : "تم حفظ الإعدادات. سيتم إعادة تشغيل البرنامج الآن باللغة العربية.");
            App.Restart();
            return;
        }

        Dialogs.Info(L.T("تم حفظ الإعدادات"));
        if (modulesChanged)
            WeakReferenceMessenger.Default.Send(new ModulesChangedMessage());

        // The price refresh is offered only when the market changed and online updates exist.
        // Markets.Current and AppSettings.Currency already hold the saved values at this point.
        if (marketChanged && Markets.OnlineUpdateAvailable &&
            Dialogs.Confirm(L.F("تم تغيير دولة المحل إلى {0}.\nأسعار الذهب الحالية ما زالت بالعملة القديمة.\n\nتحديث الأسعار الآن من الإنترنت بالـ{1}؟",
                Markets.Current.Name, AppSettings.Currency), L.T("تحديث الأسعار")))
        {
            await OnlinePriceUpdater.RunAsync();
        }
    }
}
