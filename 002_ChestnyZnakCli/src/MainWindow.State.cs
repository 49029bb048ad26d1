/*
 * Holds the main window's shared state and wires it up when the window is built. The constructor
 * restores zoom and the results grid layout, binds grids and filter combos to their collections,
 * and subscribes to the archive warning and a one-minute balance timer. When asked, it also starts
 * certificate loading. On close it cancels pending work, stops timers and disposes the HTTP
 * client. ResetOrganisationState clears everything tied to the connected organisation, and
 * BeginOperation and EndOperation bracket a cancellable operation around the single _operationCts
 * field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Delegate that defaults to Signing.ListLocalCertificates; its nullable return type means
    /// callers must handle a null list as well as an empty one.
    /// </summary>
    private Func<List<Signing.CertificateInfo>?> _certificateLoader = Signing.ListLocalCertificates;
    private string _statusChip = "";

    private readonly LicenseService _licenseService = new(null, null);
    private List<LicenseService.PurchaseTerm> _purchaseTerms = [];
    private bool _licensed = true;

    private readonly Dictionary<RadioButton, string> _navOriginalTitles = [];
    private readonly Dictionary<string, List<string>> _navOriginalOrder = new(StringComparer.Ordinal);

    public ObservableCollection<WorkspaceTabItem> WorkspaceTabItems { get; } = [];
    private readonly Dictionary<string, Window> _detachedWorkspaceWindows = [];
    /// <summary>
    /// Ordinal keys make lookups case-sensitive and culture-independent; ResetOrganisationState
    /// empties this map together with OperationTabs.
    /// </summary>
    private readonly Dictionary<string, DocumentWizardWindow> _operationWizards = new(StringComparer.Ordinal);

    /// <summary>
    /// One client serves the whole window lifetime and is disposed only in the Closed handler, so
    /// it must not be used after the window closes.
    /// </summary>
    private readonly HttpClient _http = CreateHttpClient();
    private string _selectedThumbprint = "";
    private string _connectedOrganisationName = "";
    /// <summary>
    /// Ticks on the UI dispatcher every minute and reloads the sidebar balance without a loading
    /// indicator; it is stopped on close.
    /// </summary>
    private readonly DispatcherTimer _balanceRefreshTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Every change to this collection recalculates the home summary, as the constructor subscribes
    /// UpdateHomeSummary to CollectionChanged.
    /// </summary>
    private readonly BatchObservableCollection<CisResult> _results = [];
    private readonly ObservableCollection<TrueApiDocument> _documents = [];
    private readonly ObservableCollection<EdoDocumentItem> _edoDocuments = [];
    private readonly List<FrameworkElement> _panelsHiddenByEmbedded = [];
    private DateTime _cisLastTarget = DateTime.MinValue;
    private DateTime _cisLastFrame = DateTime.MinValue;
    /// <summary>
    /// Cleared on organisation reset because these pages belong to one organisation.
    /// </summary>
    private readonly Dictionary<string, SuzOrderWindow> _suzPages = new(StringComparer.Ordinal);

    internal MainWindow(bool initializeConnection)
    {
        InitializeComponent();
        var savedZoom = Settings.LoadInterfaceScalePercent();
        ZoomSlider.Value = savedZoom;
        ApplyZoom(savedZoom);
        // The saved percent is pushed to the slider and applied explicitly, and only then is
        // _zoomInitialized set.
        _zoomInitialized = true;
        // Навигация боковой панели обрабатывает нажатия кнопок, даже если событие уже помечено как обработанное.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(SidebarNavigation_Click), handledEventsToo: true);
        AdaptToScreen();
        BuildOrderedCodeSearch();
        // The window opens on the connection panel with the connect nav item checked, not on the
        // home panel.
        HomePanel.Visibility = Visibility.Collapsed;
        ConnectPanel.Visibility = Visibility.Visible;
        NavConnect.IsChecked = true;
        WorkspaceTabs.ItemsSource = WorkspaceTabItems;
        SelectWorkspaceTab("Home", "Браузер");
        SandboxModeCheckBox.IsChecked = EnvironmentMode.IsSandbox;
        UpdateSandboxBadge();
        UpdateEnvironmentAvailability();
        InitNavHiding();
        InitLicensing();
        InitUpdates();

        Title = $"{AppPaths.DisplayName} · {AppVersionInfo.Version}";
        BuildVersionText.Text = $"Версия: {AppVersionInfo.Version}";
        BuildVersionText.ToolTip = "Дата окончательной сборки";
        ResultsGrid.ItemsSource = _results;
        ColumnChooser.Restore(ResultsGrid, "results:main");
        ColumnChooser.TrackLayout(ResultsGrid, "results:main");
        _results.CollectionChanged += (_, _) => UpdateHomeSummary();
        // Row numbers follow the visible order, so every sort schedules renumbering.
        ResultsGrid.Sorting += (_, _) => ScheduleRenumber();
        _documents.CollectionChanged += (_, _) => UpdateHomeSummary();
        // The grid is bound to _results, so WPF shows it through this same default view, and
        // IsCodeRowVisible decides which rows appear.
        _resultsView = CollectionViewSource.GetDefaultView(_results);
        _resultsView.Filter = IsCodeRowVisible;
        CodeColumnFilterCombo.ItemsSource = CodeColumnFilters;
        CodeColumnFilterCombo.SelectedIndex = 0;
        StructureFilterCombo.ItemsSource = new[] { "Все", "Корректные", "Некорректные" };
        StructureFilterCombo.SelectedIndex = 0;
        VerificationFilterCombo.ItemsSource = new[] { "Все", "Подлинные", "Не прошли проверку", "Не проверялись" };
        VerificationFilterCombo.SelectedIndex = 0;
        DocumentsGrid.ItemsSource = _documents;
        // The static event would keep this window reachable after closing, so the Closed handler
        // unsubscribes it.
        TrueApiClient.ArchiveWarning += OnArchiveWarning;
        Closed += (_, _) => TrueApiClient.ArchiveWarning -= OnArchiveWarning;
        _balanceRefreshTimer.Tick += async (_, _) => await LoadSidebarBalanceAsync(showLoading: false);
        _balanceRefreshTimer.Start();
        EdoGrid.ItemsSource = _edoDocuments;

        // The null-keyed "все" (all) entry comes first and index 0 selects it, so by default no
        // status filter applies; the emission type, document status and type combos follow the
        // same pattern.
        var statuses = new List<StatusItem> { new(null, "все") };
        statuses.AddRange(CisStatuses.NamesRu.Select(kv => new StatusItem(kv.Key, kv.Value)));
        StatusCombo.ItemsSource = statuses;
        StatusCombo.SelectedIndex = 0;
        var emissionTypes = new List<EmissionTypeItem> { new(null, "все") };
        emissionTypes.AddRange(ApiDictionaries.EmissionTypes.Select(pair => new EmissionTypeItem(pair.Key, pair.Value)));
        EmissionTypeCombo.ItemsSource = emissionTypes;
        EmissionTypeCombo.SelectedIndex = 0;
        DateFieldCombo.ItemsSource = DateFieldOptions;
        DateFieldCombo.SelectedIndex = 0;
        DocumentDirectionCombo.ItemsSource = new List<DocumentDirectionItem>
        {
            new("OUTCOME", "Исходящие"),
            new("INCOME", "Входящие"),
            new("INVENTORY", "Остатки")
        };
        DocumentDirectionCombo.SelectedIndex = 0;
        var documentStatuses = new List<DocumentFilterItem> { new(null, "все") };
        // Only the real statuses are sorted by display name; the null entry was added before
        // sorting and stays first.
        documentStatuses.AddRange(ApiDictionaries.DocumentStatuses.Select(pair => new DocumentFilterItem(pair.Key, pair.Value)).OrderBy(item => item.DisplayName));
        DocumentStatusCombo.ItemsSource = documentStatuses;
        DocumentStatusCombo.SelectedIndex = 0;
        var documentTypes = new List<DocumentTypeFilterItem> { new(null, "все") };
        // Types are grouped by display name, case-insensitively in the current culture, so one
        // combo entry can carry several type codes. For example, two codes sharing the same name
        // become a single item whose key list holds both codes.
        documentTypes.AddRange(ApiDictionaries.DocumentTypes.GroupBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new DocumentTypeFilterItem(group.Select(pair => pair.Key).ToList(), group.Key))
            .OrderBy(item => item.DisplayName));
        DocumentTypeCombo.ItemsSource = documentTypes;
        DocumentTypeCombo.SelectedIndex = 0;
        // The default document range is the last 30 days up to today; the EDO pickers below use
        // the same range.
        DocumentDateFromPicker.SelectedDate = DateTime.Today.AddDays(-30);
        DocumentDateToPicker.SelectedDate = DateTime.Today;
        // Unlike the filter combo, the upload combo keeps one entry per type code, ordered by name
        // and then by code, with no "all" entry.
        UploadDocumentTypeCombo.ItemsSource = ApiDictionaries.DocumentTypes
            .OrderBy(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .ToList();
        UploadDocumentTypeCombo.SelectedIndex = 0;
        UpdateHomeOperationAvailability();
        UpdateHomeSummary();
        EdoDirectionCombo.ItemsSource = new List<DocumentDirectionItem>
        {
            new("OUTCOME", "Исходящие"),
            new("INCOME", "Входящие"),
            new("INVENTORY", "Остатки")
        };
        EdoDirectionCombo.SelectedIndex = 0;
        EdoDateFromPicker.SelectedDate = DateTime.Today.AddDays(-30);
        EdoDateToPicker.SelectedDate = DateTime.Today;

        // Without a connection request, no certificates are loaded and the activation handler is
        // never attached.
        if (initializeConnection)
        {
            Activated += Certificates_WindowActivated;
            LoadCertificates();
        }

        // Cancelling the connection, operation and balance sources before disposing _http lets
        // pending requests end by cancellation.
        Closed += (_, _) =>
        {
            _certificateWindowClosed = true;
            _connectionCts?.Cancel();
            _operationCts?.Cancel();
            _balanceRefreshCts?.Cancel();
            _balanceRefreshTimer.Stop();
            _updateTimer?.Stop();
            _licenseTimer?.Stop();
            _purchaseTimer?.Stop();
            _http.Dispose();
        };
    }

    // Автоматическое перенаправление отключено, чтобы токен не ушёл на другой адрес;
    // отзыв сертификатов проверяется, допускаются только TLS 1.2 и TLS 1.3.
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CheckCertificateRevocationList = true,
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                           System.Security.Authentication.SslProtocols.Tls13
        });
        client.Timeout = TimeSpan.FromSeconds(90);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(TrueApiClient.ProductUserAgent);
        return client;
    }

    /// <summary>
    /// Always drops organisation clients, selectors, pages and command availability; clearResults
    /// only controls whether loaded codes, documents and EDO lists are kept.
    /// </summary>
    private void ResetOrganisationState(bool clearResults = true)
    {
        _orgClient = null;
        _orgAuth = null;
        _personClient = null;
        ConnectedInnText.Text = "";
        _connectedOrganisationName = "";
        SyncInvoiceOrganisation();
        // Инвалидируем фоновые загрузки баланса, чтобы ответ для уже отключённой
        // организации не отобразился после смены.
        _sidebarBalanceVersion++;
        SidebarBalanceLabel.Text = "";
        SidebarBalanceText.ToolTip = null;
        ProductGroupHintText.Text = "";
        ProductGroupCombo.ItemsSource = null;
        ProductGroupCombo.IsEnabled = false;
        // The flag is raised while the sidebar selectors lose their ItemsSource, because clearing
        // a selector can raise SelectionChanged; it is lowered right after.
        _syncingSidebarSelectors = true;
        SidebarProductGroupCombo.ItemsSource = null;
        SidebarProductGroupCombo.IsEnabled = false;
        SidebarOrganisationCombo.ItemsSource = null;
        SidebarOrganisationCombo.IsEnabled = false;
        _syncingSidebarSelectors = false;
        SidebarBalanceText.Text = "—";
        SidebarTopUpButton.IsEnabled = false;
        ConnectionOmsIdTextBox.Text = "";
        ConnectionSuzIdTextBox.Text = "";
        VerifySuzConnectionButton.IsEnabled = false;
        SuzConnectionStatusText.Text = "не указан";
        // Requires the MutedText brush resource; FindResource throws if it is missing.
        SuzConnectionStatusText.Foreground = (Brush)FindResource("MutedText");
        SearchButton.IsEnabled = false;
        OpenCatalogDirectoryButton.IsEnabled = false;
        CisInfoButton.IsEnabled = false;
        CatalogInfoButton.IsEnabled = false;
        ExportExcelButton.IsEnabled = false;
        VerifyCisCodesButton.IsEnabled = false;
        PrintLoadedCodesButton.IsEnabled = false;
        FindTransferDocumentsButton.IsEnabled = false;
        LoadDocumentsButton.IsEnabled = false;
        ExportDocumentsButton.IsEnabled = false;
        OpenDocumentButton.IsEnabled = false;
        UploadReadyDocumentButton.IsEnabled = false;
        AnnulDocumentButton.IsEnabled = false;
        LoadEdoButton.IsEnabled = false;
        EdoUploadButton.IsEnabled = false;
        EdoSignEventsButton.IsEnabled = false;
        CatalogOpenButton.IsEnabled = false;
        CatalogNewCardButton.IsEnabled = false;
        CatalogImportMainButton.IsEnabled = false;
        CatalogTemplateButton.IsEnabled = false;
        CatalogConnectionNotice.Visibility = Visibility.Visible;
        // Редактор каталога привязан к организации подключения: выводим его из контекста и убираем.
        (CatalogEditorHost.Content as NationalCatalogWindow)?.RetireContext();
        CatalogEditorHost.Content = null;
        CatalogEditorHost.Visibility = Visibility.Collapsed;
        CatalogTitle.Visibility = Visibility.Visible;
        CatalogActionCard.Visibility = Visibility.Visible;
        // Страницы операций привязаны к конкретной организации; убираем их.
        SuzPageHost.Content = null;
        _suzPages.Clear();
        IntroductionPageHost.Content = null;
        RemarkingPageHost.Content = null;
        _remarkingPage = null;
        _remarkingPageContent = null;
        // Tabs and the wizard map are cleared together, so neither is left pointing at the other
        // organisation's wizards.
        OperationTabs.Items.Clear();
        _operationWizards.Clear();
        UpdateHomeOperationAvailability();
        SetEdoSelectionButtons(false);

        if (clearResults)
        {
            // Codes go through PreserveCodesForContextChange instead of being cleared here, while
            // documents and EDO data are discarded outright.
            PreserveCodesForContextChange();
            _documents.Clear();
            DocumentDetailsTextBox.Text = "";
            _edoDocuments.Clear();
            EdoDetailsTextBox.Text = "";
            EdoSubscriberText.Text = "";
        }
    }

    /// <summary>
    /// Only one operation is tracked: starting another cancels and disposes the previous source, so
    /// its work sees cancellation. The three cancel buttons in different sections all target this
    /// one source.
    /// </summary>
    private CancellationTokenSource BeginOperation()
    {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        CancelOperationButton.IsEnabled = true;
        CancelDocumentsButton.IsEnabled = true;
        EdoCancelButton.IsEnabled = true;
        return _operationCts;
    }

    /// <summary>
    /// A stale operation finishing after a newer one started must not disable the newer one's
    /// cancel buttons or clear its source, so state is reset only when the source is still current.
    /// The passed source is always disposed, and disposing a CancellationTokenSource twice has no
    /// effect.
    /// </summary>
    private void EndOperation(CancellationTokenSource operation)
    {
        if (ReferenceEquals(_operationCts, operation))
        {
            CancelOperationButton.IsEnabled = false;
            CancelDocumentsButton.IsEnabled = false;
            EdoCancelButton.IsEnabled = false;
            _operationCts = null;
        }
        operation.Dispose();
    }
}
