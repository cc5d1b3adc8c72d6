/*
 * Modal dialog asking for a positive whole L$ amount and an optional description for a named
 * recipient. Only a valid Pay click sets Amount and Description and closes it with DialogResult
 * true.
 */
using System.Windows;

namespace QuickSL.Desktop;

public partial class PayWindow : Window
{
    public int Amount { get; private set; }
    public string Description { get; private set; } = "";

    public PayWindow(string recipientName)
    {
        InitializeComponent();
        TitleText.Text = $"Pay {recipientName}";
        AmountBox.SelectAll();
        AmountBox.Focus();
    }

    private void Pay_Click(object sender, RoutedEventArgs e)
    {
        // Input such as "0", "-5" or "12.5" is rejected, and the dialog stays open with the text
        // reselected.
        if (!int.TryParse(AmountBox.Text.Trim(), out int amount) || amount <= 0)
        {
            MessageBox.Show(this, "Enter a valid L$ amount greater than zero.", "Invalid amount", MessageBoxButton.OK, MessageBoxImage.Warning);
            AmountBox.Focus();
            AmountBox.SelectAll();
            return;
        }

        Amount = amount;
        Description = DescriptionBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
