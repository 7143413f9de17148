using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>مستند ضريبي في الطابور بحالته ونوعه بالعربي.</summary>
public sealed record TaxDocRow(TaxDoc Doc)
{
    public string KindName => Doc.Kind == "credit" ? L.T("إشعار دائن") : L.T("فاتورة ضريبية");
    public string StatusName => EInvoiceViewModel.StatusName(Doc.Status);
}

/// <summary>الفاتورة الإلكترونية: الإعدادات وبيانات الدولة، الترقيم، والطابور.</summary>
public partial class EInvoiceViewModel : ObservableObject
{
    public List<Option<string>> Countries { get; } =
    [
        new("EG", L.T("مصر — مصلحة الضرائب (ETA)")),
        new("SA", L.T("السعودية — هيئة الزكاة والضريبة (ZATCA)")),
    ];
    public List<Option<string>> Modes { get; } =
    [
        new("all", L.T("كل فاتورة بيع بتتبعت")),
        new("selected", L.T("بالاختيار من شاشة البيع")),
    ];
    public List<Option<string>> StatusFilters { get; } =
    [
        new("", L.T("الكل")),
        new(EInvoiceService.Queued, StatusName(EInvoiceService.Queued)),
        new(EInvoiceService.Error, StatusName(EInvoiceService.Error)),
        new(EInvoiceService.Accepted, StatusName(EInvoiceService.Accepted)),
        new(EInvoiceService.Warning, StatusName(EInvoiceService.Warning)),
        new(EInvoiceService.Rejected, StatusName(EInvoiceService.Rejected)),
    ];

    public static string StatusName(string status) => status switch
    {
        EInvoiceService.Queued => L.T("في الطابور"),
        EInvoiceService.Accepted => L.T("مقبولة"),
        EInvoiceService.Warning => L.T("مقبولة بملاحظات"),
        EInvoiceService.Rejected => L.T("مرفوضة"),
        EInvoiceService.Error => L.T("فشل الإرسال"),
        _ => status,
    };

    // ===== الإعدادات =====
    [ObservableProperty] private bool _enabled = EInvoiceService.Enabled;
    [ObservableProperty] private Option<string>? _country;
    [ObservableProperty] private Option<string>? _mode;
    [ObservableProperty] private bool _defaultChecked = EInvoiceService.DefaultChecked;
    [ObservableProperty] private List<EInvField> _fields = [];
    [ObservableProperty] private string _readyText = "";

    // ===== الترقيم =====
    [ObservableProperty] private string _invoicePrefix = EInvoiceService.InvoicePrefix;
    [ObservableProperty] private string _creditPrefix = EInvoiceService.CreditPrefix;
    [ObservableProperty] private string _salePrefix = EInvoiceService.SalePrefix;
    [ObservableProperty] private string _purchasePrefix = EInvoiceService.PurchasePrefix;
    [ObservableProperty] private bool _yearly = EInvoiceService.Yearly;
    [ObservableProperty] private int _digits = EInvoiceService.Digits;
    [ObservableProperty] private int _nextInvoice;
    [ObservableProperty] private int _nextCredit;
    [ObservableProperty] private string _numberingText = "";

    // ===== الطابور =====
    [ObservableProperty] private Option<string>? _docStatus;
    [ObservableProperty] private string _docSearch = "";
    [ObservableProperty] private List<TaxDocRow> _docs = [];
    [ObservableProperty] private TaxDocRow? _selectedDoc;
    [ObservableProperty] private string _pendingText = "";

    public EInvoiceViewModel()
    {
        Country = Countries.First(c => c.Value == EInvoiceService.Country);
        Mode = Modes.First(m => m.Value == EInvoiceService.Mode);
        DocStatus = StatusFilters[0];
        LoadNumbering();
        LoadDocs();
    }

    // ----- الإعدادات -----

