/*
 * Inventory user control whose code-behind sends a double-click on a piece to the view model's
 * edit command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BeldeRia.App.ViewModels;

namespace BeldeRia.App.Views;

public partial class InventoryView : UserControl
{
    public InventoryView() { InitializeComponent(); }

    private void OnPieceDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is InventoryViewModel vm) vm.EditPieceCommand.Execute(null);
    }
}
