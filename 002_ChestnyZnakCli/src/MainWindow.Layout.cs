/*
 * Builds the main window's whole visual tree in code instead of markup. The field initialisers
 * create every named control, and InitializeComponent attaches their handlers before building the
 * tree, then disables the controls that need a connected organisation. BuildWindowRoot lays out
 * the top bar, the scaled workspace, the zoom panel, the toasts and the status bar. The workspace
 * holds the sidebar from BuildSidebar and the sections from BuildWorkspaceContent, each of which
 * most Build methods fill. The small helpers at the end (Rows, Field, Line, Stack, Fill, Card,
 * Caption, PageTitle) shape most of the layout, and the controls stay in fields so handlers can
 * change them at run time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Named controls that the window's handlers read and update. Each is created by its
    /// initialiser when the window object is constructed, so all of them exist before
    /// InitializeComponent attaches events or places them in the tree. Every one must be added to
    /// the tree exactly once, because a WPF element can have only one parent.
    /// </summary>
    internal Button HeaderUpdateButton = new();
    internal Border ZoomPanel = new();
    internal Slider ZoomSlider = new();
    internal TextBlock ZoomValueText = new();
    internal Button ZoomToggleButton = new();
    internal ScrollViewer WorkspaceScroller = new();
    internal Grid WorkspaceRoot = new();
    internal ScaleTransform WorkspaceScale = new();
    internal TextBlock BuildVersionText = new();
    internal Border SidebarGroupCard = new();
    internal ComboBox SidebarProductGroupCombo = new();
    internal Ellipse SidebarConnectionDot = new();
    internal TextBlock SidebarConnectionStatusText = new();
    internal ComboBox SidebarOrganisationCombo = new();
    internal TextBlock SidebarOrganisationText = new();
    internal TextBlock SidebarBalanceLabel = new();
    internal TextBlock SidebarBalanceText = new();
    internal Button SidebarTopUpButton = new();
    internal RadioButton NavHome = new();
    internal RadioButton NavConnect = new();
    internal RadioButton NavLicense = new();
    internal RadioButton NavLabelTemplates = new();
    internal RadioButton NavSettings = new();
    internal RadioButton NavCodes = new();
    internal RadioButton NavSuz = new();
    internal RadioButton NavUtilisation = new();
    internal RadioButton NavIntroduction = new();
    internal RadioButton NavRemarking = new();
    internal RadioButton NavCatalog = new();
    internal RadioButton NavWarehouse = new();
    internal RadioButton NavPackaging = new();
    internal RadioButton NavAtk = new();
    internal RadioButton NavSetFormation = new();
    internal RadioButton NavEasShipment = new();
    internal RadioButton NavAccept = new();
    internal RadioButton NavReturn = new();
    internal RadioButton NavCorrection = new();
    internal RadioButton NavWithdrawal = new();
    internal RadioButton NavWriteOff = new();
    internal RadioButton NavOperations = new();
    internal RadioButton NavDocuments = new();
    internal RadioButton NavEdo = new();
    internal RadioButton NavMarketplaces = new();
    internal RadioButton NavChecks = new();
    internal RadioButton NavEpd = new();
    internal RadioButton NavReports = new();
    internal RadioButton NavExports = new();
    internal Grid WorkspaceContentGrid = new();
    internal Border UpdateBanner = new();
    internal Button UpdateButton = new();
    internal TextBlock UpdateTitleText = new();
    internal TextBlock UpdateNotesText = new();
    internal ProgressBar UpdateProgress = new();
    internal Border LicenseExpiryBanner = new();
    internal TextBlock LicenseExpiryTitleText = new();
    internal TextBlock LicenseExpiryDetailsText = new();
    internal ScrollViewer WorkspaceTabsScroll = new();
    internal ItemsControl WorkspaceTabs = new();
    internal ScrollViewer HomePanel = new();
    internal Border HomeConnectionBadge = new();
    internal Ellipse HomeConnectionDot = new();
    internal TextBlock HomeConnectionStatusText = new();
    internal Button HomeConnectButton = new();
    internal TextBlock HomeAvailableGroupsText = new();
    internal TextBlock HomeCodesCountText = new();
    internal TextBlock HomeDocumentsCountText = new();
    internal TextBlock HomePendingInfoCountText = new();
    internal Grid OperationsPanel = new();
    internal TabControl OperationTabs = new();
    internal StackPanel ConnectPanel = new();
    internal Border ConnectSummaryCard = new();
    internal TextBlock ConnectSummaryText = new();
    internal StackPanel ConnectStepsPanel = new();
    internal GroupBox CertGroupBox = new();
    internal ComboBox CertCombo = new();
    internal Button RefreshCertificatesButton = new();
    internal Button ConnectButton = new();
    internal TextBlock ConnectStatusText = new();
    internal TextBlock ConnectedInnText = new();
    internal TextBlock CertificateRefreshStatusText = new();
    internal GroupBox InnGroupBox = new();
    internal TextBlock InnHintText = new();
    internal TextBox InnTextBox = new();
    internal Button InnConnectButton = new();
    internal GroupBox OrgGroupBox = new();
    internal ComboBox OrgCombo = new();
    internal Button SelectOrgButton = new();
    internal TextBlock OrgStatusText = new();
    internal GroupBox GroupGroupBox = new();
    internal ComboBox ProductGroupCombo = new();
    internal TextBlock ProductGroupHintText = new();
    internal GroupBox SuzConnectionGroupBox = new();
    internal TextBox ConnectionOmsIdTextBox = new();
    internal Button FindOmsIdButton = new();
    internal TextBox ConnectionSuzIdTextBox = new();
    internal Button VerifySuzConnectionButton = new();
    internal TextBlock SuzConnectionStatusText = new();
    internal CheckBox SandboxModeCheckBox = new();
    internal Grid LicensePanel = new();
    internal Border LicensePreviewBadge = new();
    internal TextBlock LicenseStateText = new();
    internal TextBlock LicenseTypeText = new();
    internal TextBlock LicenseExpiresText = new();
    internal TextBlock LicenseDeviceText = new();
    internal TextBox SupportReplyEmail = new();
    internal Button StartTrialButton = new();
    internal TextBox LicenseKeyTextBox = new();
    internal TextBlock LicenseMessageText = new();
    internal Border PurchaseCard = new();
    internal TextBlock PurchaseHeading = new();
    internal TextBlock PurchaseDescription = new();
    internal WrapPanel PayerChoices = new();
    internal RadioButton PersonalPayer = new();
    internal RadioButton BusinessPayer = new();
    internal WrapPanel PersonalPaymentActions = new();
    internal StackPanel PersonalTermPanel = new();
    internal ComboBox PersonalTerm = new();
    internal Button BuyLicenseButton = new();
    internal Button PayOnlineButton = new();
    internal StackPanel InvoiceTestPanel = new();
    internal TextBlock InvoiceCompany = new();
    internal Button InvoiceConnect = new();
    internal ComboBox InvoiceTerm = new();
    internal TextBox InvoiceEmail = new();
    internal Button InvoiceSend = new();
    internal WrapPanel InvoiceVerifyPanel = new();
    internal TextBox InvoiceCode = new();
    internal Button InvoiceVerify = new();
    internal TextBlock InvoiceNotice = new();
    internal Button DownloadInvoiceButton = new();
    internal Button CheckPaymentButton = new();
    internal TextBlock PurchaseStatusText = new();
    internal ContentControl SettingsPanel = new();
    internal ContentControl MarketplacesPanel = new();
    internal Grid LabelTemplatesPanel = new();
    internal Button ImportLabelTemplateButton = new();
    internal TextBlock ActiveLabelTemplateText = new();
    internal WrapPanel LabelTemplatesTiles = new();
    internal TextBlock LabelTemplatesEmptyText = new();
    internal TextBlock LabelTemplatesStatusText = new();
    internal TextBlock MarketplaceSummaryText = new();
    internal Button MarketplaceImportButton = new();
    internal Button MarketplaceDownloadButton = new();
    internal Button MarketplaceViewButton = new();
    internal Button MarketplaceLoadButton = new();
    internal TextBlock MarketplaceTemplatesStatusText = new();
    internal Grid CodesPanel = new();
    internal StackPanel GtinRequestExpander = new();
    internal ComboBox StatusCombo = new();
    internal ComboBox EmissionTypeCombo = new();
    internal ComboBox DateFieldCombo = new();
    internal DatePicker DateFromPicker = new();
    internal DatePicker DateToPicker = new();
    internal TextBox PartyNumberTextBox = new();
    internal TextBox GtinsTextBox = new();
    internal Button OpenCatalogDirectoryButton = new();
    internal Button LoadGtinsButton = new();
    internal Button SearchButton = new();
    internal TextBlock GtinsFileNameText = new();
    internal WrapPanel CodeFileImportPanel = new();
    internal Button LoadCisCodesButton = new();
    internal WrapPanel CodePoolImportPanel = new();
    internal WrapPanel CodeScanImportPanel = new();
    internal Button ScanCodesButton = new();
    internal CheckBox AutoFetchCisInfoCheckBox = new();
    internal TextBlock CodesFileNameText = new();
    internal Border OrderedCodeSearchHost = new();
    internal Grid CodesPrimaryActionsPanel = new();
    internal WrapPanel SelectedCodesActionsPanel = new();
    internal TextBlock SelectedCodesCountText = new();
    internal Button CisInfoButton = new();
    internal Button CatalogInfoButton = new();
    internal Button AllHistoryButton = new();
    internal Button DeleteSelectedCodesButton = new();
    internal WrapPanel CodesFileActionsPanel = new();
    internal Button PrintLoadedCodesButton = new();
    internal Button ExcelActionsButton = new();
    internal Button ExportExcelButton = new();
    internal Button CopyCodesTableButton = new();
    internal Button ImportEditedExcelButton = new();
    internal Button MoreCodeActionsButton = new();
    internal MenuItem FindTransferDocumentsButton = new();
    internal MenuItem CancelOperationButton = new();
    internal Button VerifyCisCodesButton = new();
    internal TextBlock SearchStatusText = new();
    internal StackPanel LoadedCodesToolsPanel = new();
    internal ComboBox CodeColumnFilterCombo = new();
    internal TextBox CodesTableSearchTextBox = new();
    internal ComboBox StructureFilterCombo = new();
    internal ComboBox VerificationFilterCombo = new();
    internal Button ResetCodesTableFilterButton = new();
    internal TextBlock FilteredCodesCountText = new();
    internal Button ConfigureCodeColumnsButton = new();
    internal RadioButton CodesViewRadio = new();
    internal RadioButton ProductsViewRadio = new();
    internal WrapPanel CodeStatusChips = new();
    internal Border ActiveCodesFilterBadge = new();
    internal TextBlock ActiveCodesFilterText = new();
    internal Border CisInfoNotice = new();
    internal TextBlock CisInfoNoticeTitle = new();
    internal TextBlock CisInfoNoticeText = new();
    internal ProgressBar CisInfoProgressBar = new();
    internal Button CisInfoNoticeButton = new();
    internal DataGrid ResultsGrid = new();
    internal DataGridTextColumn InfoProblemColumn = new();
    internal DataGridTextColumn MarketplaceColumn = new();
    internal DataGridTextColumn CertDocumentsColumn = new();
    internal DataGrid ProductsSummaryGrid = new();
    internal Grid DocumentsPanel = new();
    internal ComboBox DocumentDirectionCombo = new();
    internal ComboBox DocumentStatusCombo = new();
    internal ComboBox DocumentTypeCombo = new();
    internal DatePicker DocumentDateFromPicker = new();
    internal DatePicker DocumentDateToPicker = new();
    internal TextBox DocumentNumberTextBox = new();
    internal TextBox DocumentReceiverInnTextBox = new();
    internal Button LoadDocumentsButton = new();
    internal Button ExportDocumentsButton = new();
    internal Button OpenDocumentButton = new();
    internal Button AnnulDocumentButton = new();
    internal Button CancelDocumentsButton = new();
    internal TextBlock DocumentsStatusText = new();
    internal ComboBox UploadDocumentTypeCombo = new();
    internal Button UploadReadyDocumentButton = new();
    internal TextBlock UploadReadyDocumentStatusText = new();
    internal DataGrid DocumentsGrid = new();
    internal TextBox DocumentDetailsTextBox = new();
    internal Grid EdoPanel = new();
    internal TextBlock EdoSubscriberText = new();
    internal ComboBox EdoDirectionCombo = new();
    internal TextBox EdoPartnerInnTextBox = new();
    internal DatePicker EdoDateFromPicker = new();
    internal DatePicker EdoDateToPicker = new();
    internal Button LoadEdoButton = new();
    internal Button EdoUploadButton = new();
    internal Button EdoSignEventsButton = new();
    internal Button EdoSignDraftButton = new();
    internal Button OpenEdoButton = new();
    internal Button EdoPrintButton = new();
    internal Button EdoArchiveButton = new();
    internal Button EdoActionButton = new();
    internal Button EdoCancelButton = new();
    internal TextBlock EdoStatusText = new();
    internal DataGrid EdoGrid = new();
    internal GroupBox EdoSelectedDocumentGroup = new();
    internal TextBox EdoDetailsTextBox = new();
    internal Border EdoCreateOverlay = new();
    internal Button EdoCreateBackButton = new();
    internal TextBlock EdoCreateTitle = new();
    internal Grid EdoCreateChoicePanel = new();
    internal ContentControl EdoWizardPageHost = new();
    internal Grid ChecksPanel = new();
    internal Grid EpdPanel = new();
    internal Grid ReportsPanel = new();
    internal Grid ExportsPanel = new();
    internal Grid CatalogPanel = new();
    internal TextBlock CatalogTitle = new();
    internal Border CatalogConnectionNotice = new();
    internal Border CatalogActionCard = new();
    internal Button CatalogNewCardButton = new();
    internal Button CatalogOpenButton = new();
    internal Button CatalogImportMainButton = new();
    internal Button CatalogTemplateButton = new();
    internal ContentControl CatalogEditorHost = new();
    internal Grid SuzPanel = new();
    internal ContentControl SuzPageHost = new();
    internal Grid WarehousePanel = new();
    internal ContentControl WarehousePageHost = new();
    internal Grid EmbeddedOverlay = new();
    internal TextBlock EmbeddedTitleText = new();
    internal ContentControl EmbeddedHost = new();
    internal Grid IntroductionPanel = new();
    internal ContentControl IntroductionPageHost = new();
    internal Grid RemarkingPanel = new();
    internal ContentControl RemarkingPageHost = new();
    internal TextBlock StatusBarText = new();
    internal Border SandboxBadge = new();
    internal StackPanel ToastPanel = new();

    /// <summary>
    /// Controls reached only from this layout code and their own Click handlers. They are readonly
    /// because each is created once and placed once in the tree.
    /// </summary>
    private readonly Button _zoomOutButton = new();
    private readonly Button _zoomInButton = new();
    private readonly Button _zoomResetButton = new();
    private readonly Button _markingRequirementButton = new();
    private readonly Button _closeLicenseExpiryBannerButton = new();
    private readonly Button _renewLicenseBannerButton = new();
    private readonly Button _workspaceTabsScrollLeftButton = new();
    private readonly Button _workspaceTabsScrollRightButton = new();
    /// <summary>
    /// Six home workflow buttons. BuildHomePanel walks this array by its length and indexes a
    /// six-entry step table with the same index, so the array and the table must keep the same
    /// count.
    /// </summary>
    private readonly Button[] _homeWorkflowButtons = [new(), new(), new(), new(), new(), new()];
    private readonly Button _refreshLicenseButton = new();
    private readonly Button _copyLicenseSupportButton = new();
    private readonly Button _activateLicenseButton = new();
    private readonly Button _createLabelTemplateButton = new();
    private readonly Border _codesFileDropArea = new();
    private readonly Button _pasteCisCodesButton = new();
    /// <summary>
    /// Four import-mode radios, matched by index to the four-entry modes table in BuildCodesPanel,
    /// which puts its Tag and label on each radio.
    /// </summary>
    private readonly RadioButton[] _codeImportModeButtons = [new(), new(), new(), new()];
    private readonly Button _poolCodesToTableButton = new();
    private readonly MenuItem _clearCodesTableMenuItem = new();
    private readonly MenuItem _printSelectedCodesMenuItem = new();
    private readonly MenuItem _copySelectedCodesMenuItem = new();
    private readonly MenuItem _refreshSelectedCisInfoMenuItem = new();
    private readonly MenuItem _showCisHistoryMenuItem = new();
    private readonly MenuItem _deleteSelectedCodesMenuItem = new();
    private readonly Border _productsFileDropArea = new();
    private readonly Button _documentsArchiveButton = new();
    private readonly Button _createDocumentButton = new();
    private readonly Button _edoCreateFromCodesButton = new();
    private readonly Button _edoCreateFromPdfButton = new();
    private readonly Button _reportsArchiveButton = new();
    private readonly Button _reportsDocumentsButton = new();
    private readonly Button _reportsEdoButton = new();
    private readonly Button _exportsCodesButton = new();
    private readonly Button _exportsDocumentsButton = new();
    private readonly Button _catalogGoToConnectionButton = new();
    private readonly Button _embeddedBackButton = new();

    /// <summary>
    /// Attaches every handler before building the tree, because the builders set IsChecked and
    /// slider values that raise Checked and ValueChanged on handlers already attached. Several
    /// controls share one handler: both connect buttons, the three cancel buttons, the three code
    /// drop targets, and ImportEditedExcelButton with LoadCisCodesButton. NavUtilisation takes
    /// Click as well as Checked, since Click still fires when it is already checked.
    /// SandboxModeCheckBox uses Click, which setting IsChecked in code does not raise. SetNameScope
    /// must precede RegisterName: a window built without XAML has no name scope, and RegisterName
    /// throws without one.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewMouseDown += Window_PreviewMouseDown;
        HeaderUpdateButton.Click += HeaderUpdateButton_Click;
        _zoomOutButton.Click += ZoomOutButton_Click;
        ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
        _zoomInButton.Click += ZoomInButton_Click;
        _zoomResetButton.Click += ZoomResetButton_Click;
        ZoomToggleButton.Click += ZoomToggleButton_Click;
        WorkspaceScroller.PreviewMouseWheel += Workspace_MouseWheel;
        WorkspaceScroller.SizeChanged += Workspace_SizeChanged;
        SidebarProductGroupCombo.SelectionChanged += SidebarProductGroupCombo_SelectionChanged;
        SidebarOrganisationCombo.SelectionChanged += SidebarOrganisationCombo_SelectionChanged;
        SidebarTopUpButton.Click += SidebarTopUpButton_Click;

        NavHome.Checked += Nav_Checked;
        NavConnect.Checked += Nav_Checked;
        NavLicense.Checked += Nav_Checked;
        NavLabelTemplates.Checked += Nav_Checked;
        NavSettings.Checked += Nav_Checked;
        NavCodes.Checked += Nav_Checked;
        NavSuz.Checked += Nav_Checked;
        _markingRequirementButton.Click += MarkingRequirement_Click;
        NavUtilisation.Click += NavUtilisation_Click;
        NavUtilisation.Checked += Nav_Checked;
        NavIntroduction.Checked += Nav_Checked;
        NavRemarking.Checked += Nav_Checked;
        NavCatalog.Checked += Nav_Checked;
        NavWarehouse.Checked += Nav_Checked;
        NavPackaging.Checked += Nav_Checked;
        NavAtk.Checked += Nav_Checked;
        NavSetFormation.Checked += Nav_Checked;
        NavEasShipment.Checked += Nav_Checked;
        NavAccept.Checked += Nav_Checked;
        NavReturn.Checked += Nav_Checked;
        NavCorrection.Checked += Nav_Checked;
        NavWithdrawal.Checked += Nav_Checked;
        NavWriteOff.Checked += Nav_Checked;
        NavOperations.Checked += Nav_Checked;
        NavDocuments.Checked += Nav_Checked;
        NavEdo.Checked += Nav_Checked;
        NavMarketplaces.Checked += Nav_Checked;
        NavChecks.Checked += Nav_Checked;
        NavEpd.Checked += Nav_Checked;
        NavReports.Checked += Nav_Checked;
        NavExports.Checked += Nav_Checked;

        UpdateButton.Click += UpdateButton_Click;
        _closeLicenseExpiryBannerButton.Click += CloseLicenseExpiryBanner_Click;
        _renewLicenseBannerButton.Click += RenewLicenseBanner_Click;
        _workspaceTabsScrollLeftButton.Click += WorkspaceTabsScrollLeft_Click;
        WorkspaceTabsScroll.PreviewMouseWheel += WorkspaceTabsScroll_PreviewMouseWheel;
        _workspaceTabsScrollRightButton.Click += WorkspaceTabsScrollRight_Click;

        HomeConnectButton.Click += HomeConnectButton_Click;
        foreach (Button homeWorkflowButton in _homeWorkflowButtons)
        {
            homeWorkflowButton.Click += HomeWorkflowButton_Click;
        }

        CertCombo.SelectionChanged += CertCombo_SelectionChanged;
        CertCombo.DropDownOpened += CertCombo_DropDownOpened;
        RefreshCertificatesButton.Click += RefreshCertificatesButton_Click;
        ConnectButton.Click += ConnectButton_Click;
        InnConnectButton.Click += ConnectButton_Click;
        OrgCombo.SelectionChanged += OrgCombo_SelectionChanged;
        SelectOrgButton.Click += SelectOrgButton_Click;
        ProductGroupCombo.SelectionChanged += ProductGroupCombo_SelectionChanged;
        DataObject.AddPastingHandler(ConnectionOmsIdTextBox, SuzConnectionField_Pasting);
        ConnectionOmsIdTextBox.TextChanged += SuzConnectionField_TextChanged;
        FindOmsIdButton.Click += FindOmsIdButton_Click;
        DataObject.AddPastingHandler(ConnectionSuzIdTextBox, SuzConnectionField_Pasting);
        ConnectionSuzIdTextBox.TextChanged += SuzConnectionField_TextChanged;
        VerifySuzConnectionButton.Click += VerifySuzConnectionButton_Click;
        SandboxModeCheckBox.Click += SandboxModeCheckBox_Click;

        StartTrialButton.Click += StartTrialButton_Click;
        _refreshLicenseButton.Click += RefreshLicenseButton_Click;
        _copyLicenseSupportButton.Click += CopyLicenseSupportButton_Click;
        _activateLicenseButton.Click += ActivateLicenseButton_Click;
        BuyLicenseButton.Click += BuyLicenseButton_Click;
        PayOnlineButton.Click += PayOnlineButton_Click;
        DownloadInvoiceButton.Click += DownloadInvoice_Click;
        CheckPaymentButton.Click += CheckOnlinePayment_Click;

        _createLabelTemplateButton.Click += CreateLabelTemplateButton_Click;
        ImportLabelTemplateButton.Click += ImportLabelTemplateButton_Click;
        MarketplaceImportButton.Click += MarketplaceImport_Click;
        MarketplaceDownloadButton.Click += MarketplaceDownload_Click;
        MarketplaceViewButton.Click += MarketplaceTemplate_Click;
        MarketplaceLoadButton.Click += MarketplaceLoad_Click;

        CodesPanel.PreviewKeyDown += CodesPanel_PreviewKeyDown;
        _codesFileDropArea.DragOver += CisCodesFile_DragOver;
        _codesFileDropArea.Drop += CisCodesFile_Drop;
        _pasteCisCodesButton.Click += PasteCisCodesButton_Click;
        foreach (RadioButton codeImportModeButton in _codeImportModeButtons)
        {
            codeImportModeButton.Checked += CodeImportMode_Checked;
        }
        StatusCombo.SelectionChanged += CodesTableFilter_Changed;
        EmissionTypeCombo.SelectionChanged += CodesTableFilter_Changed;
        OpenCatalogDirectoryButton.Click += OpenCatalogDirectoryButton_Click;
        LoadGtinsButton.Click += LoadGtinsButton_Click;
        SearchButton.Click += SearchButton_Click;
        LoadCisCodesButton.Click += LoadCisCodesButton_Click;
        _poolCodesToTableButton.Click += PoolCodesToTableButton_Click;
        ScanCodesButton.Click += ScanCodesButton_Click;
        CodesPrimaryActionsPanel.SizeChanged += CodesActions_SizeChanged;
        CisInfoButton.Click += CisInfoButton_Click;
        CatalogInfoButton.Click += CatalogInfoButton_Click;
        AllHistoryButton.Click += AllHistory_Click;
        DeleteSelectedCodesButton.Click += DeleteSelectedCodesButton_Click;
        PrintLoadedCodesButton.Click += PrintLoadedCodesButton_Click;
        ExcelActionsButton.Click += MoreCodeActionsButton_Click;
        ExportExcelButton.Click += ExportExcelButton_Click;
        CopyCodesTableButton.Click += CopyCodesTableButton_Click;
        ImportEditedExcelButton.Click += LoadCisCodesButton_Click;
        MoreCodeActionsButton.Click += ConfirmClearCodesTableButton_Click;
        _clearCodesTableMenuItem.Click += ConfirmClearCodesTableButton_Click;
        FindTransferDocumentsButton.Click += FindTransferDocumentsButton_Click;
        CancelOperationButton.Click += CancelOperationButton_Click;
        VerifyCisCodesButton.Click += VerifyCisCodesButton_Click;
        CodeColumnFilterCombo.SelectionChanged += CodesTableFilter_Changed;
        CodesTableSearchTextBox.TextChanged += CodesTableFilter_Changed;
        StructureFilterCombo.SelectionChanged += CodesTableFilter_Changed;
        VerificationFilterCombo.SelectionChanged += CodesTableFilter_Changed;
        ResetCodesTableFilterButton.Click += ResetCodesTableFilterButton_Click;
        ConfigureCodeColumnsButton.Click += ConfigureCodeColumnsButton_Click;
        CodesViewRadio.Checked += CodesView_Checked;
        ProductsViewRadio.Checked += CodesView_Checked;
        CisInfoNoticeButton.Click += CisInfoButton_Click;
        ResultsGrid.DragOver += CisCodesFile_DragOver;
        ResultsGrid.Drop += CisCodesFile_Drop;
        ResultsGrid.LoadingRow += ResultsGrid_LoadingRow;
        ResultsGrid.SelectionChanged += ResultsGrid_SelectionChanged;
        ResultsGrid.PreviewKeyDown += ResultsGrid_PreviewKeyDown;
        ResultsGrid.PreviewMouseRightButtonDown += ResultsGrid_PreviewMouseRightButtonDown;
        _printSelectedCodesMenuItem.Click += PrintSelectedCodesMenuItem_Click;
        _copySelectedCodesMenuItem.Click += CopySelectedCodesMenuItem_Click;
        _refreshSelectedCisInfoMenuItem.Click += RefreshSelectedCisInfoMenuItem_Click;
        _showCisHistoryMenuItem.Click += ShowCisHistory_Click;
        _deleteSelectedCodesMenuItem.Click += DeleteSelectedCodesButton_Click;
        ProductsSummaryGrid.MouseDoubleClick += ProductsSummaryGrid_MouseDoubleClick;
        _productsFileDropArea.DragOver += CisCodesFile_DragOver;
        _productsFileDropArea.Drop += CisCodesFile_Drop;

        LoadDocumentsButton.Click += LoadDocumentsButton_Click;
        _documentsArchiveButton.Click += OpenArchiveButton_Click;
        ExportDocumentsButton.Click += ExportDocumentsButton_Click;
        OpenDocumentButton.Click += OpenDocumentButton_Click;
        AnnulDocumentButton.Click += AnnulDocumentButton_Click;
        CancelDocumentsButton.Click += CancelOperationButton_Click;
        UploadReadyDocumentButton.Click += UploadReadyDocumentButton_Click;
        _createDocumentButton.Click += CreateDocumentButton_Click;
        DocumentsGrid.SelectionChanged += DocumentsGrid_SelectionChanged;
        DocumentsGrid.MouseDoubleClick += DocumentsGrid_MouseDoubleClick;

        LoadEdoButton.Click += LoadEdoButton_Click;
        EdoUploadButton.Click += EdoUploadButton_Click;
        EdoSignEventsButton.Click += EdoSignEventsButton_Click;
        EdoSignDraftButton.Click += EdoSignDraftButton_Click;
        OpenEdoButton.Click += OpenEdoButton_Click;
        EdoPrintButton.Click += EdoPrintButton_Click;
        EdoArchiveButton.Click += EdoArchiveButton_Click;
        EdoActionButton.Click += EdoActionButton_Click;
        EdoCancelButton.Click += CancelOperationButton_Click;
        EdoGrid.SelectionChanged += EdoGrid_SelectionChanged;
        EdoGrid.MouseDoubleClick += EdoGrid_MouseDoubleClick;
        EdoCreateBackButton.Click += EdoCreateBackButton_Click;
        _edoCreateFromCodesButton.Click += EdoCreateFromCodesButton_Click;
        _edoCreateFromPdfButton.Click += EdoCreateFromPdfButton_Click;

        _reportsArchiveButton.Click += OpenArchiveButton_Click;
        _reportsDocumentsButton.Click += OpenDocumentsSectionButton_Click;
        _reportsEdoButton.Click += OpenEdoSectionButton_Click;
        _exportsCodesButton.Click += OpenCodesSectionButton_Click;
        _exportsDocumentsButton.Click += OpenDocumentsSectionButton_Click;

        _catalogGoToConnectionButton.Click += CatalogGoToConnectionButton_Click;
        CatalogNewCardButton.Click += CatalogNewCardButton_Click;
        CatalogOpenButton.Click += CatalogOpenButton_Click;
        CatalogImportMainButton.Click += CatalogImportMainButton_Click;
        CatalogTemplateButton.Click += CatalogTemplateButton_Click;

        _embeddedBackButton.Click += EmbeddedBackButton_Click;

        // The window itself (MainWindow.xaml's window attributes; the constructor sets the title).
        Width = 900;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "WhiteColorBrush");
        // Toasts finds the notification panel by this name.
        NameScope.SetNameScope(this, new NameScope());
        ToastPanel.Name = "NotificationToasts";
        RegisterName(ToastPanel.Name, ToastPanel);
        Content = BuildWindowRoot();
        // Until an organisation is connected, what needs it is off, as ResetOrganisationState leaves it.
        Control[] needConnection =
        [
            SearchButton, OpenCatalogDirectoryButton, CisInfoButton, CatalogInfoButton, ExportExcelButton, VerifyCisCodesButton,
            PrintLoadedCodesButton, FindTransferDocumentsButton, CancelOperationButton, LoadDocumentsButton, ExportDocumentsButton,
            OpenDocumentButton, UploadReadyDocumentButton, AnnulDocumentButton, CancelDocumentsButton, LoadEdoButton, EdoUploadButton,
            EdoSignEventsButton, EdoSignDraftButton, OpenEdoButton, EdoPrintButton, EdoArchiveButton, EdoActionButton, EdoCancelButton,
            CatalogOpenButton, CatalogNewCardButton, CatalogImportMainButton, CatalogTemplateButton, VerifySuzConnectionButton,
            SidebarTopUpButton, ProductGroupCombo, SidebarProductGroupCombo, SidebarOrganisationCombo,
        ];
        foreach (var control in needConnection)
            control.IsEnabled = false;
    }

    /// <summary>
    /// The window's tree: a top bar, the zoomed workspace (sidebar and sections) in its scroller,
    /// the zoom panel and the toasts above it, and the status bar.
    /// </summary>
    private Grid BuildWindowRoot()
    {
        // Three rows: the top bar and the status bar size to their content, and the middle row
        // takes the remaining height. That middle row holds the workspace scroller, with the zoom
        // panel and the toasts layered over it in the same cell.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Starts collapsed, so it takes no room in the top bar until something makes it visible.
        HeaderUpdateButton.Content = "Доступно обновление";
        HeaderUpdateButton.Visibility = Visibility.Collapsed;
        HeaderUpdateButton.Margin = new Thickness(0, 0, 8, 0);
        ZoomToggleButton.Content = "Масштаб";
        ZoomToggleButton.ToolTip = "Масштаб рабочей области";
        // Right-docked children stack inward in the order they are added. ZoomToggleButton
        // therefore sits at the far right with HeaderUpdateButton to its left, and the undocked
        // title, added last, fills the rest.
        var topBar = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
        DockPanel.SetDock(ZoomToggleButton, Dock.Right);
        DockPanel.SetDock(HeaderUpdateButton, Dock.Right);
        topBar.Children.Add(ZoomToggleButton);
        topBar.Children.Add(HeaderUpdateButton);
        topBar.Children.Add(new TextBlock { Text = AppPaths.DisplayName, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(topBar);

        // The sidebar and the sections scale together (ApplyZoom, FitWorkspaceWidth).
        WorkspaceRoot.LayoutTransform = WorkspaceScale;
        // A fixed 250-unit sidebar column. Because WorkspaceScale is a LayoutTransform rather than
        // a render transform, layout sees the scaled size: at a scale of 1.2 the sidebar measures
        // 300. The scroller's extent also grows, so its scroll bars appear once the scaled
        // workspace outgrows the window.
        WorkspaceRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        WorkspaceRoot.ColumnDefinitions.Add(new ColumnDefinition());
        WorkspaceRoot.Children.Add(BuildSidebar());
        // The column is set on the field before BuildWorkspaceContent runs. That method fills and
        // returns this same WorkspaceContentGrid instance, so the column setting is kept on the
        // child added next.
        Grid.SetColumn(WorkspaceContentGrid, 1);
        WorkspaceRoot.Children.Add(BuildWorkspaceContent());
        // Automatic scroll bars on both axes let a zoomed-in workspace that is wider or taller
        // than the window still be reached.
        WorkspaceScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        WorkspaceScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        WorkspaceScroller.Content = WorkspaceRoot;
        // The scroller occupies the middle row. The zoom panel and the toasts are set to the same
        // row later and drawn above it by ZIndex.
        Grid.SetRow(WorkspaceScroller, 1);
        root.Children.Add(WorkspaceScroller);

        // Zoom 70–150 %, the range Settings keeps the saved scale in.
        ZoomSlider.Minimum = 70;
        ZoomSlider.Maximum = 150;
        // The slider starts at 100, the value the reset button's "100 %" label names. ValueChanged
        // is already attached, so setting the range and this value runs ZoomSlider_ValueChanged
        // during construction, before the window is shown.
        ZoomSlider.Value = 100;
        ZoomSlider.Width = 160;
        ZoomSlider.VerticalAlignment = VerticalAlignment.Center;
        _zoomOutButton.Content = "−";
        _zoomOutButton.ToolTip = "Уменьшить";
        _zoomOutButton.Width = 28;
        _zoomInButton.Content = "+";
        _zoomInButton.ToolTip = "Увеличить";
        _zoomInButton.Width = 28;
        // A fixed 48-unit width keeps the percentage text from resizing as it changes, for example
        // between "70 %" and "150 %". The reset button beside it therefore does not shift.
        ZoomValueText.Width = 48;
        ZoomValueText.TextAlignment = TextAlignment.Center;
        ZoomValueText.VerticalAlignment = VerticalAlignment.Center;
        _zoomResetButton.Content = "100 %";
        _zoomResetButton.ToolTip = "Вернуть исходный масштаб";
        // FindResource throws if the key is missing. "CardStyle" and every other key looked up
        // this way must already be in the window's or the application's resources when the window
        // is constructed. The window background uses SetResourceReference instead, which does not
        // throw and follows later changes to the resource.
        ZoomPanel.Style = (Style)FindResource("CardStyle");
        ZoomPanel.Padding = new Thickness(10);
        // Aligned top-right in row 1 with ZIndex 10, the panel floats over the workspace corner
        // instead of taking layout space. It lies outside WorkspaceRoot, so the zoom it controls
        // does not scale it. It starts collapsed.
        ZoomPanel.HorizontalAlignment = HorizontalAlignment.Right;
        ZoomPanel.VerticalAlignment = VerticalAlignment.Top;
        ZoomPanel.Margin = new Thickness(0, 4, 12, 0);
        ZoomPanel.Visibility = Visibility.Collapsed;
        ZoomPanel.Child = Line(_zoomOutButton, ZoomSlider, _zoomInButton, ZoomValueText, _zoomResetButton);
        Grid.SetRow(ZoomPanel, 1);
        Panel.SetZIndex(ZoomPanel, 10);
        root.Children.Add(ZoomPanel);

        // The sandbox badge uses fixed RGB colours rather than theme brushes. It starts collapsed
        // and is docked right in the status bar.
        SandboxBadge.Background = new SolidColorBrush(Color.FromRgb(253, 243, 224));
        SandboxBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(238, 207, 149));
        SandboxBadge.BorderThickness = new Thickness(1);
        SandboxBadge.CornerRadius = new CornerRadius(8);
        SandboxBadge.Padding = new Thickness(8, 1, 8, 1);
        SandboxBadge.Visibility = Visibility.Collapsed;
        SandboxBadge.Child = new TextBlock { Text = "Тестовый контур", Foreground = new SolidColorBrush(Color.FromRgb(122, 83, 0)) };
        StatusBarText.Foreground = (Brush)FindResource("MutedText");
        // The badge is docked right first and the status text fills what remains. A message longer
        // than that space is cut with an ellipsis on one line instead of wrapping and growing the
        // status row.
        StatusBarText.TextTrimming = TextTrimming.CharacterEllipsis;
        StatusBarText.VerticalAlignment = VerticalAlignment.Center;
        var statusBar = new DockPanel { Margin = new Thickness(12, 4, 12, 6) };
        DockPanel.SetDock(SandboxBadge, Dock.Right);
        statusBar.Children.Add(SandboxBadge);
        statusBar.Children.Add(StatusBarText);
        Grid.SetRow(statusBar, 2);
        root.Children.Add(statusBar);

        // A 360-unit column anchored bottom-right in the workspace row. ZIndex 20 puts it above
        // the zoom panel's 10, so toasts show over both the workspace and an open zoom panel. Like
        // the zoom panel, it sits outside WorkspaceRoot and is not scaled.
        ToastPanel.Width = 360;
        ToastPanel.HorizontalAlignment = HorizontalAlignment.Right;
        ToastPanel.VerticalAlignment = VerticalAlignment.Bottom;
        ToastPanel.Margin = new Thickness(0, 0, 16, 12);
        Grid.SetRow(ToastPanel, 1);
        Panel.SetZIndex(ToastPanel, 20);
        root.Children.Add(ToastPanel);
        return root;
    }

    /// <summary>
    /// The sidebar: version, connection summary, product group and organisation, balance, and the
    /// StackPanel of group headers (NavSubheader style) and "MainNav" items that NavSections reads.
    /// </summary>
    private DockPanel BuildSidebar()
    {
        // Items docked Top stack from the top in the order they are added. The navigation
        // ScrollViewer, added last and not docked, fills the remaining height because a
        // DockPanel's last child fills by default.
        var sidebar = new DockPanel { Margin = new Thickness(8, 0, 0, 8) };
        BuildVersionText.Foreground = (Brush)FindResource("MutedText");
        BuildVersionText.FontSize = 11;
        BuildVersionText.Margin = new Thickness(6, 0, 0, 6);
        DockPanel.SetDock(BuildVersionText, Dock.Top);
        sidebar.Children.Add(BuildVersionText);

        // A click on the connection card opens the product group choice on the connect section.
        SidebarConnectionDot.Width = SidebarConnectionDot.Height = 8;
        // The connection card's first state before any connection: an 8×8 dot with a fixed amber
        // fill beside the text "Не подключено".
        SidebarConnectionDot.Margin = new Thickness(0, 0, 6, 0);
        SidebarConnectionDot.VerticalAlignment = VerticalAlignment.Center;
        SidebarConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(217, 144, 37));
        SidebarConnectionStatusText.Text = "Не подключено";
        SidebarOrganisationText.TextWrapping = TextWrapping.Wrap;
        SidebarOrganisationText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        SidebarGroupCard.Style = (Style)FindResource("CardStyle");
        SidebarGroupCard.Padding = new Thickness(12, 10, 12, 10);
        SidebarGroupCard.Margin = new Thickness(0, 0, 8, 8);
        // A hand cursor marks the card as clickable. Unlike the other named controls, its handler
        // is attached here in the builder rather than in InitializeComponent.
        SidebarGroupCard.Cursor = System.Windows.Input.Cursors.Hand;
        SidebarGroupCard.Child = Stack(Line(SidebarConnectionDot, SidebarConnectionStatusText), SidebarOrganisationText);
        SidebarGroupCard.MouseLeftButtonUp += SidebarGroupCard_MouseLeftButtonUp;
        DockPanel.SetDock(SidebarGroupCard, Dock.Top);
        sidebar.Children.Add(SidebarGroupCard);

        // Items are shown by their DisplayName and Name properties, so objects put in these combos
        // need those properties for text to appear. Both combos start disabled through
        // InitializeComponent's connection list.
        SidebarProductGroupCombo.DisplayMemberPath = "DisplayName";
        SidebarProductGroupCombo.Margin = new Thickness(0, 0, 0, 6);
        SidebarOrganisationCombo.DisplayMemberPath = "Name";
        SidebarOrganisationCombo.Margin = new Thickness(0, 0, 0, 6);
        SidebarBalanceLabel.Text = "Баланс";
        SidebarBalanceLabel.Foreground = (Brush)FindResource("MutedText");
        // The balance reads "—" until some value is written into SidebarBalanceText.
        SidebarBalanceText.Text = "—";
        SidebarBalanceText.FontWeight = FontWeights.SemiBold;
        SidebarTopUpButton.Content = "Пополнить";
        // The top-up button is docked right and the caption-and-value stack fills the rest of the
        // line, so a long balance cannot push the button out.
        var balance = new DockPanel();
        DockPanel.SetDock(SidebarTopUpButton, Dock.Right);
        balance.Children.Add(SidebarTopUpButton);
        balance.Children.Add(Stack(SidebarBalanceLabel, SidebarBalanceText));
        // Captions and selectors in one top-docked stack, placed under the connection card because
        // they are added after it.
        var selectors = Stack(Caption("Товарная группа"), SidebarProductGroupCombo, Caption("Организация"), SidebarOrganisationCombo, balance);
        selectors.Margin = new Thickness(0, 0, 8, 4);
        DockPanel.SetDock(selectors, Dock.Top);
        sidebar.Children.Add(selectors);

        _markingRequirementButton.Content = "Проверка маркировки";
        _markingRequirementButton.Margin = new Thickness(6, 4, 6, 4);
        // The button's visibility comes from MarkingRequirementCheck.TestVisibility when the
        // sidebar is built.
        _markingRequirementButton.Visibility = MarkingRequirementCheck.TestVisibility;
        // Headers and items form one flat StackPanel, so a group is the run of items after its
        // NavHeader. Each Nav call configures the radio it is given and returns it for this list.
        // nameof gives each radio a Name equal to its field, for example NavHome gets "NavHome".
        var items = Stack(
            NavHeader("Главное"),
            Nav(NavHome, nameof(NavHome), "Главная"),
            Nav(NavConnect, nameof(NavConnect), "Подключение"),
            Nav(NavLicense, nameof(NavLicense), "Лицензия"),
            Nav(NavLabelTemplates, nameof(NavLabelTemplates), "Шаблоны этикеток"),
            Nav(NavSettings, nameof(NavSettings), L10n.Settings),
            NavHeader("Маркировка"),
            Nav(NavCodes, nameof(NavCodes), "Коды маркировки"),
            Nav(NavSuz, nameof(NavSuz), "Заказ кодов (СУЗ)"),
            Nav(NavUtilisation, nameof(NavUtilisation), "Чек списания"),
            Nav(NavIntroduction, nameof(NavIntroduction), "Ввод в оборот"),
            Nav(NavRemarking, nameof(NavRemarking), "Перемаркировка"),
            Nav(NavCatalog, nameof(NavCatalog), "Национальный каталог"),
            Nav(NavWarehouse, nameof(NavWarehouse), "Где мои коды"),
            // ApplyNavLayout puts a group's items right after its header, so the button stays last.
            _markingRequirementButton,
            NavHeader("Операции"),
            Nav(NavPackaging, nameof(NavPackaging), "Агрегация"),
            Nav(NavAtk, nameof(NavAtk), "АТК"),
            Nav(NavSetFormation, nameof(NavSetFormation), "Формирование наборов"),
            Nav(NavEasShipment, nameof(NavEasShipment), "Отгрузка в ЕАЭС"),
            Nav(NavAccept, nameof(NavAccept), "Приёмка"),
            Nav(NavReturn, nameof(NavReturn), "Возврат в оборот"),
            Nav(NavCorrection, nameof(NavCorrection), "Корректировка сведений"),
            Nav(NavWithdrawal, nameof(NavWithdrawal), "Вывод из оборота"),
            Nav(NavWriteOff, nameof(NavWriteOff), "Списание"),
            Nav(NavOperations, nameof(NavOperations), "Все операции"),
            NavHeader("Документы"),
            Nav(NavDocuments, nameof(NavDocuments), "Документы"),
            Nav(NavEdo, nameof(NavEdo), "ЭДО"),
            Nav(NavMarketplaces, nameof(NavMarketplaces), "Маркетплейсы"),
            Nav(NavChecks, nameof(NavChecks), "Проверки"),
            Nav(NavEpd, nameof(NavEpd), "ЭПД"),
            Nav(NavReports, nameof(NavReports), "Отчёты"),
            Nav(NavExports, nameof(NavExports), "Выгрузки"));
        // Added last and not docked, this ScrollViewer takes the sidebar's remaining height. When
        // the window is too short for all items, the list scrolls vertically.
        sidebar.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return sidebar;
    }

    /// <summary>
    /// Each call makes a new TextBlock styled by UiResourceKeys.NavSubheader. That resource must
    /// exist, because FindResource throws for a missing key.
    /// </summary>
    private TextBlock NavHeader(string text) => new() { Text = text, Style = (Style)FindResource(UiResourceKeys.NavSubheader) };

    /// <summary>
    /// Returns the same radio it received. The instance whose Checked event InitializeComponent
    /// wired is therefore the one placed in the sidebar.
    /// </summary>
    private RadioButton Nav(RadioButton radio, string name, string title)
    {
        // Name is set as a plain property and not registered the way the toast panel is. It
        // identifies the radio to code that already holds it, but FindName does not find it.
        radio.Name = name;
        // All sidebar items share the "MainNav" group. Checking one unchecks whichever was checked
        // before, and only the newly checked radio raises Checked for Nav_Checked.
        radio.GroupName = "MainNav";
        radio.Content = title;
        radio.Style = (Style)FindResource("NavItem");
        return radio;
    }

    /// <summary>
    /// Row 0: the update and licence banners and the workspace tab strip. Row 1: the sections and
    /// the embedded overlay; Nav_Checked shows one section, the overlay hides those behind it, and
    /// a detached section comes back to row 1.
    /// </summary>
    private Grid BuildWorkspaceContent()
    {
        // Row 0 sizes to the banners and the tab strip. Row 1 takes the rest for the section being
        // shown.
        WorkspaceContentGrid.Margin = new Thickness(16, 0, 16, 12);
        WorkspaceContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        WorkspaceContentGrid.RowDefinitions.Add(new RowDefinition());

        UpdateTitleText.Text = "Доступна новая версия программы";
        UpdateTitleText.FontWeight = FontWeights.SemiBold;
        UpdateNotesText.TextWrapping = TextWrapping.Wrap;
        UpdateProgress.Height = 6;
        UpdateProgress.Margin = new Thickness(0, 6, 0, 0);
        // The progress bar starts collapsed inside the banner, which is itself collapsed below.
        // Showing the banner alone leaves the bar hidden.
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateButton.Content = "Обновить";
        UpdateButton.VerticalAlignment = VerticalAlignment.Center;
        UpdateButton.Margin = new Thickness(12, 0, 0, 0);
        // The button is docked right. The title, notes and progress stack fills the rest, so long
        // release notes wrap beside the button rather than under it.
        var update = new DockPanel();
        DockPanel.SetDock(UpdateButton, Dock.Right);
        update.Children.Add(UpdateButton);
        update.Children.Add(Stack(UpdateTitleText, UpdateNotesText, UpdateProgress));
        UpdateBanner.Style = (Style)FindResource("CardStyle");
        UpdateBanner.Background = (Brush)FindResource("NeutralInfoBrush");
        UpdateBanner.Margin = new Thickness(0, 0, 0, 8);
        // Starts collapsed and takes no room in row 0 until shown.
        UpdateBanner.Visibility = Visibility.Collapsed;
        UpdateBanner.Child = update;

        LicenseExpiryTitleText.FontWeight = FontWeights.SemiBold;
        LicenseExpiryDetailsText.TextWrapping = TextWrapping.Wrap;
        _renewLicenseBannerButton.Content = "Продлить лицензию";
        _renewLicenseBannerButton.VerticalAlignment = VerticalAlignment.Center;
        _renewLicenseBannerButton.Margin = new Thickness(12, 0, 6, 0);
        _closeLicenseExpiryBannerButton.Content = "✕";
        _closeLicenseExpiryBannerButton.ToolTip = "Скрыть напоминание";
        _closeLicenseExpiryBannerButton.Style = (Style)FindResource("IconButtonStyle");
        _closeLicenseExpiryBannerButton.Width = 26;
        _closeLicenseExpiryBannerButton.VerticalAlignment = VerticalAlignment.Top;
        var expiry = new DockPanel();
        // Docked right in this order, the close button sits at the far right and the renew button
        // to its left. The title and details stack fills the rest.
        DockPanel.SetDock(_closeLicenseExpiryBannerButton, Dock.Right);
        DockPanel.SetDock(_renewLicenseBannerButton, Dock.Right);
        expiry.Children.Add(_closeLicenseExpiryBannerButton);
        expiry.Children.Add(_renewLicenseBannerButton);
        expiry.Children.Add(Stack(LicenseExpiryTitleText, LicenseExpiryDetailsText));
        LicenseExpiryBanner.Style = (Style)FindResource("CardStyle");
        // A fixed warm background with the theme's WarningBorderBrush for the border. The banner
        // starts collapsed like the update banner.
        LicenseExpiryBanner.Background = new SolidColorBrush(Color.FromRgb(255, 241, 214));
        LicenseExpiryBanner.BorderBrush = (Brush)FindResource("WarningBorderBrush");
        LicenseExpiryBanner.Margin = new Thickness(0, 0, 0, 8);
        LicenseExpiryBanner.Visibility = Visibility.Collapsed;
        LicenseExpiryBanner.Child = expiry;

        // Banners first, then the tab strip, stacked in row 0 (no row is set, so it is row 0 by
        // default). Collapsed banners take no height, so the tab strip moves up to the top.
        var head = Stack(UpdateBanner, LicenseExpiryBanner, BuildWorkspaceTabStrip());
        WorkspaceContentGrid.Children.Add(head);

        // Array order is child order, and in a shared grid cell later children draw above earlier
        // ones. The embedded overlay comes after the Suz and Warehouse panels but before
        // IntroductionPanel and RemarkingPanel, so those two draw over it if visible at the same
        // time. Each Build method runs here in array order. SettingsPanel and MarketplacesPanel
        // are added with no content of their own.
        FrameworkElement[] sections =
        [
            BuildHomePanel(), BuildOperationsPanel(), BuildConnectPanel(), BuildLicensePanel(), SettingsPanel,
            MarketplacesPanel, BuildLabelTemplatesPanel(), BuildCodesPanel(), BuildDocumentsPanel(), BuildEdoPanel(),
            BuildNotePanel(ChecksPanel, "Проверки", "Проверка кодов маркировки выполняется в разделе «Коды маркировки»: загрузите коды и нажмите «Проверить коды»."),
            BuildNotePanel(EpdPanel, "ЭПД", "Электронные перевозочные документы."),
            BuildReportsPanel(), BuildExportsPanel(), BuildCatalogPanel(),
            Host(SuzPanel, SuzPageHost), Host(WarehousePanel, WarehousePageHost), BuildEmbeddedOverlay(),
            Host(IntroductionPanel, IntroductionPageHost), Host(RemarkingPanel, RemarkingPageHost),
        ];
        // Every section starts collapsed and shares row 1. Nothing shows in the content row until
        // one of them is made visible, and all of them overlap in the same cell.
        foreach (var section in sections)
        {
            section.Visibility = Visibility.Collapsed;
            Grid.SetRow(section, 1);
            WorkspaceContentGrid.Children.Add(section);
        }
        return WorkspaceContentGrid;
    }

    /// <summary>The tab strip: WorkspaceTabs over WorkspaceTabItems, with step buttons at its ends.</summary>
    private DockPanel BuildWorkspaceTabStrip()
    {
        // Narrow icon buttons that sit at the two ends of the strip.
        _workspaceTabsScrollLeftButton.Content = "‹";
        _workspaceTabsScrollLeftButton.ToolTip = "Предыдущая вкладка";
        _workspaceTabsScrollLeftButton.Style = (Style)FindResource("IconButtonStyle");
        _workspaceTabsScrollLeftButton.Width = 24;
        _workspaceTabsScrollRightButton.Content = "›";
        _workspaceTabsScrollRightButton.ToolTip = "Следующая вкладка";
        _workspaceTabsScrollRightButton.Style = (Style)FindResource("IconButtonStyle");
        _workspaceTabsScrollRightButton.Width = 24;
        // An ItemsPanelTemplate takes a factory rather than a panel instance, because the
        // ItemsControl builds its own panel from it. This one lays tabs out left to right.
        var itemsPanel = new FrameworkElementFactory(typeof(StackPanel));
        itemsPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        WorkspaceTabs.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
        WorkspaceTabs.ItemTemplate = BuildWorkspaceTabTemplate();
        // Hidden, unlike Disabled, still lets the viewer scroll horizontally while showing no bar;
        // the step buttons and the wheel handler do the scrolling. Vertical scrolling is disabled,
        // so the strip measures at the tabs' own height.
        WorkspaceTabsScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        WorkspaceTabsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        WorkspaceTabsScroll.Content = WorkspaceTabs;
        // Both buttons are docked first. The scroller, added last, fills the space between them;
        // added earlier, it would be docked Left by default instead of filling.
        var strip = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_workspaceTabsScrollLeftButton, Dock.Left);
        DockPanel.SetDock(_workspaceTabsScrollRightButton, Dock.Right);
        strip.Children.Add(_workspaceTabsScrollLeftButton);
        strip.Children.Add(_workspaceTabsScrollRightButton);
        strip.Children.Add(WorkspaceTabsScroll);
        return strip;
    }

    /// <summary>
    /// One workspace tab: a Border tagged with the key (dragged to reorder, a drop target), the
    /// title button, and the detach, new window and close buttons, each tagged with the key.
    /// </summary>
    private DataTemplate BuildWorkspaceTabTemplate()
    {
        // The root Border of each tab. Its bindings resolve against the WorkspaceTabItem it shows:
        // Tag follows Key and the background follows the item's Background property.
        var tab = new FrameworkElementFactory(typeof(Border));
        tab.SetBinding(TagProperty, new Binding(nameof(WorkspaceTabItem.Key)));
        tab.SetBinding(Border.BackgroundProperty, new Binding(nameof(WorkspaceTabItem.Background)));
        tab.SetValue(Border.BorderBrushProperty, FindResource("BorderBrush"));
        // No bottom border and rounded top corners give the tab shape; the 4-unit right margin
        // separates neighbouring tabs.
        tab.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 0));
        tab.SetValue(Border.CornerRadiusProperty, new CornerRadius(8, 8, 0, 0));
        tab.SetValue(Border.PaddingProperty, new Thickness(4, 2, 2, 2));
        tab.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
        // AllowDrop must be true for DragOver and Drop to reach the border. The preview mouse-down
        // and mouse-move handlers attached next see a press and a move before the buttons inside
        // the tab do.
        tab.SetValue(AllowDropProperty, true);
        // Handlers added on a factory are attached to every Border the template creates, so within
        // each handler the sender is the tab's own Border, carrying that tab's Key.
        tab.AddHandler(PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(WorkspaceTab_PreviewMouseLeftButtonDown));
        tab.AddHandler(PreviewMouseMoveEvent, new System.Windows.Input.MouseEventHandler(WorkspaceTab_PreviewMouseMove));
        tab.AddHandler(DragOverEvent, new DragEventHandler(WorkspaceTab_DragOver));
        tab.AddHandler(DropEvent, new DragEventHandler(WorkspaceTab_Drop));
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        // No fixed text is passed, so Content is left unset and the binding on the next line fills
        // it with the item's Title.
        var title = TabButton(null, WorkspaceTabButton_Click);
        title.SetBinding(ContentProperty, new Binding(nameof(WorkspaceTabItem.Title)));
        row.AppendChild(title);
        row.AppendChild(TabButton("⧉", DetachWorkspaceTabButton_Click, "Открыть в отдельном окне"));
        row.AppendChild(TabButton("↗", NewWorkspaceWindow_Click, "Открыть в новом окне программы"));
        row.AppendChild(TabButton("✕", CloseWorkspaceTabButton_Click, "Закрыть вкладку"));
        tab.AppendChild(row);
        // The same template serves every item in WorkspaceTabs; each tab gets its own copy of this
        // tree.
        return new DataTemplate { VisualTree = tab };
    }

    /// <summary>
    /// Builds a button factory rather than a button, so each tab gets its own instance. Each
    /// instance is tagged with its tab's Key, which lets one shared click handler tell which tab
    /// the click came from.
    /// </summary>
    private FrameworkElementFactory TabButton(string? text, RoutedEventHandler click, string? toolTip = null)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(TagProperty, new Binding(nameof(WorkspaceTabItem.Key)));
        button.SetValue(StyleProperty, FindResource("IconButtonStyle"));
        button.SetValue(PaddingProperty, new Thickness(6, 2, 6, 2));
        // Only a non-null text becomes fixed Content. A null leaves Content free for a binding, as
        // the title button uses.
        if (text is not null)
            button.SetValue(ContentProperty, text);
        if (toolTip is not null)
            button.SetValue(ToolTipProperty, toolTip);
        // The click handler goes through the routed ClickEvent because a factory takes handlers
        // with AddHandler, not through the Click event.
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    private ScrollViewer BuildHomePanel()
    {
        // A 10×10 dot, slightly larger than the sidebar's 8×8 one. Its fill is not set here.
        HomeConnectionDot.Width = HomeConnectionDot.Height = 10;
        HomeConnectionDot.Margin = new Thickness(0, 0, 8, 0);
        HomeConnectionDot.VerticalAlignment = VerticalAlignment.Center;
        HomeConnectionStatusText.TextWrapping = TextWrapping.Wrap;
        HomeConnectionStatusText.VerticalAlignment = VerticalAlignment.Center;
        HomeConnectButton.Content = "Подключиться";
        HomeConnectButton.Margin = new Thickness(12, 0, 0, 0);
        var badge = new DockPanel();
        // The connect button is docked right; the dot and status text fill the rest and wrap if
        // long.
        DockPanel.SetDock(HomeConnectButton, Dock.Right);
        badge.Children.Add(HomeConnectButton);
        badge.Children.Add(Line(HomeConnectionDot, HomeConnectionStatusText));
        // The badge gets a border thickness and rounded corners, but no brushes are set here for
        // it.
        HomeConnectionBadge.BorderThickness = new Thickness(1);
        HomeConnectionBadge.CornerRadius = new CornerRadius(12);
        HomeConnectionBadge.Padding = new Thickness(14, 10, 14, 10);
        HomeConnectionBadge.Margin = new Thickness(0, 0, 0, 12);
        HomeConnectionBadge.Child = badge;
        HomeAvailableGroupsText.TextWrapping = TextWrapping.Wrap;
        HomeAvailableGroupsText.Margin = new Thickness(0, 0, 0, 12);

        // The six steps; HomeWorkflowButton_Click tells them apart by Tag.
        (string Tag, string Text)[] steps =
        [
            ("СУЗ", "Карточки товаров"), ("Маркировка", "Заказ кодов"), ("Коды", "Коды маркировки"),
            ("Собрать", "Формирование наборов"), ("Введение", "Ввод в оборот"), ("Обращение", "Отгрузка"),
        ];
        // Each button gets its step's Tag and a numbered label. For example i = 0 gives Tag "СУЗ"
        // and the label "1. Карточки товаров", and i = 5 gives "6. Отгрузка". The loop runs to the
        // button array's length and reads steps[i], so a button without a matching step would
        // throw.
        var workflow = new WrapPanel();
        for (var i = 0; i < _homeWorkflowButtons.Length; i++)
        {
            _homeWorkflowButtons[i].Tag = steps[i].Tag;
            _homeWorkflowButtons[i].Content = $"{i + 1}. {steps[i].Text}";
            _homeWorkflowButtons[i].Margin = new Thickness(0, 0, 8, 8);
            _homeWorkflowButtons[i].Padding = new Thickness(14, 8, 14, 8);
            workflow.Children.Add(_homeWorkflowButtons[i]);
        }

        // HomePanel is the ScrollViewer itself. The whole home page scrolls vertically when taller
        // than the content row.
        HomePanel.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Top to bottom: title, connection badge, available groups, the three counters on one
        // wrapping line, then the numbered workflow buttons.
        HomePanel.Content = Stack(
            PageTitle("Главная"),
            HomeConnectionBadge,
            Caption("Доступные товарные группы"),
            HomeAvailableGroupsText,
            Line(Counter("Кодов в таблице", HomeCodesCountText), Counter("Документов загружено", HomeDocumentsCountText),
                Counter("Кодов без сведений", HomePendingInfoCountText)),
            Caption("Порядок работы"),
            workflow);
        return HomePanel;
    }

    /// <summary>
    /// Styles the given TextBlock in place and starts it at "0", then wraps it with its caption in
    /// a card. The TextBlock stays a field, so later updates change its Text and the card shows the
    /// new value.
    /// </summary>
    private Border Counter(string caption, TextBlock value)
    {
        value.FontSize = 22;
        value.FontWeight = FontWeights.SemiBold;
        value.Text = "0";
        return Card(Stack(Caption(caption), value), new Thickness(0, 0, 12, 12));
    }

    private Grid BuildOperationsPanel()
    {
        // The operations section is only the OperationTabs control; nothing here adds tabs to it.
        OperationsPanel.Children.Add(OperationTabs);
        return OperationsPanel;
    }

    private StackPanel BuildConnectPanel()
    {
        // The summary card starts collapsed at the top of the section.
        ConnectSummaryText.TextWrapping = TextWrapping.Wrap;
        ConnectSummaryCard.Style = (Style)FindResource("CardStyle");
        ConnectSummaryCard.Background = (Brush)FindResource("NeutralInfoBrush");
        ConnectSummaryCard.Margin = new Thickness(0, 0, 0, 12);
        ConnectSummaryCard.Visibility = Visibility.Collapsed;
        ConnectSummaryCard.Child = ConnectSummaryText;

        // Certificates are shown by their DisplayWithDates property.
        CertCombo.DisplayMemberPath = "DisplayWithDates";
        CertCombo.Width = 520;
        RefreshCertificatesButton.Content = "Обновить список";
        ConnectButton.Content = "Подключиться";
        CertificateRefreshStatusText.Foreground = (Brush)FindResource("MutedText");
        ConnectStatusText.TextWrapping = TextWrapping.Wrap;
        ConnectStatusText.VerticalAlignment = VerticalAlignment.Center;
        // The step boxes are numbered 1 to 4 in their headers. The INN box, placed between steps 1
        // and 2, has no number.
        CertGroupBox.Header = "1. Сертификат электронной подписи";
        CertGroupBox.Content = Stack(
            Line(CertCombo, RefreshCertificatesButton),
            CertificateRefreshStatusText,
            Line(ConnectButton, ConnectStatusText),
            Line(Caption("Подключённая организация, ИНН:"), ConnectedInnText));

        InnHintText.Text = "Если сертификат выдан сотруднику, укажите ИНН организации, от имени которой он действует по доверенности.";
        InnHintText.TextWrapping = TextWrapping.Wrap;
        InnTextBox.Width = 200;
        InnConnectButton.Content = "Подключиться по ИНН";
        InnGroupBox.Header = "ИНН организации";
        // The INN box starts collapsed; its button runs the same ConnectButton_Click as the main
        // connect button.
        InnGroupBox.Visibility = Visibility.Collapsed;
        InnGroupBox.Content = Stack(InnHintText, Line(InnTextBox, InnConnectButton));

        OrgCombo.DisplayMemberPath = "Name";
        OrgCombo.Width = 520;
        SelectOrgButton.Content = "Выбрать";
        OrgStatusText.TextWrapping = TextWrapping.Wrap;
        OrgGroupBox.Header = "2. Организация";
        // The organisation box also starts collapsed, along with its combo and Select button.
        OrgGroupBox.Visibility = Visibility.Collapsed;
        OrgGroupBox.Content = Stack(Line(OrgCombo, SelectOrgButton), OrgStatusText);

        ProductGroupCombo.Width = 360;
        // The product-group combo is left-aligned at 360 units instead of stretching across the
        // group box. It starts disabled through InitializeComponent's connection list.
        ProductGroupCombo.HorizontalAlignment = HorizontalAlignment.Left;
        ProductGroupHintText.TextWrapping = TextWrapping.Wrap;
        ProductGroupHintText.Foreground = (Brush)FindResource("MutedText");
        GroupGroupBox.Header = "3. Товарная группа";
        GroupGroupBox.Content = Stack(ProductGroupCombo, ProductGroupHintText);

        ConnectionOmsIdTextBox.Width = 360;
        // Both SUZ identifier boxes use the monospaced font from UiResourceKeys.MonoFont. Their
        // TextChanged and paste handlers were attached in InitializeComponent.
        ConnectionOmsIdTextBox.FontFamily = (FontFamily)FindResource(UiResourceKeys.MonoFont);
        ConnectionSuzIdTextBox.Width = 360;
        ConnectionSuzIdTextBox.FontFamily = (FontFamily)FindResource(UiResourceKeys.MonoFont);
        FindOmsIdButton.Content = "Найти OMS ID";
        VerifySuzConnectionButton.Content = "Проверить подключение";
        // The status reads "не указан" in the muted colour until something changes it.
        SuzConnectionStatusText.Text = "не указан";
        SuzConnectionStatusText.Foreground = (Brush)FindResource("MutedText");
        SuzConnectionGroupBox.Header = "4. Подключение к СУЗ";
        SuzConnectionGroupBox.Content = Stack(
            Line(Field("OMS ID", ConnectionOmsIdTextBox, 200), FindOmsIdButton),
            Line(Field("Идентификатор подключения", ConnectionSuzIdTextBox, 200), VerifySuzConnectionButton),
            Line(Caption("Состояние:"), SuzConnectionStatusText));

        // The order here is display order: certificate, INN, organisation, product group, SUZ
        // connection. With the INN and organisation boxes collapsed, only steps 1, 3 and 4 show at
        // first.
        foreach (var box in new[] { CertGroupBox, InnGroupBox, OrgGroupBox, GroupGroupBox, SuzConnectionGroupBox })
        {
            box.Padding = new Thickness(10, 8, 10, 8);
            box.Margin = new Thickness(0, 0, 0, 12);
            ConnectStepsPanel.Children.Add(box);
        }

        // The sandbox checkbox sits below the steps. Its Click handler reacts only to user clicks,
        // not to IsChecked set in code.
        SandboxModeCheckBox.Content = "Тестовый контур (песочница Честного знака)";
        // A 980-unit cap with left alignment keeps the form from stretching across a wide window.
        ConnectPanel.MaxWidth = 980;
        ConnectPanel.HorizontalAlignment = HorizontalAlignment.Left;
        // Fill adds the children to the existing ConnectPanel field and returns it, so the field
        // is the instance placed among the sections.
        Fill(ConnectPanel, PageTitle("Подключение"), ConnectSummaryCard, ConnectStepsPanel, SandboxModeCheckBox);
        return ConnectPanel;
    }

    private Grid BuildLicensePanel()
    {
        // The preview badge starts collapsed. Its TextBlock has no field of its own and lives only
        // as the badge's Child.
        LicensePreviewBadge.CornerRadius = new CornerRadius(10);
        LicensePreviewBadge.Padding = new Thickness(12, 8, 12, 8);
        LicensePreviewBadge.Margin = new Thickness(0, 0, 0, 12);
        LicensePreviewBadge.Visibility = Visibility.Collapsed;
        LicensePreviewBadge.Child = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // A two-column table: captions at a fixed 140 units on the left, values filling the right.
        var facts = new Grid();
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        (string Caption, TextBlock Value)[] rows =
        [
            ("Состояние", LicenseStateText), ("Вид лицензии", LicenseTypeText),
            ("Действует до", LicenseExpiresText), ("Компьютер", LicenseDeviceText),
        ];
        // Each pass adds an auto-height row and puts the caption in column 0 and the value in
        // column 1 of that row. For example i = 2 places "Действует до" and LicenseExpiresText in
        // row 2.
        for (var i = 0; i < rows.Length; i++)
        {
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = Caption(rows[i].Caption);
            Grid.SetRow(caption, i);
            facts.Children.Add(caption);
            rows[i].Value.TextWrapping = TextWrapping.Wrap;
            rows[i].Value.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(rows[i].Value, i);
            Grid.SetColumn(rows[i].Value, 1);
            facts.Children.Add(rows[i].Value);
        }

        StartTrialButton.Content = "Начать пробный период";
        _refreshLicenseButton.Content = "Проверить лицензию";
        LicenseKeyTextBox.Width = 360;
        LicenseKeyTextBox.FontFamily = (FontFamily)FindResource(UiResourceKeys.MonoFont);
        _activateLicenseButton.Content = "Активировать";
        LicenseMessageText.TextWrapping = TextWrapping.Wrap;
        SupportReplyEmail.Width = 280;
        _copyLicenseSupportButton.Content = "Скопировать сведения для поддержки";

        PurchaseHeading.FontSize = 16;
        PurchaseHeading.FontWeight = FontWeights.SemiBold;
        PurchaseDescription.TextWrapping = TextWrapping.Wrap;
        PersonalPayer.Content = "Оплата картой";
        // Both payer radios use the "Payer" group, so choosing one clears the other without
        // affecting the sidebar's "MainNav" group. Neither is checked here.
        PersonalPayer.GroupName = "Payer";
        PersonalPayer.Margin = new Thickness(0, 0, 16, 0);
        BusinessPayer.Content = "Счёт для организации";
        BusinessPayer.GroupName = "Payer";
        Fill(PayerChoices, PersonalPayer, BusinessPayer);
        PayerChoices.Margin = new Thickness(0, 8, 0, 8);
        // Term items are shown by their Title property, in both the personal and the invoice term
        // combos.
        PersonalTerm.DisplayMemberPath = "Title";
        PersonalTerm.Width = 220;
        Fill(PersonalTermPanel, Caption("Срок лицензии"), PersonalTerm);
        PersonalTermPanel.Margin = new Thickness(0, 0, 8, 0);
        BuyLicenseButton.Content = "Купить";
        BuyLicenseButton.Margin = new Thickness(0, 0, 8, 0);
        PayOnlineButton.Content = "Оплатить";
        PayOnlineButton.VerticalAlignment = VerticalAlignment.Bottom;
        // Term selector, Buy and Pay sit on one wrapping line. Pay is aligned to the bottom so it
        // lines up with the combo below its caption.
        Fill(PersonalPaymentActions, PersonalTermPanel, BuyLicenseButton, PayOnlineButton);

        InvoiceCompany.TextWrapping = TextWrapping.Wrap;
        InvoiceConnect.Content = "Открыть подключение";
        InvoiceTerm.DisplayMemberPath = "Title";
        InvoiceTerm.Width = 220;
        InvoiceEmail.Width = 280;
        InvoiceSend.Content = "отправить код";
        InvoiceCode.Width = 120;
        InvoiceVerify.Content = "Подтвердить";
        Fill(InvoiceVerifyPanel, Caption("Код из письма"), InvoiceCode, InvoiceVerify);
        // The code-confirmation row starts collapsed inside the invoice panel.
        InvoiceVerifyPanel.Visibility = Visibility.Collapsed;
        InvoiceNotice.TextWrapping = TextWrapping.Wrap;
        DownloadInvoiceButton.Content = "Скачать счёт";
        DownloadInvoiceButton.HorizontalAlignment = HorizontalAlignment.Left;
        // The invoice download button starts disabled. This is set here, apart from
        // InitializeComponent's connection list.
        DownloadInvoiceButton.IsEnabled = false;
        Fill(InvoiceTestPanel,
            Line(InvoiceCompany, InvoiceConnect),
            Line(Field("Срок лицензии", InvoiceTerm, 140)),
            Line(Field("Почта для счёта", InvoiceEmail, 140), InvoiceSend),
            InvoiceVerifyPanel, InvoiceNotice, DownloadInvoiceButton);
        // The whole invoice panel also starts collapsed, so the purchase card first shows only the
        // personal payment line and the payment check.
        InvoiceTestPanel.Visibility = Visibility.Collapsed;
        CheckPaymentButton.Content = "Проверить оплату";
        CheckPaymentButton.HorizontalAlignment = HorizontalAlignment.Left;
        CheckPaymentButton.Margin = new Thickness(0, 8, 0, 0);
        PurchaseStatusText.TextWrapping = TextWrapping.Wrap;
        PurchaseStatusText.Margin = new Thickness(0, 8, 0, 0);
        PurchaseCard.Style = (Style)FindResource("CardStyle");
        PurchaseCard.Margin = new Thickness(0, 12, 0, 0);
        // Card order: heading, description, payer choice, personal payment, invoice panel, the
        // payment check button, then status text.
        PurchaseCard.Child = Stack(PurchaseHeading, PurchaseDescription, PayerChoices, PersonalPaymentActions, InvoiceTestPanel,
            CheckPaymentButton, PurchaseStatusText);

        // Page order: title, preview badge, facts card, trial and refresh, key activation,
        // message, support e-mail with copy button, then the purchase card.
        LicensePanel.Children.Add(Stack(
            PageTitle("Лицензия"),
            LicensePreviewBadge,
            Card(facts, new Thickness(0, 0, 0, 12)),
            Line(StartTrialButton, _refreshLicenseButton),
            Line(Field("Ключ лицензии", LicenseKeyTextBox, 140), _activateLicenseButton),
            LicenseMessageText,
            Line(Field("Почта для ответа", SupportReplyEmail, 140), _copyLicenseSupportButton),
            PurchaseCard));
        return LicensePanel;
    }

    private Grid BuildLabelTemplatesPanel()
    {
        _createLabelTemplateButton.Content = "Создать шаблон";
        ImportLabelTemplateButton.Content = "Импорт шаблона";
        ActiveLabelTemplateText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        // The empty-state text starts collapsed, and the tiles panel starts with no children here.
        LabelTemplatesEmptyText.Text = "Шаблонов пока нет: создайте новый или импортируйте файл шаблона.";
        LabelTemplatesEmptyText.Foreground = (Brush)FindResource("MutedText");
        LabelTemplatesEmptyText.Visibility = Visibility.Collapsed;
        LabelTemplatesStatusText.TextWrapping = TextWrapping.Wrap;
        MarketplaceSummaryText.TextWrapping = TextWrapping.Wrap;
        MarketplaceImportButton.Content = "Загрузить штрихкоды из Excel";
        MarketplaceDownloadButton.Content = "Скачать шаблон Excel";
        MarketplaceViewButton.Content = "Просмотр и правка";
        MarketplaceLoadButton.Content = "Подставить в таблицу кодов";
        MarketplaceTemplatesStatusText.TextWrapping = TextWrapping.Wrap;
        // Template controls come first, then a card grouping the marketplace barcode actions and
        // their status.
        LabelTemplatesPanel.Children.Add(Stack(
            PageTitle("Шаблоны этикеток"),
            Line(_createLabelTemplateButton, ImportLabelTemplateButton),
            ActiveLabelTemplateText,
            LabelTemplatesTiles,
            LabelTemplatesEmptyText,
            LabelTemplatesStatusText,
            Card(Stack(
                new TextBlock { Text = "Штрихкоды маркетплейсов", FontSize = 15, FontWeight = FontWeights.SemiBold },
                MarketplaceSummaryText,
                Line(MarketplaceImportButton, MarketplaceDownloadButton, MarketplaceViewButton, MarketplaceLoadButton),
                MarketplaceTemplatesStatusText), new Thickness(0, 16, 0, 0))));
        return LabelTemplatesPanel;
    }

    /// <summary>
    /// The codes section: where the codes come from (a dropped or pasted file, a request by GTIN, the
    /// printed UPD pool, a scan), the actions on them, the table filters and the results grid.
    /// </summary>
    private Grid BuildCodesPanel()
    {
        // A hint text fills the drop area and the paste button is docked at its right edge.
        _pasteCisCodesButton.Content = "Вставить из буфера";
        _pasteCisCodesButton.Margin = new Thickness(12, 0, 0, 0);
        var drop = new DockPanel();
        DockPanel.SetDock(_pasteCisCodesButton, Dock.Right);
        drop.Children.Add(_pasteCisCodesButton);
        drop.Children.Add(new TextBlock
        {
            Text = "Перетащите сюда файлы с кодами или вставьте коды из буфера обмена.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
        });
        // AllowDrop lets drag events reach the border. The background matters too: a Border with
        // no Background is not hit-tested across its empty interior, so drags over the blank area
        // would miss it.
        _codesFileDropArea.AllowDrop = true;
        _codesFileDropArea.Background = (Brush)FindResource("BgSubtle");
        _codesFileDropArea.BorderBrush = (Brush)FindResource("BorderBrush");
        _codesFileDropArea.BorderThickness = new Thickness(1);
        _codesFileDropArea.CornerRadius = new CornerRadius(10);
        _codesFileDropArea.Padding = new Thickness(12, 8, 12, 8);
        _codesFileDropArea.Margin = new Thickness(0, 0, 0, 8);
        _codesFileDropArea.Child = drop;

        // CodeImportMode_Checked shows the panel of the checked mode by the radio's Tag.
        (string Tag, string Text)[] modes = [("файл", "Файл с кодами"), ("запрос", "Запрос по GTIN"), ("пул", "Из распечатанных УПД"), ("скан", "Скан PDF и изображений")];
        // A wrapping line of the four import-mode radios, which share the "CodeImportMode" group.
        var modeLine = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Each radio gets the Tag and label at its index. For example index 2 gets Tag "пул" and
        // label "Из распечатанных УПД". The loop reads modes[i] for each button, so both arrays
        // must stay the same length.
        for (var i = 0; i < _codeImportModeButtons.Length; i++)
        {
            _codeImportModeButtons[i].Tag = modes[i].Tag;
            _codeImportModeButtons[i].Content = modes[i].Text;
            _codeImportModeButtons[i].GroupName = "CodeImportMode";
            _codeImportModeButtons[i].Margin = new Thickness(0, 0, 16, 0);
            modeLine.Children.Add(_codeImportModeButtons[i]);
        }

        // The status, emission-type and date-field items are shown by DisplayName. Selection
        // changes on the first two run CodesTableFilter_Changed.
        StatusCombo.DisplayMemberPath = "DisplayName";
        StatusCombo.Width = 170;
        EmissionTypeCombo.DisplayMemberPath = "DisplayName";
        EmissionTypeCombo.Width = 170;
        DateFieldCombo.DisplayMemberPath = "DisplayName";
        DateFieldCombo.Width = 170;
        PartyNumberTextBox.Width = 140;
        GtinsTextBox.Width = 420;
        GtinsTextBox.Height = 72;
        // AcceptsReturn lets Enter start a new line, matching the "one GTIN per line" caption. The
        // box scrolls once its 72-unit height is full.
        GtinsTextBox.AcceptsReturn = true;
        GtinsTextBox.TextWrapping = TextWrapping.Wrap;
        GtinsTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        GtinsTextBox.FontFamily = (FontFamily)FindResource(UiResourceKeys.MonoFont);
        OpenCatalogDirectoryButton.Content = "Справочник товаров";
        LoadGtinsButton.Content = "GTIN из файла";
        SearchButton.Content = "Найти коды";
        GtinsFileNameText.Foreground = (Brush)FindResource("MutedText");
        GtinsFileNameText.VerticalAlignment = VerticalAlignment.Center;
        // GtinRequestExpander is a StackPanel; it holds the filter line, the GTIN box and the
        // action line.
        Fill(GtinRequestExpander,
            Line(Field("Статус", StatusCombo), Field("Тип эмиссии", EmissionTypeCombo), Field("Дата", DateFieldCombo),
                Field("с", DateFromPicker), Field("по", DateToPicker), Field("Партия", PartyNumberTextBox)),
            Caption("GTIN, по одному в строке"),
            GtinsTextBox,
            Line(OpenCatalogDirectoryButton, LoadGtinsButton, SearchButton, GtinsFileNameText));

        LoadCisCodesButton.Content = "Загрузить файл с кодами";
        Fill(CodeFileImportPanel, LoadCisCodesButton);
        _poolCodesToTableButton.Content = "Выбрать коды из распечатанных УПД";
        Fill(CodePoolImportPanel, _poolCodesToTableButton);
        ScanCodesButton.Content = "Распознать коды в PDF и изображениях";
        Fill(CodeScanImportPanel, ScanCodesButton);
        // All four mode panels start collapsed with the same bottom margin.
        foreach (var panel in new FrameworkElement[] { GtinRequestExpander, CodeFileImportPanel, CodePoolImportPanel, CodeScanImportPanel })
        {
            panel.Margin = new Thickness(0, 0, 0, 8);
            panel.Visibility = Visibility.Collapsed;
        }
        // CodeImportMode_Checked is already attached, so this assignment runs it during
        // construction. At this point the later sections and the results grid are not yet built.
        _codeImportModeButtons[0].IsChecked = true;
        AutoFetchCisInfoCheckBox.Content = "Сразу запрашивать сведения о добавленных кодах";
        AutoFetchCisInfoCheckBox.VerticalAlignment = VerticalAlignment.Center;
        AutoFetchCisInfoCheckBox.Margin = new Thickness(0, 0, 16, 0);
        CodesFileNameText.Foreground = (Brush)FindResource("MutedText");
        CodesFileNameText.VerticalAlignment = VerticalAlignment.Center;
        // An empty border with only margins; nothing inside this code gives it content.
        OrderedCodeSearchHost.Margin = new Thickness(0, 8, 0, 8);

        // Selected-code actions on the left, file actions on the right; CodesActions_SizeChanged
        // moves the file actions to a second row when the panel is narrow.
        SelectedCodesCountText.VerticalAlignment = VerticalAlignment.Center;
        // Buttons in both action panels are styled by the loop further down; the count text keeps
        // this margin of its own.
        SelectedCodesCountText.Margin = new Thickness(0, 0, 8, 0);
        CisInfoButton.Content = "Сведения о кодах";
        CatalogInfoButton.Content = "Сведения из каталога";
        AllHistoryButton.Content = "История всех кодов";
        DeleteSelectedCodesButton.Content = "Удалить выбранные";
        // The delete button starts collapsed, so the selected-code row first shows the count and
        // three info buttons.
        DeleteSelectedCodesButton.Visibility = Visibility.Collapsed;
        Fill(SelectedCodesActionsPanel, SelectedCodesCountText, CisInfoButton, CatalogInfoButton, AllHistoryButton, DeleteSelectedCodesButton);
        PrintLoadedCodesButton.Content = "Печать этикеток";
        ExcelActionsButton.Content = "Excel";
        // The Excel button starts collapsed. Its click runs MoreCodeActionsButton_Click.
        ExcelActionsButton.Visibility = Visibility.Collapsed;
        ExportExcelButton.Content = "Выгрузить в Excel";
        CopyCodesTableButton.Content = "Копировать таблицу";
        ImportEditedExcelButton.Content = "Загрузить изменённый Excel";
        // Despite its field name, this button is labelled "Очистить таблицу" and runs the same
        // ConfirmClearCodesTableButton_Click as the context menu's clear item.
        MoreCodeActionsButton.Content = "Очистить таблицу";
        FindTransferDocumentsButton.Header = "Найти документы передачи";
        CancelOperationButton.Header = "Отменить";
        // FindTransferDocumentsButton and CancelOperationButton are MenuItems. A transparent Menu
        // holds them inline among the buttons.
        var operationMenu = new Menu { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
        operationMenu.Items.Add(FindTransferDocumentsButton);
        operationMenu.Items.Add(CancelOperationButton);
        VerifyCisCodesButton.Content = "Проверить коды";
        Fill(CodesFileActionsPanel, PrintLoadedCodesButton, ExcelActionsButton, ExportExcelButton, CopyCodesTableButton,
            ImportEditedExcelButton, MoreCodeActionsButton, operationMenu, VerifyCisCodesButton);
        // OfType<Button> gives a 6-unit right and bottom margin to buttons only. The Menu and the
        // count text keep their own spacing.
        foreach (var panel in new[] { SelectedCodesActionsPanel, CodesFileActionsPanel })
            foreach (var button in panel.Children.OfType<Button>())
                button.Margin = new Thickness(0, 0, 6, 6);
        // Three columns: selected-code actions fill the left, a fixed 12-unit gap, and file
        // actions sized to content on the right. Both panels start in row 0; the second row gives
        // space to move the file actions under them.
        CodesPrimaryActionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
        CodesPrimaryActionsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        CodesPrimaryActionsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CodesPrimaryActionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        CodesPrimaryActionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(CodesFileActionsPanel, 2);
        CodesPrimaryActionsPanel.Children.Add(SelectedCodesActionsPanel);
        CodesPrimaryActionsPanel.Children.Add(CodesFileActionsPanel);
        // The whole actions grid starts collapsed along with both panels in it.
        CodesPrimaryActionsPanel.Visibility = Visibility.Collapsed;
        SearchStatusText.TextWrapping = TextWrapping.Wrap;
        SearchStatusText.Margin = new Thickness(0, 4, 0, 4);

        CodeColumnFilterCombo.DisplayMemberPath = "DisplayName";
        CodeColumnFilterCombo.Width = 170;
        CodesTableSearchTextBox.Width = 240;
        StructureFilterCombo.Width = 150;
        VerificationFilterCombo.Width = 150;
        ResetCodesTableFilterButton.Content = "Сбросить фильтр";
        FilteredCodesCountText.VerticalAlignment = VerticalAlignment.Center;
        FilteredCodesCountText.Margin = new Thickness(8, 0, 8, 0);
        ConfigureCodeColumnsButton.Content = "Столбцы";
        CodesViewRadio.Content = "Коды";
        CodesViewRadio.GroupName = "CodesView";
        CodesViewRadio.Margin = new Thickness(0, 0, 12, 0);
        // CodesView_Checked is already attached, so checking the codes view here runs it before
        // BuildResultsGrid and BuildProductsSummaryGrid have set up either grid.
        CodesViewRadio.IsChecked = true;
        ProductsViewRadio.Content = "Товары";
        ProductsViewRadio.GroupName = "CodesView";
        Fill(LoadedCodesToolsPanel,
            Line(Field("Искать в", CodeColumnFilterCombo), CodesTableSearchTextBox, Field("Структура", StructureFilterCombo),
                Field("Проверка", VerificationFilterCombo), ResetCodesTableFilterButton),
            Line(FilteredCodesCountText, ConfigureCodeColumnsButton, CodesViewRadio, ProductsViewRadio));
        // The filter tools start collapsed, since there are no codes to filter yet.
        LoadedCodesToolsPanel.Visibility = Visibility.Collapsed;
        CodeStatusChips.Margin = new Thickness(0, 4, 0, 4);
        ActiveCodesFilterText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        ActiveCodesFilterText.TextWrapping = TextWrapping.Wrap;
        ActiveCodesFilterBadge.Child = ActiveCodesFilterText;
        ActiveCodesFilterBadge.Margin = new Thickness(0, 0, 0, 4);

        CisInfoNoticeTitle.FontWeight = FontWeights.SemiBold;
        CisInfoNoticeText.TextWrapping = TextWrapping.Wrap;
        CisInfoProgressBar.Height = 6;
        // With Maximum 100 and the default Minimum 0, the bar's Value reads as a percentage. The
        // bar starts collapsed inside the collapsed notice.
        CisInfoProgressBar.Maximum = 100;
        CisInfoProgressBar.Margin = new Thickness(0, 6, 0, 0);
        CisInfoProgressBar.Visibility = Visibility.Collapsed;
        CisInfoNoticeButton.Content = "Запросить сведения";
        CisInfoNoticeButton.VerticalAlignment = VerticalAlignment.Center;
        CisInfoNoticeButton.Margin = new Thickness(12, 0, 0, 0);
        // The request button is docked right; title, text and progress fill the rest.
        var notice = new DockPanel();
        DockPanel.SetDock(CisInfoNoticeButton, Dock.Right);
        notice.Children.Add(CisInfoNoticeButton);
        notice.Children.Add(Stack(CisInfoNoticeTitle, CisInfoNoticeText, CisInfoProgressBar));
        CisInfoNotice.Style = (Style)FindResource("CardStyle");
        CisInfoNotice.Padding = new Thickness(12, 8, 12, 8);
        CisInfoNotice.Margin = new Thickness(0, 4, 0, 8);
        CisInfoNotice.Visibility = Visibility.Collapsed;
        CisInfoNotice.Child = notice;

        // Both grids are configured before being placed, so their columns, placeholder and context
        // menu exist when they enter the tree.
        BuildResultsGrid();
        BuildProductsSummaryGrid();
        // Row 0 sizes to the stacked controls above. Row 1 fills what remains but never shrinks
        // below 240, so the grid keeps a usable height when the upper controls grow.
        CodesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        CodesPanel.RowDefinitions.Add(new RowDefinition { MinHeight = 240 });
        // Everything above the tables in one stack; collapsed parts take no height, so the stack
        // shrinks and row 1 grows.
        CodesPanel.Children.Add(Stack(
            PageTitle("Коды маркировки"), _codesFileDropArea, modeLine, GtinRequestExpander, CodeFileImportPanel, CodePoolImportPanel,
            CodeScanImportPanel, Line(AutoFetchCisInfoCheckBox, CodesFileNameText), OrderedCodeSearchHost, CodesPrimaryActionsPanel,
            SearchStatusText, LoadedCodesToolsPanel, CodeStatusChips, ActiveCodesFilterBadge, CisInfoNotice));
        // ResultsGrid and the products drop area share row 1 and overlap, with the products area
        // drawn above because it is added later.
        Grid.SetRow(ResultsGrid, 1);
        CodesPanel.Children.Add(ResultsGrid);
        // Files dropped on the products view land in the codes table as well.
        _productsFileDropArea.AllowDrop = true;
        // The border around the products grid has no Background. While its grid is collapsed it is
        // not hit-tested, so mouse and drag input falls through to ResultsGrid underneath.
        _productsFileDropArea.Child = ProductsSummaryGrid;
        Grid.SetRow(_productsFileDropArea, 1);
        CodesPanel.Children.Add(_productsFileDropArea);
        return CodesPanel;
    }

    /// <summary>
    /// Columns bound to CisResult; the headers are the names the column chooser stores. The mark
    /// column is a text column bound to Selected, as UpdateCatalogColumnVisibility finds it.
    /// </summary>
    private void BuildResultsGrid()
    {
        // Columns come only from the list below. The grid is read-only and has no blank new-item
        // row.
        ResultsGrid.AutoGenerateColumns = false;
        ResultsGrid.IsReadOnly = true;
        ResultsGrid.CanUserAddRows = false;
        // Extended selection allows Shift and Ctrl multi-selection, which the selected-code
        // actions and the context menu act on.
        ResultsGrid.SelectionMode = DataGridSelectionMode.Extended;
        ResultsGrid.HeadersVisibility = DataGridHeadersVisibility.All;
        ResultsGrid.AllowDrop = true;
        TablePlaceholder.SetText(ResultsGrid, "Здесь появятся коды: загрузите файл, вставьте коды из буфера или найдите их по GTIN.");
        // Three optional columns kept in fields so their Visibility can change later. All start
        // collapsed and are inserted into the column list below.
        InfoProblemColumn.Header = "Ошибка запроса сведений";
        InfoProblemColumn.Binding = new Binding("InfoError");
        InfoProblemColumn.Visibility = Visibility.Collapsed;
        MarketplaceColumn.Header = "Штрихкод маркетплейса";
        MarketplaceColumn.Binding = new Binding("MarketplaceBarcode");
        MarketplaceColumn.Visibility = Visibility.Collapsed;
        CertDocumentsColumn.Header = "Разрешительные документы";
        CertDocumentsColumn.Binding = new Binding("CertDocuments");
        CertDocumentsColumn.Visibility = Visibility.Collapsed;
        (string Header, string Path)[] columns =
        [
            ("Отметка", "Selected"), (ExcelHelper.CodeColumnHeader, "Cis"), ("GTIN", "Gtin"), ("Товар", "ProductName"),
            ("Статус", "StatusDisplay"), ("Особый статус", "StatusExDisplay"), ("Товарная группа", "RegistryGroupDisplay"),
            ("Бренд", "Brand"), ("Владелец", "OwnerName"), ("ИНН владельца", "OwnerInn"), ("Производитель", "ProducerName"),
            ("ИНН производителя", "ProducerInn"), ("ТН ВЭД", "TnVedEaes"), ("Дата эмиссии", "EmissionDateDisplay"),
            ("Дата ввода в оборот", "IntroducedDateDisplay"), ("Дата производства", "ProducedDateDisplay"),
            ("Годен до", "ExpirationDateDisplay"), ("Тип эмиссии", "EmissionTypeDisplay"), ("Криптохвост", "CryptoTailDisplay"),
            ("Тип упаковки", "PackageTypeDisplay"), ("Вывод из оборота", "MarkWithdrawDisplay"),
            ("Документ передачи", "TransferDocumentId"), ("Сведения о передаче", "TransferDocumentInfo"), ("Лицензии", "Licences"),
            ("Атрибуты каталога", "CatalogAttributes"), ("Артикул", "CatalogArticle"), ("Модель", "CatalogModel"),
            ("Состав", "CatalogComposition"), ("Цвет", "CatalogColor"), ("Размер", "CatalogSize"), ("Вид товара", "CatalogKind"),
            ("Тип размера", "CatalogSizeType"), ("Пол", "CatalogGender"), ("Страна производства", "CatalogCountry"),
            ("Срок годности", "CatalogShelfLife"), ("Единица срока годности", "CatalogShelfLifeType"),
            ("Структура кода", "StructureError"), ("Проверка", "VerificationError"),
        ];
        // Each base column is added in order, and the three optional columns are inserted right
        // after their anchor. The result: Selected 0, Cis 1, Gtin 2, ProductName 3,
        // MarketplaceColumn 4, StatusDisplay 5, StatusExDisplay 6, InfoProblemColumn 7, with
        // CertDocumentsColumn right after Licences. The 38 base columns plus 3 give 41 columns.
        foreach (var (header, path) in columns)
        {
            ResultsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
            if (path == "StatusExDisplay")
                ResultsGrid.Columns.Add(InfoProblemColumn);
            if (path == "ProductName")
                ResultsGrid.Columns.Add(MarketplaceColumn);
            if (path == "Licences")
                ResultsGrid.Columns.Add(CertDocumentsColumn);
        }

        // The context menu labels. The print, copy, refresh and history items have handlers of
        // their own; delete and clear reuse the delete button's and the clear button's handlers.
        _printSelectedCodesMenuItem.Header = "Печать этикеток выбранных кодов";
        _copySelectedCodesMenuItem.Header = "Копировать выбранные коды";
        _refreshSelectedCisInfoMenuItem.Header = "Обновить сведения о выбранных";
        _showCisHistoryMenuItem.Header = "История кода";
        _deleteSelectedCodesMenuItem.Header = "Удалить выбранные из таблицы";
        _clearCodesTableMenuItem.Header = "Очистить таблицу";
        // A separator splits the read and print actions from the two that remove rows.
        ResultsGrid.ContextMenu = new ContextMenu
        {
            Items =
            {
                _printSelectedCodesMenuItem, _copySelectedCodesMenuItem, _refreshSelectedCisInfoMenuItem, _showCisHistoryMenuItem,
                new Separator(), _deleteSelectedCodesMenuItem, _clearCodesTableMenuItem,
            },
        };
    }

    /// <summary>ProductSummaryRow per GTIN, with buttons tagged by GTIN to show or print its codes.</summary>
    private void BuildProductsSummaryGrid()
    {
        // The summary grid starts collapsed and shows only column headers, with no row headers.
        ProductsSummaryGrid.AutoGenerateColumns = false;
        ProductsSummaryGrid.IsReadOnly = true;
        ProductsSummaryGrid.CanUserAddRows = false;
        ProductsSummaryGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        ProductsSummaryGrid.Visibility = Visibility.Collapsed;
        (string Header, string Path)[] columns = [("№", "Number"), ("GTIN", "Gtin"), ("Товар", "Name"), ("Кодов", "Total"), ("По статусам", "ByStatus")];
        foreach (var (header, path) in columns)
            ProductsSummaryGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        // One button factory per action. Each created button is tagged with its row's Gtin, so the
        // shared click handlers know which product was clicked.
        var actions = new FrameworkElementFactory(typeof(StackPanel));
        actions.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        // "Показать коды" runs ShowProductCodes_Click and "Печать" runs PrintProductCodes_Click.
        foreach (var (text, click) in new (string, RoutedEventHandler)[] { ("Показать коды", ShowProductCodes_Click), ("Печать", PrintProductCodes_Click) })
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentProperty, text);
            button.SetBinding(TagProperty, new Binding("Gtin"));
            button.SetValue(MarginProperty, new Thickness(0, 1, 6, 1));
            button.AddHandler(ButtonBase.ClickEvent, click);
            actions.AppendChild(button);
        }
        // The action buttons fill a last column that has no header.
        ProductsSummaryGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = actions } });
    }

    private Grid BuildDocumentsPanel()
    {
        // Direction, status and type items are shown by DisplayName, each at its own width.
        DocumentDirectionCombo.DisplayMemberPath = "DisplayName";
        DocumentDirectionCombo.Width = 140;
        DocumentStatusCombo.DisplayMemberPath = "DisplayName";
        DocumentStatusCombo.Width = 170;
        DocumentTypeCombo.DisplayMemberPath = "DisplayName";
        DocumentTypeCombo.Width = 220;
        DocumentNumberTextBox.Width = 140;
        DocumentReceiverInnTextBox.Width = 130;
        LoadDocumentsButton.Content = "Загрузить документы";
        _documentsArchiveButton.Content = "Архив документов";
        ExportDocumentsButton.Content = "Выгрузить в Excel";
        OpenDocumentButton.Content = "Открыть";
        AnnulDocumentButton.Content = "Аннулировать";
        CancelDocumentsButton.Content = "Отменить";
        DocumentsStatusText.TextWrapping = TextWrapping.Wrap;
        // Items are shown by a Value property, and SelectedValue returns their Key property.
        UploadDocumentTypeCombo.DisplayMemberPath = "Value";
        UploadDocumentTypeCombo.SelectedValuePath = "Key";
        UploadDocumentTypeCombo.Width = 280;
        UploadReadyDocumentButton.Content = "Выбрать файл и отправить";
        _createDocumentButton.Content = "Создать документ из файла…";
        UploadReadyDocumentStatusText.TextWrapping = TextWrapping.Wrap;
        UploadReadyDocumentStatusText.VerticalAlignment = VerticalAlignment.Center;
        // Read-only and with no blank row, like the results grid. The placeholder text shows while
        // the grid has no rows.
        DocumentsGrid.AutoGenerateColumns = false;
        DocumentsGrid.IsReadOnly = true;
        DocumentsGrid.CanUserAddRows = false;
        TablePlaceholder.SetText(DocumentsGrid, "Выберите отбор и нажмите «Загрузить документы».");
        (string Header, string Path)[] columns =
        [
            ("Номер", "Number"), ("Тип", "TypeDisplay"), ("Статус", "StatusDisplay"), ("Направление", "DirectionDisplay"),
            ("Дата документа", "DocDateDisplay"), ("Получен", "ReceivedAtDisplay"), ("Отправитель", "SenderDisplay"),
            ("Получатель", "ReceiverDisplay"), ("Ошибки", "ErrorsDisplay"),
        ];
        foreach (var (header, path) in columns)
            DocumentsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        // The details box is read-only, monospaced and 140 units high, and scrolls when the text
        // is longer.
        DocumentDetailsTextBox.IsReadOnly = true;
        DocumentDetailsTextBox.Height = 140;
        DocumentDetailsTextBox.TextWrapping = TextWrapping.Wrap;
        DocumentDetailsTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        DocumentDetailsTextBox.FontFamily = (FontFamily)FindResource(UiResourceKeys.MonoFont);
        DocumentDetailsTextBox.Margin = new Thickness(0, 8, 0, 0);
        // Three rows through Rows: the filter stack sizes to content, DocumentsGrid fills the
        // middle, and the details box sizes to its fixed height at the bottom.
        return Rows(DocumentsPanel,
            Stack(
                PageTitle("Документы"),
                Line(Field("Направление", DocumentDirectionCombo), Field("Статус", DocumentStatusCombo), Field("Тип", DocumentTypeCombo),
                    Field("с", DocumentDateFromPicker), Field("по", DocumentDateToPicker), Field("Номер", DocumentNumberTextBox),
                    Field("ИНН получателя", DocumentReceiverInnTextBox)),
                Line(LoadDocumentsButton, _documentsArchiveButton, ExportDocumentsButton, OpenDocumentButton, AnnulDocumentButton, CancelDocumentsButton),
                DocumentsStatusText,
                Line(Field("Готовый документ", UploadDocumentTypeCombo), UploadReadyDocumentButton, _createDocumentButton, UploadReadyDocumentStatusText)),
            DocumentsGrid,
            DocumentDetailsTextBox);
    }

    private Grid BuildEdoPanel()
    {
        EdoSubscriberText.TextWrapping = TextWrapping.Wrap;
        EdoSubscriberText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        // The EDO direction combo shows DisplayName, like the document combos.
        EdoDirectionCombo.DisplayMemberPath = "DisplayName";
        EdoDirectionCombo.Width = 140;
        EdoPartnerInnTextBox.Width = 130;
        LoadEdoButton.Content = "Загрузить документы";
        EdoUploadButton.Content = "Отправить УПД";
        EdoSignEventsButton.Content = "Подписать события";
        EdoSignDraftButton.Content = "Подписать черновик";
        OpenEdoButton.Content = "Открыть";
        EdoPrintButton.Content = "Печать";
        EdoArchiveButton.Content = "В архив";
        EdoActionButton.Content = "Действие с документом";
        EdoCancelButton.Content = "Отменить";
        EdoStatusText.TextWrapping = TextWrapping.Wrap;
        // A three-column grid: number, status and identifier.
        EdoGrid.AutoGenerateColumns = false;
        EdoGrid.IsReadOnly = true;
        EdoGrid.CanUserAddRows = false;
        TablePlaceholder.SetText(EdoGrid, "Выберите отбор и нажмите «Загрузить документы».");
        foreach (var (header, path) in new[] { ("Номер", "Number"), ("Статус", "StatusDisplay"), ("Идентификатор", "Id") })
            EdoGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        // The details box is read-only and scrolls; it is the content of the "Выбранный документ"
        // group box.
        EdoDetailsTextBox.IsReadOnly = true;
        EdoDetailsTextBox.Height = 140;
        EdoDetailsTextBox.TextWrapping = TextWrapping.Wrap;
        EdoDetailsTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        EdoSelectedDocumentGroup.Header = "Выбранный документ";
        EdoSelectedDocumentGroup.Margin = new Thickness(0, 8, 0, 0);
        EdoSelectedDocumentGroup.Content = EdoDetailsTextBox;
        // Rows makes three rows: the header stack sizes to content, EdoGrid fills the middle, and
        // the selected-document box sits at the bottom.
        Rows(EdoPanel,
            Stack(
                PageTitle("ЭДО"),
                EdoSubscriberText,
                Line(Field("Направление", EdoDirectionCombo), Field("ИНН контрагента", EdoPartnerInnTextBox),
                    Field("с", EdoDateFromPicker), Field("по", EdoDateToPicker)),
                Line(LoadEdoButton, EdoUploadButton, EdoSignEventsButton, EdoSignDraftButton, OpenEdoButton, EdoPrintButton,
                    EdoArchiveButton, EdoActionButton, EdoCancelButton),
                EdoStatusText),
            EdoGrid,
            EdoSelectedDocumentGroup);

        // A new UPD: the choice of source, then the wizard page, over the whole section.
        EdoCreateBackButton.Content = "← К документам";
        EdoCreateTitle.Text = "Новый УПД";
        EdoCreateTitle.FontSize = 18;
        EdoCreateTitle.FontWeight = FontWeights.SemiBold;
        EdoCreateTitle.VerticalAlignment = VerticalAlignment.Center;
        EdoCreateTitle.Margin = new Thickness(12, 0, 0, 0);
        // Two large choice buttons, one per grid column, separated by their inner margins.
        _edoCreateFromCodesButton.Content = "Из кодов в таблице";
        _edoCreateFromCodesButton.Padding = new Thickness(18, 14, 18, 14);
        _edoCreateFromCodesButton.Margin = new Thickness(0, 0, 8, 0);
        _edoCreateFromPdfButton.Content = "Из PDF-файла УПД";
        _edoCreateFromPdfButton.Padding = new Thickness(18, 14, 18, 14);
        _edoCreateFromPdfButton.Margin = new Thickness(8, 0, 0, 0);
        EdoCreateChoicePanel.ColumnDefinitions.Add(new ColumnDefinition());
        EdoCreateChoicePanel.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_edoCreateFromPdfButton, 1);
        EdoCreateChoicePanel.Children.Add(_edoCreateFromCodesButton);
        EdoCreateChoicePanel.Children.Add(_edoCreateFromPdfButton);
        EdoCreateChoicePanel.Margin = new Thickness(0, 12, 0, 0);
        // Rows first gives the three children Auto, Star, Auto. The next two lines change this to
        // Auto, Auto, Star, so the choice panel sizes to content and the wizard page fills the
        // remaining height.
        var create = Rows(new Grid(), Line(EdoCreateBackButton, EdoCreateTitle), EdoCreateChoicePanel, EdoWizardPageHost);
        create.RowDefinitions[1].Height = GridLength.Auto;
        create.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        // The overlay's app background is opaque, so the section behind it does not show through.
        EdoCreateOverlay.Background = (Brush)FindResource("AppBackgroundBrush");
        EdoCreateOverlay.Visibility = Visibility.Collapsed;
        EdoCreateOverlay.Child = create;
        // EdoPanel has three rows from the Rows call above. Spanning all three and added last, the
        // overlay covers the whole section when visible; it starts collapsed.
        Grid.SetRowSpan(EdoCreateOverlay, 3);
        EdoPanel.Children.Add(EdoCreateOverlay);
        return EdoPanel;
    }

    /// <summary>
    /// Adds a title and a wrapped note to the panel it is given and returns it. The title uses a
    /// fixed 20-point size, not the page-title style that PageTitle looks up.
    /// </summary>
    private static Grid BuildNotePanel(Grid panel, string title, string text)
    {
        panel.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            },
        });
        return panel;
    }

    private Grid BuildReportsPanel()
    {
        // The reports buttons reuse handlers: the archive button shares OpenArchiveButton_Click
        // with the documents section, and the other two open the documents and EDO sections.
        _reportsArchiveButton.Content = "Архив документов";
        _reportsDocumentsButton.Content = "Документы";
        _reportsEdoButton.Content = "ЭДО";
        ReportsPanel.Children.Add(Stack(
            PageTitle("Отчёты"),
            Caption("Отчёты собираются по загруженным документам и архиву."),
            Line(_reportsArchiveButton, _reportsDocumentsButton, _reportsEdoButton)));
        return ReportsPanel;
    }

    private Grid BuildExportsPanel()
    {
        // The exports buttons open the codes and documents sections through the same handlers the
        // reports buttons use.
        _exportsCodesButton.Content = "Коды маркировки";
        _exportsDocumentsButton.Content = "Документы";
        ExportsPanel.Children.Add(Stack(
            PageTitle("Выгрузки"),
            Caption("Выгрузка в Excel выполняется в разделах кодов и документов."),
            Line(_exportsCodesButton, _exportsDocumentsButton)));
        return ExportsPanel;
    }

    private Grid BuildCatalogPanel()
    {
        CatalogTitle.Text = "Национальный каталог";
        // The title is kept as a field and styled with the same resource PageTitle uses.
        CatalogTitle.Style = (Style)FindResource(L10n.Res.PageTitleStyle);
        CatalogTitle.Margin = new Thickness(0, 0, 0, 12);
        _catalogGoToConnectionButton.Content = "Перейти к подключению";
        _catalogGoToConnectionButton.Margin = new Thickness(12, 0, 0, 0);
        var notice = new DockPanel();
        DockPanel.SetDock(_catalogGoToConnectionButton, Dock.Right);
        notice.Children.Add(_catalogGoToConnectionButton);
        notice.Children.Add(new TextBlock
        {
            Text = "Подключитесь к организации и выберите товарную группу, чтобы работать с карточками товаров.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        CatalogConnectionNotice.Style = (Style)FindResource("CardStyle");
        // The notice uses the same fixed light amber as the sandbox badge, with the connection
        // button docked at its right.
        CatalogConnectionNotice.Background = new SolidColorBrush(Color.FromRgb(253, 243, 224));
        CatalogConnectionNotice.Margin = new Thickness(0, 0, 0, 12);
        CatalogConnectionNotice.Child = notice;
        CatalogNewCardButton.Content = "Создать карточку";
        CatalogOpenButton.Content = "Открыть карточки";
        CatalogImportMainButton.Content = "Загрузить карточки из Excel";
        CatalogTemplateButton.Content = "Шаблон Excel для карточек";
        CatalogActionCard.Style = (Style)FindResource("CardStyle");
        CatalogActionCard.Child = Line(CatalogNewCardButton, CatalogOpenButton, CatalogImportMainButton, CatalogTemplateButton);
        // The editor host starts collapsed, so at first only the title, the notice and the action
        // card show.
        CatalogEditorHost.Visibility = Visibility.Collapsed;
        // Rows gives four rows of Auto, Star, Auto, Auto. The three lines after it change them to
        // Auto, Auto, Auto, Star, so the editor host fills the remaining height.
        var panel = Rows(CatalogPanel, CatalogTitle, CatalogConnectionNotice, CatalogActionCard, CatalogEditorHost);
        panel.RowDefinitions[1].Height = GridLength.Auto;
        panel.RowDefinitions[2].Height = GridLength.Auto;
        panel.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);
        return panel;
    }

    private Grid BuildEmbeddedOverlay()
    {
        _embeddedBackButton.Content = "← Назад";
        EmbeddedTitleText.FontSize = 18;
        EmbeddedTitleText.FontWeight = FontWeights.SemiBold;
        EmbeddedTitleText.VerticalAlignment = VerticalAlignment.Center;
        EmbeddedTitleText.Margin = new Thickness(12, 0, 0, 0);
        // With two children, Rows leaves both rows Auto. The next line makes row 1 fill, so
        // EmbeddedHost gets the remaining height under the back button and title.
        var panel = Rows(EmbeddedOverlay, Line(_embeddedBackButton, EmbeddedTitleText), EmbeddedHost);
        panel.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
        return panel;
    }

    /// <summary>
    /// Adds the host as the panel's only child here and returns the panel, so the section and its
    /// host can be listed in one expression.
    /// </summary>
    private static Grid Host(Grid panel, ContentControl host)
    {
        panel.Children.Add(host);
        return panel;
    }

    /// <summary>Stacks the children in rows: every row sizes to content but the middle one, which fills.</summary>
    private static Grid Rows(Grid grid, params UIElement[] children)
    {
        // Index 1 fills only when there are more than two children. With three children the rows
        // are Auto, Star, Auto; with two they are Auto, Auto, and callers such as
        // BuildEmbeddedOverlay set the fill row themselves afterwards.
        for (var i = 0; i < children.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 1 && children.Length > 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });
            Grid.SetRow(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    /// <summary>
    /// A new page title each call, styled by L10n.Res.PageTitleStyle with a 12-unit gap below.
    /// </summary>
    private TextBlock PageTitle(string text)
        => new() { Text = text, Style = (Style)FindResource(L10n.Res.PageTitleStyle), Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// Static because it needs no resources. The 6-unit right margin keeps a caption off the
    /// control beside it.
    /// </summary>
    private static TextBlock Caption(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 6, 2) };

    /// <summary>A caption and its control side by side; a width makes the captions of a column line up.</summary>
    private static StackPanel Field(string caption, FrameworkElement control, double captionWidth = double.NaN)
    {
        // The default NaN width leaves the caption sized to its text. A number fixes it: captions
        // of 140 in the licence panel start their controls at the same x.
        var label = Caption(caption);
        label.Width = captionWidth;
        control.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0), Children = { label, control } };
    }

    /// <summary>
    /// Card takes its margin as a parameter because each caller places it differently.
    /// </summary>
    private Border Card(UIElement child, Thickness margin)
        => new() { Style = (Style)FindResource("CardStyle"), Margin = margin, Child = child };

    /// <summary>
    /// A WrapPanel moves children that do not fit onto a new line, so a long row of buttons wraps
    /// on narrow or zoomed-in windows instead of being clipped.
    /// </summary>
    private static WrapPanel Line(params UIElement[] children) => Fill(new WrapPanel { Margin = new Thickness(0, 4, 0, 4) }, children);

    /// <summary>
    /// A vertical StackPanel with no margin of its own.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

    /// <summary>
    /// Adds the children in order and returns the same panel, typed as given, so calls can be
    /// nested or assigned. A child that already has a parent makes Add throw, so every control
    /// passed in must not be placed anywhere else.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }
}
