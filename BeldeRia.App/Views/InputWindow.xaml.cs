/*
 * Modal text prompt with a title, a label and a pre-filled, fully selected box; OK sets
 * DialogResult to true and Value returns the current text.
 */
using System.Windows;

namespace BeldeRia.App.Views;

public partial class InputWindow : Window
{
    public string Value => Input.Text;

    public InputWindow(string title, string label, string initial)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = label;
        Input.Text = initial;
        Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
