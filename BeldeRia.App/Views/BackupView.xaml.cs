/*
 * Code-behind that only builds its XAML-declared layout when constructed.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class BackupView
{
    public BackupView()
    {
        InitializeComponent();
    }
}
