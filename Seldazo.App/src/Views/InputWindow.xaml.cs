/*
 * Simple modal text prompt: on load the initial text is focused and fully selected so typing
 * replaces it, OK closes with DialogResult true, and callers then read Value.
 */
using System.Windows;

namespace Seldazo.App.Views;

/// <summary>نافذة إدخال نصي بسيطة بزر موافقة.</summary>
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
