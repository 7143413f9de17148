/*
 * Code-behind whose only code builds the view's XAML-declared layout through InitializeComponent
 * when constructed.
 */
using System.Windows.Controls;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class AccountingView
{
    public AccountingView()
    {
        InitializeComponent();
    }
}
