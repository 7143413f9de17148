/*
 * Builds a shop label as a WPF element from an item and the current AppSettings, then prints a
 * batch of them either as a FixedDocument through a PrintDialog or as raw ZPL. In ZPL mode each
 * label is first built the same way, rendered to a bitmap at the printer's DPI, thresholded to one
 * bit per dot and wrapped in a ^GFA graphic. The ZPL for the whole batch then goes to RawPrinter.
 * Settings are read again on every call, so a changed label size or flag affects the next label
 * built.
 */
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;
using BeldeRia.Core.Entities;
namespace BeldeRia.App.Infrastructure;

/// <summary>Small printable labels (barcode + name + karat + weight) for the jewelry
/// shop — one WPF FixedPage per label, or raw ZPL for label printers.</summary>
public static class LabelPrinter
{
    /// <summary>
    /// For example, a 50 mm label is 50 × 3.78 ≈ 189 WPF units wide.
    /// </summary>
    private const double Mm = 96.0 / 25.4;   // WPF units per millimetre

    /// <summary>Current label size in millimetres.</summary>
    public static (double W, double H) SizeMm() => AppSettings.LabelSize switch
    {
        "40x20"  => (40, 20),
        "72x13"  => (72, 13),   // dumbbell tail for rings and chains
        "custom" => ((double)Math.Clamp(AppSettings.LabelWidthMm, 15, 120), (double)Math.Clamp(AppSettings.LabelHeightMm, 8, 80)),
        _        => (50, 25),
    };
    /// <summary>
    /// A width-to-height ratio of 3.5 or more picks the dumbbell-tail layout. 72×13 gives 5.54,
    /// which is a tail; 50×25 and 40×20 give 2, which is the normal layout; a custom 120×30 gives
    /// 4, which is a tail.
    /// </summary>
    private static bool IsTail(double w, double h) => w / h >= 3.5;

    /// <summary>
    /// The keys match the cases in SizeMm. "50x25", like any unrecognised value, falls to the
    /// default 50×25.
    /// </summary>
    public static IReadOnlyList<Option<string>> Sizes { get; } =
        [new("50x25", L.T("50×25 مم (عادي)")), new("40x20", L.T("40×20 مم (صغير)")),
        new("72x13", L.T("72×13 مم (ذيل دمبل للخواتم والسلاسل)")),
        new("custom", L.T("مقاس مخصص"))];

    /// <summary>
    /// Always holds karat and net weight; the stones part is added only when the setting is on and
    /// the stones weight is positive.
    /// </summary>
    private static string InfoLine(Item item, string karatName)
    {
        var parts = L.F("عيار {0} — {1} جم", karatName, Num.Weight(item.NetWeight));
        if (AppSettings.LabelShowStones && item.StonesWeight > 0)
            parts += " — " + L.F("فصوص {0}", Num.Weight(item.StonesWeight));
        return parts;
    }

    private static string? MakingLine(Item item)
    {
        // A null result means the line is left out. Build also uses null to swap in the item name
        // on tails and to give the barcode more height.
        if (!AppSettings.LabelShowMaking || item.MakingValue <= 0) return null;
        // Per-gram and percent values get a unit marker and other making types show the bare
        // number. For example, Percent with 12.5 gives "12.5%".
        var unit = item.MakingType switch
        {
            MakingType.PerGram => L.F("{0:#,0.##}/جم", item.MakingValue),
            MakingType.Percent => $"{item.MakingValue:#,0.##}%",
            _ => item.MakingValue.ToString("#,0.##"),
        };
        return L.F("مصنعية {0}", unit);
    }

    /// <summary>Small centred single-line text for labels; the size is given in points
    /// and converted to WPF units.</summary>
    private static TextBlock Text(string text, double pt, bool bold = false, FlowDirection? dir = null) =>
        new()
        {
            Text = text, FontSize = pt * 96.0 / 72.0,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Brushes.Black,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            FlowDirection = dir ?? (L.IsEnglish ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft),
        };

