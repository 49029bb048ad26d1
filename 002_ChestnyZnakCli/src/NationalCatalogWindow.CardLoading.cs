/*
 * Shows and edits product cards in the catalog window. Selecting exactly one grid row fills the
 * side panel, either from the details cache or by fetching through _client.GetProductInfoAsync;
 * fetched details are cached under the GTIN padded to 14 digits. Opening a card copies its
 * identifiers to the editor tab, and LoadCardIntoEditorAsync fetches the card again, updates a
 * matching grid row and fills the editor fields, attributes, permission documents and categories.
 * BeginNewCard resets the same editor state for a blank card. Export and marketplace actions use
 * the filtered view when one exists, else the full card list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDataGridLength = System.Windows.Controls.DataGridLength;
using WpfClipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow
{
    /// <summary>
    /// Accepts null details so the panel can be shown at once with a single placeholder attribute
    /// entry and then redrawn when details arrive. With details, attributes with blank values are
    /// dropped and the rest are grouped by group name. Groups are ordered by GroupOrder and then by
    /// name, and only the first entry of each group shows a group header.
    /// </summary>
    void ShowSidePanel(NationalCatalogCardRow row, ProductCardInfo? details)
    {
        CardSidePanel.Visibility = Visibility.Visible;
        // Prefers the details' Tnved10, then the row's code, then the details' Tnved. The result
        // may stay null, which the next lines handle.
        var tnVed = (details?.Tnved10 ?? row.Tnved ?? details?.Tnved)?.Trim();
        SideTnvedText.Text = j.daltedor.wft() + (string.IsNullOrEmpty(tnVed) ? j.daltedor.svu() : tnVed);
        SideCheckTnved.Tag = tnVed;
        // The null test comes first, so a card with no code keeps the check button disabled
        // instead of passing null to Regex.IsMatch.
        SideCheckTnved.IsEnabled = tnVed != null && Regex.IsMatch(tnVed, j.daltedor.wfn());
        SideTitleText.Text = row.GoodName ?? row.Gtin ?? j.daltedor.ple();
        SideSubtitleText.Text = j.daltedor.vdg() + row.DisplayGtin + j.daltedor.wfu() + row.GoodId + j.daltedor.pqk() + row.StatusChipText +
            (row.CreatedDisplay.Length > 0 ? j.daltedor.wfv() + row.CreatedDisplay : j.daltedor.ple()) +
            (row.ChangedDateDisplay.Length > 0 ? j.daltedor.wfw() + row.ChangedDateDisplay : j.daltedor.ple()) +
            (row.PublishedDisplay.Length > 0 ? j.daltedor.wfx() + row.PublishedDisplay : j.daltedor.ple()) +
            (row.DetailsLoadedAt is { } d ? j.daltedor.wfy() + d.ToString(j.daltedor.veb(), CultureInfo.CurrentCulture) : j.daltedor.ple());
        SideErrorBox.Visibility = row.StatusKind == j.daltedor.svj() ? Visibility.Visible : Visibility.Collapsed;
        SideErrorText.Text = j.daltedor.wfz();
        var list = new List<SideAttribute>();
        var previousGroup = j.daltedor.ple();
        if (details == null)
        {
            list.Add(new(j.daltedor.ple(), j.daltedor.wga(), j.daltedor.wgb(), Visibility.Collapsed));
        }
        else
        {
            // Rows with a blank group name all fold into one shared key, so they form a single
            // group.
            foreach (var groupRows in (details.GoodAttrs ?? [])
                .Where(a => !string.IsNullOrWhiteSpace(a.AttrValue))
                .GroupBy(a => string.IsNullOrWhiteSpace(a.AttrGroupName) ? j.daltedor.absg() : a.AttrGroupName)
                .OrderBy(g => GroupOrder(g.Key)).ThenBy(g => g.Key, StringComparer.CurrentCulture))
            {
                // Ordering by AttrId before grouping fixes the order in which values of the same
                // attribute name are joined; rows with a null name merge into one entry.
                foreach (var attributeRows in groupRows.OrderBy(a => a.AttrId).GroupBy(a => a.AttrName ?? j.daltedor.ple()))
                {
                    // Each value is suffixed with its value type when one is present, and Distinct
                    // removes repeats. For example, two rows both holding "42" with the same type
                    // yield one joined value.
                    var value = string.Join(j.daltedor.rxu(), attributeRows.Select(a => a.AttrValue + (string.IsNullOrWhiteSpace(a.AttrValueType) ? j.daltedor.ple() : j.daltedor.prn() + a.AttrValueType)).Distinct());
                    // previousGroup carries over between groups, so only an entry whose group
                    // differs from the one before it gets a visible header.
                    list.Add(new(groupRows.Key, attributeRows.Key, value, groupRows.Key != previousGroup ? Visibility.Visible : Visibility.Collapsed));
                    previousGroup = groupRows.Key;
                }
            }
        }
        SideAttributesList.ItemsSource = list;
        UpdateModerationButton();
    }

    /// <summary>
    /// Ranks a group name by the first keyword in the fixed list that it contains, ignoring case. A
    /// name containing both the first and third keywords ranks 0, because FindIndex scans the list
    /// in order. A name containing none of them ranks 6, after all listed keywords.
    /// </summary>
    static int GroupOrder(string group)
    {
        string[] normalized = [j.daltedor.wgc(), j.daltedor.wgd(), j.daltedor.qjz(), j.daltedor.wge(), j.daltedor.wgf(), j.daltedor.wgg()];
        var index = Array.FindIndex(normalized, o => group.Contains(o, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? normalized.Length : index;
    }

    /// <summary>
    /// Enables the button only when no submission is running, at least one row is selected and
    /// every selected row allows submission. The label includes the count only when more than one
    /// row is selected, and the tooltip is cleared whenever the button is enabled.
    /// </summary>
    void UpdateModerationButton()
    {
        var selected = CardsGrid.SelectedItems.OfType<NationalCatalogCardRow>().ToList();
        var canSubmit = !_submitting && selected.Count > 0 && selected.All(o => o.CanSubmitForModeration);
        ModerateSelectedButton.IsEnabled = canSubmit;
        ModerateSelectedButton.Content = selected.Count <= 1 ? j.daltedor.wgh() : j.daltedor.wgi() + selected.Count + j.daltedor.plc();
        ModerateSelectedButton.ToolTip = canSubmit ? null : j.daltedor.wgj();
    }

    async void OpenSelectedCardButton_Click(object sender, RoutedEventArgs e) => await OpenSelectedCardAsync();
    async void CardsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelectedCardAsync();

    async void CardsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateModerationButton();
        // Details are loaded only when exactly one row with a non-blank GTIN is selected; a
        // multi-selection only refreshes the moderation button.
        if (CardsGrid.SelectedItems.Count != 1 || CardsGrid.SelectedItem is not NationalCatalogCardRow row || string.IsNullOrWhiteSpace(row.Gtin)) return;
        // Writes always use the padded key, so that key is tried first, then the raw text. For
        // example, a 13-digit GTIN "4601234567890" is looked up as "04601234567890".
        if (_detailsCache.TryGetValue(row.Gtin.PadLeft(14, '0'), out var cached) || _detailsCache.TryGetValue(row.Gtin, out cached))
        {
            ShowSidePanel(row, cached);
            return;
        }
        // Shows the placeholder panel before the await, so the user sees the row while its details
        // load.
        ShowSidePanel(row, null);
        // Cancels and disposes the token of any earlier fetch and makes a new one. A cancelled
        // fetch ends in the empty OperationCanceledException handler without touching the status
        // text.
        _cardDetailsCts?.Cancel();
        _cardDetailsCts?.Dispose();
        _cardDetailsCts = new();
        try
        {
            StatusText.Text = j.daltedor.abss();
            var details = (await _client.GetProductInfoAsync([row.Gtin], null, _cardDetailsCts.Token)).FirstOrDefault();
            // With no result, the placeholder panel and the loading status stay as they are.
            if (details == null) return;
            row.ApplyDetails(details);
            _detailsCache[row.Gtin.PadLeft(14, '0')] = details;
            _detailsLoadedAt[row.Gtin.PadLeft(14, '0')] = DateTime.Now;
            // The selection may change during the await; the cache is still filled, but the panel
            // is redrawn only if this row is still selected.
            if (ReferenceEquals(CardsGrid.SelectedItem, row)) ShowSidePanel(row, details);
            StatusText.Text = j.daltedor.ple();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = j.daltedor.abst() + ex.Message; }
    }

    /// <summary>
    /// The empty check and the status count use the filtered view, or all cards when there is no
    /// view, while the export itself reads CardsGrid.
    /// </summary>
    void ExportCardsButton_Click(object sender, RoutedEventArgs e)
    {
        var rows = (_cardsView?.Cast<NationalCatalogCardRow>().ToList()) ?? _cards.ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(OwnerWindow, j.daltedor.wgk(), j.daltedor.vkf(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = j.daltedor.rif(),
            FileName = j.daltedor.wgl() + DateTime.Now.ToString(j.daltedor.wgm(), CultureInfo.CurrentCulture) + j.daltedor.qjk(),
            AddExtension = true,
            DefaultExt = j.daltedor.qjk()
        };
        // ShowDialog returns a nullable bool, so both cancel and null stop the export.
        if (dialog.ShowDialog(OwnerWindow) != true) return;
        try
        {
            // Failures are shown through AppErrorLog.ForUser in an error box, and the status text
            // is left unchanged.
            ExcelHelper.ExportNationalCatalogCardsToExcel(CardsGrid, dialog.FileName);
            StatusText.Text = j.daltedor.wgn() + rows.Count;
            MessageBox.Show(OwnerWindow, j.daltedor.wgo(), j.daltedor.vkf(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(OwnerWindow, AppErrorLog.ForUser(ex), j.daltedor.wgp(), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    void ConfigureCardColumnsButton_Click(object sender, RoutedEventArgs e) => ColumnChooser.Show(OwnerWindow, CardsGrid, j.daltedor.wgq(), j.daltedor.wfd());

    /// <summary>
    /// Passes one MarketplaceBarcodeRow per visible card to a modal window, replacing a null GTIN
    /// or name and converting GoodId to text.
    /// </summary>
    void MarketplaceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = _cardsView?.Cast<NationalCatalogCardRow>().ToList() ?? _cards.ToList();
            if (rows.Count == 0) { MessageBox.Show(OwnerWindow, j.daltedor.wgr()); return; }
            new MarketplaceBarcodesWindow(rows.Select(r => new MarketplaceBarcodeRow { Gtin = r.Gtin ?? j.daltedor.ple(), Name = r.GoodName ?? j.daltedor.ple(), Id = r.GoodId.ToString() })) { Owner = OwnerWindow }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(OwnerWindow, AppErrorLog.ForUser(ex), j.daltedor.ucs()); }
    }

    /// <summary>
    /// Requires a selected row. It copies the GTIN, and the GoodId only when it is positive, into
    /// the editor boxes, switches to the editor tab and loads the card there.
    /// </summary>
    async Task OpenSelectedCardAsync()
    {
        if (CardsGrid.SelectedItem is not NationalCatalogCardRow row)
        {
            MessageBox.Show(OwnerWindow, j.daltedor.abud(), j.daltedor.vkf(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        GtinTextBox.Text = row.Gtin ?? j.daltedor.ple();
        GoodIdTextBox.Text = row.GoodId > 0 ? row.GoodId.ToString() : j.daltedor.ple();
        WorkspaceTabs.SelectedItem = EditorTab;
        await LoadCardIntoEditorAsync(row.Gtin ?? j.daltedor.ple());
    }

    async void LoadCardButton_Click(object sender, RoutedEventArgs e) => await LoadCardIntoEditorAsync(GtinTextBox.Text);

    /// <summary>
    /// The body runs through RunAsync. It checks that the GTIN is 8 to 14 digits, writes the
    /// checked value back to the box, and throws InvalidOperationException when the lookup returns
    /// no card.
    /// </summary>
    async Task LoadCardIntoEditorAsync(string gtinValue) => await RunAsync(j.daltedor.abta(), async () =>
    {
        var gtin = RequiredDigits(gtinValue, j.daltedor.rht(), 8, 14);
        GtinTextBox.Text = gtin;
        var card = (await _client.GetProductInfoAsync([gtin])).FirstOrDefault() ?? throw new InvalidOperationException(j.daltedor.aczn());
        // Compares both GTINs through InputValidation.ToGtinKey rather than as raw text.
        // Items.Refresh makes the grid redraw the row after ApplyDetails.
        var existingRow = _cards.FirstOrDefault(o => InputValidation.ToGtinKey(o.Gtin) == InputValidation.ToGtinKey(gtin));
        if (existingRow != null)
        {
            existingRow.ApplyDetails(card);
            CardsGrid.Items.Refresh();
        }
        GoodIdTextBox.Text = card.GoodId <= 0 ? j.daltedor.ple() : card.GoodId.ToString();
        CardIdentifiersGroup.Visibility = Visibility.Visible;
        EditorTitleText.Text = j.daltedor.aczo();
        _lastAutoName = j.daltedor.wha();
        GoodNameTextBox.Text = card.GoodName ?? j.daltedor.ple();
        BrandTextBox.Text = card.BrandName ?? j.daltedor.ple();
        TnvedTextBox.Text = card.Tnved10 ?? card.Tnved ?? j.daltedor.ple();
        // Both lists are cleared so they hold only the loaded card's attributes and documents.
        _attributes.Clear();
        _documents.Clear();
        foreach (var item in card.GoodAttrs ?? [])
        {
            // An attribute becomes a permission document only when its id matches a document
            // type's AttributeId and its value parses as a number and a date. The document is then
            // added to _documents and linked from the attribute entry.
            var documentType = PermissionDocumentType.All.FirstOrDefault(type => type.AttributeId == item.AttrId);
            PermissionDocumentRow? document = null;
            if (documentType != null && TryParseCatalogDocument(item.AttrValue, out var documentNumber, out var documentDate))
            {
                document = new(documentType, documentNumber, documentDate);
                _documents.Add(document);
            }
            // A null attribute name is replaced by fixed text followed by the id; the other null
            // fields are replaced as well.
            _attributes.Add(new(
                item.AttrId,
                item.AttrName ?? $"{j.daltedor.uhy()}{item.AttrId}",
                item.AttrGroupName ?? j.daltedor.aczp(),
                item.AttrValue ?? j.daltedor.ple(),
                item.AttrValueType ?? j.daltedor.ple(),
                false,
                j.daltedor.ple(),
                document != null,
                document,
                j.daltedor.ple(), false, false));
        }
        PopulateStructuredEditorFields(card);
        SetArticleFieldVisibility(card.GoodAttrs?.Any(e => e.AttrId == 13914 || IsArticleAttribute(e.AttrName)) == true);
        RebuildAttributeEditors();
        // Must run after RebuildAttributeEditors, because it counts the required and optional
        // editors that call produces.
        CategoryAttributesGroup.Visibility = _requiredEditorAttributes.Count + _optionalEditorAttributes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TechnicalRegulationCombo.Text = card.GoodAttrs?.FirstOrDefault(h => ContainsAny(h.AttrName, [j.daltedor.wgy(), j.daltedor.qkc(), j.daltedor.qkd()]))?.AttrValue ?? j.daltedor.ple();
        // The flag is raised while the category source and selection are replaced. The first
        // category is selected, or -1 when Categories is null or empty.
        _suppressCategoryChange = true;
        CategoryCombo.ItemsSource = card.Categories?.Select(c => new NationalCatalogCategory { CatId = c.CatId, CatName = c.CatName, Active = true }).ToList();
        CategoryCombo.SelectedIndex = CategoryCombo.Items.Count > 0 ? 0 : -1;
        _suppressCategoryChange = false;
        ResultTextBox.Text = j.daltedor.aczq() + TranslateStatus(card.GoodStatus) + j.daltedor.aczr() + _attributes.Count + j.daltedor.pmj();
        EditorFormScrollViewer.ScrollToTop();
    });

    /// <summary>
    /// Only the first click builds a blank card; later clicks keep the editor contents, switch tabs
    /// and reload the product group categories.
    /// </summary>
    async void NewCardButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_initialEditorOpened) { BeginNewCard(); _initialEditorOpened = true; }
        WorkspaceTabs.SelectedItem = EditorTab;
        await LoadProductGroupCategoriesAsync();
    }

    void ShowAllCardsButton_Click(object sender, RoutedEventArgs e) => WorkspaceTabs.SelectedItem = CardsTab;

    /// <summary>
    /// Increments the category and model request counters, clears the loaded category and TN VED
    /// markers and drafts, empties every editor field, and puts _groupCategories back into the
    /// category combo with nothing selected.
    /// </summary>
    void BeginNewCard()
    {
        _categoryRequestVersion++;
        _categoriesLoadingTnved = null;
        CategoryCombo.IsEnabled = true;
        _modelRequestVersion++;
        _loadedModelCategoryId = null;
        _categoryDrafts.Clear();
        ResetOkpd();
        _lastLoadedCategoriesTnved = j.daltedor.ple();
        EditorTitleText.Text = j.daltedor.wgs();
        CardIdentifiersGroup.Visibility = Visibility.Collapsed;
        _lastAutoName = j.daltedor.ple();
        _permissionDocumentsRequired = false;
        PermissionDocumentsGroup.Visibility = Visibility.Visible;
        PermissionRequirementText.Text = j.daltedor.wgt();
        GoodIdTextBox.Clear();
        GtinTextBox.Clear();
        GoodNameTextBox.Clear();
        BrandTextBox.Clear();
        TnvedTextBox.Text = j.daltedor.ple();
        OkpdCombo.Text = j.daltedor.ple();
        ArticleTextBox.Clear();
        ArticleTypeCombo.SelectedIndex = 0;
        ProductKindCombo.Text = j.daltedor.ple();
        ColorTextBox.Text = j.daltedor.ple();
        GenderCombo.SelectedIndex = -1;
        TechnicalRegulationCombo.Text = j.daltedor.ple();
        CompositionTextBox.Clear();
        SizeTextBox.Clear();
        SizeSystemCombo.SelectedIndex = 0;
        _customSizes.Clear();
        _suppressCategoryChange = true;
        CategoryCombo.ItemsSource = _groupCategories;
        CategoryCombo.SelectedIndex = -1;
        _suppressCategoryChange = false;
        _attributes.Clear();
        _documents.Clear();
        FeedIdTextBox.Clear();
        ResultTextBox.Clear();
        // For light industry the category attribute group keeps its current visibility; otherwise
        // it is hidden.
        SetArticleFieldVisibility(_isLightIndustry);
        if (!_isLightIndustry) CategoryAttributesGroup.Visibility = Visibility.Collapsed;
        PackageUnitCombo.SelectedIndex = 0;
        SetContentsBox.Clear();
        CardTypeCombo.IsEnabled = true;
        CardTypeCombo.SelectedIndex = 0;
        StatusText.Text = j.daltedor.wgu();
        WorkspaceTabs.SelectedItem = EditorTab;
        EditorFormScrollViewer.ScrollToTop();
    }

    /// <summary>
    /// Fills the structured fields from attributes matched by id or by a case-insensitive keyword
    /// in the name. For each field the first matching attribute wins.
    /// </summary>
    void PopulateStructuredEditorFields(ProductCardInfo card)
    {
        var attrs = card.GoodAttrs ?? [];
        // The article attribute is taken by id 13914 first, and otherwise from the first name
        // accepted by IsArticleAttribute.
        var article = attrs.FirstOrDefault(a => a.AttrId == 13914) ?? attrs.FirstOrDefault(a => IsArticleAttribute(a.AttrName));
        ArticleTextBox.Text = article?.AttrValue ?? j.daltedor.ple();
        if (!string.IsNullOrWhiteSpace(article?.AttrValueType))
        {
            // Adds the article's value type to the existing choices, with Distinct preventing a
            // duplicate, and selects it.
            var articleTypes = ArticleTypeCombo.Items.Cast<string>().Append(article.AttrValueType).Distinct().ToList();
            ArticleTypeCombo.ItemsSource = articleTypes;
            ArticleTypeCombo.SelectedItem = article.AttrValueType;
        }
        ProductKindCombo.Text = FirstAttr([j.daltedor.qkj(), j.daltedor.vob(), j.daltedor.wgv()])?.AttrValue ?? j.daltedor.ple();
        ColorTextBox.Text = FirstAttr([j.daltedor.qjt()])?.AttrValue ?? j.daltedor.ple();
        CompositionTextBox.Text = FirstAttr([j.daltedor.wgw(), j.daltedor.voa(), j.daltedor.wgx()])?.AttrValue ?? j.daltedor.ple();
        if (_isLightIndustry)
        {
            // For light industry the size attribute's value type, from id 35, becomes the only
            // size system. Count - 1 then gives index 0 when a type exists and -1 when none does.
            // The size value goes to _customSizes, while other industries get card.SizeValues in
            // the text box.
            var sizeAttr = attrs.FirstOrDefault(a => a.AttrId == 35);
            SizeSystemCombo.ItemsSource = string.IsNullOrWhiteSpace(sizeAttr?.AttrValueType) ? Array.Empty<string>() : new[] { sizeAttr.AttrValueType };
            SizeSystemCombo.SelectedIndex = SizeSystemCombo.Items.Count - 1;
            _customSizes.Clear();
            if (!string.IsNullOrWhiteSpace(sizeAttr?.AttrValue)) _customSizes.Add(sizeAttr.AttrValue);
            SizeTextBox.Clear();
        }
        else
        {
            SizeTextBox.Text = card.SizeValues;
        }
        TechnicalRegulationCombo.Text = FirstAttr([j.daltedor.wgy(), j.daltedor.qkc(), j.daltedor.qkd()])?.AttrValue ?? j.daltedor.ple();
        var gender = FirstAttr([j.daltedor.voc()])?.AttrValue ?? j.daltedor.ple();
        if (_isLightIndustry && !string.IsNullOrWhiteSpace(gender))
            GenderCombo.Text = gender;
        // Flags are checked in precedence order: IsSim first, split by IsSet, then IsTechGtin,
        // IsKit and IsSet, else the default type. For example, IsKit true with IsSet true picks
        // the kit item, because IsKit is tested first.
        CardTypeCombo.SelectedItem = card.IsSim == true ? card.IsSet == true ? j.daltedor.rcy() : j.daltedor.rcx() : card.IsTechGtin == true ? j.daltedor.rcw() : card.IsKit == true ? j.daltedor.rdc() : card.IsSet == true ? j.daltedor.rcz() : j.daltedor.rda();
        // The card type can be changed only while the GoodId box is blank.
        CardTypeCombo.IsEnabled = string.IsNullOrWhiteSpace(GoodIdTextBox.Text);
        SetContentsBox.Text = string.Join(j.daltedor.rxu(), (card.SetGtins ?? []).Select(x => x.Gtin + j.daltedor.ype() + x.Quantity));

        // Attributes with a null name never match any keyword.
        ProductAttribute? FirstAttr(string[] keys) => attrs.FirstOrDefault(a => keys.Any(k => a.AttrName?.Contains(k, StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <summary>
    /// Requires at least two trimmed parts, a non-blank first part and a second part that
    /// DateTime.TryParse accepts under the current culture; any later parts are ignored. On any
    /// failure it returns false with the number reset and date left at default.
    /// </summary>
    static bool TryParseCatalogDocument(string value, out string number, out DateTime date)
    {
        number = j.daltedor.ple();
        date = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var parts = value.Split(j.daltedor.rhw(), StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || !DateTime.TryParse(parts[1], out date))
            return false;

        number = parts[0];
        return true;
    }
}
