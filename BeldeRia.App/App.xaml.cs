using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.App.Views;
using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process so a second launch finds the name taken. It is released only in
    /// ReleaseInstance, and releasing it early would let a second copy start.
    /// </summary>
    private static Mutex? _singleInstance;

    static App()
    {
        // .NET 9 غيّر طريقة مزامنة التكست بوكس مع الـ Text — عناصر WPF العربية
        // اشتغلت بالإعداد القديم طول عمرها، فنثبّتها عليه.
        System.Windows.FrameworkCompatibilityPreferences
            .KeepTextBoxDisplaySynchronizedWithTextProperty = false;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // وضع الفحص الآلي — نفس مسار الإقلاع الحقيقي (EF + ترحيل +
        // LocalDb) وبيقفل لوحده، فبيتشغل من سكربت توحيد الفروع.
        if (e.Args.Length >= 2 && e.Args[0] == "--smoke")
        {
            // Smoke mode sets the culture but never takes the mutex, so it can run beside an open
            // copy of the program.
            SetCulture();
            // The self-check runs behind the same licence gate as the program.
            try { await LicenseManager.InitializeAsync(); }
            catch (Exception ex) { Guard.Log(ex); }
            if (!LicenseManager.CanUse)
            {
                Shutdown(1);
                return;
            }
            SmokeRunner.Run(e.Args[1]);
            return;
        }

        // The first process to create the named mutex owns it. isFirst is false when another
        // process already holds the name.
        _singleInstance = new Mutex(true, "BeldeRia.SingleInstance", out var isFirst);
        if (!isFirst)
        {
            Dialogs.Info(L.T("البرنامج مفتوح بالفعل."));
            Shutdown();
            return;
        }

        // The culture is set before anything formats text or dates. SetCulture must run only once
        // per process (see OverrideMetadata below).
        SetCulture();
        DispatcherUnhandledException += OnUnhandled;

        try
        {
            // The language is set from settings only after they load. Default names are localized
            // only after the language is chosen.
            Db.Initialize();
            AppSettings.Load();
            L.SetLanguage(AppSettings.Language);
            SeedService.LocalizeDefaultNames();
        }
        catch (Exception ex)
        {
            Guard.Log(ex);
            Dialogs.Error(L.T("تعذر فتح قاعدة البيانات:\n") + ex.Message);
            Shutdown();
            return;
        }

        // التهيئة بتلمس السيرفر — لو معنديكش نت لازم نعدّيها بسرعة، مش
        // نوقف البرنامج عشان دي. وساعتها الرخصة "غير موجودة" مش "لازم
        // تنزيل"، فشاشة التنزيل مش هتطلع في وشك.
        try { await LicenseManager.InitializeAsync(); }
        catch (Exception ex) { Guard.Log(ex); }

        // Closing the licence window without a true result ends the program before setup or login.
        if (!LicenseManager.CanUse)
        {
            var lic = new LicenseWindow(blocking: true);
            if (lic.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        if (Db.IsFirstRun())
        {
            bool ok;
            FirstRunWindow fw;
            // A fresh window is built on every pass so a changed language is shown in that
            // language. The loop ends when a window closes without a language change.
            do
            {
                fw = new FirstRunWindow();
                ok = fw.ShowDialog() == true;
            } while (fw.LanguageChanged); // لغة جديدة → تتعرض على شاشة بلغتها

            // ok holds the result of the last window shown, not of earlier passes.
            if (!ok)
            {
                Shutdown();
                return;
            }
            // الإعدادات واللغة اتحفظت في شاشة التجهيز، فنعيد تحميلها.
            AppSettings.Load();
            L.SetLanguage(AppSettings.Language);
        }

        ShowLogin();
    }

    private static void SetCulture()
    {
        // GetCultureInfo returns a read-only culture, so it is cloned before ShortDatePattern is
        // changed. Changing the original would throw.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-US").Clone();
        culture.DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        // OverrideMetadata for the same type throws if called twice, which is why SetCulture may
        // run only once.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("en-US")));
    }

    public static void ShowLogin()
    {
        var login = new LoginWindow();
        if (login.ShowDialog() != true)
        {
            // تغيير اللغة من شاشة الدخول بيرجّعك عليها بلغتها الجديدة
            if (login.LanguageChanged)
            {
                // Each language change opens another login recursively, so the call depth grows
                // with the number of changes.
                ShowLogin();
                return;
            }
            Current.Shutdown();
            return;
        }

        // نسخة احتياطية يومية تلقائية (لو أول دخولك في اليوم) + مراقبة الميزان
        if (BackupService.DailyBackupDue())
        {
            // A failed backup is logged and does not block login.
            try { BackupService.AutoBackup("auto-daily"); }
            catch (Exception ex) { Guard.Log(ex); }
        }
        // The scale is stopped in both ReleaseInstance and OnExit, so Stop may run twice on a
        // restart.
        ScaleService.Instance.Start();

        var main = new MainWindow();
        Current.MainWindow = main;
        main.Show();
        // This runs after Show so the update check has a visible main window to use.
        UpdateService.CheckOnStartup(main);
    }

    /// <summary>إعادة تشغيل البرنامج (بعد الاستعادة / استيراد قاعدة بيانات).</summary>
    public static void Restart()
    {
        // executable الأصلي - مهم لما الأداة بتشتغل من ملف مؤقت (تحديث البرنامج)
        RestartWith(Environment.ProcessPath);
    }

    /// <summary>
    /// تشغيل exe معيّن بعد الإغلاق — للتحديث: بنبدل البرنامج بـ NEW.exe وبنشغّل
    /// البديل، والبرنامج القديم لسه بيشتغل لحد ما البديل يبعتلنا إننا نخرج
    /// (الأمر نفسه ده اللي للـ mutex والمراقبة). الـ mutex لازم يتحرّر قبل
    /// النسخة الجديدة، عشان تلاقيه متاح وتفضل هي الوحيدة.
    /// </summary>
    public static void RestartWith(string? exe)
    {
        // The mutex is released before the new process starts so that process can take it.
        ReleaseInstance();

        // A null path only shuts down, with no relaunch.
        if (exe != null)
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
        }

        Current.Shutdown();
    }

    /// <summary>
    /// إقفال للتحديث فقط — مفيهوش إعادة تشغيل. النسخة الجديدة بتشغّل نفسها
    /// بعد ما تبدّل، فلو إحنا كمان بنشغّلها نكون فتحنا اتنين.
    /// </summary>
    public static void ShutdownForUpdate()
    {
        ReleaseInstance();
        Current.Shutdown();
    }

    /// <summary>تحرير الـ mutex اللي بيمنع فتح أكتر من نسخة واحدة في نفس الوقت.</summary>
    private static void ReleaseInstance()
    {
        // نوقف مراقبة الميزان الأول — بروتوكول مفتوح بيحمل محاولة قراءة لحد
        // 5 ثوان، وبدونها بيفضل شغّال بعد ما البرنامج يقفل.
        ScaleService.Instance.Stop();

        // ReleaseMutex throws ApplicationException when this thread does not own the mutex. That
        // is ignored so Dispose still runs. Clearing the field makes a second call do nothing.
        try { _singleInstance?.ReleaseMutex(); }
        catch (ApplicationException) { }
        _singleInstance?.Dispose();
        _singleInstance = null;
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Guard.Log(e.Exception);
        Dialogs.Error(L.T("حدث خطأ غير متوقع وتم تسجيله:\n") + e.Exception.Message);
        // Marking the exception handled keeps the program running after the error dialog.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ScaleService.Instance.Stop();
        base.OnExit(e);
    }
}
