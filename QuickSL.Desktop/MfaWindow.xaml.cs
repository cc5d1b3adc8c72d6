/*
 * Modal dialog for a multi-factor code: Enter or OK closes it with DialogResult true, Cancel with
 * false, and the caller then reads the trimmed MfaCode.
 */
using System.Windows;
using System.Windows.Input;

namespace QuickSL.Desktop;

public partial class MfaWindow : Window
{
    public string MfaCode => MfaBox.Password.Trim();

    public MfaWindow()
    {
        InitializeComponent();
        // Focus waits for Loaded so typing goes straight into the password box once the window is
        // shown.
        Loaded += (_, _) => MfaBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void MfaBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            DialogResult = true;
            Close();
        }
    }
}
