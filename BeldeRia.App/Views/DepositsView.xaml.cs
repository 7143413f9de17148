/*
 * Deposits user control whose constructor loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace BeldeRia.App.Views;

public partial class DepositsView : UserControl
{
    public DepositsView() { InitializeComponent(); }
}
