/*
 * Dialog for a stock operation chosen by the mode string; it closes with true only when the view
 * model's Execute succeeds, otherwise it stays open.
 */
using System.Windows;
using BeldeRia.App.ViewModels;

namespace BeldeRia.App.Views;

public partial class StockWindow : Window
{
    private readonly StockOperationViewModel _vm;

    public StockWindow(string mode)
    {
        InitializeComponent();
        _vm = new StockOperationViewModel(mode);
        DataContext = _vm;
    }

    private void OnExecute(object sender, RoutedEventArgs e)
    {
        if (_vm.Execute()) DialogResult = true;
    }
}
