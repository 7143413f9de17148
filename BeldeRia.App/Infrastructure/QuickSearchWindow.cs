/*
 * Shows a borderless popup that searches as the user types and lists hits for screens, inventory
 * pieces, customers, suppliers, invoices, deposits and pawns. Picking a hit closes the popup and
 * runs that hit's action, which opens the matching page on the main view model and selects the
 * record there. Each text change restarts a 200 ms timer, and its tick calls Run, which calls the
 * static Search and rebinds the list. Search adds screen hits first and stops early for short
 * queries. Each record category is searched only when NavItems contains that category's page key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BeldeRia.App.ViewModels;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>بحث سريع: شاشة أو عميل أو مورد أو قطعة (باركود/اسم) أو فاتورة أو أمانة أو رهن.</summary>
public sealed class QuickSearchWindow : Window
{
    /// <summary>
    /// Only one popup exists at a time. If a QuickSearchWindow is already open in the application,
    /// it is activated and keeps its typed text, and no second window is created.
    /// </summary>
    public static void Open(Window owner, MainViewModel vm)
    {
        var existing = System.Windows.Application.Current.Windows.OfType<QuickSearchWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        new QuickSearchWindow(vm) { Owner = owner }.Show();
    }

    private readonly MainViewModel _vm;
    private readonly TextBox _box;
    private readonly TextBlock _placeholder;
    private readonly ListBox _list;
    private readonly TextBlock _none;
    /// <summary>
    /// Typing "ring" quickly stops and restarts this timer four times, so the search runs once, 200
    /// ms after the last key.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Set as soon as Closing fires, so the Deactivated handler can tell a popup that is already
    /// shutting down.
    /// </summary>
    private bool _closing;

    private QuickSearchWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = L.T("بحث سريع");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = Loc.Flow;
        // سطح الثيم الحالي مع احتياط للأبيض.
        Background = System.Windows.Application.Current.TryFindResource("Surface") as Brush ?? Brushes.White;

        _box = new TextBox { FontSize = 17, Padding = new Thickness(12, 10, 12, 10), BorderThickness = new Thickness(0, 0, 0, 1) };
        _placeholder = new TextBlock
        {
            FontSize = 15,
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.Gray,
            IsHitTestVisible = false,
            Text = L.T("دوّر على شاشة أو قطعة (باركود أو اسم) أو عميل أو فاتورة أو أمانة أو رهن...")
        };
        _list = new ListBox { BorderThickness = new Thickness(0), MaxHeight = 420, ItemTemplate = BuildTemplate() };
        // Any mouse release over the list opens the item that is selected at that moment; with
        // nothing selected, OpenSelected does nothing.
        _list.MouseUp += (_, _) => OpenSelected();
        _none = new TextBlock { Margin = new Thickness(16, 12, 16, 14), Foreground = Brushes.Gray, Visibility = Visibility.Collapsed };

        // The box and the placeholder share one Grid cell, so the gray hint lies over the empty
        // box. IsHitTestVisible false lets clicks pass through to the TextBox.
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        var pane = new StackPanel();
        pane.Children.Add(grid);
        pane.Children.Add(_list);
        pane.Children.Add(_none);
        Content = new Border { Child = pane, Background = Background };

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Run(); };
        // The placeholder shows only while the text is empty.
        _box.TextChanged += (_, _) => { _placeholder.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _debounce.Stop(); _debounce.Start(); };
        PreviewKeyDown += OnKey;
        // The popup closes when it loses activation. Close is skipped when the popup is already
        // hidden or closing, as after Escape or opening a hit.
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) => { if (IsVisible && !_closing) Close(); };
        // Places the popup 90 units below the owner's top edge, focuses the box and runs a first
        // search with empty text, which lists up to eight screens.
        Loaded += (_, _) => { Top = Owner != null ? Owner.Top + 90 : Top; _box.Focus(); Run(); };
    }

    private static DataTemplate BuildTemplate()
    {
        // Builds the row template in code. A DockPanel shows the small gray Kind text docked to
        // one side, and the remaining space holds the bold Label above the gray Sub line.
        var template = new DataTemplate(typeof(QuickHit));
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(MarginProperty, new Thickness(6, 4, 6, 4));
        var kind = new FrameworkElementFactory(typeof(TextBlock));
        kind.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Kind"));
        kind.SetValue(DockPanel.DockProperty, Dock.Left);
        kind.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        kind.SetValue(TextBlock.FontSizeProperty, 12.0);
        kind.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
        kind.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var sub = new FrameworkElementFactory(typeof(TextBlock));
        sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Sub"));
        sub.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        sub.SetValue(TextBlock.FontSizeProperty, 12.0);
        stack.AppendChild(label);
        stack.AppendChild(sub);
        root.AppendChild(kind);
        root.AppendChild(stack);
        template.VisualTree = root;
        return template;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        else if (e.Key is Key.Down or Key.Up)
        {
            // With an empty list the arrow keys are not handled, so they reach the TextBox as
            // usual.
            if (_list.Items.Count > 0)
            {
                var index = _list.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                // Wraps in both directions. With 3 items, Up at index 0 gives -1, and ((-1 % 3) +
                // 3) % 3 = 2, the last item; Down at index 2 gives 3 % 3 = 0. Adding the count
                // cancels the negative remainder that C# % returns.
                _list.SelectedIndex = ((index % _list.Items.Count) + _list.Items.Count) % _list.Items.Count;
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter) { OpenSelected(); e.Handled = true; }
    }

    private void OpenSelected()
    {
        if (_list.SelectedItem is not QuickHit hit) return;
        // The popup closes before the hit's action runs, so the navigation takes place with the
        // popup already gone.
        Close();
        Guard.Run(hit.Open);
    }

    private void Run()
    {
        List<QuickHit> hits;
        try { hits = Search(_vm, _box.Text.Trim()); }
        catch (Exception ex) { Guard.Log(ex); hits = []; }
        _list.ItemsSource = hits;
        // The first hit is preselected so that Enter opens it at once.
        _list.SelectedIndex = hits.Count > 0 ? 0 : -1;
        _none.Text = L.T("مفيش نتايج");
        _none.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lower-cases the text and folds several Arabic letter variants into one form. It is used on
    /// both sides of the screen-title match only; the record searches pass the raw query to the
    /// services.
    /// </summary>
    private static string Norm(string s) => s.ToLowerInvariant().Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');

    public static List<QuickHit> Search(MainViewModel vm, string q)
    {
        var hits = new List<QuickHit>();
        // Hides record categories whose page is not among the navigation items.
        bool Has(string key) => vm.NavItems.Any(n => n.Key == key);

        // An empty query lists the first eight screens; any other query keeps up to six matching
        // titles.
        foreach (var nav in vm.NavItems.Where(n => q == "" || Norm(n.Title).Contains(Norm(q))).Take(q == "" ? 8 : 6))
        {
            // Each action lambda captures plain copies of the key or ids, taken when the hit is
            // built.
            var key = nav.Key;
            hits.Add(new QuickHit(L.T("شاشة"), nav.Title, "", () => vm.Navigate(key)));
        }

        // A query of zero or one character returns screen hits only; for example, "a" never
        // queries the services.
        if (q.Length < 2) return hits;

        // القطع: المطابقة التامة في الباركود الأول ثم الاسم.
        if (Has("inventory"))
        {
            var pieces = new List<Item>();
            // An exact barcode match comes first. The general search results follow with that
            // piece removed by Id, and the loop below caps the total at six.
            var exact = InventoryService.FindByBarcode(q);
            if (exact != null) pieces.Add(exact);
            pieces.AddRange(InventoryService.GetPieces(new PieceFilter { Search = q }).Where(p => pieces.All(x => x.Id != p.Id)).Take(6));
            foreach (var p in pieces.Take(6))
            {
                var id = p.Id;
                var key = p.Barcode;
                // The karat name comes from the loaded Karat, else from the active karat list by
                // KaratId, else it is empty.
                var karat = p.Karat?.Name ?? PriceService.GetKarats(false).FirstOrDefault(k => k.Id == p.KaratId)?.Name ?? "";
                hits.Add(new QuickHit(L.T("قطعة"), p.Name,
                    $"{p.Barcode} · {L.F("عيار {0}", karat)} · {p.NetWeight:#,0.000} {L.T("جم")} · {Display.Of(p.Status)}",
                    () =>
                    {
                        vm.Navigate("inventory");
                        // If navigation lands on a page of another type, the action only
                        // navigates. Otherwise the page's list is reloaded with the barcode as
                        // search text, and the piece is selected by Id.
                        if (vm.CurrentPage is InventoryViewModel inv)
                        {
                            inv.Tab = 1;
                            inv.Search = key;
                            inv.FilterStatus = inv.StatusOptions.Last(); // الكل — الباركود يكفي للتحديد
                            inv.SearchPiecesCommand.Execute(null);
                            inv.SelectedPiece = inv.Pieces.FirstOrDefault(x => x.Item.Id == id);
                        }
                    }));
            }
        }

        if (Has("customers"))
        {
            foreach (var c in CustomerService.GetSummaries(q).Take(5))
            {
                var id = c.Customer.Id;
                // The customer page is searched by phone when one exists, otherwise by name. The
                // record is then picked by Id, because the search may match several customers.
                var key = string.IsNullOrWhiteSpace(c.Customer.Phone) ? c.Customer.Name : c.Customer.Phone;
                hits.Add(new QuickHit(L.T("عميل"), c.Customer.Name,
                    c.Customer.Phone + (c.Balance > 0 ? " · " + L.F("عليه {0:N2}", c.Balance) : ""),
                    () => { vm.Navigate("customers"); if (vm.CurrentPage is CustomersViewModel cv) { cv.Search = key; cv.LoadCommand.Execute(null); cv.Selected = cv.Customers.FirstOrDefault(x => x.Customer.Id == id); } }));
            }
        }

        if (Has("suppliers"))
        {
            foreach (var s in SupplierService.GetSummaries(q, false).Take(5))
            {
                var id = s.Supplier.Id;
                var key = s.Supplier.Name;
                hits.Add(new QuickHit(L.T("مورد"), s.Supplier.Name, s.Supplier.Phone ?? "",
                    () => { vm.Navigate("suppliers"); if (vm.CurrentPage is SuppliersViewModel sv) { sv.Search = key; sv.LoadCommand.Execute(null); sv.Selected = sv.Suppliers.FirstOrDefault(x => x.Supplier.Id == id); } }));
            }
        }

        // الفواتير بالرقم، والأمانات والرهون بالرقم أو الاسم — لنفس المستند.
        if (Has("invoices"))
        {
            // Invoices are searched from five years back up to tomorrow's date, which covers all
            // of today. The same From is handed to the page when the invoice is opened.
            var from = DateTime.Today.AddYears(-5);
            foreach (var inv in SalesService.GetInvoices(from, DateTime.Today.AddDays(1), q, true).Take(6))
            {
                var id = inv.Id;
                var number = inv.Number;
                hits.Add(new QuickHit(L.T("فاتورة"), inv.Number + (string.IsNullOrWhiteSpace(inv.CustomerName) ? "" : " — " + inv.CustomerName),
                    $"{inv.NetTotal:N2} · {inv.CreatedAt:yyyy/MM/dd}",
                    () => { vm.Navigate("invoices"); if (vm.CurrentPage is InvoicesViewModel iv) { iv.From = from; iv.To = DateTime.Today; iv.Search = number; iv.LoadCommand.Execute(null); iv.Selected = iv.Invoices.FirstOrDefault(x => x.Id == id); } }));
            }
        }

        if (Has("deposits"))
        {
            foreach (var d in DepositService.List(null, q, false).Take(5))
            {
                var id = d.Id;
                var number = d.Number;
                hits.Add(new QuickHit(L.T("الأمانات"), d.Number + " — " + d.CustomerName,
                    $"{d.Description} · {d.Weight:#,0.000} {L.T("جم")} · {d.StatusName}",
                    () => { vm.Navigate("deposits"); if (vm.CurrentPage is DepositsViewModel dv) { dv.Filter = dv.Filters.Last(); dv.Search = number; dv.LoadCommand.Execute(null); dv.Selected = dv.Deposits.FirstOrDefault(x => x.Deposit.Id == id); } }));
            }
        }

        if (Has("pawns"))
        {
            foreach (var p in PawnService.List(null, q, false).Take(5))
            {
                var id = p.Id;
                var number = p.Number;
                hits.Add(new QuickHit(L.T("الرهن"), p.Number + " — " + p.CustomerName,
                    $"{p.Amount:N2} · {p.Weight:#,0.000} {L.T("جم")} · {p.StatusName}",
                    () => { vm.Navigate("pawns"); if (vm.CurrentPage is PawnsViewModel pv) { pv.Filter = pv.Filters.Last(); pv.Search = number; pv.LoadCommand.Execute(null); pv.Selected = pv.Pawns.FirstOrDefault(x => x.Pawn.Id == id); } }));
            }
        }

        return hits;
    }

    /// <summary>اختبار في الجلسة الحقيقية: يبحث بالنص المعطى، ويسلّم النافذة لـ save، ويرجّع عدد النتائج.</summary>
    public sealed class Probe
    {
        public string Show(Window owner, MainViewModel vm, string query, string file, Action<Window, string> save)
        {
            var win = new QuickSearchWindow(vm) { Owner = owner };
            win.Show();
            // Setting Text also restarts the debounce timer. Run is called directly so that
            // results exist at once.
            win._box.Text = query;
            win.Run();
            for (var i = 0; i < 6; i++)
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            save(win, file);
            // The count is read before Close, while the list still holds the results.
            var count = win._list.Items.Count;
            win.Close();
            return $"ok — {count} results";
        }
    }
}
