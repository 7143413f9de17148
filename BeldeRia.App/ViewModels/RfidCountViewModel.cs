/*
 * Runs an RFID stock count. Tag reads are collected in a text box, either typed in or appended
 * from a text/CSV file, and are de-duplicated. On Compare they are passed with the karat, category
 * and location filters to RfidService.Count. The returned result is kept in _result and split into
 * four row lists (missing, sold/excluded yet present, found, unknown tags), with count headers and
 * a summary line that is also written to the audit log. Export and Print build a report from the
 * stored result, so they need a successful Compare first. PrintMissing prints labels for the
 * missing pieces after confirmation.
 */
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;
using Microsoft.Win32;

namespace BeldeRia.App.ViewModels;

/// <summary>جرد RFID — شرايح القطع اللي بيقراها القارئ والمقارنة بالمخزون.</summary>
public partial class RfidCountViewModel : ObservableObject
{
    /// <summary>
    /// The first option has a null value, which means no karat filter; the constructor selects it.
    /// </summary>
    public List<Option<int?>> KaratOptions { get; } =
    [
        new(null, L.T("كل الأعيرة")),
        .. PriceService.GetKarats().Select(k => new Option<int?>(k.Id, k.DisplayName)),
    ];

    public List<Option<int?>> CategoryOptions { get; } =
    [
        new(null, L.T("كل الأصناف")),
        .. InventoryService.GetCategories().Select(c => new Option<int?>(c.Id, c.Name)),
    ];

    /// <summary>
    /// The constructor sets both filters to the "all" options, so the null! initializers only cover
    /// the time before that.
    /// </summary>
    [ObservableProperty] private Option<int?> _filterKarat = null!;
    [ObservableProperty] private Option<int?> _filterCategory = null!;
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _reads = "";
    [ObservableProperty] private int _readCount;
    [ObservableProperty] private string _summary = L.T("اقرا الشرائح وبعدين اضغط «قارن بالمخزون»");
    [ObservableProperty] private List<PieceRow> _missing = [];
    [ObservableProperty] private List<PieceRow> _notInStock = [];
    [ObservableProperty] private List<PieceRow> _found = [];
    [ObservableProperty] private List<string> _unknown = [];
    /// <summary>
    /// This holds the last successful comparison, and reports are built from it, so they reflect
    /// the reads as they were at that Compare; Clear drops it.
    /// </summary>
    private RfidCountResult? _result;

    /// <summary>
    /// The headers are computed properties, so RaiseHeaders must be called whenever the lists
    /// change or the counts shown go stale.
    /// </summary>
    public string MissingHeader => L.F("الناقص ({0})", Missing.Count);
    public string NotInStockHeader => L.F("مباعة/مستبعدة وموجودة ({0})", NotInStock.Count);
    public string UnknownHeader => L.F("شرائح مش معروفة ({0})", Unknown.Count);
    public string FoundHeader => L.F("الموجود ({0})", Found.Count);

    public RfidCountViewModel()
    {
        FilterKarat = KaratOptions[0];
        FilterCategory = CategoryOptions[0];
    }

    /// <summary>
    /// Splits on newlines, commas, semicolons and tabs, trims each piece, drops empty ones and
    /// removes case-insensitive duplicates; for example "E1,e1\n\nE2" yields two codes.
    /// </summary>
    private List<string> Lines() => Reads
        .Split(['\n', '\r', ',', ';', '\t'])
        .Select(s => s.Trim())
        .Where(s => s.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// ReadCount therefore shows unique codes, not raw lines.
    /// </summary>
    partial void OnReadsChanged(string value) => ReadCount = Lines().Count;

    [RelayCommand]
    private void Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("ملف قراءات القارئ"),
            Filter = "Text/CSV (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        // Only the first column of each line is kept, with quotes stripped, and a header cell
        // reading "EPC" is skipped.
        Guard.Run(() =>
        {
            // لو الملف ده بنسخة اتاخدت من Excel، اول عمود = الشريحة
            var incoming = File.ReadAllLines(dialog.FileName)
                .Select(l => l.Split([',', ';', '\t'])[0].Trim().Trim('"'))
                .Where(c => c.Length > 0 && !c.Equals("EPC", StringComparison.OrdinalIgnoreCase));
            // New codes are appended to the existing reads instead of replacing them; the outer
            // Trim removes the leading newline when Reads was empty.
            Reads = (Reads.TrimEnd() + "\n" + string.Join("\n", incoming)).Trim();
        });
    }

