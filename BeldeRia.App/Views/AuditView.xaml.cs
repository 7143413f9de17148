/*
 * Code-behind whose constructor only builds the XAML-declared layout, adding no handlers or state.
 */
using System.Windows.Controls;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;

namespace BeldeRia.App.Views;

public partial class AuditView
{
    public AuditView()
    {
        InitializeComponent();
    }

}
