/*
 * Keeps the main window consistent with the current connection context: the selected product
 * group, the signing certificate and the sandbox or production environment. When any of these
 * changes, the handlers cancel running work through _operationCts and _connectionCts, clear
 * group-bound state such as documents, EDO data, SUZ pages, operation tabs and the embedded
 * catalog editor, and then reopen the pages that were showing so they are rebuilt for the new
 * context. The same code drives workspace zoom and its saved percentage, and the SUZ connection
 * fields: cleaning pasted ids, looking up the OMS id from the profile and verifying the pair with
 * a ping before saving it per INN. Catalog editors and dialogs are built through
 * CreateNationalCatalogClient, which throws when no organisation is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finishes opening the utilisation window inside the embedded host by moving the window's
    /// detached content into it. Returns false and changes nothing when the host has moved on in
    /// the meantime.
    /// </summary>
    private bool CompleteUtilisationOpen(UIElement placeholder, SuzUtilisationWindow window, string group)
    {
        // The placeholder must still be the host's content and the product group must be the one
        // the open started with; otherwise the user navigated away or switched groups, and the
        // content would be stale.
        if (!ReferenceEquals(EmbeddedHost.Content, placeholder) || _embeddedProductGroup != group) return false;
        var content = window.DetachContentForWorkspace();
        // The close request clears the host only if this same content is still shown, so a late
        // close from a replaced window cannot close a newer page.
        window.CloseRequested += (_, _) =>
        { if (ReferenceEquals(EmbeddedHost.Content, content)) CloseEmbedded(); };
        EmbeddedHost.Content = content;
        // Panel hiding and height fitting are needed only while the embedded overlay is visible.
        if (EmbeddedOverlay.Visibility == Visibility.Visible) { HidePanelsBehindEmbedded(); UpdateEmbeddedHeight(); }
        return true;
    }
    /// <summary>
    /// Runs only while the introduction item is selected in the navigation. It shows the document
    /// wizard as a modal dialog and then moves the navigation away from the introduction item.
    /// </summary>
    private void OpenIntroductionDirectly()
    {
        if (NavIntroduction.IsChecked != true)
        {
            return;
        }

        // The wizard needs a connected organisation client and a chosen group; without them the
        // user is told to connect and is sent to the connection page.
        if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
        {
            _ = MessageBox.Show(this, Localization.Text(LocalizationData.app.ConnectAndChooseGroupFirst), Localization.Text(j.daltedor.pss()));
            ReturnFromDirectWindow(connectionRequired: true);
            return;
        }

        string innText = ConnectedInnText.Text.Trim();
        // Each result contributes its Cis, or its Sgtin when Cis is null, and blank values are
        // dropped. A row with Cis null and Sgtin "X" gives "X"; a row with both blank gives
        // nothing. The query is lazy, so it reads _results when it is enumerated.
        var codes = _results.Select(result => result.Cis ?? result.Sgtin).Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code!);
        var window = new DocumentWizardWindow(_orgClient, _selectedThumbprint, group.Code, innText, codes,
            CreateNationalCatalogClient(), Localization.Text(LocalizationData.app.IntroductionOperation), true, false, false, true); window.Owner = this;
        // ShowDialog blocks until the wizard closes, so CreatedDocumentId below reflects the
        // finished wizard.
        _ = window.ShowDialog();
        if (!string.IsNullOrWhiteSpace(window.CreatedDocumentId)) StatusBarText.Text = Localization.Text(LocalizationData.app.DocumentCreatedPrefix) + window.CreatedDocumentId;
        ReturnFromDirectWindow(connectionRequired: false);
    }

    /// <summary>
    /// Sends the user to the connection page when the direct window could not open for lack of a
    /// connection, otherwise to the codes page.
    /// </summary>
    private void ReturnFromDirectWindow(bool connectionRequired)
    {
        if (connectionRequired)
        {
            NavConnect.IsChecked = true;
            return;
        }

        NavCodes.IsChecked = true;
    }

    /// <summary>
    /// Every change rescales the workspace, but the percentage is saved only once _zoomInitialized
    /// is set, so changes made before that point are applied without being written to settings.
    /// </summary>
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplyZoom(e.NewValue);
        if (_zoomInitialized)
        {
            Settings.SaveInterfaceScalePercent(e.NewValue);
        }
    }

    /// <summary>
    /// Steps down by 5 without going below the minimum: with a minimum of 50, a value of 52 becomes
    /// 50 rather than 47.
    /// </summary>
    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        => ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, ZoomSlider.Value - 5);

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        => ZoomSlider.Value = Math.Min(ZoomSlider.Maximum, ZoomSlider.Value + 5);

    /// <summary>
    /// 100 percent maps to a scale factor of 1 in ApplyZoom.
    /// </summary>
    private void ZoomResetButton_Click(object sender, RoutedEventArgs e)
        => ZoomSlider.Value = 100;

    private void ZoomToggleButton_Click(object sender, RoutedEventArgs e)
        => ZoomPanel.Visibility = ZoomPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Preview events arrive before the click reaches its target, so a press anywhere outside the
    /// panel collapses it. The toggle button is excluded because collapsing here and then toggling
    /// in its click handler would reopen the panel at once.
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ZoomPanel is not null && ZoomPanel.Visibility == Visibility.Visible &&
            !ZoomPanel.IsMouseOver && !ZoomToggleButton.IsMouseOver)
        {
            ZoomPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Slider changes can arrive while the window is still being loaded, before the scale transform
    /// and label exist; those calls do nothing.
    /// </summary>
    private void ApplyZoom(double percent)
    {
        if (WorkspaceScale is null || ZoomValueText is null)
        {
            return;
        }

        // 125 percent becomes a scale of 1.25 on both axes. The "0" format rounds the label, so
        // 87.6 is shown as "88%".
        double scale = percent / 100d;
        WorkspaceScale.ScaleX = scale;
        WorkspaceScale.ScaleY = scale;
        ZoomValueText.Text = $"{percent:0}%";
        FitWorkspaceWidth();
    }

    /// <summary>
    /// Rebuilds everything tied to the product group. State is cleared first, then the pages that
    /// were open are rebuilt for the new group.
    /// </summary>
    private void ProductGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cancels any operation running for the previous group before its results are discarded.
        _operationCts?.Cancel();
        _documents.Clear();
        DocumentDetailsTextBox.Clear();
        ExportDocumentsButton.IsEnabled = false;
        WarehousePageHost.Content = null;

        // The warehouse page is rebuilt only when warehouse is available in this environment and
        // is either selected or open in a detached window.
        if (IsAvailableInCurrentEnvironment(Module.Warehouse) &&
            (NavWarehouse.IsChecked == true || _detachedWorkspaceWindows.ContainsKey(Module.Warehouse)))
            ShowWarehousePage();
        PreserveCodesForContextChange();
        // Which pages were open is read before the hosts are cleared and navigation is refreshed,
        // because those steps can change the selection.
        bool introductionWasOpen = NavIntroduction.IsChecked == true;
        bool remarkingWasOpen = NavRemarking.IsChecked == true;
        bool utilisationWasOpen = NavUtilisation.IsChecked == true;
        // Utilisation is offered only for groups that ProductGroupRules says need manual
        // utilisation.
        bool utilisationAvailable = ProductGroupCombo.SelectedItem is ProductGroupItem utilisationGroup &&
                                    ProductGroupRules.RequiresManualUtilisation(utilisationGroup.Code);
        IntroductionPageHost.Content = null;
        RemarkingPageHost.Content = null; _remarkingPage = null; _remarkingPageContent = null; DiscardEmbeddedReportForProductGroupChange(); RefreshGroupNavigation();
        NavIntroduction.Content = Localization.Text(j.daltedor.pss());
        // If utilisation is selected but the new group does not support it, the user is moved to
        // the connection page.
        if (!utilisationAvailable && NavUtilisation.IsChecked == true) NavConnect.IsChecked = true;

        // The flag is true only while the sidebar combo is assigned, so code that checks
        // _syncingSidebarSelectors can tell this copy from a user choice.
        _syncingSidebarSelectors = true;
        SidebarProductGroupCombo.SelectedItem = ProductGroupCombo.SelectedItem;
        _syncingSidebarSelectors = false;
        LoadSidebarBalanceAsync(showLoading: true);
        RefreshCatalogContext();

        if (introductionWasOpen)
        {
            ShowIntroductionPage();
        }

        if (remarkingWasOpen)
        {
            ShowRemarkingPage();
        }
        // Reopening utilisation is queued on the dispatcher so it runs after this handler
        // finishes. It also rechecks that utilisation is still selected, since the steps above can
        // change navigation.
        if (utilisationWasOpen && utilisationAvailable && NavUtilisation.IsChecked == true)
            Dispatcher.BeginInvoke(OpenUtilisationDirectly);
        ShowSuzPage();

        // Operation tabs are built for one group, so all are dropped. The current operation is
        // reopened only if the new group supports it; otherwise the user goes to the connection
        // page.
        OperationTabs.Items.Clear();
        _operationWizards.Clear();
        UpdateHomeOperationAvailability();
        string? operationCode = CurrentOperationCode();
        if (operationCode is not null)
        {
            if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem operationGroup ||
                !DocumentWizardWindow.SupportsOperation(operationCode, operationGroup.Code))
                NavConnect.IsChecked = true;
            else OpenOperation(operationCode);
        }
        RememberConnection();
    }

    private void LoadCertificates() => RefreshCertificatesAsync(restoreConnection: true);

    /// <summary>
    /// Changes made while the certificate list is being refilled are ignored. Otherwise any
    /// connection or operation in progress is cancelled, _connectionVersion is advanced, and the
    /// organisation state is reset to match the new certificate.
    /// </summary>
    private void CertCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingCertificateList)
        {
            return;
        }

        _connectionCts?.Cancel();
        _operationCts?.Cancel();
        _connectionVersion++;
        ResetConnectionButtons();
        _isOrganisationCertificate = false;
        InnGroupBox.Visibility = Visibility.Collapsed;
        InnTextBox.Text = Localization.Text(j.daltedor.ple());
        OrgGroupBox.Visibility = Visibility.Collapsed;
        ConnectStatusText.Text = Localization.Text(j.daltedor.ple());
        ResetOrganisationState(true);
    }

    private void CancelOperationButton_Click(object sender, RoutedEventArgs e)
        => _operationCts?.Cancel();

    private void ResetConnectionButtons()
    {
        ConnectButton.IsEnabled = true;
        InnConnectButton.IsEnabled = true;
        SelectOrgButton.IsEnabled = true;
    }

    /// <summary>
    /// Fills both group selectors from the server's list. Selectability is checked on the raw code
    /// before trimming, and duplicates are removed ignoring case, keeping the first one: "milk" and
    /// "MILK " give one item, "milk".
    /// </summary>
    private void PopulateProductGroups(List<string> groups)
    {
        // Captured so the balance load at the end runs only when _sidebarBalanceVersion is
        // unchanged since entry. Selecting the first group below raises the group selection
        // handler, which starts its own balance load.
        int balanceVersion = _sidebarBalanceVersion;
        var items = groups
                .Where(ProductGroups.IsSelectable).Select(code => code.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(code => new ProductGroupItem(code, ProductGroups.ToRu(code))).ToList();
        // Both selectors share the same list instance.
        ProductGroupCombo.ItemsSource = items;
        _syncingSidebarSelectors = true;
        SidebarProductGroupCombo.ItemsSource = items;
        SidebarProductGroupCombo.IsEnabled = items.Count > 0;
        _syncingSidebarSelectors = false;
        ProductGroupCombo.DisplayMemberPath = Localization.Text(LocalizationData.app.ProductGroupDisplayPath);
        ProductGroupCombo.IsEnabled = items.Count > 0;
        // The hint depends on the group count: one text for none, another for exactly one, and
        // otherwise a prefix followed by the count, so three groups give the prefix plus "3".
        ProductGroupHintText.Text = items.Count switch
        {
            0 => Localization.Text(j.daltedor.vms()),
            1 => Localization.Text(j.daltedor.ple()),
            _ => Localization.Text(LocalizationData.app.AvailableGroupsPrefix) + items.Count,
        };
        if (items.Count > 0)
        {
            // Changing the selection here runs ProductGroupCombo_SelectionChanged before the rest
            // of this method continues.
            ProductGroupCombo.SelectedIndex = 0;
        }

        SearchButton.IsEnabled = items.Count > 0;
        OpenCatalogDirectoryButton.IsEnabled = items.Count > 0;
        LoadDocumentsButton.IsEnabled = items.Count > 0;
        UploadReadyDocumentButton.IsEnabled = items.Count > 0;
        // These EDO actions stay enabled even when no product group is available.
        LoadEdoButton.IsEnabled = true;
        EdoUploadButton.IsEnabled = true;
        EdoSignEventsButton.IsEnabled = true;
        CatalogOpenButton.IsEnabled = items.Count > 0;
        // EDO data from the previous context is cleared, and an open EDO wizard page returns to
        // its first choice screen.
        DiscardEmbeddedReportForProductGroupChange(); _edoDocuments.Clear(); EdoDetailsTextBox.Clear(); EdoSubscriberText.Text = Localization.Text(j.daltedor.ple()); SetEdoSelectionButtons(false); if (EdoWizardPageHost.Content is not null) ShowEdoCreateChoice();
        CatalogNewCardButton.IsEnabled = items.Count > 0;
        CatalogImportMainButton.IsEnabled = items.Count > 0;
        CatalogTemplateButton.IsEnabled = items.Count > 0;
        CatalogConnectionNotice.Visibility = Visibility.Collapsed;
        RefreshCatalogContext();
        LoadSuzConnectionSettings();
        // SUZ, introduction, remarking and operation pages are cleared after the selection change
        // above, so none of them is left showing once the list is refilled.
        SuzPageHost.Content = null;
        _suzPages.Clear();
        IntroductionPageHost.Content = null;
        RemarkingPageHost.Content = null; _remarkingPage = null; _remarkingPageContent = null;
        OperationTabs.Items.Clear();
        _operationWizards.Clear();
        UpdateHomeOperationAvailability();
        RefreshCodesTableFilter();
        if (balanceVersion == _sidebarBalanceVersion) LoadSidebarBalanceAsync(showLoading: true);
    }

    /// <summary>
    /// Loads the OMS id and SUZ connection id saved for the connected INN. The status shows the
    /// complete text only when both values parse as GUIDs.
    /// </summary>
    private void LoadSuzConnectionSettings()
    {
        string innText = ConnectedInnText.Text.Trim();
        ConnectionOmsIdTextBox.Text = Settings.LoadOmsIdForOrg(innText);
        ConnectionSuzIdTextBox.Text = Settings.LoadSuzConnectionForOrg(innText);
        VerifySuzConnectionButton.IsEnabled = _orgAuth is not null;
        bool complete = InputValidation.TryNormalizeGuid(ConnectionOmsIdTextBox.Text, out _) &&
                        InputValidation.TryNormalizeGuid(ConnectionSuzIdTextBox.Text, out _);
        SuzConnectionStatusText.Text = complete ? Localization.Text(j.daltedor.vmv()) : Localization.Text(j.daltedor.vmu());
        SuzConnectionStatusText.Foreground = (Brush)FindResource("SlateBrush");
    }

    private void SuzConnectionField_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        var textBox = (TextBox)sender;
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string pasted)
        {
            return;
        }

        string cleaned = new string(pasted
            .Where(c => !char.IsWhiteSpace(c) && c is not '\u200B' and not '\uFEFF').ToArray());
        // A paste that is empty after cleaning is cancelled.
        if (cleaned.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        // The resulting length counts the current text, minus the selection the paste replaces,
        // plus the cleaned text. With a MaxLength of 36, 30 characters present, 4 selected and 12
        // pasted, the result is 38, so the paste is refused.
        if (textBox.Text.Length - textBox.SelectionLength + cleaned.Length > textBox.MaxLength)
        {
            e.CancelCommand();
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.vmw());
            return;
        }

        // The clipboard data is replaced only when cleaning changed it.
        if (cleaned != pasted)
        {
            e.DataObject = new DataObject(DataFormats.UnicodeText, cleaned);
            e.FormatToApply = DataFormats.UnicodeText;
        }
    }

    /// <summary>
    /// Any edit puts the status back to a neutral state, because the values have not been verified
    /// yet. The null check covers changes that arrive before the status label exists.
    /// </summary>
    private void SuzConnectionField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SuzConnectionStatusText is null) return;
        SuzConnectionStatusText.Text = Localization.Text(j.daltedor.vmx());
        SuzConnectionStatusText.Foreground = (Brush)FindResource("SlateBrush");
    }

    /// <summary>
    /// Reads the SUZ profile with the organisation token and fills in its OMS id. The status lists
    /// the profile status and product groups, and adds the blocked and locked groups only when
    /// there are any.
    /// </summary>
    private async void FindOmsIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgAuth is null || string.IsNullOrWhiteSpace(ConnectedInnText.Text))
        {
            MessageBox.Show(this, Localization.Text(j.daltedor.vmy()), Localization.Text(j.daltedor.abeq()),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            FindOmsIdButton.IsEnabled = false;
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.aber());
            SuzConnectionStatusText.Foreground = (Brush)FindResource("SlateBrush");
            // The organisation token is awaited first, then passed to the profile request.
            var profile = await SuzClient.GetProfileAsync(_http, EnvironmentMode.SuzBaseUrl, await _orgAuth.GetTokenAsync());
            // An OMS id that does not parse as a GUID is turned into an exception, so it takes the
            // same error path as a failed request.
            if (!InputValidation.TryNormalizeGuid(profile.OmsId, out string normalized))
                throw new InvalidOperationException(Localization.Text(j.daltedor.abes()));
            ConnectionOmsIdTextBox.Text = normalized;
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.abet()) + (profile.ProfileStatus ?? Localization.Text(j.daltedor.vfx())) + Localization.Text(j.daltedor.abeu()) +
                FormatProductGroups(profile.ProductGroups) +
                (profile.BlockedProductGroups?.Count > 0 ? Localization.Text(j.daltedor.abev()) + FormatProductGroups(profile.BlockedProductGroups) : Localization.Text(j.daltedor.ple())) +
                (profile.LockedProductGroups?.Count > 0 ? Localization.Text(LocalizationData.app.LockedGroupsPrefix) + FormatProductGroups(profile.LockedProductGroups) : Localization.Text(j.daltedor.ple())) + Localization.Text(LocalizationData.app.Period);
        }
        catch (Exception ex)
        {
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.abey());
            SuzConnectionStatusText.Foreground = Brushes.Firebrick;
            MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.abeq()), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { FindOmsIdButton.IsEnabled = true; }
    }

    /// <summary>
    /// Checks a typed OMS id and SUZ connection id against the server and, on success, saves both
    /// for the connected INN.
    /// </summary>
    private async void VerifySuzConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orgAuth is null || string.IsNullOrWhiteSpace(ConnectedInnText.Text))
        {
            MessageBox.Show(this, Localization.Text(j.daltedor.vmy()), Localization.Text(j.daltedor.abeq()),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!InputValidation.TryNormalizeGuid(ConnectionOmsIdTextBox.Text, out string omsId) ||
            !InputValidation.TryNormalizeGuid(ConnectionSuzIdTextBox.Text, out string connectionId))
        {
            MessageBox.Show(this, Localization.Text(j.daltedor.ablm()), Localization.Text(j.daltedor.abeq()),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The normalized GUIDs are written back before the ping, so the fields show the form that
        // will be saved.
        ConnectionOmsIdTextBox.Text = omsId;
        ConnectionSuzIdTextBox.Text = connectionId;
        try
        {
            VerifySuzConnectionButton.IsEnabled = false;
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.abln());
            SuzConnectionStatusText.Foreground = (Brush)FindResource("SlateBrush");
            // The token callbacks read the _orgAuth field each time they run, and they are tied to
            // this connection id.
            var client = new SuzClient(_http, EnvironmentMode.SuzBaseUrl, omsId,
                () => _orgAuth.GetSuzTokenAsync(connectionId), _selectedThumbprint,
                () => _orgAuth.InvalidateSuzTokenAsync(connectionId));
            var result = await client.PingAsync();
            // The OMS id returned by the server takes precedence over the typed one, both when
            // saved and when shown.
            Settings.RememberOmsIdForOrg(ConnectedInnText.Text.Trim(), result.OmsId ?? omsId);
            Settings.RememberSuzConnection(ConnectedInnText.Text.Trim(), connectionId);
            ConnectionOmsIdTextBox.Text = result.OmsId ?? omsId;
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.ablo());
            UpdateConnectSummary();
            SuzConnectionStatusText.Foreground = Brushes.SeaGreen;
            // An open SUZ order page reloads its connection from the settings just saved.
            if (SuzPageHost.Content is SuzOrderWindow suzPage)
                await suzPage.RefreshConnectionFromSettingsAsync(showBear: true);
        }
        catch (Exception ex)
        {
            SuzConnectionStatusText.Text = Localization.Text(j.daltedor.ablp());
            SuzConnectionStatusText.Foreground = Brushes.Firebrick;
            MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.abeq()), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { VerifySuzConnectionButton.IsEnabled = _orgAuth is not null; }
    }

    /// <summary>
    /// Throws when there is no organisation connection or INN. Callers catch this and show it to
    /// the user.
    /// </summary>
    private NationalCatalogClient CreateNationalCatalogClient()
    {
        if (_orgAuth is null || string.IsNullOrWhiteSpace(ConnectedInnText.Text)) throw new InvalidOperationException(Localization.Text(j.daltedor.vmy()));
        return new NationalCatalogClient(_http, EnvironmentMode.NationalCatalogBaseUrl, _orgAuth);
    }

    private void CatalogOpenButton_Click(object sender, RoutedEventArgs e)
    {
        try { ShowEmbeddedCatalogEditor(startWithNewCard: false); }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.vkf()), MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void CatalogNewCardButton_Click(object sender, RoutedEventArgs e)
    {
        try { ShowEmbeddedCatalogEditor(startWithNewCard: true); }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.vkf()), MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Keeps an open catalog editor when it was built with the same auth object and group.
    /// Otherwise it is retired and the action card is shown again, and the editor is reopened if
    /// there is a connection, a group and an enabled open button, and the catalog page is selected
    /// or detached.
    /// </summary>
    private void RefreshCatalogContext()
    {
        string? group = (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code;
        if (CatalogEditorHost.Content is NationalCatalogWindow open)
        {
            if (ReferenceEquals(_catalogAuth, _orgAuth) && _catalogGroup == group) return;
            open.RetireContext(); CatalogEditorHost.Content = null;
            CatalogEditorHost.Visibility = Visibility.Collapsed;
            CatalogTitle.Visibility = CatalogActionCard.Visibility = Visibility.Visible;
        }
        if (_orgAuth is not null && group is not null && CatalogOpenButton.IsEnabled &&
            (NavCatalog.IsChecked == true || _detachedWorkspaceWindows.ContainsKey(Module.Catalog)))
            ShowEmbeddedCatalogEditor(startWithNewCard: false);
    }

    /// <summary>
    /// The client is created first, so a missing connection throws before anything is shown. The
    /// auth object and group saved here are what RefreshCatalogContext compares to decide whether
    /// the editor is still current.
    /// </summary>
    private void ShowEmbeddedCatalogEditor(bool startWithNewCard)
    {
        var client = CreateNationalCatalogClient();
        CatalogEditorHost.Visibility = Visibility.Visible;
        UpdateEmbeddedHeight();
        _catalogAuth = _orgAuth; _catalogGroup = (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code;
        CatalogEditorHost.Content = new NationalCatalogWindow(client, _selectedThumbprint, ConnectedInnText.Text.Trim(),
            (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code ?? Localization.Text(j.daltedor.ple()), startWithNewCard);
        CatalogTitle.Visibility = CatalogConnectionNotice.Visibility = CatalogActionCard.Visibility = Visibility.Collapsed;
        CatalogEditorHost.Visibility = Visibility.Visible;
        UpdateEmbeddedHeight();
        WorkspaceScroller.ScrollToTop();
    }

    private void CatalogGoToConnectionButton_Click(object sender, RoutedEventArgs e)
        => NavConnect.IsChecked = true;

    private void CatalogImportMainButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new CatalogImportWindow(CreateNationalCatalogClient(), ConnectedInnText.Text.Trim(), _selectedThumbprint,
                (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code ?? Localization.Text(j.daltedor.ple())) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.vkf()), MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Requires a selected group. The TNVED input currently typed in the open catalog editor is
    /// passed on, if there is an editor.
    /// </summary>
    private void CatalogTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ProductGroupCombo.SelectedItem is not ProductGroupItem group) throw new InvalidOperationException(Localization.Text(j.daltedor.vmz()));
            new CatalogTemplateWindow(CreateNationalCatalogClient(), group.Code, group.DisplayName,
                (CatalogEditorHost.Content as NationalCatalogWindow)?.CurrentTnvedInput() ?? Localization.Text(j.daltedor.ple())) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Localization.Text(j.daltedor.vna()), MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// A click that leaves the mode unchanged does nothing; a real switch resets the whole
    /// connection.
    /// </summary>
    private void SandboxModeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        bool requestedSandbox = SandboxModeCheckBox.IsChecked == true;
        if (requestedSandbox == EnvironmentMode.IsSandbox) return;
        EnvironmentMode.IsSandbox = requestedSandbox;
        ResetConnectionAfterEnvironmentChange();
    }

    /// <summary>
    /// Cancels work, invalidates the cached organisation and catalog tokens so no token from the
    /// previous environment is reused, and returns the user to the connection page with a cleared
    /// organisation state.
    /// </summary>
    private void ResetConnectionAfterEnvironmentChange()
    {
        _connectionCts?.Cancel(); _operationCts?.Cancel();
        _orgAuth?.InvalidateToken(); _orgAuth?.InvalidateNationalCatalogToken();
        WarehousePageHost.Content = null; RefreshGroupNavigation();
        // A detached settings window gets a new settings page for the new environment.
        if (_detachedWorkspaceWindows.ContainsKey(Module.SystemSettings)) SettingsPanel.Content = new SettingsPage(this);
        _connectionVersion++;
        ResetConnectionButtons(); ResetOrganisationState(true);
        OrgCombo.ItemsSource = null; UpdateSidebarConnectionStatus();
        ConnectStatusText.Text = Localization.Text(j.daltedor.ple());
        OrgStatusText.Text = Localization.Text(j.daltedor.ple());
        OrgGroupBox.Visibility = Visibility.Collapsed; InnGroupBox.Visibility = Visibility.Collapsed;
        NavConnect.IsChecked = true;
        UpdateSandboxBadge();
        UpdateEnvironmentAvailability();
        StatusBarText.Text = EnvironmentMode.IsSandbox
            ? Localization.Text(j.daltedor.vnc())
            : Localization.Text(j.daltedor.vnb());
    }

    private void UpdateSandboxBadge()
    {
        if (SandboxBadge is not null) SandboxBadge.Visibility = EnvironmentMode.IsSandbox ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// In sandbox mode the listed modules are disabled and explain why in a tooltip. Catalog and
    /// SUZ stay enabled, with a sandbox tooltip only.
    /// </summary>
    private void UpdateEnvironmentAvailability()
    {
        bool realEnvironmentOperations = !EnvironmentMode.IsSandbox;
        RadioButton[] proxiedModules =
        [
            NavCodes, NavSetFormation, NavPackaging, NavAtk, NavIntroduction,
            NavEasShipment, NavAccept, NavReturn, NavCorrection, NavRemarking,
            NavWithdrawal, NavWriteOff, NavOperations,
            NavDocuments, NavEdo, NavMarketplaces, NavChecks, NavEpd, NavReports, NavExports, NavUtilisation
        ];

        foreach (var module in proxiedModules)
        {
            module.IsEnabled = realEnvironmentOperations;
            module.ToolTip = realEnvironmentOperations ? null : Localization.Text(j.daltedor.vnd());
        }
        NavCatalog.ToolTip = EnvironmentMode.IsSandbox
            ? Localization.Text(j.daltedor.vne())
            : null;
        NavSuz.ToolTip = EnvironmentMode.IsSandbox
            ? Localization.Text(j.daltedor.vnf())
            : null;
    }
}