    [RelayCommand]
    private void Clear()
    {
        Reads = "";
        _result = null;
        Missing = NotInStock = Found = [];
        Unknown = [];
        Summary = L.T("اقرا الشرائح وبعدين اضغط «قارن بالمخزون»");
        RaiseHeaders();
    }

    [RelayCommand]
    private void Compare()
    {
        var lines = Lines();
        if (lines.Count == 0)
        {
            Dialogs.Error(L.T("مفيش قراءات — عدّي القارئ على القطع الأول"));
            return;
        }

        // If the count fails, the method stops here and the earlier lists, summary and _result
        // stay unchanged.
        if (!Guard.Run(() => _result = RfidService.Count(lines, FilterKarat?.Value, FilterCategory?.Value, Location))) return;

        var r = _result!;
        Missing = r.Missing.Select(i => new PieceRow(i)).ToList();
        NotInStock = r.NotInStock.Select(i => new PieceRow(i)).ToList();
        Found = r.Found.Select(i => new PieceRow(i)).ToList();
        Unknown = r.Unknown;

        // The sold/excluded and unknown parts are added only when their counts are above zero.
        Summary = L.F("اتقرا {0} شريحة — موجود {1} قطعة ({2:N3} جم) — ناقص {3} قطعة ({4:N3} جم)",
                r.Reads, r.Found.Count, r.FoundWeight, r.Missing.Count, r.MissingWeight)
            + (r.NotInStock.Count > 0 ? " — " + L.F("{0} مسجلة مباعة/مستبعدة", r.NotInStock.Count) : "")
            + (r.Unknown.Count > 0 ? " — " + L.F("{0} مش معروفة", r.Unknown.Count) : "");
        RaiseHeaders();

        // The log entry is written after Summary is built, so it matches what is displayed.
        AuditService.Log(L.T("جرد RFID"), Summary);
    }

    private void RaiseHeaders()
    {
        OnPropertyChanged(nameof(MissingHeader));
        OnPropertyChanged(nameof(NotInStockHeader));
        OnPropertyChanged(nameof(UnknownHeader));
        OnPropertyChanged(nameof(FoundHeader));
    }

    private ReportResult? Report()
    {
        if (_result == null) { Dialogs.Error(L.T("اعمل المقارنة الأول")); return null; }

        var t = new DataTable();
        foreach (var h in new[] { L.T("النتيجة"), L.T("الباركود"), L.T("الاسم"), L.T("العيار"), L.T("الصافي"), L.T("المكان") })
            t.Columns.Add(h);

        // Writes one row per item with the label in the first column; a missing karat or location
        // becomes an empty cell and the weight is shown with three decimals.
        void Add(string label, IEnumerable<Item> items)
        {
            foreach (var i in items)
                t.Rows.Add(label, i.Barcode, i.Name, i.Karat?.Name ?? "", i.NetWeight.ToString("0.000"), i.Location ?? "");
        }

        Add(L.T("ناقص"), _result.Missing);
        Add(L.T("مباعة/مستبعدة وموجودة"), _result.NotInStock);
        // Unknown tags have no item, so only the code goes in the barcode column.
        foreach (var code in _result.Unknown)
            t.Rows.Add(L.T("شريحة مش معروفة"), code, "", "", "", "");
        Add(L.T("موجود"), _result.Found);

        return new ReportResult
        {
            Title = L.T("جرد RFID"),
            Period = DateTime.Now.ToString("yyyy/MM/dd HH:mm") + (string.IsNullOrWhiteSpace(Location) ? "" : " — " + Location),
            Table = t,
            Summary = [new(L.T("النتيجة"), Summary, true)],
        };
    }

    [RelayCommand]
    private void Export()
    {
        var r = Report();
        if (r != null) Guard.Run(() => ExcelExporter.Export(r));
    }

    [RelayCommand]
    private void Print()
    {
        var r = Report();
        if (r != null) Guard.Run(() => PrintService.PrintReport(r));
    }

    [RelayCommand]
    private void PrintMissing()
    {
        // With no missing rows it returns silently, without a dialog.
        if (Missing.Count == 0) return;
        if (!Dialogs.Confirm(L.F("طباعة {0} تيكيت للقطع الناقصة؟ (لو القطع موجودة فعلاً وشرايحها مش بتتقري)", Missing.Count))) return;
        // Each label takes its item and karat name from the displayed row.
        Guard.Run(() => LabelPrinter.Print(Missing.Select(m => (m.Item, m.KaratName)).ToList()));
    }
}
