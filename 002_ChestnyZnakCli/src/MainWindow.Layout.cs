using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Every control field is constructed in its initializer, so InitializeComponent can attach
    /// handlers without null checks. Each field holds one instance for the window's lifetime.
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
    /// <summary>
    /// These two are MenuItem instances despite the Button suffix. They raise MenuItem.Click, not
    /// Button.Click.
    /// </summary>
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
    /// <summary>
    /// Column objects rather than controls; handlers and code refer to them directly through these
    /// fields.
    /// </summary>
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
    /// Private readonly controls have no named use outside this class beyond the event wiring
    /// below. Their handlers are the only thing attached to them here.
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
    /// Fixed at six buttons that all share HomeWorkflowButton_Click. The handler has to tell them
    /// apart through the sender, so changing the count needs no extra wiring.
    /// </summary>
    private readonly Button[] _homeWorkflowButtons = [new(), new(), new(), new(), new(), new()];
    private readonly Button _refreshLicenseButton = new();
    private readonly Button _copyLicenseSupportButton = new();
    private readonly Button _activateLicenseButton = new();
    private readonly Button _createLabelTemplateButton = new();
    private readonly Border _codesFileDropArea = new();
    private readonly Button _pasteCisCodesButton = new();
    /// <summary>
    /// Four import-mode radio buttons share CodeImportMode_Checked. Checked fires only when a
    /// button becomes checked, so clicking the current mode again raises nothing.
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
    /// Subscriptions use +=, so calling this method a second time would attach every handler twice.
    /// It must run once per window.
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
    }
}
