/*
 * Builds printable WPF flow documents for invoices, gold deposits, pawns and reports, and sends
 * them to a printer. Invoices use one of two layouts, an 80 mm thermal receipt or an A4 page,
 * chosen by the paper setting in BuildInvoice. Both layouts share the same helpers: cell and table
 * factories, total and payment rows, titles, QR and barcode blocks. They also share the tax
 * documents fetched through Tax, which supply the printed number, a credit-note reference and the
 * QR payload. Every builder ends in Print, which decides whether to show the printer dialog and
 * fixes the page size before paginating.
 */
using System.Data;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BeldeRia.Core.Entities;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Services;
using QRCoder;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// طباعة الفواتير — إيصال بعرض الطابعة الحرارية (80مم) أو ورقة A4 حسب إعداد
/// ورق الفاتورة في الإعدادات (ReceiptPaper).
/// </summary>
public static class PrintService
{
    /// <summary>
    /// Converts millimetres to WPF device-independent units (1/96 inch): 80 * Mm is about 302.4
    /// units, so every layout size below can be written in millimetres.
    /// </summary>
    private const double Mm = 96.0 / 25.4;

    /// <summary>
    /// Shared fonts and brushes used by all layouts. The custom brushes are created once per
    /// process and reused across documents.
    /// </summary>
    private static readonly FontFamily Font = new("Segoe UI");
    private static readonly Brush Ink = Brushes.Black;
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    private static readonly Brush HeadBg = new SolidColorBrush(Color.FromRgb(36, 34, 30));
    private static readonly Brush Zebra = new SolidColorBrush(Color.FromRgb(244, 241, 234));
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(184, 146, 30));

    /// <summary>الباركود — أسود بالكامل على خلفية بيضاء، كثافة عالية للتقرؤ.</summary>
    public static DrawingImage BarcodeImage(string text, double height = 40)
    {
        // Encode returns alternating widths starting with a bar. Even indexes are drawn as black
        // rectangles, and odd indexes only advance x to leave a gap.
        var bars = Code128.Encode(text);
        var group = new GeometryGroup();
        // Starting at 10 leaves a blank margin on the left. The background below is x + 10 wide,
        // so the same margin appears on the right. For widths [2,1,1], bars are drawn at 10–12 and
        // 13–14, x ends at 14, and the white background is 24 wide.
        double x = 10;
        for (int i = 0; i < bars.Count; i++)
        {
            if (i % 2 == 0)
                group.Children.Add(new RectangleGeometry(new Rect(x, 0, bars[i], height)));
            x += bars[i];
        }
        var dg = new DrawingGroup();
        // The white rectangle is added first so the black bars draw on top of it. Without it the
        // margins would be transparent.
        dg.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, x + 10, height))));
        dg.Children.Add(new GeometryDrawing(Brushes.Black, null, group));
        var di = new DrawingImage(dg);
        // Freezing makes the image read-only, so it can be shared and rendered without change
        // tracking. Callers such as BarcodeBlock only size and stretch it.
        di.Freeze();
        return di;
    }

    /// <summary>رمز QR للنص المعطى.</summary>
    private static BlockUIContainer QrBlock(string text, double size)
    {
        // Both the generator and the QR data are disposable, so using statements release them once
        // the PNG bytes have been produced.
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Renders 8 pixels per QR module. The image is then scaled down to the requested size in
        // device-independent units.
        var png = new PngByteQRCode(data).GetGraphic(8);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad makes EndInit read the whole stream right away, so the bitmap does not depend on
        // the MemoryStream staying open afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        var img = new Image { Source = bmp, Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
        // Nearest-neighbour scaling keeps module edges hard when the 8-pixel PNG is resized,
        // rather than blurring them into grey.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        return new BlockUIContainer(img) { Margin = new Thickness(0, 4, 0, 2) };
    }

    /// <summary>مستندات الضريبة الرسمية لفاتورة المبيعات (فاتورة + إشعار دائن/إيصال).</summary>
    private static (TaxDoc? invoice, TaxDoc? note) Tax(Invoice inv)
    {
        // Only sale invoices have official tax documents. Any exception from the lookup is
        // swallowed and treated as "no tax documents", so printing still goes ahead with the
        // internal number and without a QR code.
        try
        {
            return inv.Type == InvoiceType.Sale ? EInvoiceService.MainDocs(inv.Id) : (null, null);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Prints the tax document's number when one exists and differs from the internal number;
    /// otherwise it prints the invoice's own number. Callers compare this result with inv.Number to
    /// decide whether to add an extra "internal reference" row.
    /// </summary>
    private static string PrintNumber(Invoice inv, TaxDoc? doc) =>
        (doc != null && doc.Number != inv.Number) ? doc.Number : inv.Number;

    /// <summary>الباركود + الرقم تحته — يوضع في نهاية الفاتورة.</summary>
    private static BlockUIContainer BarcodeBlock(string text, double width, double height)
    {
        // The barcode is drawn at height 40, then stretched with Fill to the exact width and
        // height asked for. Aliased edges keep bar boundaries crisp rather than anti-aliased.
        var img = new Image { Source = BarcodeImage(text, 40), Width = width, Height = height, Stretch = Stretch.Fill };
        RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);
        // Forces left-to-right inside the panel so that, in a right-to-left document, the barcode
        // and its digits are not mirrored.
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        panel.Children.Add(img);
        panel.Children.Add(new TextBlock { Text = text, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
        return new BlockUIContainer(panel);
    }

    /// <summary>
    /// Creates the common page setup for every layout. Setting ColumnWidth to the page width keeps
    /// the content in one column instead of the FlowDocument's automatic multi-column flow.
    /// PageHeight is left unset (NaN), which Print relies on to tell continuous receipts from fixed
    /// pages.
    /// </summary>
    private static FlowDocument NewDocument(double pageWidth, double padding, double fontSize) => new()
    {
        FlowDirection = Loc.Flow,
        FontFamily = Font,
        FontSize = fontSize,
        PageWidth = pageWidth,
        ColumnWidth = pageWidth,
        PagePadding = new Thickness(padding),
        TextAlignment = TextAlignment.Left,
    };

    /// <summary>
    /// Builds a single-run paragraph. A size of 0 leaves the document's font size in effect, and
    /// bottom sets only the spacing below it.
    /// </summary>
    private static Paragraph P(string text, double size = 0, bool bold = false,
        TextAlignment align = TextAlignment.Left, double bottom = 2)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 0, 0, bottom),
            TextAlignment = align,
        };
        if (size > 0) paragraph.FontSize = size;
        if (bold) paragraph.FontWeight = FontWeights.Bold;
        return paragraph;
    }

    /// <summary>
    /// Builds a report-table cell with a thin grey rule on the bottom edge only, so stacked rows
    /// read as separated lines.
    /// </summary>
    private static TableCell Cell(string text, bool bold = false,
        TextAlignment align = TextAlignment.Left, Brush? bg = null)
    {
        var cell = new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0), TextAlignment = align })
        {
            Padding = new Thickness(3, 2, 3, 2),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
        };
        if (bold) cell.FontWeight = FontWeights.Bold;
        if (bg != null) cell.Background = bg;
        return cell;
    }

    /// <summary>
    /// Makes a label/value table whose label column is 1.3 times the width of the value column. The
    /// bold flag in each tuple applies to both cells of that row.
    /// </summary>
    private static Table TwoColumns(IEnumerable<(string, string, bool)> rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        foreach (var (label, value, bold) in rows)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(label, bold));
            row.Cells.Add(Cell(value, bold, TextAlignment.Right));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// The PrintDialog is always created, because its PrintableAreaWidth/Height are used below even
    /// when the dialog is never shown.
    /// </summary>
    private static void Print(FlowDocument doc, string description, bool allowDirect, bool fullPage)
    {
        var dialog = new PrintDialog();
        // يطبع مباشرة على الطابعة الافتراضية (بدون نافذة) إذا سُمح بذلك وكان
        // PrintDirect مفعّلاً — وإلا تظهر نافذة اختيار الطابعة أولاً.
        if (!allowDirect || !AppSettings.PrintDirect)
        {
            // Cancelling or closing the dialog ends printing silently, with nothing sent.
            if (dialog.ShowDialog() != true) return;
        }

        // Full-page documents such as A4 invoices and reports take their size from the selected
        // printer's printable area. This replaces the A4 width set in NewDocument.
        if (fullPage)
        {
            doc.PageWidth = dialog.PrintableAreaWidth;
            doc.PageHeight = dialog.PrintableAreaHeight;
            doc.ColumnWidth = dialog.PrintableAreaWidth;
        }
        else if (double.IsNaN(doc.PageHeight))
        {
            // ورق مستمر (حراري) — قياس قائم في صفحة عرضها عرض الإيصال.
            doc.PageHeight = Math.Max(dialog.PrintableAreaHeight, 120 * Mm);
        }

        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // The paginator needs an explicit page size. Without it, pagination would not follow the
        // width and height set above.
        paginator.PageSize = new Size(doc.PageWidth, doc.PageHeight);
        dialog.PrintDocument(paginator, description);
    }

    public static void PrintInvoice(Invoice inv)
    {
        // Direct printing is allowed here. The full-page path is taken only when the paper setting
        // is exactly "A4", which matches BuildInvoice's choice of layout.
        Print(BuildInvoice(inv), L.T("فاتورة ") + inv.Number,
            allowDirect: true, fullPage: AppSettings.ReceiptPaper == "A4");
    }

    /// <summary>نموذج الفاتورة حسب إعداد الورق.</summary>
    public static FlowDocument BuildInvoice(Invoice inv, string? paper = null) =>
        (paper ?? AppSettings.ReceiptPaper) == "A4" ? BuildA4(inv) : BuildReceipt(inv);

    /// <summary>
    /// Prefers the tax document's type when one exists: a "simplified" prefix gives a simplified
    /// tax invoice title, a "receipt" prefix gives an electronic receipt, and any other type gives
    /// a standard tax invoice. Without a tax document, the invoice type picks the title, and any
    /// type other than Sale or Purchase falls into the exchange title.
    /// </summary>
    private static string InvoiceTitle(Invoice inv)
    {
        var doc = Tax(inv).invoice;
        string title = doc != null
            ? doc.DocType.StartsWith("simplified") ? L.T("فاتورة ضريبية مبسطة")
              : doc.DocType.StartsWith("receipt") ? L.T("إيصال إلكتروني") : L.T("فاتورة ضريبية")
            : inv.Type switch
            {
                InvoiceType.Sale => L.T("فاتورة بيع"),
                InvoiceType.Purchase => L.T("إيصال شراء ذهب"),
                _ => L.T("فاتورة استبدال"),
            };
        // A voided invoice keeps its normal title, with a voided marker added after it.
        return inv.Status == InvoiceStatus.Voided ? title + L.T(" (ملغاة)") : title;
    }

    /// <summary>صفوف عرض إجماليات الفاتورة.</summary>
    private static List<(string, string, bool)> TotalLines(Invoice inv)
    {
        // Each tuple is (label, value, bold). No row built here is bold, but the shape matches
        // what the layouts iterate over.
        var lines = new List<(string, string, bool)>();
        // Breakdown rows appear only when something was sold. For a pure purchase invoice the list
        // comes back empty, and the receipt then skips its totals table entirely.
        if (inv.SaleTotal > 0)
        {
            lines.Add((L.T("قيمة الذهب"), Num.Money(inv.GoldTotal), false));
            // The making charge is shown net of discounts. Making 500 with discount 120 prints
            // 380.
            lines.Add((L.T("المصنعية"), Num.Money(inv.MakingTotal - inv.DiscountTotal), false));
            // Stones and stamp charges share one row, shown only when their sum is positive.
            if (inv.StonesTotal + inv.StampTotal > 0)
                lines.Add((L.T("أحجار ودمغة"), Num.Money(inv.StonesTotal + inv.StampTotal), false));
            if (inv.TaxTotal > 0)
                lines.Add((L.T("الضريبة"), Num.Money(inv.TaxTotal), false));
        }
        // The purchased-gold row appears only on mixed invoices, where there is both a sale and a
        // purchase. A pure purchase shows its value only in the grand total.
        if (inv.PurchaseTotal > 0 && inv.SaleTotal > 0)
            lines.Add((L.T("قيمة الذهب المشترى"), Num.Money(inv.PurchaseTotal), false));
        return lines;
    }

    /// <summary>التاريخ والوقت مع حماية اتجاه الأرقام داخل المستند العربي.</summary>
    private static string Stamp(DateTime d) =>
        "\u200E" + d.ToString("yyyy/MM/dd  HH:mm");

    /// <summary>
    /// The sign of NetTotal picks the label: zero or more means the customer owes, and a negative
    /// value means money is paid out to the customer. Both layouts then print the absolute amount.
    /// </summary>
    private static string GrandLabel(Invoice inv) =>
        inv.NetTotal >= 0 ? L.T("الصافي المطلوب") : L.T("الصافي المدفوع للعميل");

    /// <summary>طرق الدفع المسجلة فقط (لا تظهر في الإيصالات الخالية من المدفوعات).</summary>
    private static List<(string, string)> PaymentLines(Invoice inv)
    {
        // Each payment method is listed only when it is non-zero, and its absolute value is
        // printed, so negative (paid-out) amounts appear without a minus sign. The credit
        // remainder is listed only when positive, and without Math.Abs.
        var list = new List<(string, string)>();
        if (inv.PaidCash != 0) list.Add((L.T("نقدي"), Num.Money(Math.Abs(inv.PaidCash))));
        if (inv.PaidCard != 0) list.Add((L.T("فيزا"), Num.Money(Math.Abs(inv.PaidCard))));
        if (inv.PaidTransfer != 0) list.Add((L.T("تحويل/محفظة"), Num.Money(Math.Abs(inv.PaidTransfer))));
        if (inv.PaidTamara != 0) list.Add((L.T("تمارا (تقسيط)"), Num.Money(Math.Abs(inv.PaidTamara))));
        if (inv.PaidTabby != 0) list.Add((L.T("تابي (تقسيط)"), Num.Money(Math.Abs(inv.PaidTabby))));
        if (inv.CreditAmount > 0) list.Add((L.T("المتبقي (آجل)"), Num.Money(inv.CreditAmount)));
        return list;
    }

    /// <summary>
    /// The general cell factory for the receipt and A4 layouts. By default it has no border, a
    /// small padding and spans one column. A size of 0 keeps the inherited font size, and null
    /// foreground or background leaves those properties untouched.
    /// </summary>
    private static TableCell Plain(string text, double size = 0, bool bold = false,
        TextAlignment align = TextAlignment.Left, Brush? fg = null, Brush? bg = null,
        Thickness? padding = null, Thickness? border = null, int span = 1)
    {
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0), TextAlignment = align };
        if (size > 0) paragraph.FontSize = size;
        var cell = new TableCell(paragraph)
        {
            Padding = padding ?? new Thickness(2, 1.5, 2, 1.5),
            BorderBrush = Ink,
            BorderThickness = border ?? new Thickness(0),
            ColumnSpan = span,
        };
        if (bold) cell.FontWeight = FontWeights.Bold;
        if (fg != null) cell.Foreground = fg;
        if (bg != null) cell.Background = bg;
        return cell;
    }

    /// <summary>
    /// Each number is a star weight. NewTable(1, 1.6) gives the second column 1.6 times the width
    /// of the first. The single row group created here is the one Row appends to.
    /// </summary>
    private static Table NewTable(params double[] stars)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        foreach (var s in stars)
            t.Columns.Add(new TableColumn { Width = new GridLength(s, GridUnitType.Star) });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    /// <summary>
    /// Requires a table built by NewTable or otherwise given a row group, because it always writes
    /// to RowGroups[0]. It returns the row in case a caller needs it, though the builders here
    /// ignore it.
    /// </summary>
    private static TableRow Row(Table t, params TableCell[] cells)
    {
        var r = new TableRow();
        foreach (var c in cells) r.Cells.Add(c);
        t.RowGroups[0].Rows.Add(r);
        return r;
    }

    /// <summary>خط تقطيع منقط بين أقسام الإيصال.</summary>
    private static BlockUIContainer Dashed(double width, double top = 4, double bottom = 4)
    {
        // The dash pattern is 3 units on and 2 off, measured in stroke thickness. Snapping to
        // device pixels keeps the 1-unit line from blurring across two pixel rows.
        var line = new Line { X1 = 0, X2 = width, Stroke = Ink, StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 }, SnapsToDevicePixels = true };
        return new BlockUIContainer(line) { Margin = new Thickness(0, top, 0, bottom) };
    }

    /// <summary>شريط عنوان أسود بخط أبيض (عنوان المستند).</summary>
    private static Paragraph Band(string text, double size, Brush bg, Brush fg, double bottom = 6) =>
        new(new Run(text))
        {
            FontSize = size,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Background = bg,
            Foreground = fg,
            Padding = new Thickness(4, 3, 4, 4),
            Margin = new Thickness(0, 2, 0, bottom),
        };

    private static FlowDocument BuildReceipt(Invoice inv)
    {
        // With an 80 mm page and 3 mm padding, the content width is 74 mm. Dashed lines are drawn
        // at exactly that width so they fill the line without wrapping.
        double width = 80 * Mm;
        double pad = 3 * Mm;
        double inner = width - 2 * pad;
        var doc = NewDocument(width, pad, 10.5);
        string currency = AppSettings.Currency;

        // ── رأس الإيصال ──
        doc.Blocks.Add(P(AppSettings.ShopName, 17, true, TextAlignment.Center, 1));
        // Address and phone lines are added only when set, in smaller grey text.
        var headLines = new List<string>();
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopAddress)) headLines.Add(AppSettings.ShopAddress);
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone)) headLines.Add(L.T("هاتف: ") + AppSettings.ShopPhone);
        foreach (var line in headLines)
            doc.Blocks.Add(new Paragraph(new Run(line))
            {
                FontSize = 9.5,
                Foreground = Soft,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
            });
        if (!string.IsNullOrWhiteSpace(AppSettings.TaxNumber))
            doc.Blocks.Add(new Paragraph(new Run(L.T("رقم التسجيل الضريبي: ") + AppSettings.TaxNumber))
            {
                FontSize = 9.5, Foreground = Soft, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
            });

        // عنوان المستند (الفاتورة الضريبية أو الإيصال)
        doc.Blocks.Add(Band(InvoiceTitle(inv), 13, Ink, Brushes.White, 4));

        var (taxInv, creditNote) = Tax(inv);
        // Info rows have a grey label column and a right-aligned value column that is 1.6 times as
        // wide. InfoRow is a local helper over this table so every row gets the same styling.
        var info = NewTable(1, 1.6);
        void InfoRow(string label, string value, bool bold = false) =>
            Row(info,
                Plain(label, 9.5, false, TextAlignment.Left, Soft),
                Plain(value, 0, bold, TextAlignment.Right));
        InfoRow(L.T("رقم الفاتورة"), PrintNumber(inv, taxInv), true);
        // When the tax number replaced the internal number, the internal number is printed too, so
        // the receipt can still be matched to the invoice record.
        if (PrintNumber(inv, taxInv) != inv.Number)
            InfoRow(L.T("مرجع داخلي"), inv.Number, false);
        if (creditNote != null)
            InfoRow(L.T("إشعار دائن"), creditNote.Number, true);
        InfoRow(L.T("التاريخ"), Stamp(inv.CreatedAt), false);
        if (!string.IsNullOrEmpty(inv.CustomerTaxId))
            InfoRow(L.T("الرقم الضريبي للعميل"), inv.CustomerTaxId, false);
        InfoRow(L.T("العميل"), inv.DisplayCustomer, false);
        if (!string.IsNullOrEmpty(inv.CustomerPhone))
            InfoRow(L.T("الهاتف"), inv.CustomerPhone, false);
        InfoRow(L.T("البائع"), inv.UserName, false);
        doc.Blocks.Add(info);
        doc.Blocks.Add(Dashed(inner));

        // ── البنود والإجماليات ──
        var items = NewTable(0.8, 1.15, 1.25, 1.4);
        var itemHead = new Thickness(0, 0, 0, 1);
        Row(items,
            Plain(L.T("عيار"), 9.5, true, border: itemHead),
            Plain(L.T("الوزن"), 9.5, true, border: itemHead),
            Plain(L.T("سعر الجرام"), 9.5, true, border: itemHead),
            Plain(L.T("الإجمالي"), 9.5, true, TextAlignment.Right, border: itemHead));
        int lineNo = 0;
        foreach (var l in inv.Lines)
        {
            lineNo++;
            bool buyLine = l.Direction == LineDirection.Buy;   // سطر تداول إكسچينج
            // Each line first gets a numbered, bold description row spanning all four columns,
            // with a purchase prefix for buy lines. The values sit on the row below.
            Row(items, Plain($"{lineNo}. {(buyLine ? L.T("شراء: ") : "")}{l.Description}", 10.5, true,
                padding: new Thickness(2, 4, 2, 0), span: 4));
            // Any line whose direction is not Sell counts as not a sale. Those lines get their
            // separator rule on the values row. Sell lines get it on the breakdown row added
            // below, so each line ends with exactly one rule.
            bool notSale = buyLine || l.Direction != LineDirection.Sell;
            var b = notSale ? new Thickness(0, 0, 0, 0.5) : new Thickness(0);
            Row(items,
                Plain(l.KaratName, border: b),
                Plain(Num.Weight(l.NetWeight) + L.T(" جم"), border: b),
                Plain(Num.Money(l.PricePerGram), border: b),
                Plain(Num.Money(l.LineTotal), border: b, bold: true, align: TextAlignment.Right));
            // Sell lines add a small grey breakdown of gold value and net making charge. The tax
            // part appears only when TaxAmount is positive.
            if (!notSale)
                Row(items, Plain(L.F("ذهب {0}  ·  مصنعية {1}", Num.Money(l.GoldValue), Num.Money(l.NetMaking))
                                 + (l.TaxAmount > 0 ? L.F("  ·  ضريبة {0}", Num.Money(l.TaxAmount)) : ""), 8.5,
                    align: TextAlignment.Left,
                    fg: Soft, border: new Thickness(0, 0, 0, 0.5), padding: new Thickness(2, 0, 2, 3), span: 4));
        }
        doc.Blocks.Add(items);

        var totals = NewTable(1.4, 1);
        foreach (var (label, value, bold) in TotalLines(inv))
            Row(totals,
                Plain(label, bold: bold, fg: Soft),
                Plain(value, bold: bold, align: TextAlignment.Right));
        totals.Margin = new Thickness(0, 4, 0, 2);
        // The totals table is added only when TotalLines produced rows, which avoids an empty gap
        // on pure purchase receipts.
        if (totals.RowGroups[0].Rows.Count > 0) doc.Blocks.Add(totals);

        // The grand total is a black band with white text. The amount is printed as an absolute
        // value, and GrandLabel carries the direction.
        var grand = NewTable(1.2, 1.2);
        Row(grand,
            Plain(GrandLabel(inv), 11.5, true, fg: Brushes.White, bg: Ink,
                padding: new Thickness(4, 4, 4, 4)),
            Plain(Num.Money(Math.Abs(inv.NetTotal)) + " " + currency, 13, true, TextAlignment.Right, Brushes.White, Ink,
                new Thickness(4, 4, 4, 4)));
        grand.Margin = new Thickness(0, 2, 0, 4);
        doc.Blocks.Add(grand);

        // طرق الدفع — تظهر فقط إذا سُجّل دفع فعلي
        var payments = PaymentLines(inv);
        if (payments.Count > 0)
        {
            var pay = NewTable(1.4, 1);
            foreach (var (name, amount) in payments)
            {
                // The credit row is recognised by comparing its translated label with the same
                // translated string used in PaymentLines. If that label text changes in one place
                // only, the row would stop being bold.
                bool deferred = name == L.T("المتبقي (آجل)");
                Row(pay, Plain(name, fg: Soft), Plain(amount, bold: deferred, align: TextAlignment.Right));
            }
            doc.Blocks.Add(pay);
        }

        // Every non-sale invoice (purchase or exchange) gets a customer signature line with extra
        // space above it.
        if (inv.Type != InvoiceType.Sale)
        {
            doc.Blocks.Add(P(L.T("توقيع العميل: ...........................")));
            doc.Blocks.LastBlock.Margin = new Thickness(0, 12, 0, 4);
        }

        // ── تذييل الإيصال ──
        doc.Blocks.Add(Dashed(inner, 6, 4));
        if (!string.IsNullOrWhiteSpace(AppSettings.ReceiptFooter))
            doc.Blocks.Add(P(AppSettings.ReceiptFooter, 10, true, TextAlignment.Center, 6));
        // The QR code is printed only when the sale's tax document carries a QR payload. Non-sale
        // invoices never have one, because Tax returns nulls for them.
        if (!string.IsNullOrEmpty(taxInv?.Qr))
            doc.Blocks.Add(QrBlock(taxInv!.Qr!, 32 * Mm));
        // The barcode encodes the same number printed at the top, so scanning a receipt gives the
        // tax number whenever one is in use.
        doc.Blocks.Add(BarcodeBlock(PrintNumber(inv, taxInv), 58 * Mm, 11 * Mm));
        return doc;
    }

    private static FlowDocument BuildA4(Invoice inv)
    {
        // A4 is 210 mm wide. With 14 mm padding on each side, the content is 182 mm wide. Print
        // replaces these sizes with the printer's printable area.
        double pageWidth = 210 * Mm;
        double pad = 14 * Mm;
        var doc = NewDocument(pageWidth, pad, 11.5);
        string currency = AppSettings.Currency;

        // ترويسة: بائع يمين / عنوان يسار
        var header = NewTable(1.3, 1);
        // Shop details sit in the wider left cell, and the title and numbers sit right-aligned in
        // the other cell. Optional lines (address, phone, tax and commercial register numbers) are
        // added only when set.
        var shop = new TableCell { Padding = new Thickness(0) };
        shop.Blocks.Add(P(AppSettings.ShopName, 22, true, bottom: 2));
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopAddress))
            shop.Blocks.Add(new Paragraph(new Run(AppSettings.ShopAddress)) { Foreground = Soft, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            shop.Blocks.Add(new Paragraph(new Run(L.T("هاتف: ") + AppSettings.ShopPhone)) { Foreground = Soft, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(AppSettings.TaxNumber))
            shop.Blocks.Add(new Paragraph(new Run(L.T("رقم التسجيل الضريبي: ") + AppSettings.TaxNumber))
                { Foreground = Soft, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(AppSettings.CommercialRegister))
            shop.Blocks.Add(new Paragraph(new Run(L.T("السجل التجاري") + ": " + AppSettings.CommercialRegister))
                { Foreground = Soft, Margin = new Thickness(0) });

        var head = new TableCell { Padding = new Thickness(0) };
        head.Blocks.Add(new Paragraph(new Run(InvoiceTitle(inv)))
        {
            FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Gold,
            TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 0, 4),
        });
        var (taxInv, creditNote) = Tax(inv);
        head.Blocks.Add(new Paragraph(new Run(PrintNumber(inv, taxInv)))
        {
            FontSize = 14, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right, Margin = new Thickness(0),
        });
        // As on the receipt, the internal invoice number is added only when the tax number
        // replaced it.
        if (PrintNumber(inv, taxInv) != inv.Number)
            head.Blocks.Add(new Paragraph(new Run(L.T("مرجع داخلي") + ": " + inv.Number))
            {
                Foreground = Soft, TextAlignment = TextAlignment.Right, Margin = new Thickness(0),
            });
        if (creditNote != null)
            head.Blocks.Add(new Paragraph(new Run(L.T("إشعار دائن") + ": " + creditNote.Number))
            {
                FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0),
            });
        if (!string.IsNullOrEmpty(inv.CustomerTaxId))
            head.Blocks.Add(new Paragraph(new Run(L.T("الرقم الضريبي للعميل") + ": " + inv.CustomerTaxId))
            {
                Foreground = Soft, TextAlignment = TextAlignment.Right, Margin = new Thickness(0),
            });
        head.Blocks.Add(new Paragraph(new Run(Stamp(inv.CreatedAt)))
        {
            Foreground = Soft, TextAlignment = TextAlignment.Right, Margin = new Thickness(0),
        });
        Row(header, shop, head);
        doc.Blocks.Add(header);

        // An empty paragraph with a bottom border draws the gold rule under the header. The font
        // size of 1 keeps the empty line from adding its own height above the border.
        doc.Blocks.Add(new Paragraph
        {
            BorderBrush = Gold, BorderThickness = new Thickness(0, 0, 0, 2),
            Margin = new Thickness(0, 6, 0, 10), FontSize = 1,
        });

        // بيانات الفاتورة
        var info = NewTable(1, 1.6, 1, 1.6);
        var cell = new Thickness(3);
        var thinB = new Thickness(0, 0, 0, 0.5);
        Row(info,
            Plain(L.T("العميل"), fg: Soft, border: thinB, padding: cell),
            Plain(inv.DisplayCustomer, bold: true, border: thinB, padding: cell),
            Plain(L.T("الهاتف"), fg: Soft, border: thinB, padding: cell),
            Plain(inv.CustomerPhone ?? "", border: thinB, padding: cell));
        Row(info,
            Plain(L.T("البائع"), fg: Soft, border: thinB, padding: cell),
            Plain(inv.UserName, border: thinB, padding: cell),
            Plain(inv.Type == InvoiceType.Purchase ? L.T("رقم الهوية") : "", fg: Soft, border: thinB, padding: cell),
            Plain(inv.Type == InvoiceType.Purchase ? inv.CustomerNationalId ?? "" : "", border: thinB, padding: cell));
        info.Margin = new Thickness(0, 0, 0, 12);
        doc.Blocks.Add(info);

        // بنود الذهب
        string[] cols = { "#", L.T("البيان"), L.T("العيار"), L.T("الوزن"), L.T("سعر الجرام"),
                          L.T("قيمة الذهب"), L.T("المصنعية"), L.T("الضريبة"), L.T("الإجمالي") };
        var items = NewTable(0.35, 2.4, 0.7, 0.95, 1, 1.15, 1, 0.9, 1.25);
        var itemPad = new Thickness(4);
        Row(items, cols.Select((h, i) => Plain(h, 10.5, true,
            i >= 3 ? TextAlignment.Right : TextAlignment.Left, Brushes.White, HeadBg, itemPad)).ToArray());
        int rowIndex = 0;
        foreach (var l in inv.Lines)
        {
            rowIndex++;
            // Even-numbered lines get the light zebra background, and odd lines keep none.
            Brush? zebra = rowIndex % 2 == 0 ? Zebra : null;
            string desc = (l.Direction == LineDirection.Buy ? L.T("شراء: ") : "") + l.Description;
            Row(items,
                Plain(rowIndex.ToString(), fg: Soft, bg: zebra, padding: itemPad),
                Plain(desc, bold: true, bg: zebra, padding: itemPad),
                Plain(l.KaratName, bg: zebra, padding: itemPad),
                Plain(Num.Weight(l.NetWeight), align: TextAlignment.Right, bg: zebra, padding: itemPad),
                Plain(Num.Money(l.PricePerGram), align: TextAlignment.Right, bg: zebra, padding: itemPad),
                Plain(Num.Money(l.GoldValue), align: TextAlignment.Right, bg: zebra, padding: itemPad),
                Plain(Num.Money(l.NetMaking), align: TextAlignment.Right, bg: zebra, padding: itemPad),
                Plain(Num.Money(l.TaxAmount), align: TextAlignment.Right, bg: zebra, padding: itemPad),
                Plain(Num.Money(l.LineTotal), bold: true, align: TextAlignment.Right, bg: zebra, padding: itemPad));
        }
        // Thickens the bottom rule of the table's last row. When the invoice has no lines, this is
        // the header row.
        foreach (TableCell c in items.RowGroups[0].Rows[items.RowGroups[0].Rows.Count - 1].Cells)
            c.BorderThickness = new Thickness(0, 0, 0, 1);
        doc.Blocks.Add(items);

        // الإجماليات + الصافي
        var foot = NewTable(1, 1);
        foot.Margin = new Thickness(0, 12, 0, 0);
        // The right padding separates the payments and notes column from the totals column beside
        // it.
        var left = new TableCell { Padding = new Thickness(0, 0, 18, 0) };
        var payments = PaymentLines(inv);
        if (payments.Count > 0)
        {
            left.Blocks.Add(P(L.T("طريقة الدفع"), 11.5, true, bottom: 4));
            var pay = NewTable(1, 1);
            foreach (var (name, amount) in payments)
            {
                Row(pay,
                    Plain(name, fg: Soft, border: thinB, padding: cell),
                    Plain(amount, bold: false, align: TextAlignment.Right, border: thinB, padding: cell));
            }
            left.Blocks.Add(pay);
        }
        if (!string.IsNullOrWhiteSpace(inv.Notes))
            left.Blocks.Add(new Paragraph(new Run(inv.Notes)) { Foreground = Soft, Margin = new Thickness(0, 8, 0, 0) });

        var totalsCell = new TableCell { Padding = new Thickness(0) };
        var totals = NewTable(1.3, 1);
        // The totals rows come from TotalLines, followed by the dark grand-total row. For a pure
        // purchase invoice, only the grand-total row appears.
        foreach (var (label, value, bold) in TotalLines(inv))
            Row(totals,
                Plain(label, bold: bold, fg: Soft, border: thinB, padding: new Thickness(4, 3, 4, 3)),
                Plain(value, bold: bold, align: TextAlignment.Right, border: thinB,
                    padding: new Thickness(4, 3, 4, 3)));
        Row(totals,
            Plain(GrandLabel(inv), 12.5, true, fg: Brushes.White, bg: HeadBg, padding: new Thickness(6)),
            Plain(Num.Money(Math.Abs(inv.NetTotal)) + " " + currency, 14, true,
                TextAlignment.Right, Brushes.White, HeadBg, new Thickness(6)));
        totalsCell.Blocks.Add(totals);

        Row(foot, left, totalsCell);
        doc.Blocks.Add(foot);

        // توقيعات
        var sign = NewTable(1, 1);
        sign.Margin = new Thickness(0, 36, 0, 0);
        Row(sign,
            Plain(L.T("توقيع البائع: ..........................."), align: TextAlignment.Left),
            Plain(inv.Type != InvoiceType.Sale ? L.T("توقيع العميل: ...........................") : L.T("استلمت الذهب المذكور: ..........................."), align: TextAlignment.Right));
        doc.Blocks.Add(sign);

        // تذييل + QR + باركود
        doc.Blocks.Add(new Paragraph { BorderBrush = Gold, BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 18, 0, 8), FontSize = 1 });
        // The footer uses a 2:1 split: the shop's footer text on the left, and the QR code (when
        // the tax document has one) and barcode stacked in the narrower right cell.
        var bottom = NewTable(2, 1);
        var note = new TableCell { Padding = new Thickness(0) };
        if (!string.IsNullOrWhiteSpace(AppSettings.ReceiptFooter))
            note.Blocks.Add(new Paragraph(new Run(AppSettings.ReceiptFooter))
                { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        var codes = new TableCell { Padding = new Thickness(0) };
        if (!string.IsNullOrEmpty(taxInv?.Qr))
            codes.Blocks.Add(QrBlock(taxInv!.Qr!, 30 * Mm));
        codes.Blocks.Add(BarcodeBlock(PrintNumber(inv, taxInv), 55 * Mm, 11 * Mm));
        Row(bottom, note, codes);
        doc.Blocks.Add(bottom);

        return doc;
    }

    /// <summary>مطبوع ديبوزيت ذهب — إيصال استلام أمانة بتقطيع حراري.</summary>
    public static void PrintDeposit(CustomerDeposit d, string karatName)
    {
        // Uses the same 80 mm receipt geometry as BuildReceipt, but builds and prints in one call
        // instead of returning the document.
        double width = 80 * Mm;
        double pad = 3 * Mm;
        var doc = NewDocument(width, pad, 10.5);

        doc.Blocks.Add(P(AppSettings.ShopName, 17, true, TextAlignment.Center, 1));
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            doc.Blocks.Add(new Paragraph(new Run(L.T("هاتف: ") + AppSettings.ShopPhone))
            {
                FontSize = 9.5, Foreground = Soft, TextAlignment = TextAlignment.Center, Margin = new Thickness(0),
            });
        doc.Blocks.Add(Band(L.T("إيصال استلام أمانة") + " — " + d.KindName, 13, Ink, Brushes.White, 4));

        var info = NewTable(1, 1.6);
        void InfoRow(string label, string value, bool bold = false) =>
            Row(info,
                Plain(label, 9.5, false, TextAlignment.Left, Soft),
                Plain(value, 0, bold, TextAlignment.Right));
        InfoRow(L.T("رقم الأمانة"), d.Number, bold: true);
        InfoRow(L.T("التاريخ"), Stamp(d.ReceivedAt));
        InfoRow(L.T("العميل"), d.CustomerName, bold: true);
        if (!string.IsNullOrEmpty(d.CustomerPhone)) InfoRow(L.T("الهاتف"), d.CustomerPhone);
        InfoRow(L.T("العيار"), karatName);
        InfoRow(L.T("الوزن"), Num.Weight(d.Weight) + " " + L.T("جم"), bold: true);
        InfoRow(L.T("عدد القطع"), d.Pieces.ToString());
        // The due date row appears only when a date is set. The left-to-right mark keeps the
        // date's digit order intact in a right-to-left document.
        if (d.DueDate is { } due)
            InfoRow(L.T("ميعاد التسليم"), "\u200E" + due.ToString("yyyy/MM/dd"));
        // The repair fee row is shown only when the fee is positive.
        if (d.Fee > 0)
            InfoRow(L.T("أجرة التصليح"), Num.Money(d.Fee) + " " + AppSettings.Currency, bold: true);
        InfoRow(L.T("استلمها"), d.UserName);
        doc.Blocks.Add(info);

        doc.Blocks.Add(P(L.T("الوصف: ") + d.Description, 10, false, TextAlignment.Left, 4));
        if (!string.IsNullOrWhiteSpace(d.Notes))
            doc.Blocks.Add(P(d.Notes, 9.5, false, TextAlignment.Left, 4));

        // Only the height is fixed, so the image keeps the barcode's own aspect ratio. The barcode
        // is drawn at the same height of 34, so no stretching occurs.
        doc.Blocks.Add(new BlockUIContainer(new Image { Source = BarcodeImage(d.Number, 34), Height = 34, Margin = new Thickness(0, 4, 0, 4) }));
        doc.Blocks.Add(new Paragraph(new Run(L.T("برجاء الاحتفاظ بالإيصال وتقديمه عند الاستلام. الوزن مسجّل بميزان المحل وقت الاستلام.")))
        {
            FontSize = 9, Foreground = Soft, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
        });

        // Continuous paper is used (fullPage false), and direct printing is allowed when the
        // PrintDirect setting is on.
        Print(doc, L.T("إيصال أمانة ") + d.Number, true, false);
    }

    /// <summary>مطبوع الرهن — إيصال رهن أو استرداد بتقطيع حراري.</summary>
    public static void PrintPawn(Pawn p, string karatName)
    {
        double width = 80 * Mm;
        double pad = 3 * Mm;
        string cur = " " + AppSettings.Currency;
        var doc = NewDocument(width, pad, 10.5);

        doc.Blocks.Add(P(AppSettings.ShopName, 17, true, TextAlignment.Center, 1));
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            doc.Blocks.Add(new Paragraph(new Run(L.T("هاتف: ") + AppSettings.ShopPhone))
            {
                FontSize = 9.5, Foreground = Soft, TextAlignment = TextAlignment.Center, Margin = new Thickness(0),
            });
        // A redeemed pawn prints a redemption receipt, and every other status prints the original
        // pawn receipt. This flag also controls the extra rows, the employee shown, the terms text
        // and the signature line.
        bool back = p.Status == PawnStatus.Redeemed;
        doc.Blocks.Add(Band((back ? L.T("إيصال استرداد رهن") : L.T("إيصال رهن ذهب")) + " — " + p.KindName,
            13, Ink, Brushes.White, 4));

        var info = NewTable(1, 1.6);
        void InfoRow(string label, string value, bool bold = false) =>
            Row(info,
                Plain(label, 9.5, false, TextAlignment.Left, Soft),
                Plain(value, 0, bold, TextAlignment.Right));
        InfoRow(L.T("رقم الرهن"), p.Number, bold: true);
        InfoRow(L.T("التاريخ"), Stamp(p.CreatedAt));
        InfoRow(L.T("العميل"), p.CustomerName, bold: true);
        if (!string.IsNullOrEmpty(p.CustomerPhone)) InfoRow(L.T("الهاتف"), p.CustomerPhone);
        if (!string.IsNullOrEmpty(p.CustomerIdNumber)) InfoRow(L.T("رقم الهوية"), p.CustomerIdNumber);
        InfoRow(L.T("العيار"), karatName);
        InfoRow(L.T("الوزن"), Num.Weight(p.Weight) + " " + L.T("جم"), bold: true);
        InfoRow(L.T("عدد القطع"), p.Pieces.ToString());
        InfoRow(L.T("المبلغ المستلم"), Num.Money(p.Amount) + cur, bold: true);
        // For fee-based pawns the administrative fee row is always shown, even when zero. For
        // other kinds, Fee is labelled as the buy-back difference and shown only when positive.
        if (p.Kind == PawnKind.Fee) InfoRow(L.T("الرسوم الإدارية"), Num.Money(p.Fee) + cur);
        else if (p.Fee > 0) InfoRow(L.T("فرق إعادة الشراء"), Num.Money(p.Fee) + cur);
        if (p.DueDate is { } due)
            InfoRow(L.T("آخر ميعاد للاسترداد"), "\u200E" + due.ToString("yyyy/MM/dd"), bold: true);
        if (back)
        {
            // The redemption date falls back to an empty value when ClosedAt is not set.
            InfoRow(L.T("تاريخ الاسترداد"), p.ClosedAt is { } ca ? Stamp(ca) : "");
            InfoRow(L.T("المدفوع للاسترداد"), Num.Money(p.RedeemTotal) + cur, bold: true);
        }
        // On redemption, the employee who closed the pawn is shown, falling back to the one who
        // opened it when ClosedBy is null.
        InfoRow(L.T("الموظف"), back ? p.ClosedBy ?? p.UserName : p.UserName);
        doc.Blocks.Add(info);

        doc.Blocks.Add(P(L.T("الوصف: ") + p.Description, 10, false, TextAlignment.Left, 4));
        doc.Blocks.Add(new BlockUIContainer(new Image { Source = BarcodeImage(p.Number, 34), Height = 34, Margin = new Thickness(0, 4, 0, 4) }));

        // Three variants of the terms text: a confirmation of return for redeemed pawns, fee-based
        // redemption terms, and buy-back terms for any other kind.
        var terms = back
            ? L.T("تم استلام الذهب الموضح أعلاه بالكامل وبنفس الوزن، وسداد المبلغ المستحق.")
            : p.Kind == PawnKind.Fee
                ? L.T("يُسترد الذهب بسداد المبلغ المستلم والرسوم الإدارية قبل آخر ميعاد. بعد الميعاد يحق للمحل التصرف في الذهب.")
                : L.T("يُسترد الذهب بإعادة شرائه بالسعر المتفق عليه قبل آخر ميعاد. بعد الميعاد يحق للمحل التصرف في الذهب.");
        doc.Blocks.Add(new Paragraph(new Run(terms))
        {
            FontSize = 9, Foreground = Soft, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
        });
        if (!back)
            doc.Blocks.Add(new Paragraph(new Run(L.T("توقيع العميل: ................................")))
                { FontSize = 10, Margin = new Thickness(0, 14, 0, 0) });

        Print(doc, L.T("إيصال رهن ") + p.Number, true, false);
    }

    public static void PrintReport(ReportResult report)
    {
        // Reports are laid out on A4 with 12 mm padding, then resized to the printer's area by
        // Print.
        var doc = NewDocument(210 * Mm, 12 * Mm, 11);
        doc.Blocks.Add(P(AppSettings.ShopName, 18, true, TextAlignment.Center, 2));
        doc.Blocks.Add(P(report.Title, 16, true, TextAlignment.Center, 2));
        // The header line shows the report's period together with the current local time, marking
        // when it was printed.
        doc.Blocks.Add(P(L.F("{0} — طُبع في {1:yyyy/MM/dd HH:mm}", report.Period, DateTime.Now), 10,
            false, TextAlignment.Center, 8));
        if (report.Summary.Count > 0)
            doc.Blocks.Add(TwoColumns(report.Summary.Select(s => (s.Label, s.Value, s.Highlight))));

        var data = report.Table;
        // Reports with more than nine columns use a smaller font so the columns fit across the
        // page.
        var table = new Table { CellSpacing = 0, FontSize = data.Columns.Count > 9 ? 8.5 : 10 };
        // One automatically sized table column is added per data column. The loop variable is
        // unused, because only the count matters.
        foreach (DataColumn _ in data.Columns) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var head = new TableRow();
        foreach (DataColumn column in data.Columns)
            head.Cells.Add(Cell(column.ColumnName, true, TextAlignment.Left, Brushes.Gainsboro));
        group.Rows.Add(head);
        foreach (DataRow row in data.Rows)
        {
            var r = new TableRow();
            foreach (DataColumn column in data.Columns)
                r.Cells.Add(Cell(Format(row[column]), false, TextAlignment.Left));
            group.Rows.Add(r);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        // Reports always show the printer dialog and always use the full printable page, whatever
        // the direct-print setting says.
        Print(doc, report.Title, allowDirect: false, fullPage: true);
    }

    /// <summary>
    /// Decimals and doubles get thousands grouping and at most three decimals, using the current
    /// culture's separators. For example, 1234.5 becomes "1,234.5" and 2.00049 becomes "2". Other
    /// values use ToString(), and null becomes an empty string. DBNull is not null, so it goes
    /// through ToString().
    /// </summary>
    public static string Format(object? value) =>
        value is decimal d ? d.ToString("#,0.###") :
        value is double d2 ? d2.ToString("#,0.###") :
        value?.ToString() ?? "";

    public static void PrintLabel(Item item, string karatName)
    {
        // Wraps the single item and karat name in a one-element array for LabelPrinter.Print,
        // which takes a sequence of pairs.
        LabelPrinter.Print(new[] { (item, karatName) });
    }
}
