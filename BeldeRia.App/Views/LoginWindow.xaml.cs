/*
 * Login dialog that closes with true only after AuthService.Login returns null. The language
 * button instead closes it with false and sets LanguageChanged. Failed attempts are counted, and
 * the fifth locks the whole window for ten seconds. The forgot link opens an admin reset dialog
 * and prefills the username it reports.
 */
using System;
using System.Windows;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Counts failures since the last lockout; only the lockout timer resets it to zero.
    /// </summary>
    private int _failures;

    public LoginWindow()
    {
        InitializeComponent();
        ShopName.Text = AppSettings.ShopName;
        LanguageButton.Content = L.IsEnglish ? "العربية" : "English";
        Loaded += (_, _) => Username.Focus();
    }

    public bool LanguageChanged { get; private set; }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        // The stored setting is written before SetLanguage so both hold the same code; closing
        // with false plus LanguageChanged sets this apart from a plain cancel.
        AppSettings.Language = L.IsEnglish ? "ar" : "en";
        L.SetLanguage(AppSettings.Language);
        LanguageChanged = true;
        DialogResult = false;
    }

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        var w = new AdminResetWindow { Owner = this };
        if (w.ShowDialog() == true && w.ResetUsername != null)
        {
            Username.Text = w.ResetUsername;
            Password.Clear();
            Password.Focus();
            Error.Text = "";
        }
    }

    private void OnLogin(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Username.Text) || string.IsNullOrEmpty(Password.Password))
        {
            Error.Text = L.T("اكتب اسم المستخدم وكلمة المرور");
            return;
        }
        var err = AuthService.Login(Username.Text, Password.Password);
        if (err == null)
        {
            DialogResult = true;
            return;
        }
        _failures++;
        Error.Text = err;
        Password.Clear();
        Password.Focus();
        // Example: the fifth wrong password disables the window, and after ten seconds the
        // one-shot timer re-enables it and clears the count.
        if (_failures >= 5)
        {
            IsEnabled = false;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                IsEnabled = true;
                _failures = 0;
                Error.Text = "";
                Password.Focus();
            };
            timer.Start();
            Error.Text = L.T("محاولات كثيرة خاطئة — انتظر 10 ثوانٍ");
        }
    }
}
