/*
 * Edit dialog for an Item backed by PieceEditViewModel; Save closes it with true only when the
 * view model's Save returns non-null, otherwise it stays open.
 */
using System.Windows;
using BeldeRia.App.ViewModels;
using BeldeRia.Core.Entities;

namespace BeldeRia.App.Views;

public partial class PieceWindow : Window
{
    private readonly PieceEditViewModel _vm;

    public PieceWindow(Item item)
    {
        InitializeComponent();
        _vm = new PieceEditViewModel(item);
        DataContext = _vm;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_vm.Save() != null) DialogResult = true;
    }
}
