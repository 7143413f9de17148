/*
 * Window that creates its own RfidCountViewModel and focuses the reads box once loaded.
 */
using System.Windows;
using BeldeRia.App.ViewModels;

namespace BeldeRia.App.Views;

public partial class RfidCountWindow : Window
{
    public RfidCountWindow()
    {
        InitializeComponent();
        DataContext = new RfidCountViewModel();
        Loaded += (_, _) => ReadsBox.Focus();
    }
}
