using System.Windows;
using System.Windows.Controls;
using BeldeRia.App.ViewModels;

namespace BeldeRia.App.Views;

public partial class PosView : UserControl
{
    public PosView()
    {
        InitializeComponent();
        // Focuses the barcode box when it is shown, otherwise the weight box.
        Loaded += (_, _) => { if (BarcodeBox.IsVisible) BarcodeBox.Focus(); else WeightBox.Focus(); };
        // Detaches the view model on unload. A DataContext that is not a PosViewModel is ignored.
        Unloaded += (_, _) => (DataContext as PosViewModel)?.Detach();
    }

    private void OnNameFocus(object sender, RoutedEventArgs e)
    {
        // البحث بالتليفون يحدث عند دخول التركيز إلى مربع الاسم (بدل كل ضغطة
        // حرف) — ولا يعمل أبداً لو الاسم ممتلئ بالفعل.
        if (DataContext is PosViewModel vm && string.IsNullOrWhiteSpace(vm.CustomerName)
            && !string.IsNullOrWhiteSpace(vm.CustomerPhone))
            vm.LookupCustomerCommand.Execute(null);
    }
}