    /// <summary>بيانات الحساب عند المصلحة وعنوان المحل، لكل دولة. الرقم الضريبي والسجل التجاري
    /// بيتكتبوا في الإعدادات.</summary>
    private static List<EInvField> FieldsFor(string country) => country == "SA"
        ? [
            new() { Key = "ZatcaStreet", Label = L.T("الشارع") },
            new() { Key = "ZatcaBuilding", Label = L.T("رقم المبنى"), Ltr = true },
            new() { Key = "ZatcaDistrict", Label = L.T("الحي") },
            new() { Key = "ZatcaCity", Label = L.T("المدينة") },
            new() { Key = "ZatcaPostal", Label = L.T("الرمز البريدي"), Ltr = true },
            new() { Key = "ZatcaCsid", Label = L.T("شهادة الربط (CSID)"), Ltr = true },
            new() { Key = "ZatcaSecret", Label = L.T("الرقم السري للشهادة"), Secret = true, Ltr = true },
            new() { Key = "ZatcaPrivateKey", Label = L.T("المفتاح الخاص"), Secret = true, Ltr = true },
            new() { Key = "ZatcaBaseUrl", Label = L.T("عنوان بوابة فاتورة"), Ltr = true, Default = ZatcaService.DefaultBaseUrl },
        ]
        : [
            new() { Key = "EtaClientId", Label = L.T("معرّف العميل (Client ID)"), Ltr = true },
            new() { Key = "EtaClientSecret", Label = L.T("الرقم السري (Client Secret)"), Secret = true, Ltr = true },
            new() { Key = "EtaRin", Label = L.T("رقم التسجيل الضريبي"), Ltr = true },
            new() { Key = "EtaPosSerial", Label = L.T("سيريال نقطة البيع"), Ltr = true },
            new() { Key = "EtaActivity", Label = L.T("كود النشاط"), Ltr = true, Default = "4773" },
            new() { Key = "EtaGovernate", Label = L.T("المحافظة") },
            new() { Key = "EtaCity", Label = L.T("المدينة") },
            new() { Key = "EtaStreet", Label = L.T("الشارع") },
            new() { Key = "EtaBuilding", Label = L.T("رقم المبنى"), Ltr = true },
            new() { Key = "EtaGoldCode", Label = L.T("كود صنف الذهب"), Ltr = true },
            new() { Key = "EtaMakingCode", Label = L.T("كود صنف المصنعية"), Ltr = true },
            new() { Key = "EtaIdUrl", Label = L.T("عنوان سيرفر الدخول"), Ltr = true, Default = EtaService.DefaultIdUrl },
            new() { Key = "EtaApiUrl", Label = L.T("عنوان سيرفر المنظومة"), Ltr = true, Default = EtaService.DefaultApiUrl },
        ];

    partial void OnCountryChanged(Option<string>? value)
    {
        var fields = FieldsFor(value?.Value ?? "EG");
        // Secrets start empty and keep their stored value unless something new is typed.
        foreach (var f in fields.Where(f => !f.Secret)) f.Value = AppSettings.Get(f.Key, f.Default);
        Fields = fields;
        ReadyText = Readiness();
    }

    /// <summary>The reason comes from the saved settings, so it follows a save, not typing.</summary>
    private static string Readiness()
    {
        var reason = EInvoiceService.Ready();
        return reason == "" ? L.T("الإعدادات كاملة وجاهزة للإرسال ✓") : reason;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        if (!Guard.Run(() =>
        {
            EInvoiceService.Country = Country?.Value ?? "EG";
            EInvoiceService.Mode = Mode?.Value ?? "all";
            EInvoiceService.DefaultChecked = DefaultChecked;
            foreach (var f in Fields)
            {
                // An emptied field with a default goes back to it.
                if (!f.Secret) AppSettings.Set(f.Key, f.Value.Trim() == "" ? f.Default : f.Value.Trim());
                else if (f.Value != "") EInvoiceService.SetSecret(f.Key, f.Value.Trim());
            }
            EInvoiceService.Enabled = Enabled;
        })) return;
        // Rebuilt so the saved secrets show their hint and the typed ones are cleared.
        OnCountryChanged(Country);
        var reason = EInvoiceService.Ready();
        Dialogs.Info(Enabled && reason != ""
            ? L.F("تم الحفظ، بس الإرسال مش هيشتغل لحد ما الإعدادات تكمل:\n{0}", reason)
            : L.T("تم حفظ إعدادات الفاتورة الإلكترونية"));
    }

