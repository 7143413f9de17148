/*
 * Code-behind that only initializes its XAML-declared components.
 */
using System.Windows.Controls;

namespace BeldeRia.App.Views;

public partial class ShiftView : UserControl
{
    public ShiftView()
    {
        InitializeComponent();
    }
}
