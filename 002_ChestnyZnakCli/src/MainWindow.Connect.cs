using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender == InnConnectButton && InnTextBox.Text.Trim().Length == 0)
        {
            ConnectStatusText.Text = "Укажите ИНН организации, от имени которой действует сертификат.";
            return;
        }
        // A click starts afresh, so the retry with the INN remembered for the certificate may run
        // once more.
        _triedDelegationFallback = false;
        await ConnectAsync();
    }

    private void OrgCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing only marks the organisation; "Выбрать" (SelectOrgAsync) connects it.
        OrgStatusText.Text = OrgCombo.SelectedItem is not DelegationInfo organisation
            ? ""
            : _orgClient is not null && organisation.OrganisationInn == ConnectedInnText.Text.Trim()
                ? "Эта организация подключена."
                : "Нажмите «Выбрать», чтобы работать от имени " + DelegationInfo.FormatOrganisation(organisation.Name, organisation.OrganisationInn) + ".";
    }

    private async void SelectOrgButton_Click(object sender, RoutedEventArgs e) => await SelectOrgAsync();

    /// <summary>
    /// Signs in to True API with the chosen certificate and connects its organisation; with an INN
    /// in the INN box, the organisation the certificate acts for by a power of attorney. A
    /// certificate that is no participant's on its own (an employee's) is tried once more with the
    /// INN last used with it.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (CertCombo.SelectedItem is not Signing.CertificateInfo certificate)
        {
            ConnectStatusText.Text = "Выберите сертификат электронной подписи.";
            return;
        }
        string? delegatedInn = null;
        var typedInn = InnTextBox.Text.Trim();
        if (typedInn.Length > 0 && !InputValidation.TryNormalizeInn(typedInn, out delegatedInn))
        {
            InnGroupBox.Visibility = Visibility.Visible;
            ConnectStatusText.Text = "ИНН организации состоит из 10 или 12 цифр.";
            return;
        }

        var (version, token) = BeginConnection(certificate);
        var viaDelegation = delegatedInn is not null;
        var organisationInn = delegatedInn ?? certificate.GuessedInn;
        ConnectStatusText.Text = viaDelegation
            ? $"Вход в Честный знак от имени организации с ИНН {organisationInn}…"
            : "Вход в Честный знак…";
        StatusBarText.Text = "Подключение к Честному знаку…";
        string? retryInn = null;
        try
        {
            (TrueApiAuth Auth, TrueApiClient Client, ParticipantInfo? Participant) signIn = default;
            string? refusal = null;
            try
            {
                signIn = await SignInAsync(certificate.Thumbprint, organisationInn, viaDelegation, token);
            }
            catch (TrueApiAuthenticationException ex) when (!viaDelegation)
            {
                // Refused on its own: the certificate may be an employee's.
                refusal = ex.Message;
            }
            if (version != _connectionVersion)
                return;

            if (refusal is null && signIn.Participant is { } participant)
            {
                if (!viaDelegation)
                    _isOrganisationCertificate = true;
                ApplyConnection(certificate, organisationInn, viaDelegation, signIn.Auth, signIn.Client, participant);
            }
            else if (viaDelegation)
            {
                throw new InvalidOperationException($"Организация с ИНН {organisationInn} не найдена среди участников оборота Честного знака.");
            }
            else
            {
                _isOrganisationCertificate = false;
                InnGroupBox.Visibility = Visibility.Visible;
                var remembered = Settings.LoadCertInnMap().GetValueOrDefault(certificate.Thumbprint);
                if (remembered is not null && !_triedDelegationFallback)
                {
                    _triedDelegationFallback = true;
                    retryInn = remembered;
                }
                else
                {
                    ConnectStatusText.Text = (refusal ?? "Сертификат не принадлежит участнику оборота.")
                        + " Если сертификат выдан сотруднику, укажите ИНН организации и нажмите «Подключиться по ИНН».";
                    StatusBarText.Text = "Подключение не выполнено";
                }
            }
        }
        catch (Exception ex)
        {
            // A failure of an attempt that a newer one replaced concerns nothing on screen.
            if (version != _connectionVersion)
                return;
            InnGroupBox.Visibility = Visibility.Visible;
            ConnectStatusText.Text = "Не удалось подключиться: " + AppErrorLog.ForUser(ex);
            StatusBarText.Text = "Подключение не выполнено";
        }
        finally
        {
            if (version == _connectionVersion)
                ResetConnectionButtons();
        }

        if (retryInn is not null && version == _connectionVersion)
        {
            InnTextBox.Text = retryInn;
            await ConnectAsync();
        }
    }

    /// <summary>Connects the organisation chosen in the organisation combo with the same certificate.</summary>
    private async Task SelectOrgAsync()
    {
        if (OrgCombo.SelectedItem is not DelegationInfo { OrganisationInn: { Length: > 0 } organisationInn } organisation)
        {
            OrgStatusText.Text = "Выберите организацию.";
            return;
        }
        if (CertCombo.SelectedItem is not Signing.CertificateInfo certificate)
        {
            OrgStatusText.Text = "Выберите сертификат электронной подписи.";
            return;
        }

        var (version, token) = BeginConnection(certificate);
        var display = DelegationInfo.FormatOrganisation(organisation.Name, organisationInn);
        OrgStatusText.Text = "Подключение: " + display + "…";
        StatusBarText.Text = "Подключение к Честному знаку…";
        try
        {
            var signIn = await SignInAsync(certificate.Thumbprint, organisationInn, organisation.ViaDelegation, token);
            if (version != _connectionVersion)
                return;
            if (signIn.Participant is null)
                throw new InvalidOperationException($"Организация с ИНН {organisationInn} не найдена среди участников оборота Честного знака.");
            // The INN box follows the connection, so a later "Подключиться" signs in the same way.
            InnTextBox.Text = organisation.ViaDelegation ? organisationInn : "";
            ApplyConnection(certificate, organisationInn, organisation.ViaDelegation, signIn.Auth, signIn.Client, signIn.Participant);
        }
        catch (Exception ex)
        {
            if (version != _connectionVersion)
                return;
            OrgStatusText.Text = "Не удалось подключить " + display + ": " + AppErrorLog.ForUser(ex);
            StatusBarText.Text = "Подключение не выполнено";
        }
        finally
        {
            if (version == _connectionVersion)
                ResetConnectionButtons();
        }
    }

    /// <summary>
    /// Starts a connection attempt: cancels the attempt before it and what runs for the old
    /// organisation, and drops that organisation. A result is applied only while the returned
    /// version is still the current one.
    /// </summary>
    private (int Version, CancellationToken Token) BeginConnection(Signing.CertificateInfo certificate)
    {
        _connectionCts?.Cancel();
        _connectionCts = new CancellationTokenSource();
        _operationCts?.Cancel();
        var version = ++_connectionVersion;
        ResetOrganisationState(true);
        _selectedThumbprint = certificate.Thumbprint;
        _connectedViaDelegation = false;
        ConnectButton.IsEnabled = InnConnectButton.IsEnabled = SelectOrgButton.IsEnabled = false;
        return (version, _connectionCts.Token);
    }

    /// <summary>
    /// Signs in for one organisation (by its INN when the certificate acts for it by a power of
    /// attorney) on the current environment's addresses and reads the participant; null when True
    /// API has no participant with that INN.
    /// </summary>
    private async Task<(TrueApiAuth Auth, TrueApiClient Client, ParticipantInfo? Participant)> SignInAsync(
        string thumbprint, string organisationInn, bool viaDelegation, CancellationToken token)
    {
        var auth = new TrueApiAuth(_http, EnvironmentMode.TrueApiBaseUrlV3, thumbprint,
            viaDelegation ? organisationInn : null, EnvironmentMode.SuzAuthBaseUrl);
        var client = new TrueApiClient(_http, auth, EnvironmentMode.TrueApiBaseUrlV3, EnvironmentMode.TrueApiBaseUrlV4,
            EnvironmentMode.EdoBaseUrl, EnvironmentMode.IsSandbox);
        // The token is taken first, so a refused sign-in is told apart from an unknown participant.
        await auth.GetTokenAsync(token);
        var participant = await client.GetParticipantInfoAsync(organisationInn, token);
        return (auth, client, participant);
    }

    /// <summary>
    /// Makes the signed-in organisation the connected one: its clients, INN and name, the
    /// organisation choices, its product groups (and with them the SUZ ids and the balance).
    /// </summary>
    private void ApplyConnection(Signing.CertificateInfo certificate, string organisationInn, bool viaDelegation,
        TrueApiAuth auth, TrueApiClient client, ParticipantInfo participant)
    {
        _orgAuth = auth;
        _orgClient = client;
        // The certificate's own sign-in, as opposed to one by a power of attorney.
        if (!viaDelegation)
            _personClient = client;
        _connectedViaDelegation = viaDelegation;
        _connectedOrganisationName = DelegationInfo.ActualName(participant.Name, organisationInn) ?? "";
        ConnectedInnText.Text = organisationInn;
        _triedDelegationFallback = false;
        if (viaDelegation)
        {
            // Remembered for the certificate: the next start restores it and offers it as a choice.
            try { Settings.RememberInnForCertificate(certificate.Thumbprint, organisationInn); }
            catch (Exception ex) { AppErrorLog.Write(ex, "Запоминание ИНН организации для сертификата"); }
        }

        BindOrganisationChoices(KnownOrganisations(certificate), organisationInn, null);
        // Without a name in the answer, the name kept for this certificate is used.
        if (_connectedOrganisationName.Length == 0)
            _connectedOrganisationName = DelegationInfo.ActualName((OrgCombo.SelectedItem as DelegationInfo)?.Name, organisationInn) ?? "";
        OrgGroupBox.Visibility = Visibility.Visible;
        InnGroupBox.Visibility = Visibility.Visible;
        var connected = DelegationInfo.FormatOrganisation(_connectedOrganisationName, organisationInn);
        ConnectStatusText.Text = "Подключено: " + connected + (viaDelegation ? ", по доверенности." : ".");
        OrgStatusText.Text = "Эта организация подключена.";
        // Selecting the first group runs ProductGroupCombo_SelectionChanged, which loads the
        // balance and remembers the connection.
        PopulateProductGroups(participant.ProductGroups ?? []);
        SyncInvoiceOrganisation();
        StatusBarText.Text = "Подключено: " + connected;
        RememberConnection();
    }

    /// <summary>
    /// The organisations this certificate can be connected to: its own when it signs in on its own,
    /// and the one it was last connected to by a power of attorney.
    /// </summary>
    private List<DelegationInfo> KnownOrganisations(Signing.CertificateInfo certificate)
    {
        var organisations = new List<DelegationInfo>();
        if (_isOrganisationCertificate)
            organisations.Add(new DelegationInfo { OrganisationInn = certificate.GuessedInn });
        if (Settings.LoadCertInnMap().GetValueOrDefault(certificate.Thumbprint) is { } delegatedInn)
            organisations.Add(new DelegationInfo { OrganisationInn = delegatedInn, ViaDelegation = true });
        var connectedInn = ConnectedInnText.Text.Trim();
        foreach (var organisation in organisations.Where(item => item.OrganisationInn == connectedInn))
            organisation.Name = _connectedOrganisationName;
        return organisations;
    }

    /// <summary>
    /// Names the organisations from the names kept for this certificate, and keeps the real names
    /// they already carry. An organisation without a known name is shown as "ИНН …".
    /// </summary>
    private void ApplyCachedOrganisationNames(List<DelegationInfo> delegations, string thumbprint)
    {
        var cache = Settings.LoadOrgNamesCache();
        var key = InputValidation.NormalizeThumbprint(thumbprint);
        if (!cache.TryGetValue(key, out var names))
        {
            names = new Dictionary<string, string>();
            cache[key] = names;
        }

        var changed = false;
        foreach (var delegation in delegations)
        {
            var inn = delegation.OrganisationInn;
            if (string.IsNullOrEmpty(inn))
                continue;
            if (DelegationInfo.ActualName(delegation.Name, inn) is { } actual)
            {
                if (names.GetValueOrDefault(inn) != actual)
                {
                    names[inn] = actual;
                    changed = true;
                }
            }
            else
            {
                delegation.Name = names.TryGetValue(inn, out var cached) ? cached : DelegationInfo.FormatOrganisation(null, inn);
            }
        }

        // Names are kept only for a real certificate; the file is written only when one changed.
        if (changed && key.Length >= 40)
        {
            try { Settings.SaveOrgNamesCache(cache); }
            catch (Exception ex) { AppErrorLog.Write(ex, "Сохранение наименований организаций"); }
        }
    }

    /// <summary>True while the given client and INN are still the connected organisation's.</summary>
    private bool IsCurrentConnection(TrueApiClient client, string inn) =>
        ReferenceEquals(client, _orgClient) && ConnectedOrganisationInn == inn;

    /// <summary>Product group codes as their Russian names, comma-separated; "нет" for none.</summary>
    private static string FormatProductGroups(List<string>? groups) =>
        groups is { Count: > 0 } ? string.Join(", ", groups.Select(ProductGroups.ToRu)) : "нет";

    /// <summary>
    /// Scrolls the open drop-down of a combo by a mouse wheel turn. The drop-down is a popup, so
    /// the workspace's wheel handler would otherwise scroll the page behind it.
    /// </summary>
    private static bool ScrollOpenComboBox(ComboBox combo, int delta)
    {
        if (combo.Template?.FindName("PART_Popup", combo) is not Popup { Child: { } child })
            return false;
        var viewer = FindScrollViewer(child);
        if (viewer is null)
            return false;
        // As far as the wheel scrolls a list: the system's lines per notch.
        for (var line = 0; line < SystemParameters.WheelScrollLines; line++)
        {
            if (delta > 0)
                viewer.LineUp();
            else
                viewer.LineDown();
        }
        return true;

        static ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            if (parent is ScrollViewer found)
                return found;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                if (FindScrollViewer(VisualTreeHelper.GetChild(parent, i)) is { } inner)
                    return inner;
            }
            return null;
        }
    }

    /// <summary>
    /// Checks the update source once the window has loaded and every six hours after. With no
    /// update source set, nothing is offered.
    /// </summary>
    private void InitUpdates()
    {
        Loaded += async (_, _) => await CheckForUpdatesAsync();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync();
        _updateTimer.Start();
    }

    private async Task CheckForUpdatesAsync()
    {
        if (_updating)
            return;
        UpdateInfo? update;
        try
        {
            update = await AppUpdateService.CheckAsync(_http, AppVersionInfo.Version);
        }
        catch (Exception ex)
        {
            // A failed check leaves whatever was offered before.
            AppErrorLog.Write(ex, "Проверка обновлений");
            return;
        }
        if (_updating)
            return;

        _pendingUpdate = update;
        UpdateBanner.Visibility = HeaderUpdateButton.Visibility = update is null ? Visibility.Collapsed : Visibility.Visible;
        var required = update?.Required == true;
        if (update is not null)
        {
            UpdateTitleText.Text = required
                ? $"Требуется обновление до версии {update.Version}"
                : $"Доступна новая версия программы: {update.Version}";
            UpdateNotesText.Text = required
                ? "Эта версия больше не поддерживается: разделы откроются после обновления. " + update.Notes
                : update.Notes ?? "";
            // The status bar announces a version once, not on every check.
            if (update.Version != _offeredVersion)
                StatusBarText.Text = "Доступна новая версия программы: " + update.Version;
            _offeredVersion = update.Version;
        }
        if (required != _updateRequired)
        {
            _updateRequired = required;
            ApplyLicenseGate(_licenseService.CurrentSnapshot());
        }
    }

    /// <summary>Downloads the offered version's installer, starts it and closes the program.</summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is not { } update || _updating)
            return;
        _updating = true;
        UpdateButton.IsEnabled = HeaderUpdateButton.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Maximum = 1;
        UpdateProgress.Visibility = Visibility.Visible;
        StatusBarText.Text = "Загрузка обновления…";
        try
        {
            var installer = await AppUpdateService.DownloadAsync(_http, update, new Progress<double>(part => UpdateProgress.Value = part));
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _updating = false;
            UpdateButton.IsEnabled = HeaderUpdateButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            StatusBarText.Text = "Обновление не загружено";
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Обновление программы", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>The header's button leads to the update banner above the sections.</summary>
    private void HeaderUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceScroller.ScrollToTop();
        UpdateBanner.BringIntoView();
        UpdateButton.Focus();
    }
}