    // ----- الترقيم -----

    private void LoadNumbering()
    {
        var (inv, cr) = (EInvoiceService.LastSeq("invoice"), EInvoiceService.LastSeq("credit"));
        (NextInvoice, NextCredit) = (inv + 1, cr + 1);
        NumberingText = L.F("الفاتورة الضريبية الجاية: {0} — الإشعار الدائن الجاي: {1}",
            EInvoiceService.Format("invoice", inv + 1, DateTime.Now), EInvoiceService.Format("credit", cr + 1, DateTime.Now));
    }

    [RelayCommand]
    private void SavePrefixes()
    {
        if (!Guard.Run(() => EInvoiceService.SavePrefixes(InvoicePrefix, CreditPrefix, SalePrefix, PurchasePrefix))) return;
        // The service stores them trimmed and upper-cased.
        (InvoicePrefix, CreditPrefix, SalePrefix, PurchasePrefix) =
            (EInvoiceService.InvoicePrefix, EInvoiceService.CreditPrefix, EInvoiceService.SalePrefix, EInvoiceService.PurchasePrefix);
        LoadNumbering();
        Dialogs.Info(L.T("تم حفظ البادئات"));
    }

    [RelayCommand]
    private void SaveFormat()
    {
        if (!Guard.Run(() => { EInvoiceService.Yearly = Yearly; EInvoiceService.Digits = Digits; })) return;
        Digits = EInvoiceService.Digits;
        LoadNumbering();
    }

    /// <summary>kind is "invoice" or "credit", from the button.</summary>
    [RelayCommand]
    private void SetNext(string kind)
    {
        var next = kind == "credit" ? NextCredit : NextInvoice;
        if (!Dialogs.Confirm(L.F("الترقيم هيبدأ من {0}؟", EInvoiceService.Format(kind, next, DateTime.Now)))) return;
        if (!Guard.Run(() => EInvoiceService.SetNext(kind, next))) return;
        LoadNumbering();
    }

    [RelayCommand]
    private void RestartChain()
    {
        if (!Dialogs.Confirm(L.T("بداية جديدة لسلسلة المستندات؟\nالمستند الجاي مش هيتربط بالمستندات اللي قبله (الهاش السابق). استخدمها بس لو المصلحة طلبت كده."))) return;
        if (!Guard.Run(() => EInvoiceService.RestartChain())) return;
        Dialogs.Info(L.T("تم — المستند الجاي هيبدأ سلسلة جديدة"));
    }

    // ----- الطابور -----

    partial void OnDocStatusChanged(Option<string>? value) => LoadDocs();

    [RelayCommand]
    private void LoadDocs()
    {
        var id = SelectedDoc?.Doc.Id;
        Docs = EInvoiceService.GetDocs(DocStatus?.Value, DocSearch).Select(d => new TaxDocRow(d)).ToList();
        SelectedDoc = Docs.FirstOrDefault(d => d.Doc.Id == id);
        var pending = EInvoiceService.Pending();
        PendingText = pending == 0 ? L.T("مفيش مستندات مستنية الإرسال") : L.F("{0} مستند مستني الإرسال", pending);
        ReadyText = Readiness();
    }

    [RelayCommand]
    private void Retry()
    {
        if (SelectedDoc == null) return;
        var id = SelectedDoc.Doc.Id;
        var status = "";
        if (!Guard.Run(() => status = EInvoiceService.Send(id))) return;
        LoadDocs();
        var doc = SelectedDoc?.Doc;
        Dialogs.Info(StatusName(status) + (string.IsNullOrEmpty(doc?.Error) ? "" : "\n" + doc.Error));
    }

    [RelayCommand]
    private void Process()
    {
        (int Sent, int Failed) r = default;
        if (!Guard.Run(() => r = EInvoiceService.Process())) return;
        LoadDocs();
        Dialogs.Info(r.Failed > 0
            ? L.F("اتبعت {0} مستند، ووقف الإرسال عند خطأ في الاتصال — هيتعاد بعدين", r.Sent)
            : L.F("اتبعت {0} مستند", r.Sent));
    }
}
