/*
 * A dialog that takes an invoice email and an amount and sends a top-up request for one contract.
 * The email field is filled from the value remembered for the organisation's INN, and a successful
 * send stores the email again and sets DialogResult.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class TopUpWindow : Window
{
    private readonly TrueApiClient _client;
    private readonly long _contractId;
    private readonly string _organisationInn;

    public TopUpWindow(TrueApiClient client, long contractId, string organisationInn, string groupName)
    {
        InitializeComponent();
        _client = client;
        _contractId = contractId;
        _organisationInn = organisationInn;

        GroupText.Text = $"Группа «{groupName}» · пополнение кода маркировки";
        ContractTextBox.Text = contractId.ToString(CultureInfo.InvariantCulture);
        EmailTextBox.Text = Settings.LoadTopUpEmail(organisationInn);

        Loaded += (_, _) =>
        {
            // When no email is remembered, focus goes to the email box; otherwise the user starts
            // at the amount.
            if (EmailTextBox.Text.Length == 0)
                EmailTextBox.Focus();
            else
                AmountTextBox.Focus();
        };
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailTextBox.Text.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            MessageBox.Show(this, "Укажите корректный email для счёта.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Commas become dots, so "12,5" and "12.5" both parse as 12.5 under the invariant culture.
        // Zero, negative and unparsable input is rejected.
        var amountText = AmountTextBox.Text.Trim().Replace(",", ".").Replace(',', '.');
        if (!decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            MessageBox.Show(this, "Сумма пополнения должна быть больше нуля.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button stays disabled while the request is awaited so a second click cannot send it
        // twice; finally enables it again after a failure as well.
        SendButton.IsEnabled = false;
        try
        {
            // The amount is rounded to two decimals before it is sent, and the email is remembered
            // only after this call succeeds.
            await _client.RequestTopUpInvoiceAsync(_contractId, email, decimal.Round(amount, 2), CancellationToken.None);
            Settings.RememberTopUpEmail(_organisationInn, email);
            MessageBox.Show(this, $"Запрос на пополнение {amount:N2} кодов отправлен на {email}.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Не удалось отправить запрос",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }
}
