/*
 * A WPF user control that lists a participant's catalog cards and hosts the card editor, both
 * scoped to one product group and certificate thumbprint. The constructor binds the observable
 * collections to the layout's controls, fills the choice lists from the group profile, and builds
 * the card rows from the directory session's saved rows through ShowDirectory. Card rows take
 * their details from the in-memory cache first, otherwise from the session's stored full card. The
 * cards grid shows the filtered default view of _cards. On Unloaded, RetireContext cancels the
 * shared token and bumps the request version counters, so this instance stops reacting to further
 * work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    private readonly NationalCatalogClient _client;
    private readonly string _thumbprint;
    private readonly string _ownerInn;
    private readonly string _productGroup;
    private readonly NationalCatalogProductGroupProfile _groupProfile;
    private readonly bool _isLightIndustry;
    private readonly IReadOnlyList<ProductClassifierItem> _tnveds;
    private (string Tnved, long? CategoryId)? _okpdContext;
    private bool _restrictOkpd;
    private readonly ObservableCollection<NationalCatalogAttributeRow> _attributes = [];
    private readonly ObservableCollection<NationalCatalogAttributeRow> _requiredEditorAttributes = [];
    private readonly ObservableCollection<NationalCatalogAttributeRow> _optionalEditorAttributes = [];
    private readonly ObservableCollection<PermissionDocumentRow> _documents = [];
    private readonly ObservableCollection<string> _customSizes = [];
    private readonly ObservableCollection<ProductCardDraftRow> _productBatch = [];
    private readonly BatchObservableCollection<NationalCatalogCardRow> _cards = [];
    private ICollectionView? _cardsView;
    private int _cardsTotal;
    private bool _suppressCategoryChange;
    private readonly SuzCatalogSession _directory;
    private CancellationTokenSource? _feedPollingCts;
    private CancellationTokenSource? _batchMonitorCts;
    private CancellationTokenSource? _cardDetailsCts;
    private string _inferredColor = "";
    private string _inferredGender = "";
    private List<string> _productKindOptions = [];
    private List<string> _colorOptions = [];
    private string? _lastAutoName = "";
    private bool _updatingAutoName;
    private bool _gtinGuidanceShown;
    private bool _permissionDocumentsRequired;
    private bool _groupCategoriesLoaded;
    private List<NationalCatalogCategory> _groupCategories = [];
    /// <summary>
    /// Cancelled once, by RetireContext. Because the field is readonly it is never replaced, so
    /// retirement cannot be undone for this instance.
    /// </summary>
    private readonly CancellationTokenSource _context = new();
    /// <summary>
    /// Incremented by RetireContext, so any copy of the counter taken before retirement no longer
    /// equals it.
    /// </summary>
    private int _categoryRequestVersion;
    private int _modelRequestVersion;
    private long? _loadedModelCategoryId;
    private bool _initialEditorOpened;
    private bool _updatingCatalogChoices;
    private string? _categoriesLoadingTnved;
    private readonly Dictionary<long, Dictionary<int, (string Value, string ValueType)>> _categoryDrafts = [];
    /// <summary>
    /// Keyed by GTIN left-padded with zeros to 14 digits. ShowDirectory looks it up with the same
    /// padding, and ordinal comparison makes the keys match exactly.
    /// </summary>
    private readonly Dictionary<string, ProductCardInfo> _detailsCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Load time for each entry of _detailsCache, under the same padded key.
    /// </summary>
    private readonly Dictionary<string, DateTime> _detailsLoadedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared with every NationalCatalogCardRow that ShowDirectory creates.
    /// </summary>
    private readonly List<string> _attributeNames = [];
    private CancellationTokenSource? _allDetailsCts;
    private string _quickFilter = "";
    private string _lastLoadedCategoriesTnved = "";
    private bool _submitting;

    // The controls InitializeComponent builds in code (NationalCatalogWindow.Layout.cs).
    private TabControl WorkspaceTabs = null!;
    private TabItem CardsTab = null!;
    private TabItem EditorTab = null!;
    private DataGrid CardsGrid = null!;
    private DataGrid AttributesGrid = null!;
    private DataGrid ProductBatchGrid = null!;
    private ComboBox CatalogGroupFilter = null!;
    private ComboBox ListStatusCombo = null!;
    private ComboBox DetailedStatusCombo = null!;
    private ComboBox TnvedTextBox = null!;
    private ComboBox CategoryCombo = null!;
    private ComboBox OkpdCombo = null!;
    private ComboBox CardTypeCombo = null!;
    private ComboBox PackageUnitCombo = null!;
    private ComboBox ArticleTypeCombo = null!;
    private ComboBox ProductKindCombo = null!;
    private ComboBox ColorTextBox = null!;
    private ComboBox GenderCombo = null!;
    private ComboBox SizeSystemCombo = null!;
    private ComboBox TechnicalRegulationCombo = null!;
    private ComboBox PermissionTypeCombo = null!;
    private TextBox TnvedFilterTextBox = null!;
    private TextBox BrandFilterTextBox = null!;
    private TextBox CardSearchTextBox = null!;
    private TextBox GtinTextBox = null!;
    private TextBox GoodIdTextBox = null!;
    private TextBox BrandTextBox = null!;
    private TextBox SetContentsBox = null!;
    private TextBox ArticleTextBox = null!;
    private TextBox SizeTextBox = null!;
    private TextBox CompositionTextBox = null!;
    private TextBox GoodNameTextBox = null!;
    private TextBox PermissionNumberTextBox = null!;
    private TextBox FeedIdTextBox = null!;
    private TextBox ResultTextBox = null!;
    private DatePicker CardsFromDatePicker = null!;
    private DatePicker CardsToDatePicker = null!;
    private DatePicker PermissionDatePicker = null!;
    private Button CreateCardButton = null!;
    private Button LoadCardsButton = null!;
    private Button ModerateAllButton = null!;
    private Button SignVisibleButton = null!;
    private Button LoadFullCardsButton = null!;
    private Button CancelCatalogLoad = null!;
    private Button SideCheckTnved = null!;
    private Button ModerateSelectedButton = null!;
    private Button LoadModelButton = null!;
    private Button SaveDraftButton = null!;
    private Button ModerateButton = null!;
    private Button SignButton = null!;
    private Button DownloadTemplateButton = null!;
    private Button BulkImportButton = null!;
    private Button RemoveBatchButton = null!;
    private Button CheckBatchButton = null!;
    private Button SaveBatchDraftsButton = null!;
    private Button SendBatchModerationButton = null!;
    private RadioButton QuickAll = null!;
    private RadioButton QuickPublished = null!;
    private RadioButton QuickDraft = null!;
    private RadioButton QuickNotSigned = null!;
    private RadioButton QuickModeration = null!;
    private RadioButton QuickErrors = null!;
    private TextBlock StatusText = null!;
    private TextBlock ValidationErrorText = null!;
    private TextBlock LastLoadText = null!;
    private TextBlock CardsCountText = null!;
    private TextBlock RequiredCounterText = null!;
    private TextBlock PermissionRequirementText = null!;
    private TextBlock EditorTitleText = null!;
    private TextBlock ProductGroupContextText = null!;
    private TextBlock TnvedPromptText = null!;
    private TextBlock NameHintText = null!;
    private TextBlock CategoryAttributesTitleText = null!;
    private TextBlock SizeHintText = null!;
    private TextBlock SizePreviewText = null!;
    private TextBlock OkpdHint = null!;
    private TextBlock BatchDescriptionText = null!;
    private TextBlock EmptyBatchHint = null!;
    private TextBlock BatchStatusText = null!;
    private TextBlock SideTitleText = null!;
    private TextBlock SideSubtitleText = null!;
    private TextBlock SideTnvedText = null!;
    private TextBlock SideErrorText = null!;
    private TextBlock OkpdLabel = null!;
    private TextBlock ArticleLabel = null!;
    private TextBlock ProductKindLabel = null!;
    private TextBlock ColorLabel = null!;
    private TextBlock GenderLabel = null!;
    private TextBlock SizeLabel = null!;
    private TextBlock TechnicalRegulationLabel = null!;
    private TextBlock CompositionLabel = null!;
    private Border CardSidePanel = null!;
    private Border SideErrorBox = null!;
    private GroupBox CardIdentifiersGroup = null!;
    private GroupBox CategoryAttributesGroup = null!;
    private GroupBox PermissionDocumentsGroup = null!;
    private ItemsControl SideAttributesList = null!;
    private ItemsControl SizeChipsControl = null!;
    private ItemsControl RequiredAttributesControl = null!;
    private ItemsControl OptionalAttributesControl = null!;
    private ListBox SizeOptionsList = null!;
    private ListBox PermissionDocumentsList = null!;
    private Expander OptionalAttributesExpander = null!;
    private StackPanel SetContentsPanel = null!;
    private StackPanel SizePanel = null!;
    private Grid ArticlePanel = null!;
    private CheckBox PublicationAgreementCheckBox = null!;
    private ScrollViewer EditorFormScrollViewer = null!;
    private BusyBear CatalogBusy = null!;

    internal void RetireContext()
    {
        // Makes repeat calls no-ops: a second Unloaded neither bumps the counters again nor
        // touches the cancelled token.
        if (_context.IsCancellationRequested) return;
        _context.Cancel();
        // Bumping both versions makes a request started before retirement compare as stale against
        // the current counter.
        _categoryRequestVersion++;
        _modelRequestVersion++;
        CancelFeedPolling();
        // Disabling the control blocks further clicks once its context is gone.
        IsEnabled = false;
    }

    /// <summary>
    /// Window.GetWindow returns null while the control is not attached to a window.
    /// </summary>
    private Window? OwnerWindow => Window.GetWindow(this);
    public NationalCatalogWindow(NationalCatalogClient client, string thumbprint,
        string ownerInn, string productGroup, bool startWithNewCard = false)
    {
        InitializeComponent();
        _client = client;
        _thumbprint = thumbprint;
        _ownerInn = ownerInn;
        _productGroup = productGroup;
        // The profile, the light-industry switch, the TNVED list and the directory session all
        // come from the group code and INN passed in, and they stay fixed for the control's
        // lifetime.
        _groupProfile = NationalCatalogProductGroupProfile.For(productGroup);
        _isLightIndustry = _groupProfile.UsesLightIndustryEditor;
        _tnveds = ProductClassifier.ForGroup(productGroup);
        _directory = client.GetDirectorySession(ownerInn);
        // The card list's load switches to the first workspace tab (the cards), so its busy
        // indicator is visible; the editor's own requests (the draft's feed-status poll, batch
        // sends) leave the tab as it is.
        _client.RequestStatusProgress = new Progress<string>(value =>
        {
            if (value.StartsWith(NationalCatalogClient.ListStatus, StringComparison.Ordinal) && WorkspaceTabs.SelectedIndex != 0) WorkspaceTabs.SelectedIndex = 0;
            // The raw status string is passed through НацкаталогТексты.СтатусДляПользователя
            // before CatalogBusy shows it.
            CatalogBusy.Activity(НацкаталогТексты.СтатусДляПользователя(value));
        });
        AttributesGrid.ItemsSource = _attributes;
        RequiredAttributesControl.ItemsSource = _requiredEditorAttributes;
        // Grouping is set on the default view, which the ItemsControl displays, so required
        // attributes appear under their EditorGroup headings.
        CollectionViewSource.GetDefaultView(_requiredEditorAttributes).GroupDescriptions.Add(
            new PropertyGroupDescription(nameof(NationalCatalogAttributeRow.EditorGroup)));
        OptionalAttributesControl.ItemsSource = _optionalEditorAttributes;
        // CollectionChanged fires only on add, remove, replace or reset. Editing a value inside an
        // existing row does not refresh the summary through this handler.
        _attributes.CollectionChanged += (_, _) => UpdateRequiredAttributesSummary();
        PermissionDocumentsList.ItemsSource = _documents;
        // The first unit, "шт", becomes the default selection on the next line.
        PackageUnitCombo.ItemsSource = new[] { "шт", "упак", "кор", "набор", "пара", "компл", "рулон", "кг", "л", "м" };
        PackageUnitCombo.SelectedIndex = 0;
        CardTypeCombo.ItemsSource = CatalogCardType.Choices(_productGroup);
        CardTypeCombo.SelectedIndex = 0;
        ArticleTypeCombo.ItemsSource = new[] { "Номер модели", "Код товара" };
        ArticleTypeCombo.SelectedIndex = 0;
        SizeSystemCombo.ItemsSource = Array.Empty<string>();
        // Gender choices exist only for light industry, and the leading empty string lets the user
        // leave gender unset. Other groups get an empty list.
        GenderCombo.ItemsSource = _isLightIndustry
            ? new[] { string.Empty, "Муж", "Жен", "Общая" }
            : Array.Empty<string>();
        ConfigureProductGroupForm();
        // For other groups the name hint is replaced with advice to check the name taken from the
        // GTIN card. The light-industry editor keeps its layout text.
        if (!_isLightIndustry) NameHintText.Text =
            "Проверьте наименование из GTIN-карточки и при необходимости уточните его перед сохранением.";
        // Both controls share one collection, so the size list and the size chips always show the
        // same entries.
        SizeOptionsList.ItemsSource = _customSizes;
        SizeChipsControl.ItemsSource = _customSizes;
        ProductBatchGrid.ItemsSource = _productBatch;
        _productBatch.CollectionChanged += (_, _) => UpdateBatchSummary();
        TnvedTextBox.ItemsSource = _tnveds;
        PermissionTypeCombo.ItemsSource = PermissionDocumentType.All;
        PermissionTypeCombo.SelectedIndex = 0;
        PermissionDatePicker.SelectedDate = DateTime.Today;
        CardsGrid.ItemsSource = _cards;
        // The grid reads _cards through this same default view, so CardMatchesFilters decides
        // which rows are visible without changing the collection itself.
        _cardsView = CollectionViewSource.GetDefaultView(_cards);
        _cardsView.Filter = CardMatchesFilters;
        // The first entry has an empty code and stands for all groups. The rest are every known
        // group except medical devices and drugs, dropping any group with no classifier codes,
        // sorted by Russian name.
        CatalogGroupFilter.ItemsSource = new[] { new ProductGroupItem(string.Empty, "Все товарные группы") }
            .Concat(ProductGroups.Ids.Keys
                .Where(code => code != ProductGroups.MedicalDevices
                    && code != ProductGroups.Drugs
                    && ProductClassifier.ForGroup(code).Count > 0)
                .OrderBy(ProductGroups.ToRu)
                .Select(code => new ProductGroupItem(code, ProductGroups.ToRu(code))))
            .ToList();
        CatalogGroupFilter.SelectedIndex = 0;
        ListStatusCombo.ItemsSource = CatalogStatusOption.MainStatuses;
        DetailedStatusCombo.ItemsSource = CatalogStatusOption.DetailedStatuses;
        ListStatusCombo.SelectedIndex = 0; DetailedStatusCombo.SelectedIndex = 0;
        SetDefaultCardDates();
        UpdateBatchSummary();
        UpdateCardsCount();
        // Adds one column per distinct non-blank attribute name found in the session's stored full
        // cards, compared case-insensitively, so "Цвет" and "цвет" yield one column. This runs
        // before ShowDirectory builds the rows.
        foreach (string name in _directory.Rows.SelectMany(r => r.FullCard?.GoodAttrs ?? [])
            .Select(a => a.AttrName)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)) AddAttributeColumn(name);
        ShowDirectory();
        // Columns whose header is not in the list are collapsed by default. Light industry also
        // shows the article type, color and gender columns.
        foreach (DataGridColumn column in CardsGrid.Columns)
        {
            bool managerFacing = column.Header?.ToString() is "Статус" or "Товарная группа"
                or "Наименование товара" or "Бренд" or "ТН ВЭД" or "Обновление"
                or "GTIN" or "Наименование" or "Артикул" or "Страна" or "ОКПД2";
            if (!managerFacing && _isLightIndustry)
            {
                string header = column.Header?.ToString() ?? "";
                managerFacing = header is "Вид артикула" or "Цвет" or "Пол";
            }
            column.Visibility = managerFacing ? Visibility.Visible : Visibility.Collapsed;
        }
        // Restore and TrackLayout run after the default visibility is set and use the same layout
        // key.
        ColumnChooser.Restore(CardsGrid, RussianText.Text.AppCatalogCardsColumnsLayoutKey);
        ColumnChooser.TrackLayout(CardsGrid, RussianText.Text.AppCatalogCardsColumnsLayoutKey);
        // Opens an empty editor only when the caller asked for it with startWithNewCard, and flags
        // that the initial editor was opened before NewCard_Click runs.
        Loaded += (_, _) =>
        {
            if (!startWithNewCard) return;
            _initialEditorOpened = true;
            NewCard_Click(this, new RoutedEventArgs());
        };
        Unloaded += (_, _) => RetireContext();
    }

    /// <summary>
    /// Replaces all card rows in a single ReplaceAll call rather than adding them one by one.
    /// </summary>
    private void ShowDirectory()
    {
        _cards.ReplaceAll(_directory.Rows.Select(row =>
        {
            var card = new NationalCatalogCardRow(row.Source, _attributeNames);
            // The in-memory cache wins over the session's stored card. For example, GTIN
            // "4601234567890" (13 digits) is looked up as "04601234567890", and if no load time
            // was recorded the current time is used.
            if (card.Gtin is { } gtin && _detailsCache.TryGetValue(gtin.PadLeft(14, '0'), out ProductCardInfo? details))
                card.ApplyDetails(details, _detailsLoadedAt.GetValueOrDefault(gtin.PadLeft(14, '0'), DateTime.Now));
            else if (row.FullCard is { } cachedDetails)
                card.ApplyDetails(cachedDetails, row.FullCardLoadedAt
                    ?? _directory.SavedAt ?? DateTime.Now);
            return card;
        }));
        // _cardsTotal counts all rows before filtering, as opposed to the rows the filtered view
        // shows.
        _cardsTotal = _cards.Count;
        UpdateCardsCount();
    }

    /// <summary>
    /// A row belongs to a group when its TNVED digits and a classifier code of at least four digits
    /// are prefixes of one another. For example, row "6403 99" becomes "640399", which starts with
    /// code "6403", so it matches. A row with fewer than four digits never matches.
    /// </summary>
    private static bool MatchesGroup(NationalCatalogCardRow row, string group)
    {
        string rowCode = Digits(row.Tnved);
        if (rowCode.Length < 4) return false;
        return ProductClassifier.ForGroup(group).Any(item =>
        {
            string normativeCode = Digits(item.Code);
            return normativeCode.Length >= 4 && (rowCode.StartsWith(normativeCode, StringComparison.Ordinal)
                || normativeCode.StartsWith(rowCode, StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Keeps only the digits, so "6403.99" becomes "640399" and null becomes an empty string.
    /// </summary>
    private static string Digits(string? value) => new([.. (value ?? "").Where(char.IsDigit)]);

    /// <summary>
    /// An async void event handler: an exception thrown by ReloadCatalogAsync is not returned to
    /// any caller.
    /// </summary>
    private async void LoadFullCardsButton_Click(object sender, RoutedEventArgs e)
        => await ReloadCatalogAsync(full: true);

    private void CancelCatalogLoad_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once, before cancellation is requested. If no detail load has
        // created _allDetailsCts, nothing is cancelled.
        CancelCatalogLoad.IsEnabled = false;
        _allDetailsCts?.Cancel();
    }
}
