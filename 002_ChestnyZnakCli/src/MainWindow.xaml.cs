/*
 * Keeps the certificate picker in step with the certificates available on the machine, and opens
 * the archive and code-history dialogs. RefreshCertificatesAsync loads certificates on a worker
 * thread through _certificateLoader and hands the result to ApplyCertificateSnapshot, which keeps
 * the current selection. When a restore was requested and no reconnect happened meanwhile, it then
 * restores the connection and may switch to the tab named on the command line. The flags
 * _refreshingCertificates, _startupRestoreRequested and _certificateWindowClosed, plus
 * _connectionVersion, stop refreshes from overlapping and drop stale restores. Other members
 * reduce the codes table to bare codes when the context changes and adapt the actions layout to
 * the window width.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static ChestnyZnakCli.Signing;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    private bool _refreshingCertificates;
    private bool _startupRestoreRequested;
    private bool _updatingCertificateList;
    /// <summary>
    /// Once set, refreshes stop early and their results or errors are no longer written to
    /// controls.
    /// </summary>
    private bool _certificateWindowClosed;
    /// <summary>
    /// Stamped at the start of each refresh, so the window-activation handler can skip refreshes
    /// that come less than three seconds apart.
    /// </summary>
    private DateTime _lastCertificateRefreshUtc;
    private HashSet<CisResult> _onlyRows;
    private bool _buildingChips;
    private string _invoiceInn;
    private bool _returnToInvoice;
    private string _invoiceChallenge;
    private bool _invoiceVerified;
    private bool _invoiceBusy;
    private int _invoiceRevision;
    private DispatcherTimer _licenseTimer;
    private const int RenewalWarningDays = 7;
    private string _replyLicenseId;
    private DispatcherTimer _purchaseTimer;
    private bool _loadingTerms;
    private int _purchaseStatusRevision;
    private const int OrderedSearchMinLength = 4;
    private const int OrderedSearchMaxShown = 200;
    private TextBox _orderedSearchBox;
    private TextBlock _orderedSearchPlaceholder;
    private ListBox _orderedSearchList;
    private TextBlock _orderedSearchHint;
    private Button _orderedSearchAdd;
    private DispatcherTimer _orderedSearchTimer;
    private const double DesignWidth = 1500d;
    private const double DesignHeight = 860d;
    private const double MinScale = 0.8;
    private bool _restoringConnection;
    private UpdateInfo _pendingUpdate;
    private bool _updateRequired;
    private bool _updating;
    private DispatcherTimer _updateTimer;
    private string _offeredVersion;
    private RemarkDocumentWindow _remarkingPage;
    private UIElement _remarkingPageContent;
    private string _embeddedProductGroup;
    private Point _workspaceTabDragStart;
    private string _workspaceDraggedKey;
    private bool _zoomInitialized;
    private TrueApiClient _personClient;
    private TrueApiClient _orgClient;
    private TrueApiAuth _orgAuth;
    private TrueApiAuth _catalogAuth;
    private string _catalogGroup;
    private bool _connectedViaDelegation;
    private bool _syncingSidebarSelectors;
    private int _sidebarBalanceVersion;
    private bool _topUpDialogPending;
    private CancellationTokenSource _balanceRefreshCts;
    private bool _isOrganisationCertificate;
    private readonly ICollectionView _resultsView;
    private CancellationTokenSource _connectionCts;
    private CancellationTokenSource _operationCts;
    /// <summary>
    /// Read before and after a certificate refresh; a different value afterwards means the
    /// connection changed meanwhile, so a pending restore is dropped.
    /// </summary>
    private int _connectionVersion;
    private Action _embeddedBack;
    private bool _embeddedSizeHooked;
    private double _cisTarget;
    private double _cisShown;
    private double _cisRate;
    private bool _cisRendering;
    private bool _cisFinishing;
    private bool _triedDelegationFallback;

    private void OpenArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        new DocumentArchiveWindow(_orgClient, ConnectedInnText.Text.Trim())
        {
            Owner = this
        }.ShowDialog();
    }

    private void OnArchiveWarning(string message)
    {
        // BeginInvoke queues the message box on the UI thread without waiting, so this callback
        // can be raised from any thread.
        Dispatcher.BeginInvoke(new Action(() =>
            MessageBox.Show(this, message, AppText.ArchiveWarningCaption(), MessageBoxButton.OK, MessageBoxImage.Warning)));
    }

    private async void RefreshCertificatesButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCertificatesAsync(false);
    }

    private async void CertCombo_DropDownOpened(object sender, EventArgs e)
    {
        await RefreshCertificatesAsync(false);
    }

    private async void Certificates_WindowActivated(object sender, EventArgs e)
    {
        // Refreshes only while the connect page is shown, and at most once every three seconds,
        // since activation events fire often.
        if (NavConnect.IsChecked == true
            && DateTime.UtcNow - _lastCertificateRefreshUtc > TimeSpan.FromSeconds(3))
        {
            await RefreshCertificatesAsync(false);
        }
    }

    private async Task RefreshCertificatesAsync(bool restoreConnection = false)
    {
        if (_certificateWindowClosed)
            return;
        // The restore request is recorded before the re-entrancy check, so a call that arrives
        // during a running refresh still gets its restore when that refresh finishes.
        _startupRestoreRequested |= restoreConnection;
        if (_refreshingCertificates)
            return;
        _refreshingCertificates = true;
        _lastCertificateRefreshUtc = DateTime.UtcNow;
        var connectionVersion = _connectionVersion;
        RefreshCertificatesButton.IsEnabled = false;
        CertificateRefreshStatusText.Text = AppText.CertificatesLoading();
        var loaded = false;
        try
        {
            // The loader runs on the thread pool; the window may close during the await, so the
            // closed flag is checked again afterwards.
            var certificates = await Task.Run(_certificateLoader);
            if (_certificateWindowClosed)
                return;
            // Auto-selecting the first certificate happens only for a requested restore whose
            // connection version is unchanged.
            ApplyCertificateSnapshot(certificates, _startupRestoreRequested && connectionVersion == _connectionVersion);
            loaded = true;
        }
        catch (Exception exception)
        {
            if (!_certificateWindowClosed)
            {
                AppErrorLog.Write(exception, AppText.CertificateRefreshErrorContext());
                CertificateRefreshStatusText.Text = AppText.CertificateRefreshErrorPrefix() + exception.Message + AppText.CertificateRefreshErrorSuffix();
            }
        }
        finally
        {
            // Cleared in finally so a failed load does not block later refreshes.
            _refreshingCertificates = false;
            if (!_certificateWindowClosed)
                RefreshCertificatesButton.IsEnabled = true;
        }

        var restoreRequested = _startupRestoreRequested;
        // Consumed once, so a request that was merged into this refresh is not repeated.
        _startupRestoreRequested = false;
        if (!loaded || !restoreRequested || _certificateWindowClosed || connectionVersion != _connectionVersion)
            return;

        await RestoreConnectionAsync();
        // The open-tab switch expects exactly four values after it: the tab, the environment, the
        // INN and the product-group code. For example, if the switch sits at index 1, args must
        // have length 6.
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, AppText.OpenTabArgument());
        if (index < 0 || args.Length != index + 5 || _certificateWindowClosed)
            return;

        var environment = EnvironmentMode.IsSandbox ? AppText.SandboxEnvironment() : AppText.ProductionEnvironment();
        var productGroup = (ProductGroupCombo.SelectedItem as ProductGroupItem)?.Code ?? AppText.NoText();
        // The tab is opened only when all three context values match the restored connection;
        // otherwise the status bar explains the mismatch.
        if (environment != args[index + 2]
            || ConnectedInnText.Text.Trim() != args[index + 3]
            || productGroup != args[index + 4])
        {
            StatusBarText.Text = AppText.OpenTabContextMismatch();
        }
        else if (args[index + 1] == AppText.UtilisationTabArgument())
        {
            NavUtilisation.IsChecked = true;
        }
        else
        {
            // Any tab value other than the utilisation one is passed on as a workspace tab key.
            ActivateWorkspaceTab(args[index + 1]);
        }
    }

    private void ApplyCertificateSnapshot(List<CertificateInfo> certificates, bool initialLoad)
    {
        var selected = CertCombo.SelectedItem as CertificateInfo;
        // Duplicate thumbprints are merged case-insensitively, and the first occurrence is kept.
        var distinct = certificates
            .DistinctBy(c => c.Thumbprint, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var match = distinct.FirstOrDefault(c => string.Equals(c.Thumbprint, selected?.Thumbprint, StringComparison.OrdinalIgnoreCase));
        var selectedMissing = selected is not null && match is null;
        // A selected certificate that is no longer found is appended and stays selected, so a
        // refresh never silently drops the user's choice.
        if (selectedMissing)
        {
            match = selected;
            distinct.Add(selected);
        }

        // Raised while ItemsSource and SelectedItem are replaced, so code that reads it can tell
        // this programmatic change apart from a user selection.
        _updatingCertificateList = true;
        try
        {
            CertCombo.ItemsSource = distinct;
            // With no match outside an initial load, the selection is cleared instead of
            // defaulting to the first certificate.
            CertCombo.SelectedItem = match ?? (initialLoad ? distinct.FirstOrDefault() : null);
        }
        finally
        {
            _updatingCertificateList = false;
        }

        if (selectedMissing)
            CertificateRefreshStatusText.Text = AppText.SelectedCertificateMissing();
        else if (distinct.Count != 0)
            CertificateRefreshStatusText.Text = $"{AppText.CertificatesFoundPrefix()}{certificates.Count}{AppText.CertificatesFoundSuffix()}";
        else
            CertificateRefreshStatusText.Text = AppText.NoCertificatesFound();
    }

    private void AllHistory_Click(object sender, RoutedEventArgs e)
    {
        var client = _orgClient;
        // Needs a connected organisation client and at least one code row.
        if (client is null || _results.Count == 0)
        {
            MessageBox.Show(this, AppText.AllHistoryUnavailable(), AppText.AllHistoryCaption());
            return;
        }
        new CodeHistoryReportWindow(client, _results)
        {
            Owner = this
        }.ShowDialog();
    }

    private void PreserveCodesForContextChange()
    {
        if (_resultsView is null)
            return;
        // Any running operation is cancelled first, because its results would belong to the old
        // context.
        _operationCts?.Cancel();
        // Each row is reduced to its code, falling back to Sgtin, and a GTIN taken from that code;
        // every other column is discarded.
        var preserved = _results
            .Select(row => new CisResult
            {
                Cis = row.Cis ?? row.Sgtin,
                Gtin = LabelPrintWindow.ExtractGtin(row.Cis ?? row.Sgtin ?? AppText.NoText())
            })
            .ToList();
        _results.ReplaceAll(preserved);
        // The filter is reset by calling the reset button's handler directly.
        ResetCodesTableFilterButton_Click(this, new RoutedEventArgs());
        UpdateCisInfoNotice();
        var hasCodes = _results.Count > 0;
        // Each action is enabled only when codes exist and the client or auth it needs is present;
        // export needs codes only.
        CisInfoButton.IsEnabled = hasCodes && _orgClient is not null;
        CatalogInfoButton.IsEnabled = hasCodes && _orgAuth is not null;
        FindTransferDocumentsButton.IsEnabled = hasCodes && _orgClient is not null;
        ExportExcelButton.IsEnabled = hasCodes;
        if (hasCodes)
        {
            SearchStatusText.Text = AppText.CodesPreservedPrefix()
                + _results.Count.ToString(AppText.CountFormat())
                + AppText.CodesPreservedSuffix();
            return;
        }
        // With no codes left, the status and file-name labels are cleared.
        SearchStatusText.Text = AppText.NoText();
        CodesFileNameText.Text = AppText.NoText();
        CodesFileNameText.ToolTip = null;
    }

    private void CodesActions_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size events can arrive before the named panels exist.
        if (CodesFileActionsPanel is null || SelectedCodesActionsPanel is null)
            return;
        // Below 1200 pixels, the file actions move to row 1, column 0, spanning three columns, and
        // the selected-code actions also span three columns.
        var narrow = e.NewSize.Width < 1200d;
        Grid.SetRow(CodesFileActionsPanel, narrow ? 1 : 0);
        Grid.SetColumn(CodesFileActionsPanel, narrow ? 0 : 2);
        Grid.SetColumnSpan(CodesFileActionsPanel, narrow ? 3 : 1);
        Grid.SetColumnSpan(SelectedCodesActionsPanel, narrow ? 3 : 1);
    }

    private static bool ShouldPasteCodeShortcut(Key key, ModifierKeys modifiers, IInputElement focused)
    {
        // Delegates entirely to ClipboardCodes.IsListPaste.
        return ClipboardCodes.IsListPaste(key, modifiers, focused);
    }
}
