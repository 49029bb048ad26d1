/*
 * Collects an organisation's or trial user's details, asks the licence service to e-mail a
 * confirmation code, then sends that code back to get an activation result. The two buttons run in
 * order: the send step stores a challenge id that the confirm step requires, and once it exists
 * the details form stays locked. Entered details are kept in a small JSON profile under local
 * application data and loaded again the next time the window opens. The outcome is exposed through
 * Result, and a successful activation closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

public partial class LicenseEnrollmentWindow : Window
{
    private readonly LicenseService _service;
    private readonly string _purpose;
    private string? _challengeId;
    /// <summary>
    /// Rebuilt on each access from the local application data folder, so the window holds no open
    /// handle on the profile file.
    /// </summary>
    private static string ProfilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalBuildIdentity.ReleaseAppDataDirectory, "enrolment-profile.json");
    public LicenseService.ActivationResult? Result { get; private set; }
    /// <summary>
    /// The term shown first is the given one, else the first with 12 months, else the first in the
    /// list, else none. Suggested company and INN fill only fields that are still blank after
    /// LoadProfile, so saved values take precedence.
    /// </summary>
    public LicenseEnrollmentWindow(LicenseService service, bool purchase, IReadOnlyList<LicenseService.PurchaseTerm> terms, string suggestedCompany = "", string suggestedInn = "", LicenseService.PurchaseTerm? selectedTerm = null)
    { InitializeComponent(); _service = service; _purpose = purchase ? "purchase" : "trial"; TitleText.Text = purchase ? "Покупка лицензии" : "Пробный период"; Title = TitleText.Text; DescriptionText.Text = purchase ? "Укажите реквизиты организации, которая будет использовать лицензию." : "За один шаг запросите бесплатный пробный период у облачной защиты каталога."; ContactNameLabel.Visibility = ContactNameTextBox.Visibility = purchase ? Visibility.Visible : Visibility.Collapsed; TermLabel.Visibility = TermCombo.Visibility = purchase ? Visibility.Visible : Visibility.Collapsed; TermCombo.ItemsSource = terms; TermCombo.SelectedItem = selectedTerm ?? terms.FirstOrDefault(x => x.Months == 12) ?? terms.FirstOrDefault(); LoadProfile(); if (string.IsNullOrWhiteSpace(CompanyTextBox.Text)) CompanyTextBox.Text = suggestedCompany; if (string.IsNullOrWhiteSpace(InnTextBox.Text)) InnTextBox.Text = suggestedInn; PayerPanel.Visibility = purchase ? Visibility.Visible : Visibility.Collapsed; if (purchase)
        {
            PayerTypeCombo.SelectedIndex = 0;
            PayerPanel.Visibility = Visibility.Collapsed;
            Title = TitleText.Text = "Подтвердите реквизиты";
            if (selectedTerm is not null)
            {
                TermLabel.Visibility = TermCombo.Visibility = Visibility.Collapsed;
                DescriptionText.Text = $"Удерживайте облако помощи, укажите реквизиты плательщика и подтвердите код. Выбранный тариф: {selectedTerm.Title}.";
            }
        }
        UpdatePayerFields(); }
    /// <summary>
    /// A trial always counts as a cloud account. Otherwise the value is the Tag of the selected
    /// ComboBoxItem, with a dash when nothing is selected.
    /// </summary>
    private string PayerType => _purpose == "trial" ? "cloud_account" : (PayerTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "—";
    private void PayerTypeChanged(object sender, SelectionChangedEventArgs e) => UpdatePayerFields();
    private void UpdatePayerFields()
    {
        // Returns early when called before these named controls are assigned, which leaves the
        // fields unchanged.
        if (CompanyLabel is null || PaymentNotice is null) return;
        // Only these two payer types show the INN and company fields; any other value, including
        // the trial's cloud account, hides them.
        var requiresDetails = PayerType is "legal_entity" or "individual_entrepreneur";
        InnLabel.Visibility = InnTextBox.Visibility = requiresDetails ? Visibility.Visible : Visibility.Collapsed;
        CompanyLabel.Visibility = CompanyTextBox.Visibility = requiresDetails ? Visibility.Visible : Visibility.Collapsed;
        CompanyLabel.Text = PayerType == "legal_entity" ? "Организация" : "ИП (ФИО)";
        PaymentNotice.Text = requiresDetails ? "Организация имеет НДС 0%, поэтому в сервисе покупки необходимо указать реквизиты, достаточные для закрывающих документов." : "Попросите клиента указать полное название организации, ФИО представителя и ИНН — это достаточно для оформления покупки договорным агентом.";
    }
    private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // The INN keeps only its digits, so "12 34-56 78 90" becomes "1234567890", which passes
        // the 10-digit legal-entity check. The term is 0 months when no tariff is selected.
        var contactName = ContactNameTextBox.Text.Trim(); var company = CompanyTextBox.Text.Trim(); var inn = new string(InnTextBox.Text.Where(char.IsDigit).ToArray()); var email = EmailTextBox.Text.Trim(); var term = (TermCombo.SelectedItem as LicenseService.PurchaseTerm)?.Months ?? 0;
        var payerType = PayerType;
        if (payerType.Length == 0) { ShowError("Укажите тип плательщика.", PayerTypeCombo); return; }
        // A cloud account sends dashes in place of company and INN, and both field checks below
        // are skipped for it.
        if (payerType == "cloud_account") { company = "—"; inn = "—"; }
        // A legal entity needs exactly 10 digits and an entrepreneur exactly 12; checks run in
        // field order and stop at the first failure, focusing that field.
        if (_purpose == "trial") contactName = "—"; else if (contactName.Length < 2) { ShowError("Укажите имя контактного лица.", ContactNameTextBox); return; } if (payerType != "cloud_account" && company.Length < 2) { ShowError("Укажите организацию или ФИО ИП.", CompanyTextBox); return; } if (payerType != "cloud_account" && inn.Length != (payerType == "legal_entity" ? 10 : 12)) { ShowError(payerType == "legal_entity" ? "ИНН организации должен содержать 10 цифр." : "ИНН ИП должен содержать 12 цифр.", InnTextBox); return; } if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) { ShowError("Укажите корректный e-mail.", EmailTextBox); return; } if (_purpose == "purchase" && term == 0) { ShowError("Выберите тариф.", TermCombo); return; }
        SetBusy(true, "Отправляем код на e-mail…");
        try
        {
            // Passes CancellationToken.None, so closing the window does not abort a request that
            // has already been sent.
            var response = await _service.StartProvisioningAsync(_purpose, contactName, company, inn, email, term, CancellationToken.None, payerType);
            StatusText.Text = response.Message; StatusText.Foreground = response.Success ? Brushes.SeaGreen : Brushes.Firebrick;
            // Without a challenge id the form stays on the first step and only shows the server's
            // message.
            if (!response.Success || string.IsNullOrWhiteSpace(response.ChallengeId)) return;
            // The profile stores the text as typed, not the dash placeholders or the digit-only
            // INN that were sent.
            _challengeId = response.ChallengeId; SaveProfile(new Profile(ContactNameTextBox.Text.Trim(), CompanyTextBox.Text.Trim(), InnTextBox.Text.Trim(), email));
            // From here on the send button requests a new code for the same locked details.
            ProfileForm.IsEnabled = false; PayerTypeCombo.IsEnabled = false; CodePromptText.Text = response.Message + " Проверьте почтовый ящик и введите код ниже."; CodePanel.Visibility = Visibility.Visible; SendCodeButton.Content = "Отправить код повторно"; CodeTextBox.Focus();
        }
        catch (Exception) { StatusText.Text = "Ошибка связи с сервером."; StatusText.Foreground = Brushes.Firebrick; } finally { SetBusy(false); }
    }
    private async void ConfirmCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // The confirm step is refused until a send has produced a challenge id.
        if (string.IsNullOrWhiteSpace(_challengeId)) { StatusText.Text = "Сначала запросите код подтверждения."; return; }
        var code = new string(CodeTextBox.Text.Where(char.IsDigit).ToArray());
        // Only the digits are kept, so "123 456" becomes "123456" and passes; any count other than
        // six stops here.
        if (code.Length != 6) { ShowError("Введите шестизначный код из письма.", CodeTextBox); return; }
        SetBusy(true, "Проверяем код и активируем лицензию…");
        // The support contact is stored only when the activation carries licence claims. Setting
        // DialogResult to true closes the dialog and reports success to its caller.
        try { Result = await _service.CompleteProvisioningAsync(_challengeId, code); StatusText.Text = Result.Message; StatusText.Foreground = Result.Success ? Brushes.SeaGreen : Brushes.Firebrick; if (Result.Success) { if (Result.License?.Claims is { } claims) SupportReplyContact.Save(claims.LicenseId, EmailTextBox.Text.Trim()); DialogResult = true; } }
        catch (Exception) { StatusText.Text = "Не удалось завершить активацию."; StatusText.Foreground = Brushes.Firebrick; } finally { SetBusy(false); }
    }
    private void SetBusy(bool busy, string? text = null)
    {
        // The buttons follow the busy flag, but the details form re-enables only while no
        // challenge id exists.
        SendCodeButton.IsEnabled = ConfirmCodeButton.IsEnabled = !busy; ProfileForm.IsEnabled = PayerTypeCombo.IsEnabled = !busy && _challengeId is null; if (text is not null) { StatusText.Text = text; StatusText.Foreground = (Brush)FindResource("AccentBrush"); }
    }
    private void ShowError(string message, Control control) { StatusText.Text = message; StatusText.Foreground = Brushes.Firebrick; control.Focus(); }
    private void LoadProfile()
    {
        // A missing, unreadable or malformed profile is ignored and leaves the fields as they are.
        try { if (File.Exists(ProfilePath)) { var profile = JsonSerializer.Deserialize<Profile>(File.ReadAllText(ProfilePath)); if (profile is not null) { ContactNameTextBox.Text = profile.ContactName; CompanyTextBox.Text = profile.Company; InnTextBox.Text = profile.Inn; EmailTextBox.Text = profile.Email; } } }
        catch { }
    }
    private static void SaveProfile(Profile value)
    {
        // Save failures are ignored, so enrolment goes on without a stored profile.
        try { Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!); File.WriteAllText(ProfilePath, JsonSerializer.Serialize(value)); } catch { }
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    private sealed record Profile(string ContactName, string Company, string Inn, string Email);
}
