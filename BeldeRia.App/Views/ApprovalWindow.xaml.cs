/*
 * A modal prompt that shows a reason and collects a username and password. OnApprove verifies them
 * through AuthService against the caller's role predicate, then either stores the user in Approver
 * and closes with true, or shows an error and clears the password.
 */
using System.Windows;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

/// <summary>موافقة مستخدم بصلاحية معيّنة.</summary>
public partial class ApprovalWindow : Window
{
    private readonly Func<Role, bool> _canApprove;

    public User? Approver { get; private set; }

    public ApprovalWindow(string reason, Func<Role, bool> canApprove)
    {
        InitializeComponent();
        _canApprove = canApprove;
        Reason.Text = reason;
        Loaded += (_, _) => Username.Focus();
    }

    private void OnApprove(object sender, RoutedEventArgs e)
    {
        var user = AuthService.VerifyApprover(Username.Text, Password.Password, _canApprove);
        // Null covers both wrong credentials and a role the predicate rejects, so the message
        // names both.
        if (user == null)
        {
            Error.Text = Core.Localization.L.T("البيانات غير صحيحة أو المستخدم ليس لديه صلاحية الموافقة على هذه العملية");
            Password.Clear();
            return;
        }

        Approver = user;
        DialogResult = true;
    }
}