    /// <summary>
    /// Stretch.Fill makes the bars take exactly the width and height the caller passes, whatever
    /// the source image's proportions.
    /// </summary>
    private static Image Barcode(string code, double width, double height) => new()
    {
        Source = PrintService.BarcodeImage(code, 40), Width = width, Height = height,
        Stretch = Stretch.Fill, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };

    public static FrameworkElement Build(Item item, string karatName)
    {
        // The label size is read once, so the root size and the layout branch always agree.
        var (w, h) = SizeMm();
        var root = new Grid
        {
            Width = w * Mm, Height = h * Mm, Background = Brushes.White,
            // The layout stays left-to-right; each text block sets its own direction.
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
        };
        // Display mode uses pixel-aligned glyph metrics, which suits these very small font sizes.
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
        var making = MakingLine(item);

        if (IsTail(w, h))
        {
            // Dumbbell tail: barcode on the left end, item info on the right end.
            double loopW = w * 0.36, scale = Math.Clamp(h / 13.0, 0.8, 1.6);
            // Each end panel takes 36% of the width. For example, 72 mm gives 25.92 mm per end and
            // a scale of 1.0 at 13 mm height, leaving the middle of the strip empty.
            var loop = new StackPanel { Width = loopW * Mm, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1 * Mm, 0, 0, 0) };
            // With a 1 mm left margin, the barcode is 2 mm narrower than its panel. Its height is
            // 55% of the label, e.g. 7.15 mm on a 13 mm tail.
            loop.Children.Add(Barcode(item.Barcode, (loopW - 2) * Mm, h * 0.55 * Mm));
            loop.Children.Add(Text(item.Barcode, 5 * scale, dir: System.Windows.FlowDirection.LeftToRight));
            var info = new StackPanel { Width = loopW * Mm, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 1 * Mm, 0) };
            if (AppSettings.LabelShowShop) info.Children.Add(Text(AppSettings.ShopName, 5.5 * scale, true));
            info.Children.Add(Text(InfoLine(item, karatName), 5.5 * scale, true));
            // On tails the making line, when present, replaces the item name rather than adding a
            // fourth row.
            info.Children.Add(Text(making ?? item.Name, 5 * scale));
            // Both panels sit in the same single Grid cell; their Left and Right alignments are
            // what keep them apart.
            root.Children.Add(loop); root.Children.Add(info);
            return root;
        }

        // For example, 25 mm gives 1.0 and 20 mm gives 0.8. An 80 mm custom height would give 3.2
        // but is clamped to 1.8, and 8 mm is raised to 0.75.
        double s = Math.Clamp(h / 25.0, 0.75, 1.8);   // font scale vs the 25mm baseline
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5 * Mm, 0.8 * Mm, 1.5 * Mm, 0.8 * Mm) };
        if (AppSettings.LabelShowShop) panel.Children.Add(Text(AppSettings.ShopName, 7.5 * s, true));
        panel.Children.Add(Text(item.Name, 7 * s));
        panel.Children.Add(Text(InfoLine(item, karatName), 7 * s, true));
        // Barcode width is the label width minus 6 mm: 3 mm goes to the panel margins and the rest
        // is slack.
        if (making != null) panel.Children.Add(Text(making, 6.5 * s));
        // Barcode height follows the label height so it fits on short labels.
        panel.Children.Add(Barcode(item.Barcode, (w - 6) * Mm, h * (making != null ? 0.27 : 0.34) * Mm));
        // Barcode digits are forced left-to-right whatever the UI language.
        panel.Children.Add(Text(item.Barcode, 6 * s, dir: System.Windows.FlowDirection.LeftToRight));
        root.Children.Add(panel);
        return root;
    }

    /// <summary>Sample-sized preview for the settings tab.</summary>
    public static FrameworkElement Preview() => Build(new Item
    {
        Barcode = "2000000123", Name = L.T("خاتم سوليتير"), NetWeight = 4.250m,
        StonesWeight = 0.150m, MakingType = MakingType.PerGram, MakingValue = 120,
    }, "21");

    /// <summary>Prints a batch of labels, one per page; in ZPL mode the labels go to the
    /// printer as raw commands instead.</summary>
    public static void Print(IReadOnlyList<(Item Item, string KaratName)> labels)
    {
        // An empty batch shows no dialog and prints nothing.
        if (labels.Count == 0) return;
        // ZPL mode never touches the WPF dialog; PrintZpl throws if no printer is configured.
        if (AppSettings.LabelMode == "zpl") { PrintZpl(labels); return; }
        var dlg = new System.Windows.Controls.PrintDialog();
        // A configured printer that is found is used without asking. The dialog appears only when
        // there is no match, and cancelling it aborts the whole batch.
        var queue = FindQueue(AppSettings.LabelPrinter);
        if (queue != null) dlg.PrintQueue = queue;
        else if (dlg.ShowDialog() != true) return;

        var (w, h) = SizeMm();
        var doc = new FixedDocument();
        // Setting the paginator's page size makes every printed page match one label.
        doc.DocumentPaginator.PageSize = new Size(w * Mm, h * Mm);
        foreach (var (item, karat) in labels)
        {
            var page = new FixedPage { Width = w * Mm, Height = h * Mm, Background = Brushes.White };
            page.Children.Add(Build(item, karat));
            // PageContent accepts its FixedPage only through IAddChild.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }
        // The job name shows the barcode for a single label and the count for a batch.
        dlg.PrintDocument(doc.DocumentPaginator,
            labels.Count == 1 ? L.T("تيكيت ") + labels[0].Item.Barcode : L.F("{0} تيكيت", labels.Count));
    }

    /// <summary>Names of the local and connected printer queues, sorted; empty when the
    /// print server can't be queried.</summary>
    public static List<string> Printers()
    {
        // Any failure querying the spooler yields an empty list rather than an exception.
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(
                    [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// Names match case-insensitively against FullName. A blank name, no match or a spooler error
    /// all give null, which makes Print fall back to the dialog.
    /// </summary>
    private static PrintQueue? FindQueue(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            var server = new LocalPrintServer();
            return server.GetPrintQueues(
                    [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>Renders the label at the printer's DPI and wraps it as a 1-bit ZPL ^GFA
    /// graphic, with an optional RFID encode command ahead of it.</summary>
    public static string Zpl(Item item, string karatName)
    {
        int dpi = AppSettings.LabelDpi;
        var (wMm, hMm) = SizeMm();
        // At 203 DPI, 50 mm gives 399.6, rounded to 400 dots, and 25 mm gives 200 dots.
        int pw = (int)Math.Round(wMm / 25.4 * dpi), ph = (int)Math.Round(hMm / 25.4 * dpi);
        // Build sizes the element in 96-DPI units. Rendering at the printer DPI below scales it,
        // e.g. 189 units × 203/96 ≈ 400 dots.
        var root = Build(item, karatName);
        // Aliased text keeps clean glyph edges through the 1-bit threshold below.
        TextOptions.SetTextRenderingMode(root, TextRenderingMode.Aliased);
        // The element is in no window, so without this explicit measure and arrange it would
        // render with no layout.
        root.Measure(new Size(root.Width, root.Height));
        root.Arrange(new Rect(0, 0, root.Width, root.Height));
        root.UpdateLayout();
        var rtb = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(root);
        int stride = pw * 4;
        var px = new byte[stride * ph];
        rtb.CopyPixels(px, stride, 0);

        // Rows are padded up to whole bytes: 400 dots take 50 bytes, and 401 take 51.
        int bytesPerRow = (pw + 7) / 8;
        var hex = new System.Text.StringBuilder(bytesPerRow * ph * 2);
        for (int y = 0; y < ph; y++)
            for (int bx = 0; bx < bytesPerRow; bx++)
            {
                int val = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = bx * 8 + bit;
                    // Padding bits past the right edge stay 0, so they print no ink.
                    if (x >= pw) continue;
                    // Four bytes per pixel, row-major, using the same stride passed to CopyPixels.
                    int i = y * stride + x * 4;
                    byte b = px[i], g = px[i + 1], r = px[i + 2], a = px[i + 3];
                    // Premultiplied BGRA; fully-transparent pixels count as white,
                    // everything else prints (bit 1) when its luminance is below 150.
                    int gray = a == 0 ? 255 : (r * 299 + g * 587 + b * 114) / 1000;
                    // The leftmost pixel of each group of eight is the most significant bit. Black
                    // (gray 0) and mid-grey (128) print, while 160 stays blank.
                    if (gray < 150) val |= 0x80 >> bit;
                }
                // Two hex characters per byte, which matches the capacity reserved above.
                hex.Append(val.ToString("X2"));
            }

        // ^GFA takes the total byte count twice (binary and field size), then the bytes per row.
        int bytes = bytesPerRow * ph;
        var zpl = new System.Text.StringBuilder();
        // ^PW and ^LL set the print width and label length in dots, ^CI28 selects UTF-8, and
        // ^LH0,0 puts the label home at the corner.
        zpl.Append("^XA^CI28^PW").Append(pw).Append("^LL").Append(ph).Append("^LH0,0\n");
        // RFID encode: write this item's EPC into the tag before the graphic, only when enabled.
        if (AppSettings.RfidEnabled && AppSettings.RfidEncode)
            zpl.Append("^RS8^RFW,H,,,A^FD").Append(RfidService.EpcFor(item)).Append("^FS\n");
        zpl.Append("^FO0,0^GFA,").Append(bytes).Append(',').Append(bytes)
           .Append(',').Append(bytesPerRow).Append(',').Append(hex).Append("^FS\n");
        // ^PQ1 prints one copy and ^XZ ends this label's format, so each label is a self-contained
        // ^XA…^XZ block.
        zpl.Append("^PQ1^XZ\n");
        return zpl.ToString();
    }

    private static void PrintZpl(IReadOnlyList<(Item Item, string KaratName)> labels)
    {
        var printer = AppSettings.LabelPrinter;
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException(L.T("اختار طابعة التيكيت من الإعدادات ← التيكيت وRFID"));
        // All labels are joined into a single job, so the printer receives the batch in one write.
        var zpl = string.Concat(labels.Select(l => Zpl(l.Item, l.KaratName)));
        RawPrinter.Send(printer, System.Text.Encoding.UTF8.GetBytes(zpl),
            L.F("{0} تيكيت", labels.Count));
    }
}

/// <summary>Sends raw bytes straight to a printer queue with winspool's RAW data type,
/// so the driver does no rendering of its own.</summary>
internal static class RawPrinter
{
    /// <summary>
    /// The fields follow winspool's DOC_INFO_1 in order, which sequential layout depends on.
    /// OutputFile is left null, so output goes to the printer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string Name = null!;
        public string? OutputFile;
        public string DataType = null!;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    /// <summary>
    /// The winspool calls go open, start document, start page, write, end page. EndDocPrinter and
    /// ClosePrinter sit in finally blocks so the job and handle are released even when a step
    /// throws.
    /// </summary>
    public static void Send(string printer, byte[] data, string docName)
    {
        if (!OpenPrinter(printer, out var h, IntPtr.Zero))
            throw new InvalidOperationException(L.F("مش قادر يفتح الطابعة «{0}» — اتأكد إنها متوصلة واسمها صح", printer));
        try
        {
            // Level 1 means DOC_INFO_1. The call returns a job id and 0 on failure; the RAW data
            // type sends the bytes to the printer as they are.
            if (StartDocPrinter(h, 1, new DocInfo { Name = docName, DataType = "RAW" }) == 0)
                throw new InvalidOperationException(L.F("الطابعة «{0}» رفضت الطباعة", printer));
            try
            {
                StartPagePrinter(h);
                // A short write counts as a failure, the same as a false return.
                if (!WritePrinter(h, data, data.Length, out var written) || written != data.Length)
                    throw new InvalidOperationException(L.F("الطابعة «{0}» رفضت الطباعة", printer));
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
