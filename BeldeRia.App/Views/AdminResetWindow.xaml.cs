/*
 * Resets the program's admin password with a one-time code. The window shows the machine id and
 * one of two instruction texts, picked by whether the licence payload carries a key. OnReset
 * checks the code and both password fields locally, sends key, machine id and code to the licence
 * server, and verifies the signed token against product and machine. Only after all of that does
 * it rewrite the admin password through AuthService. The reset username is exposed for the caller
 * once DialogResult is true.
 */
using System.Windows;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.Core.Licensing;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class AdminResetWindow : Window
{
    /// <summary>اسم الحساب اللي تم تصفيره في السيرفر واللي حصل تحديثه محليًا — للعرض بس.</summary>
    public string? ResetUsername { get; private set; }

    public AdminResetWindow()
    {
        InitializeComponent();
        // The machine id shown here is the same value OnCopy copies, sends to the server and
        // checks in the signed reply.
        Machine.Text = LicenseManager.MachineId;
        // نسخة بمفتاح منتج بتاخد الكود من الموقع، والنسخة التجريبية من الدعم
        // الفني برقم الجهاز.
        Steps.Text = !string.IsNullOrEmpty(LicenseManager.Payload?.Key)
            ? L.T("1) ادخل حسابك على موقعنا ← «تراخيصي» ← «نسيت كلمة سر مدير البرنامج؟» وهيظهرلك كود.\n2) اكتب الكود هنا واختار كلمة سر جديدة.\nالكود صالح نص ساعة ولمرة واحدة، والجهاز لازم يكون متصل بالإنترنت.")
            : L.T("البرنامج لسه نسخة تجريبية: ابعت رقم الجهاز اللي تحت للدعم الفني وهيبعتلك كود، واكتبه هنا واختار كلمة سر جديدة.\nالجهاز لازم يكون متصل بالإنترنت.");

        Loaded += (_, _) => Code.Focus();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds it; the failure is swallowed so
        // copying never crashes the dialog.
        try { Clipboard.SetText(Machine.Text); } catch { }
    }

    /// <summary>
    /// As an async void event handler, exceptions not caught below go to the dispatcher rather than
    /// to a caller.
    /// </summary>
    private async void OnReset(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        // بيقبل المسافات والشرطة اللي في العرض (ABCD-2345) — اللي بنبعته هو
        // الثمانية حروف بس.
        var code = new string(Code.Text.Where(char.IsLetterOrDigit).ToArray());
        // Example: "abcd-2345 " filters to "abcd2345", length 8, and passes; "ABC-123" leaves 6
        // and stops here.
        if (code.Length != 8)
        {
            Error.Text = L.T("الكود 8 حروف وأرقام (زي ABCD-2345)");
            return;
        }
        // The minimum is four characters, checked before the match test so this message wins when
        // both rules fail.
        if (Pass1.Password.Length < 4)
        {
            Error.Text = L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل");
            return;
        }
        if (Pass1.Password != Pass2.Password)
        {
            Error.Text = L.T("كلمتين السر مش زي بعض");
            return;
        }

        // Disabling the button blocks a second request while awaiting; finally re-enables it on
        // every path, including the early returns.
        Go.IsEnabled = false;
        try
        {
            var client = new LicenseClient(LicenseConfig.ServerUrl);
            // Key is null when there is no payload or no key, so the request then relies on
            // machine id and code.
            var resp = await client.AdminResetAsync(LicenseManager.Payload?.Key, LicenseManager.MachineId, code);

            if (!resp.Ok)
            {
                Error.Text = resp.Message ?? L.T("الكود غلط أو انتهت صلاحيته");
                return;
            }

            // الرد موقّع من السيرفر، فمحتاجين نتأكد إنه مش رد مزوّر قبل ما
            // نلمس الحساب.
            var signed = LicenseVerifier.Decode(resp.Token, LicenseConfig.PublicKeyPem);
            // The check uses current UTC time, so a wrong device clock can reject a genuine reply,
            // as the error text tells the user.
            if (!LicenseVerifier.IsValidAdminReset(signed, LicenseConfig.Product,
                    LicenseManager.MachineId, DateTime.UtcNow))
            {
                Error.Text = L.T("رد السيرفر مش موثّق — تأكد إن ساعة الجهاز مظبوطة وجرّب تاني");
                return;
            }

            // An InvalidOperationException from any step in this block shows in Error and keeps
            // the dialog open; other exceptions propagate.
            ResetUsername = AuthService.ResetAdminPassword(Pass1.Password);
            Dialogs.Info(L.F("تم تغيير كلمة سر المدير ✓\nاسم الدخول: {0}", ResetUsername));
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
        catch (InvalidOperationException ex)
        {
            Error.Text = ex.Message;
        }
        finally
        {
            Go.IsEnabled = true;
        }
    }
}
