using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class ErrorReportViewModel : ObservableObject
{
    public List<Option<bool?>> KindOptions { get; } =
    [
        new(null, L.T("الكل")),
        new(true, L.T("زيادة عذرية")),
        new(false, L.T("فواتير مبيعات")),
    ];

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private Option<bool?> _filterKind = null!;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private ObservableCollection<ErrorReportRow> _rows = [];

    public ErrorReportViewModel()
    {
        // The first option carries a null value, meaning "all kinds".
        FilterKind = KindOptions[0];

        // آخر شهر افتراضياً
        To = DateHelpers.Now();
        // The default range is the last 30 days. For example, opened at 10:00 on the 31st, it
        // spans 10:00 on the 1st to 10:00 on the 31st.
        From = DateHelpers.Now().AddDays(-30);
    }

    private void ShowResult(ErrorReportResult r)
    {
        // The whole collection is replaced rather than edited, so the bound grid gets a single
        // Rows change notification.
        Rows = new ObservableCollection<ErrorReportRow>(r.Rows);
        Summary = L.F(
            "{0} فاتورة اتّصلحت — فرق {1:N2} — تمت {2}  (الإجمالي قبل {3:N2} ← بعد {4:N2})",
            r.SaleInvoicesFixed, r.TotalDifference, r.Finished.ToString("yyyy/MM/dd HH:mm"),
            r.TotalBefore, r.TotalAfter);
    }

    private ReportResult BuildReport(ErrorReportResult r)
    {
        var t = new DataTable();
        foreach (var h in new[]
        {
            L.T("التاريخ"), L.T("النوع"), "#", L.T("قيمة الفاتورة"), L.T("تفاصيل الفاتورة"), L.T("الجزء اللي زاد"),
            L.T("العميل"), L.T("قبل"), L.T("بعد"), L.T("الفرق"), L.T("العراف"), L.T("آخر تعديل على التفاصيل"),
        }) t.Columns.Add(h);

        foreach (var row in r.Rows)
            t.Rows.Add(
                row.Date.ToString("yyyy/MM/dd HH:mm"), row.Kind, row.Number, row.Amount, row.Detail,
                row.ExtraPart, row.Client, row.Before, row.After, row.Difference, row.Narration,
                row.DetailChanged == null ? "" : L.F("{0} — {1}", row.DetailChanged.Value.ToString("yyyy/MM/dd HH:mm"), row.DetailChangedWho));

        return new ReportResult
        {
            Title = L.T("تقرير الفواتير المصحّحة"),
            Period = L.F("{0} إلى {1}   |   متبعش التفاصيل (حاسب مكافآت الشركاء): فاتورة الزيادة {2}",
                r.From?.ToString("yyyy/MM/dd HH:mm") ?? L.T("البداية"), r.To?.ToString("yyyy/MM/dd HH:mm") ?? L.T("النهاية"),
                r.FollowSaleDetails ? L.T("نعم") : L.T("لا")),
            Table = t,
            Summary =
            [
                new(L.T("النتيجة"), Summary, true),
                new(L.T("زيادة عذرية"), r.AuraticInvoicesFixed.ToString(), true, 55),
                new(L.T("فواتير مبيعات"), r.SaleInvoicesFixed.ToString(), true, 55),
                new(L.T("الفرق الإجمالي"), r.TotalDifference.ToString("N2"), true),
            ],
        };
    }

    [RelayCommand]
    private void Run()
    {
        ShowResult(ErrorFixService.FindAll(From, To));
    }

    [RelayCommand]
    private void Delete()
    {
        // Rows holds the last preview, so a delete needs a preview first, and the confirm shows
        // that preview's count.
        if (Rows.Count == 0) { Dialogs.Error(L.T("اعمل «معاينة» الأول")); return; }
        if (!Dialogs.Confirm(L.F("تحذف الـ {0} فاتورة دي نهائياً وترجع قيمها؟", Rows.Count))) return;

        var r = Guard.Serial(() => ErrorFixService.DeleteFlagged(From, To));
        // The toast count comes from the delete result, not from the previewed Rows.Count.
        Toast.Show(L.F("اتمسح {0} فاتورة", r.SaleInvoicesFixed));
        // Query again after the delete so the grid and summary show only what remains in the
        // range.
        ShowResult(ErrorFixService.FindAll(From, To));
    }

    [RelayCommand]
    private void Export()
    {
        if (Rows.Count == 0) { Dialogs.Error(L.T("اعمل «معاينة» الأول")); return; }
        // The preview only unlocks the export. The data itself is fetched again for the current
        // From/To.
        var r = ErrorFixService.FindAll(From, To);
        Guard.Run(() => ExcelExporter.Export(BuildReport(r)));
    }

    [RelayCommand]
    private void Print()
    {
        if (Rows.Count == 0) { Dialogs.Error(L.T("اعمل «معاينة» الأول")); return; }
        var r = ErrorFixService.FindAll(From, To);
        Guard.Run(() => PrintService.PrintReport(BuildReport(r)));
    }
}
