/*
 * Code-behind that only initializes the components declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace BeldeRia.App.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
    }
}
