/*
 * Code-behind that only initializes its XAML-declared components.
 */
using System.Windows.Controls;

namespace BeldeRia.App.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
