/*
 * Drives the whole WPF application end to end against a fresh database in a temporary folder. It
 * seeds a shop with demo records, then walks pages, tabs, dialogs, receipts and labels, saving
 * each as a PNG in the output folder and writing one line per check to smoke.log. Most stages sit
 * in their own try/catch that logs a tagged FAIL line and moves on, so one broken screen does not
 * stop the rest. Optional stages are switched on by environment variables: e-invoicing, licensing,
 * guide screenshots, camera and update download. The Pump, Wait and Save helpers keep the
 * dispatcher turning so bindings and layout settle before each capture, and the run ends the
 * process with Environment.Exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldeRia.App.Licensing;
using BeldeRia.App.ViewModels;
using BeldeRia.App.Views;
using BeldeRia.Core.Data;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// Smoke test: creates a throwaway database, seeds demo data, opens every
/// page and dialog and renders each one to a PNG, logging to smoke.log.
/// </summary>
internal static partial class SmokeRunner
{
    /// <summary>
    /// Must be called on the dispatcher thread of a running Application, since it reads
    /// Application.Current and creates windows. outDir receives every artifact; page and dialog
    /// shots carry a running two-digit counter so files sort in the order they were taken, while
    /// fixed prefixes such as 00r- and label- keep the special renders apart.
    /// </summary>
    public static void Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = Path.Combine(outDir, "smoke.log");
        // Empties any log left from an earlier run in the same folder; Log then appends one line
        // at a time, opening and closing the file on each call, so earlier lines are already on
        // disk whenever the process exits.
        File.WriteAllText(log, "");
        void Log(string s) => File.AppendAllText(log, s + Environment.NewLine);
        // Hands Dialogs a callback that writes each message it receives to the log under a DIALOG:
        // prefix.
        Dialogs.Interceptor = m => Log("DIALOG: " + m);

        // Binding diagnostics: the trace source does nothing unless switched on.
        System.Diagnostics.PresentationTraceSources.Refresh();
        // Binding messages reach FileTraceListener, which logs each WriteLine as a BINDING: line;
        // the Warning level passes warnings, errors and critical messages.
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(new FileTraceListener(Log));
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level =
            System.Diagnostics.SourceLevels.Warning;

        // A WPF handler that throws aborts rendering mid-visual-tree and leaves
        // partially-laid-out pages behind — report instead of going silent.
        System.Windows.Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            Log("UNHANDLED: " + e.Exception);
            // Marking the exception handled keeps the application alive, so the later stages still
            // run after a failing handler.
            e.Handled = true;
        };

        // A new GUID-named folder under the temp path gives each run its own empty data location,
        // so no run sees data from another.
        var folder = Path.Combine(Path.GetTempPath(), "BeldeRiaSmoke", Guid.NewGuid().ToString("N"));
        // UseDataFolder comes before Initialize and Load so both act on the new folder rather than
        // any existing one.
        Db.UseDataFolder(folder);
        Db.Initialize();
        AppSettings.Load();

        // Market defaults to EG and the test language to ar. The market picks the two seed amounts
        // below: 5000 and 4900 for EG, 420 and 410 for any other value.
        var market = Environment.GetEnvironmentVariable("BELDERIA_SMOKE_MARKET") ?? "EG";
        var lang = Environment.GetEnvironmentVariable("BELDERIA_SMOKE_LANG") ?? "ar";
        // Defaults are language-specific (as on first run) — seed first, then
        // force the test language.
        L.SetLanguage(Environment.GetEnvironmentVariable("BELDERIA_SMOKE_SEEDLANG") ?? lang);
        // The two display names follow whichever seed language is active at this point; admin and
        // 1234 become the login used just below.
        SeedService.CreateInitialData(L.IsEnglish ? "Al Safwa Jewellery" : "مجوهرات الصفوة",
            L.IsEnglish ? "Shop Manager" : "مدير المحل", "admin", "1234",
            market == "EG" ? 5000 : 420, market == "EG" ? 4900 : 410, market);
        // After switching to the test language, default names are localized and settings reloaded,
        // so the pages captured later read in the test language even when BELDERIA_SMOKE_SEEDLANG
        // chose another language for seeding.
        L.SetLanguage(lang);
        SeedService.LocalizeDefaultNames();
        AppSettings.Load();
        // Uses the same user name and password just passed to CreateInitialData.
        AuthService.Login("admin", "1234");
        DemoDataService.Seed();

        // Suppliers and their ledger. Existing pieces get the supplier name as
        // free text.
        try
        {
            // The first name gets the ledger entries below; existing items alternate between the
            // two names.
            var names = L.IsEnglish
                ? new[] { "Al Amana Workshop", "Cairo Gold Traders" }
                : new[] { "ورشة الأمانة", "تجار الذهب بالقاهرة" };
            using (var d = Db.Create())
            {
                // Ordering by Id makes the alternation repeatable: the item with the lowest Id
                // gets names[0], the next names[1], the third names[0] again, and so on.
                var list = d.Items.OrderBy(i => i.Id).ToList();
                for (var i = 0; i < list.Count; i++) list[i].Supplier = names[i % 2];
                d.SaveChanges();
            }
            SupplierService.Save(new Supplier { Name = names[0], Phone = "01012345678", Address = L.IsEnglish ? "Goldsmiths Street, Cairo" : "شارع الصاغة، القاهرة", Notes = L.IsEnglish ? "21K and 18K rings" : "خواتم عيار 21 و 18" });
            SupplierService.Save(new Supplier { Name = names[1], Phone = "01098765432", Address = L.IsEnglish ? "Nasr City" : "مدينة نصر" });
            // Reads the saved supplier back by name to obtain its database Id for the ledger
            // calls.
            var s = SupplierService.GetActive().First(x => x.Name == names[0]);
            // First throws when no karat is named 21 or 18; the catch at the end of this block
            // then logs SUPPLIERS FAIL and every later seeding step in the block is skipped.
            var k21 = PriceService.GetKarats().First(k => k.Name == "21");
            var k18 = PriceService.GetKarats().First(k => k.Name == "18");
            var cat0 = InventoryService.GetCategories().First();
            // Opening balance, a delivered piece, a gold delivery and a cash payment give the
            // first supplier a ledger with several kinds of movement.
            SupplierLedgerService.Opening(s.Id, 25, 3500, L.IsEnglish ? "Old balance" : "رصيد قديم من الدفتر");
            // A delivered piece straight from the supplier, for his record.
            InventoryService.AddPiece(new Item { Name = L.IsEnglish ? "Twisted bangle" : "غويشة مبرومة", CategoryId = cat0.Id, KaratId = k18.Id, GrossWeight = 14.2m, CostMaking = 850m, Supplier = names[0] });
            SupplierLedgerService.DeliverGold(s.Id, k21.Id, 20, L.IsEnglish ? "Scrap for casting" : "كسر للتشغيل");
            SupplierLedgerService.MoneyMove(s.Id, "payment", 2000, null, PaymentMethod.Cash, L.IsEnglish ? "On account" : "تحت الحساب");

            // Customer holdings — one deposit nearly due, one already overdue.
            var d1 = new CustomerDeposit
            {
                CustomerName = L.IsEnglish ? "Mona Adel" : "منى عادل",
                CustomerPhone = "01055554444",
                Kind = DepositKind.Repair,
                KaratId = k21.Id,
                Weight = 9.75m,
                Pieces = 1,
                Description = L.IsEnglish ? "Bracelet — broken clasp" : "انسيال — القفل مكسور",
                Fee = 120m,
                DueDate = DateTime.Today.AddDays(3)
            };
            DepositService.Receive(d1);

            // DueDate two days in the past, against d1's three days ahead, so the deposits page
            // shows both states.
            var d2 = new CustomerDeposit
            {
                CustomerName = L.IsEnglish ? "Hany Samir" : "هاني سمير",
                CustomerPhone = "01277778888",
                Kind = DepositKind.Safekeeping,
                KaratId = k21.Id,
                Weight = 42.3m,
                Pieces = 4,
                Description = L.IsEnglish ? "Wedding set for safekeeping" : "طقم شبكة للحفظ",
                DueDate = DateTime.Today.AddDays(-2) // already overdue
            };
            DepositService.Receive(d2);

            // Some working money in the cash account.
            var cash = AccountService.Default(PaymentMethod.Cash);
            // Default returns a nullable; if no default cash account exists, reading Value throws
            // and the rest of the block is skipped through the catch.
            AccountService.CashMove(cash!.Value, false, 200000m, L.IsEnglish ? "Capital" : "رأس مال");

            // Pawns — two open, one redeemed.
            AppSettings.RequireIdForBuy = false;
            // RequireIdForBuy is false while the three pawns are created and is set back to true
            // right after the redemption.
            var pm1 = new Pawn
            {
                CustomerName = L.IsEnglish ? "Samy Fawzy" : "سامي فوزي",
                CustomerPhone = "01033334444",
                Kind = PawnKind.Fee,
                KaratId = k21.Id,
                Weight = 15.2m,
                Description = L.IsEnglish ? "Two bangles" : "غويشتين",
                Amount = 60000m,
                Fee = 1500m,
                DueDate = DateTime.Today.AddMonths(2)
            };
            PawnService.Create(pm1, null);

            var pm2 = new Pawn
            {
                CustomerName = L.IsEnglish ? "Nadia Ali" : "نادية علي",
                CustomerPhone = "01066667777",
                Kind = PawnKind.BuyBack,
                KaratId = k21.Id,
                Weight = 8m,
                Description = L.IsEnglish ? "Chain" : "سلسلة",
                Amount = 36000m,
                DueDate = DateTime.Today
            };
            PawnService.Create(pm2, null);

            var pm3 = new Pawn
            {
                CustomerName = L.IsEnglish ? "Omar Said" : "عمر سعيد",
                Kind = PawnKind.Fee,
                KaratId = k21.Id,
                Weight = 3m,
                Description = L.IsEnglish ? "Ring" : "خاتم",
                Amount = 12000m,
                Fee = 300m,
                DueDate = DateTime.Today.AddDays(10)
            };
            // Create returns the saved pawn, whose Id is then redeemed; 12300 equals the 12000
            // amount plus the 300 fee.
            var closed = PawnService.Create(pm3, null);
            PawnService.Redeem(closed.Id, 12300m, null);
            AppSettings.RequireIdForBuy = true;
            // These switches are set after seeding, so every page captured later runs with those
            // features enabled.
            AppSettings.RfidEnabled = true;
            AppSettings.TabbyEnabled = true;
            AppSettings.TamaraEnabled = true;

            // One alert set and one counted shift, so those pages have something to show.
            StockAlertService.SaveLimits(InventoryService.GetCategories().Take(3).Select(c => (c.Id, 6)),
                new[] { (k18.Id, 500m) }, 1);
            ShiftService.Enabled = true;
            AccountingService.Enabled = true;
            // Takes only the first previewed account and counts 25 less than expected, so the
            // closed shift records a difference of 25 below expectation; the with expression
            // copies the record changing only Counted.
            ShiftService.Close(ShiftService.Preview().Accounts.Take(1).Select(a => a with { Counted = a.Expected - 25m }),
                true, Array.Empty<CountRow>(), false, L.IsEnglish ? "Morning shift" : "وردية الصبح");

            // Two matching postings, so the trial balance and the ledger page have data.
            var accounts = AccountingService.PostingAccounts();
            // The entry is dated 30 days back; its two lines carry 250000 in opposite columns, one
            // on the cash account and one on capital, so the entry balances.
            AccountingService.SaveEntry(0, DateTime.Today.AddDays(-30), L.IsEnglish ? "Opening capital" : "رأس المال الافتتاحي", new List<JournalLineInput>
            {
                new JournalLineInput(accounts.First(a => a.Code == AccountingService.Cash).Id, 250000, 0),
                new JournalLineInput(accounts.First(a => a.Code == AccountingService.Capital).Id, 0, 250000)
            });
            // Auto-generation covers the same window, from 30 days ago to today, as the manual
            // entry.
            AccountingService.GenerateAuto(DateTime.Today.AddDays(-30), DateTime.Today);
        }
        catch (Exception ex) { Log("SUPPLIERS FAIL: " + ex); }

        // Runs after all seeding, whether or not the block above failed.
        BackupService.AutoBackup("manual");
        Log("seeded — language " + L.Language);

        // E-invoice stage, only when BELDERIA_SMOKE_EINV is exactly "1".
        if (Environment.GetEnvironmentVariable("BELDERIA_SMOKE_EINV") == "1")
        {
            try
            {
                // Settings are written one key at a time from the dictionary; the client secret
                // goes through SetSecret instead of AppSettings.
                foreach (var (k, v) in new Dictionary<string, string>
                {
                    ["EInvCountry"] = "EG", ["EtaClientId"] = "demo", ["EtaPosSerial"] = "POS-1", ["EtaRin"] = "123456789",
                    ["EtaGovernate"] = "القاهرة", ["EtaCity"] = "مدينة نصر", ["EtaStreet"] = "عباس العقاد",
                    ["EtaBuilding"] = "10", ["EtaGoldCode"] = "EG-123456789-G", ["EtaMakingCode"] = "EG-123456789-M"
                })
                    AppSettings.Set(k, v);
                EInvoiceService.SetSecret("EtaClientSecret", "demo");
                EInvoiceService.Enabled = true;
                EInvoiceService.Mode = "selected";
                var k21 = PriceService.GetKarats(false).First(k => k.Name == "21");
                var line = new LineInput { GrossWeight = 8.4m, PricePerGram = k21.SellPrice, MakingType = MakingType.PerGram, MakingValue = 150m };
                // One 8.4 g line priced at the 21 karat sell price with 150 per-gram making; the
                // line total under the current tax becomes PaidCash so the cash paid matches the
                // invoice.
                var tot = PricingEngine.Calculate(line, AppSettings.Tax).LineTotal;
                var inv = SalesService.CreateInvoice(new InvoiceRequest
                {
                    Lines = { new InvoiceLineRequest { KaratId = k21.Id, Input = line } },
                    PaidCash = tot, SendTax = true, CustomerName = "سارة", CustomerPhone = "01005556677"
                });
                // Both renders read the saved invoice back through GetInvoice. The height argument
                // becomes the page height in WPF units of 1/96 inch; 1123 is A4's 297 mm at that
                // scale.
                RenderInvoice(SalesService.GetInvoice(inv.Id), "80mm", 1250, Path.Combine(outDir, "00r-receipt-einvoice.png"));
                RenderInvoice(SalesService.GetInvoice(inv.Id), "A4", 1123, Path.Combine(outDir, "00r-a4-einvoice.png"));
                Log("einvoice invoice: " + inv.Number);
            }
            catch (Exception ex) { Log("EINV FAIL: " + ex); }
        }

        try
        {
            // Looks only among the 20 most recent invoices. A missing sale makes First throw and
            // lands in RECEIPT FAIL, while a missing purchase only skips the buy receipt.
            var invs = SalesService.GetRecent(20);
            var sale = invs.First(i => i.Type == InvoiceType.Sale);
            var buy = invs.FirstOrDefault(i => i.Type == InvoiceType.Purchase);
            RenderInvoice(SalesService.GetInvoice(sale.Id), "80mm", 1100, Path.Combine(outDir, "00r-receipt.png"));
            RenderInvoice(SalesService.GetInvoice(sale.Id), "A4", 1123, Path.Combine(outDir, "00r-a4.png"));
            if (buy is not null) RenderInvoice(SalesService.GetInvoice(buy.Id), "80mm", 800,
                Path.Combine(outDir, "00r-receipt-buy.png"));
            Log("receipt ok");
        }
        catch (Exception ex)
        {
            Log("RECEIPT FAIL: " + ex);
        }

        // Activation, trial and deactivation against the license server given
        // in BELDERIA_LICENSE_URL.
        LicenseManager.UseRegistry = false;
        // UseRegistry is set to false even when no licence URL is given and the stage below is
        // skipped.
        var licUrl = Environment.GetEnvironmentVariable("BELDERIA_LICENSE_URL");
        if (!string.IsNullOrEmpty(licUrl))
            try
            {
                // Each async licence call goes through Wait, which keeps the dispatcher running so
                // the call can complete while Run stays synchronous; any error it rethrows ends
                // the stage in LICENSE FAIL.
                Wait(LicenseManager.InitializeAsync());
                Log($"license init: {LicenseManager.State} — {LicenseManager.StatusText}");
                ShowWindow(new LicenseWindow(false), Path.Combine(outDir, "00a-license-trial.png"));

                // The key comes from BELDERIA_TEST_KEY, or an empty string when unset. A null
                // result is logged as OK and any other result as the error text.
                var actErr = Wait(LicenseManager.ActivateAsync(Environment.GetEnvironmentVariable("BELDERIA_TEST_KEY") ?? ""));
                Log($"license activate: {actErr ?? "OK"} — {LicenseManager.State} — {LicenseManager.StatusText}");
                ShowWindow(new LicenseWindow(false), Path.Combine(outDir, "00b-license-active.png"));

                actErr = Wait(LicenseManager.RefreshAsync());
                Log("license refresh: " + (actErr ?? "OK"));

                actErr = Wait(LicenseManager.DeactivateAsync());
                Log($"license deactivate: {actErr ?? "OK"} — {LicenseManager.State}");
                ShowWindow(new LicenseWindow(true), Path.Combine(outDir, "00c-license-after-deactivate.png"));
            }
            catch (Exception ex) { Log("LICENSE FAIL: " + ex); }

        // Online prices.
        try
        {
            // Runs with no environment switch. The karat prices are logged afterwards whatever
            // RunAsync returned, so a run without network shows the seeded prices.
            var pricesSaved = Wait(OnlinePriceUpdater.RunAsync());
            Log("online update saved: " + pricesSaved);
            foreach (var k in PriceService.GetKarats())
                Log($"price {k.Name}: sell {k.SellPrice} buy {k.BuyPrice}");
        }
        catch (Exception ex) { Log("ONLINE FAIL: " + ex); }
        // A fixed 1440x900 window at the screen origin gives every screenshot the same size from
        // run to run.
        var w = new MainWindow { WindowState = System.Windows.WindowState.Normal, Width = 1440, Height = 900, Left = 0, Top = 0 };
        w.Show();
        // The cast requires MainWindow's DataContext to be a MainViewModel; all navigation below
        // goes through it.
        var vm = (MainViewModel)w.DataContext;
        Pump();

        // Guide screenshots instead of the page tour.
        var guide = Environment.GetEnvironmentVariable("BELDERIA_SMOKE_GUIDE");
        // Guide mode ends the process in finally, whether it succeeded or not, so neither the page
        // tour nor any later stage runs.
        if (guide == "1" || guide == "live")
            try
            {
                if (guide == "live")
                    LiveGuide.Run(w, vm, outDir);
                else
                    GuideShots(w, vm, outDir, Log);
            }
            catch (Exception ex)
            {
                Log("GUIDE FAIL: " + ex);
            }
            finally
            {
                Log("done");
                Environment.Exit(0);
            }

        // n numbers the page, tab, dialog and camera shots across all stages in the order they are
        // taken.
        int n = 0;
        foreach (var item in vm.NavItems.ToList())
        {
            try
            {
                // The loop runs over a copy of NavItems. Setting SelectedNav switches the page and
                // Pump lets it load and lay out before the capture; a failure on one page is
                // logged and the loop goes on.
                vm.SelectedNav = item;
                Pump();
                // n is incremented before formatting, so the first page is saved as 01-<key>.png;
                // the two-digit pad keeps names sorted while n stays below 100.
                Save(w, Path.Combine(outDir, $"{++n:00}-{item.Key}.png"));
                Log("page ok: " + item.Key);
            }
            catch (Exception ex)
            {
                Log($"PAGE FAIL {item.Key}: {ex}");
            }
        }

        // Labels in each supported size, with their ZPL.
        try
        {
            // First throws when no piece is in stock. Each size writes LabelSize and
            // LabelShowMaking globally before building, so the label and its ZPL both follow that
            // size; making is shown only on 50x25.
            var piece = InventoryService.GetPieces(new PieceFilter { Status = ItemStatus.InStock }).First();
            foreach (var s in new[] { "50x25", "40x20", "72x13" })
            {
                AppSettings.LabelSize = s;
                AppSettings.LabelShowMaking = s == "50x25";
                var el = LabelPrinter.Build(piece, piece.Karat?.Name ?? "21");
                // The label element is in no window, so it is measured, arranged and laid out by
                // hand at its own Width and Height; without this it has no size to render.
                el.Measure(new System.Windows.Size(el.Width, el.Height));
                el.Arrange(new System.Windows.Rect(0, 0, el.Width, el.Height));
                el.UpdateLayout();
                // Renders at four times the element size: 384 DPI is 4 × 96, matching pixel
                // dimensions of Width × 4 by Height × 4.
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(el.Width * 4), (int)(el.Height * 4), 384, 384, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(el);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (var fs = System.IO.File.Create(Path.Combine(outDir, "label-" + s + ".png"))) enc.Save(fs);
                var zpl = LabelPrinter.Zpl(piece, piece.Karat?.Name ?? "21");
                // Logs the ZPL length and whether it contains ^RFW,H, with RfidEnabled switched on
                // during seeding.
                Log($"label {s}: zpl {zpl.Length} chars, rfid={zpl.Contains("^RFW,H")}");
            }
            // Writes back fixed values, 50x25 without making, rather than whatever was set before
            // the loop.
            AppSettings.LabelSize = "50x25";
            AppSettings.LabelShowMaking = false;
        }
        catch (Exception ex)
        {
            Log("LABEL FAIL: " + ex);
        }

        // Supplier statement with a supplier selected.
        try
        {
            vm.Navigate("suppliers");
            Pump();
            // Picks the supplier with the largest absolute Money balance; when the page is not a
            // SuppliersViewModel or the list is empty, no shot is taken.
            if (vm.CurrentPage is SuppliersViewModel sv && sv.Suppliers.Count > 0)
            {
                sv.Selected = sv.Suppliers.OrderByDescending(s => Math.Abs(s.Money)).First();
                Pump();
                Save(w, Path.Combine(outDir, $"{++n:00}-suppliers-selected.png"));
            }
        }
        catch (Exception ex) { Log("SUPPLIERS PAGE FAIL: " + ex); }

        // Stock alerts tab
        try
        {
            vm.Navigate("inventory");
            Pump();
            // Takes the first TabControl found in the window's visual tree and captures it at
            // index 2; with no TabControl, only the log line is written.
            var tabs = FindChild<System.Windows.Controls.TabControl>(w);
            if (tabs is not null)
            {
                tabs.SelectedIndex = 2;
                Pump();
                Save(w, Path.Combine(outDir, $"{++n:00}-inventory-alerts.png"));
            }
            Log("alerts ok");
        }
        catch (Exception ex) { Log("ALERTS FAIL: " + ex); }

        // Every tab of the accounting hub.
        try
        {
            // Every tab of the first TabControl on the page is selected, pumped and saved in turn,
            // numbered by its index.
            vm.Navigate("accounting");
            Pump();
            var acct = FindChild<System.Windows.Controls.TabControl>(w);
            if (acct is not null)
                for (var i = 0; i < acct.Items.Count; i++)
                {
                    acct.SelectedIndex = i;
                    Pump();
                    Save(w, Path.Combine(outDir, $"{++n:00}-accounting-tab{i}.png"));
                }
            Log("accounting tabs ok");
        }
        catch (Exception ex) { Log("ACCOUNTING FAIL: " + ex); }

        // Electronic invoicing — every tab
        try
        {
            vm.Navigate("einvoice");
            Pump();
            var einvTabs = FindChild<System.Windows.Controls.TabControl>(w);
            if (einvTabs is not null)
                for (var i = 0; i < einvTabs.Items.Count; i++)
                {
                    einvTabs.SelectedIndex = i;
                    Pump();
                    Save(w, Path.Combine(outDir, $"{++n:00}-einvoice-tab{i}.png"));
                }
            Log("einvoice tabs ok");
        }
        catch (Exception ex) { Log("EINV PAGE FAIL: " + ex); }

        // Treasury — a second account, more capital and a transfer, added after
        // the accounting screenshots above.
        try
        {
            // Save returns the new wallet, whose Id is the transfer target. The first active cash
            // account receives 50000 and then sends 2000 to the wallet, after the earlier
            // accounting shots were taken.
            var wallet = AccountService.Save(new Account { Name = L.IsEnglish ? "Vodafone Cash" : "فودافون كاش",
                Type = AccountType.Wallet, OpeningBalance = 1500m });
            var tcash = AccountService.GetActive().First(a => a.Type == AccountType.Cash);
            AccountService.CashMove(tcash.Id, false, 50000m, L.IsEnglish ? "Capital" : "رأس مال");
            AccountService.Transfer(tcash.Id, wallet.Id, 2000m, null);
            vm.Navigate("accounts");
            Pump();
            var atabs = FindChild<System.Windows.Controls.TabControl>(w);
            if (atabs is not null)
                for (var i = 0; i < atabs.Items.Count; i++)
                {
                    atabs.SelectedIndex = i;
                    Pump();
                    Save(w, Path.Combine(outDir, $"{++n:00}-accounts-tab{i}.png"));
                }
            Log("accounts tabs ok");
        }
        catch (Exception ex) { Log("ACCOUNTS PAGE FAIL: " + ex); }

        // Mixed buy + sale — switching to buy with sale lines must be blocked
        try
        {
            // Two sale lines are added, then buy mode is requested. The log prints True only if
            // the screen stayed in sell mode and no line is a buy line.
            vm.Navigate("pos");
            Pump();
            if (vm.CurrentPage is PosViewModel pos)
            {
                pos.Weight = 12.35m; pos.MakingValue = 150; pos.AddLineCommand.Execute(null);
                pos.Weight = 7.5m; pos.MakingValue = 120; pos.AddLineCommand.Execute(null);
                pos.SetBuyCommand.Execute(null);
                Log("mixed blocked: " + (pos.IsSellMode && pos.Lines.All(l => !l.IsBuy)));

                // The third line's weight and making are left in the inputs without being added,
                // and the phone lookup runs before the shot.
                pos.Weight = 4.2m; pos.MakingValue = 180; pos.CustomerPhone = "01001234567";
                pos.LookupCustomerCommand.Execute(null);
                Pump();
                Save(w, Path.Combine(outDir, $"{++n:00}-pos-filled.png"));
                Log("pos filled ok");
            }
        }
        catch (Exception ex) { Log("POS FAIL: " + ex); }

        // Reports
        try
        {
            vm.Navigate("reports");
            Pump();
            if (vm.CurrentPage is ReportsViewModel rv)
            {
                // Every report is selected, so each one is built and bound, but only the
                // sales-by-karat, sales-by-seller and cash-closing reports are saved as images.
                foreach (var r in rv.Reports)
                {
                    rv.SelectedReport = r;
                    Pump();
                    if (r.Kind is ReportKind.SalesByKarat or ReportKind.SalesBySeller or ReportKind.CashClosing)
                        Save(w, Path.Combine(outDir, $"{++n:00}-report-{r.Kind}.png"));
                }
                Log("reports ok");
            }
        }
        catch (Exception ex) { Log("REPORTS FAIL: " + ex); }

        // Dialogs
        foreach (var (name, build) in new (string, Func<System.Windows.Window>)[]
        {
            ("piece", () => new PieceWindow(null)),
            ("stock-count", () => new StockWindow("count")),
            ("approval", () => new ApprovalWindow("خصم 25% على المصنعية — الحد المسموح لك 10%", _ => true)),
            ("login", () => new LoginWindow()),
            ("admin-reset", () => new AdminResetWindow()),
            ("update", () => new UpdateWindow(new UpdateInfo { Version = "1.1.8000",
                Notes = L.T("قراءة الباركود بالكاميرا، والبحث السريع Ctrl+K، والتحديث التلقائي.") }))
        })
        {
            // Each dialog is built inside its own try, so a constructor that throws is logged as
            // WINDOW FAIL with its name and the rest still open.
            try
            {
                var dlg = build();
                dlg.Show();
                Pump();
                Save(dlg, Path.Combine(outDir, $"{++n:00}-{name}.png"));
                dlg.Close();
                Log("window ok: " + name);
            }
            catch (Exception ex)
            {
                Log($"WINDOW FAIL {name}: {ex}");
            }
        }

        // Barcode decoding, scanner input in the piece window, and the camera window.
        try
        {
            // Each code is drawn by ZXing as BGRA pixels, wrapped as a 96 DPI BitmapSource with a
            // stride of Width × 4 bytes, and decoded back; only an exact text match logs ok.
            foreach (var (format, code) in new[]
            {
                (ZXing.BarcodeFormat.EAN_13, "5901234123457"),
                (ZXing.BarcodeFormat.CODE_128, "GF-2026-77")
            })
            {
                var pixels = new ZXing.BarcodeWriterPixelData
                {
                    Format = format,
                    Options = new ZXing.Common.EncodingOptions { Width = 640, Height = 260, Margin = 20 }
                }.Write(code);
                var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
                    pixels.Width, pixels.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                    pixels.Pixels, pixels.Width * 4);
                // On a mismatch Decode runs a second time so the log shows what it read.
                Log($"barcode decode {format}: {(CameraScanWindow.Decode(bmp) == code ? "ok" : "FAIL " + CameraScanWindow.Decode(bmp))}");
            }

            var pieceDlg = new PieceWindow(null) { Left = 0, Top = 0 };
            pieceDlg.Show();
            Pump();
            var pvm = (PieceEditViewModel)pieceDlg.DataContext;
            // Looks up the box by its XAML name; the cast throws if the window has no TextBox
            // named BarcodeBox.
            var box = (System.Windows.Controls.TextBox)pieceDlg.FindName("BarcodeBox");
            box.Focus();
            box.Text = "6221034123456";
            // A PreviewKeyDown for Enter raised on the box itself, like a scanner ending its
            // input. The log then reports whether it was handled, whether the window stayed open,
            // the barcode in the view model and whether focus left the box.
            var enterKey = new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice, System.Windows.PresentationSource.FromVisual(box),
                0, System.Windows.Input.Key.Enter) { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent };
            box.RaiseEvent(enterKey);
            Pump();
            Log($"barcode enter: handled {enterKey.Handled} — window open {pieceDlg.IsVisible} — barcode in vm «{pvm.Barcode}» — focus moved {!box.IsKeyboardFocused}");
            // Fill is the second input path for a barcode; its result is logged the same way.
            BarcodeInput.Fill(box, "6221034654321");
            Pump();
            Log($"barcode fill: vm «{pvm.Barcode}» — focus moved {!box.IsKeyboardFocused}");
            pieceDlg.Close();

            // The camera window and its detection.
            var cams = CameraScanWindow.CameraNames();
            Log("cameras: " + (cams.Count == 0 ? "none" : string.Join(" | ", cams)));
            // This switch uses the DALDEVIO_ prefix, not BELDERIA_.
            if (Environment.GetEnvironmentVariable("DALDEVIO_SMOKE_CAMERA") == "1")
            {
                var camDlg = new CameraScanWindow { Left = 0, Top = 0 };
                camDlg.Show();
                // Waits up to ten one-second rounds for the first frame, then counts frames over
                // three more seconds; fps is that difference divided by 3, so 45 new frames logs
                // 15.
                for (var i = 0; i < 10 && camDlg.FramesSeen == 0; i++) Wait(1000);
                var beforeCount = camDlg.FramesSeen;
                Wait(3000);
                Log($"camera fps: {(camDlg.FramesSeen - beforeCount) / 3.0:0.#}");
                Log($"camera frames: {camDlg.FramesSeen} — mode «{camDlg.Mode}» — status «{camDlg.StatusText}»");
                // With no camera attached, shoot the panel so its text and states
                // can be inspected.
                if (cams.Count == 0) Save(camDlg, Path.Combine(outDir, $"{++n:00}-camera-scan.png"));
                // The stop is polled up to 50 times 100 ms, about five seconds, while Wait keeps
                // the dispatcher serving the camera window.
                var stopTask = camDlg.StopCameraAsync();
                for (var i = 0; i < 50 && !stopTask.IsCompleted; i++) Wait(100);
                Log($"camera stopped: {stopTask.IsCompleted}");
                camDlg.Close();
                Log("window ok: camera-scan");
            }
        }
        catch (Exception ex)
        {
            Log("BARCODE FAIL: " + ex);
        }

        // Quick search — one box on top of every page.
        try
        {
            // First piece with Status left null; its barcode is used as a search query and as the
            // expected selection further down.
            var piece = InventoryService.GetPieces(new PieceFilter { Status = null }).First();
            var person = L.IsEnglish ? "Ahmed" : "أحمد";
            // Queries are the empty string, the piece's barcode, a person's name and a page word;
            // each log line gives the hit count and the count per Kind.
            foreach (var q in new[] { "", piece.Barcode, person, L.IsEnglish ? "invoices" : "فواتير" })
            {
                var hits = QuickSearchWindow.Search(vm, q);
                Log($"quick search «{q}»: {hits.Count} — {string.Join(", ", hits.GroupBy(h => h.Kind).Select(g => g.Key + " " + g.Count()))}");
            }
            // Kind names go through L.T, so the match works in either language. With no hit,
            // nothing opens and the log shows the page unchanged.
            QuickSearchWindow.Search(vm, piece.Barcode).FirstOrDefault(h => h.Kind == L.T("قطعة"))?.Open();
            Pump();
            Log($"quick search open piece: page {vm.SelectedNav?.Key} — tab {(vm.CurrentPage as InventoryViewModel)?.Tab} — selected {(vm.CurrentPage as InventoryViewModel)?.SelectedPiece?.Item.Barcode} (expected {piece.Barcode})");
            QuickSearchWindow.Search(vm, person).FirstOrDefault(h => h.Kind == L.T("عميل"))?.Open();
            Pump();
            Log("quick search open customer: page " + vm.SelectedNav?.Key + " — selected " + (vm.CurrentPage as CustomersViewModel)?.Selected?.Customer.Name);

            // Pawn and deposit hits open their own page with the row selected.
            var pawn = PawnService.List(null, null).First();
            QuickSearchWindow.Search(vm, pawn.Number).FirstOrDefault(h => h.Kind == L.T("الرهن"))?.Open();
            Pump();
            Log($"quick search open pawn: page {vm.SelectedNav?.Key} — selected {(vm.CurrentPage as PawnsViewModel)?.Selected?.Pawn.Number} (expected {pawn.Number})");
            var deposit = DepositService.List(null, null, false).First();
            QuickSearchWindow.Search(vm, deposit.Number).FirstOrDefault(h => h.Kind == L.T("الأمانات"))?.Open();
            Pump();
            Log($"quick search open deposit: page {vm.SelectedNav?.Key} — selected {(vm.CurrentPage as DepositsViewModel)?.Selected?.Deposit.Number} (expected {deposit.Number})");

            // The probe receives Save as its capture callback and takes the next counter value for
            // its file name.
            Log("quick search window: " + new QuickSearchWindow.Probe()
                .Show(w, vm, person, Path.Combine(outDir, $"{++n:00}-quick-search.png"), Save));
        }
        catch (Exception ex)
        {
            Log("QUICK SEARCH FAIL: " + ex);
        }

        // Online update — manifest, download with hash, integrity refusal.
        if (Environment.GetEnvironmentVariable("DALDEVIO_SMOKE_UPDATE") == "1")
            try
            {
                // Update download stage, only when its switch is exactly "1". Task.Run moves each
                // async call to the thread pool before blocking on it, so its continuations never
                // need the blocked UI thread.
                Log("update: current " + UpdateService.CurrentText + " — manifest " + UpdateService.ManifestUrl);
                var info = System.Threading.Tasks.Task.Run(() => UpdateService.CheckAsync()).GetAwaiter().GetResult();
                Log("update check: " + (info is null ? "none" : info.Version + " " + info.Size + " bytes"));
                if (info is not null)
                {
                    // last keeps the most recent progress value reported, printed with two
                    // decimals once the download returns.
                    var last = 0d;
                    // Each report runs inline on the download's thread, so none is queued onto the
                    // blocked UI thread and the last one is in before the download's task ends.
                    var path = System.Threading.Tasks.Task.Run(() => UpdateService.DownloadAsync(info,
                        new InlineProgress(v => last = v), CancellationToken.None)).GetAwaiter().GetResult();
                    // The downloaded file must exist, since its length is read here; a missing
                    // file throws into UPDATE FAIL.
                    Log($"update download: ok {new FileInfo(path).Length} bytes — progress {last:0.00}");

                    // A wrong hash means a corrupt or tampered file — must be refused.
                    var bad = new UpdateInfo { Version = info.Version, Url = info.Url, Size = info.Size,
                        Sha256 = new string('0', 64) };
                    // The copy shares URL, version and size with the real update but has a
                    // replaced Sha256. Only InvalidOperationException is read as a refusal; any
                    // other exception falls through to UPDATE FAIL.
                    try
                    {
                        System.Threading.Tasks.Task.Run(() =>
                            UpdateService.DownloadAsync(bad, null, CancellationToken.None)).GetAwaiter().GetResult();
                        Log("update tamper: FAIL (accepted wrong hash)");
                    }
                    catch (InvalidOperationException ex)
                    {
                        Log("update tamper: rejected — " + ex.Message);
                    }
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log("UPDATE FAIL: " + ex);
            }

        // Self-updater — tiny stand-ins prove the wait, the replace and the clean-up
        // without ever launching the real application.
        try
        {
            // Two system executables are copied in as the current and new files, so a successful
            // replace is visible as a byte change. A cmd process running ping four times, about
            // three seconds, plays the running app whose exit the script waits for; file names
            // contain a space to exercise quoting.
            var work = Path.Combine(Path.GetTempPath(), "DaldevioUpdateTest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var current = Path.Combine(work, "app old.exe");
            var next = Path.Combine(work, "app new.exe");
            File.Copy(Path.Combine(Environment.SystemDirectory, "hostname.exe"), current);
            File.Copy(Path.Combine(Environment.SystemDirectory, "whoami.exe"), next);
            var stand = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul")
                { CreateNoWindow = true, UseShellExecute = false })!;
            // The script is written for that process Id, the new file, the file to replace and the
            // work folder, and returns its path.
            var script = UpdateService.WriteApplyScript(stand.Id, next, current, work);
            // No relaunch — the stand-in is to be checked, not to pop up.
            File.WriteAllText(script, File.ReadAllText(script).Replace("start \"\" \"" + current + "\"", "rem start"));
            // Before running, the relaunch line is replaced by rem, which only works while the
            // script contains the exact start "" "path" text. If the script is still running after
            // 1.5 s it is taken to be waiting for the ping process, so waitedForApp is true; up to
            // 30 more seconds are then allowed.
            var apply = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                { CreateNoWindow = true, UseShellExecute = false })!;
            var waitedForApp = !apply.WaitForExit(1500);
            apply.WaitForExit(30000);
            // replaced is true only when the current file's bytes now equal the second
            // executable's.
            var replaced = File.ReadAllBytes(current).SequenceEqual(File.ReadAllBytes(Path.Combine(Environment.SystemDirectory, "whoami.exe")));
            Log($"update apply: waited for app {waitedForApp} — replaced {replaced} — new file removed {!File.Exists(next)} — exit {apply.ExitCode}");
            // Clean-up errors are swallowed so a locked file cannot turn a finished check into a
            // failure.
            try { Directory.Delete(work, true); } catch { /* ignore */ }
        }
        catch (Exception ex)
        {
            Log("UPDATE APPLY FAIL: " + ex);
        }

        // Every text recorded in L.Missing during the run is written, sorted, one per line.
        File.WriteAllLines(Path.Combine(outDir, "missing.txt"), L.Missing.OrderBy(x => x));
        Log("missing translations: " + L.Missing.Count);

        Log("done");
        Environment.Exit(0);
    }

    /// <summary>
    /// Alternative to the page tour: a fixed sequence of screenshots named g-NN-..., each taken
    /// through S, which pumps, saves and logs. There is no try/catch inside, so the first failure
    /// ends the whole guide and Run logs GUIDE FAIL.
    /// </summary>
    static void GuideShots(System.Windows.Window main, MainViewModel vm, string outDir, Action<string> log)
    {
        void S(System.Windows.Window w, string name)
        {
            Pump();
            Save(w, Path.Combine(outDir, "g-" + name + ".png"));
            log("guide " + name);
        }

        // The guide is about running a shop — printing does not belong in it.
        AppSettings.PrintAfterSave = false;

        var k21 = PriceService.GetKarats().First(k => k.Name == "21");
        var cat = InventoryService.GetCategories().First();

        // Inventory — both tabs.
        vm.Navigate("inventory");
        // Pumps once so the inventory page exists before its TabControl is searched; when no
        // TabControl is found both tab shots are skipped.
        Pump();
        var tabs = FindChild<System.Windows.Controls.TabControl>(main);
        if (tabs is not null)
        {
            tabs.SelectedIndex = 0; S(main, "01-inventory-balances");
            tabs.SelectedIndex = 1; S(main, "02-inventory-pieces");
        }

        // A new piece with stones and a supplier.
        var pw = new PieceWindow(null);
        pw.Show(); S(pw, "03-piece-empty");
        // The filled form is only shown, never saved: the window is closed and the same values go
        // straight to AddPiece, whose returned piece supplies the barcode used below.
        var pvm = (PieceEditViewModel)pw.DataContext;
        pvm.Name = L.IsEnglish ? "Solitaire ring" : "خاتم سوليتير";
        pvm.Category = pvm.Categories.FirstOrDefault(c => c.Id == cat.Id);
        pvm.Karat = pvm.Karats.FirstOrDefault(k => k.Id == k21.Id);
        pvm.GrossWeight = 6.35m; pvm.StonesWeight = 0.25m;
        pvm.MakingType = pvm.MakingTypes[0]; pvm.MakingValue = 180;
        pvm.StonesValue = 1500;
        pvm.Supplier = pvm.Suppliers.FirstOrDefault() ?? "";
        pvm.Location = L.IsEnglish ? "Showcase 1" : "فاترينة 1";
        pvm.Brand = "Lazurde";
        S(pw, "04-piece-filled");
        pw.Close();

        var piece = InventoryService.AddPiece(new Item
        {
            Name = pvm.Name, CategoryId = cat.Id, KaratId = k21.Id,
            GrossWeight = 6.35m, StonesWeight = 0.25m,
            MakingType = MakingType.PerGram, MakingValue = 180, StonesValue = 1500,
            CostPerGram = k21.BuyPrice, Location = pvm.Location, Brand = "Lazurde"
        });

        // The pieces list, narrowed to the new piece.
        vm.Navigate("inventory");
        // Shows the pieces tab searched down to the new barcode with its row selected, then clears
        // the search so later visits see the full list.
        Pump();
        if (vm.CurrentPage is InventoryViewModel iv)
        {
            var outerTabs = FindChild<System.Windows.Controls.TabControl>(main);
            if (outerTabs is not null) outerTabs.SelectedIndex = 1;
            iv.Search = piece.Barcode;
            iv.SearchPiecesCommand.Execute(null);
            iv.SelectedPiece = iv.Pieces.FirstOrDefault();
            S(main, "05-inventory-new-piece");
            iv.Search = "";
            iv.SearchPiecesCommand.Execute(null);
        }

        // Adding stock, on its own window.
        var sw = new StockWindow("add");
        sw.Show(); S(sw, "06-stock-add");
        sw.Close();

        vm.Navigate("settings");
        Pump();
        // Label settings for two sizes.
        foreach (var size in new[] { "50x25", "72x13" })
        {
            // Each size is chosen on the settings view model, then the label section is scrolled
            // into view by finding the TextBlock whose text equals the translated heading.
            if (vm.CurrentPage is SettingsViewModel sv)
            {
                sv.LabelSize = sv.LabelSizes.First(s => s.Value == size);
                sv.LabelShowMaking = size == "50x25";
            }
            Pump();
            FindAll<System.Windows.Controls.TextBlock>(main)
                .FirstOrDefault(tb => tb.Text == L.T("التيكيت وشرائح RFID"))
                ?.BringIntoView();
            S(main, "07-label-settings-" + size);
        }

        // The new piece's label in each size.
        AppSettings.LabelShowMaking = true;
        // LabelShowMaking is forced on for all three sizes here, unlike the smoke labels where
        // only 50x25 shows it.
        foreach (var size in new[] { "50x25", "40x20", "72x13" })
        {
            AppSettings.LabelSize = size;
            var el = LabelPrinter.Build(piece, k21.Name);
            el.Measure(new System.Windows.Size(el.Width, el.Height));
            el.Arrange(new System.Windows.Rect(0, 0, el.Width, el.Height));
            el.UpdateLayout();
            // Five-fold scale: 480 DPI over 96 gives the same factor as the pixel size of Width ×
            // 5 by Height × 5.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(el.Width * 5), (int)(el.Height * 5), 480, 480, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.Combine(outDir, "g-08-label-" + size + ".png"))) enc.Save(fs);
        }
        AppSettings.LabelSize = "50x25";

        // POS — barcode scan, weight, cash, save, then a buy
        vm.Navigate("pos");
        Pump();
        // The scanned piece becomes the first line and a weighed 7.5 g plain line the second, so
        // the saved sale carries both kinds.
        if (vm.CurrentPage is PosViewModel pos)
        {
            S(main, "09-pos-empty");
            pos.Barcode = piece.Barcode;
            pos.ScanBarcodeCommand.Execute(null);
            S(main, "10-pos-scanned");
            pos.AddLineCommand.Execute(null);
            S(main, "11-pos-line-added");

            pos.SelectedKarat = pos.Karats.First(k => k.Id == k21.Id);
            pos.Weight = 7.5m; pos.MakingValue = 150;
            pos.Description = L.IsEnglish ? "Plain bangle" : "غويشة سادة";
            S(main, "12-pos-weight-entry");
            pos.AddLineCommand.Execute(null);

            pos.CustomerPhone = "01001234567";
            pos.CustomerName = L.IsEnglish ? "Ahmed Mahmoud" : "أحمد محمود";
            pos.LookupCustomerCommand.Execute(null);
            S(main, "13-pos-customer");

            var total = pos.NetTotal;
            // Splits the net total roughly 60/40 between cash and card; a total of 10000 gives
            // 6000 cash and 4000 card. Only the cash share is rounded, so the two always add up to
            // the total exactly.
            pos.PaidCash = Math.Round(total * 0.6m, 0);
            pos.PaidCard = total - pos.PaidCash;
            S(main, "14-pos-payment");

            pos.SaveCommand.Execute(null);
            S(main, "15-pos-saved");

            // After saving, buy mode is shown with a weight but nothing is added or saved.
            pos.SetBuyCommand.Execute(null);
            pos.SelectedKarat = pos.Karats.First(k => k.Id == k21.Id);
            pos.Weight = 10m;
            S(main, "17-pos-buy");
        }
        // Rendered after the buy screen but named 16 so it sorts between the saved sale and the
        // buy; it is the first sale among the five invoices GetRecent returns.
        RenderInvoice(SalesService.GetInvoice(SalesService.GetRecent(5).First(x => x.Type == InvoiceType.Sale).Id),
            "80mm", 1150, Path.Combine(outDir, "g-16-receipt.png"));

        // No explicit Pump is needed here because S pumps before saving.
        vm.Navigate("invoices");
        S(main, "18-invoices");
    }

    /// <summary>Keeps the dispatcher running until the task ends, then rethrows its error.</summary>
    static void Wait(System.Threading.Tasks.Task task)
    {
        // A nested dispatcher frame runs until the task ends: the continuation clears
        // frame.Continue, which returns PushFrame. Async work that posts back to the UI thread can
        // finish while the caller stays synchronous.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // TaskScheduler.Default runs the continuation on the thread pool, since the UI thread
        // stays inside PushFrame until Continue turns false.
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        task.GetAwaiter().GetResult();   // rethrows what went wrong off the UI thread
    }

    /// <summary>
    /// Pumps through the non-generic Wait, which already rethrows any failure, so Result is only
    /// read on a task that succeeded.
    /// </summary>
    static T Wait<T>(System.Threading.Tasks.Task<T> task)
    {
        Wait((System.Threading.Tasks.Task)task);
        return task.Result;
    }

    /// <summary>Opens a standalone window, shoots it, and puts it away.</summary>
    static void ShowWindow(System.Windows.Window w, string path)
    {
        // Show, Pump and Save in sequence; the window is closed even when nothing else uses it
        // afterwards.
        w.Show();
        Pump();
        Save(w, path);
        w.Close();
    }

    /// <summary>
    /// Passes ms milliseconds while the dispatcher keeps working: each round an empty
    /// Background-priority Invoke returns only after higher-priority queued work has run, then the
    /// thread sleeps 20 ms.
    /// </summary>
    static void Wait(int ms)
    {
        var until = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < until)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            System.Threading.Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Four empty ApplicationIdle invokes; each returns only after everything queued above idle
    /// priority, such as binding, layout and render, has run, and repeating catches work that the
    /// previous round queued in turn.
    /// </summary>
    static void Pump()
    {
        for (var i = 0; i < 4; i++)
            System.Windows.Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
    }

    /// <summary>
    /// Captures the window's Content element at its laid-out size and 96 DPI; each side is kept at
    /// least 1 pixel because RenderTargetBitmap rejects a zero size, and the cast throws if Content
    /// is not a FrameworkElement.
    /// </summary>
    static void Save(System.Windows.Window w, string path)
    {
        w.UpdateLayout();
        var el = (System.Windows.FrameworkElement)w.Content;
        var width = (int)Math.Max(1, el.ActualWidth);
        var height = (int)Math.Max(1, el.ActualHeight);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

        // Draw the window's own background too, and honour RTL.
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(w.Background ?? System.Windows.Media.Brushes.White, null,
                new System.Windows.Rect(0, 0, width, height));
            // The brush is flipped horizontally about the vertical centre line when the content
            // flows right to left; at width 1440 the axis is x = 720.
            if (el.FlowDirection == System.Windows.FlowDirection.RightToLeft)
                dc.PushTransform(new System.Windows.Media.ScaleTransform(-1, 1, width / 2.0, 0));
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(el), null,
                new System.Windows.Rect(0, 0, width, height));
        }
        bmp.Render(dv);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Builds the document for the paper name, forces the given page height and renders only page
    /// 0, so content beyond that height is not in the PNG.
    /// </summary>
    static void RenderInvoice(Invoice inv, string paper, double height, string file)
    {
        var doc = PrintService.BuildInvoice(inv, paper);
        doc.PageHeight = height;
        var p = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
        // The paginator gets the same width and height, so page 0 matches the bitmap it is drawn
        // into.
        p.PageSize = new System.Windows.Size(doc.PageWidth, doc.PageHeight);
        var page = p.GetPage(0);

        // The white fill is rendered first, so areas the page leaves unpainted come out white
        // rather than transparent.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)doc.PageWidth, (int)doc.PageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                new System.Windows.Rect(0, 0, doc.PageWidth, doc.PageHeight));
        bmp.Render(dv);
        bmp.Render(page.Visual);

        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    /// <summary>
    /// Depth-first pre-order walk of the visual tree, yielded lazily; each match comes before its
    /// own descendants, and root itself is never tested.
    /// </summary>
    static IEnumerable<T> FindAll<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit) yield return hit;
            foreach (var sub in FindAll<T>(child)) yield return sub;
        }
    }

    /// <summary>
    /// Only WriteLine output is logged, with a BINDING: prefix; Write calls are dropped and null
    /// lines skipped.
    /// </summary>
    sealed class FileTraceListener : System.Diagnostics.TraceListener
    {
        readonly Action<string> log;
        public FileTraceListener(Action<string> log) => this.log = log;
        public override void Write(string message) { }
        public override void WriteLine(string message) { if (message is not null) log("BINDING: " + message); }
    }

    /// <summary>
    /// Calls the callback directly on whichever thread reports, unlike Progress&lt;T&gt;, which
    /// posts each report to the synchronization context captured when it was created.
    /// </summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
