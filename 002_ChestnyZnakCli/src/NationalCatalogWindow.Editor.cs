using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using static ChestnyZnakCli.CatalogSizeRun;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// Starts a new card whatever the editor holds. The constructor's startWithNewCard comes here
    /// on Loaded, having marked the editor opened, so «Создать карточку» later returns to this
    /// draft instead of clearing it; the editor's «Новая карточка» comes here as well.
    /// </summary>
    private async void NewCard_Click(object sender, RoutedEventArgs e)
    {
        BeginNewCard();
        _initialEditorOpened = true;
        await LoadProductGroupCategoriesAsync();
    }

    private async void DownloadTemplateButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Готовлю шаблон Excel для категории…", ExportCatalogTemplateAsync);

    /// <summary>The sizes added to the form (its chips), in the order they were added.</summary>
    private List<string> SelectedSizes() => _customSizes.Where(size => !string.IsNullOrWhiteSpace(size)).ToList();

    /// <summary>
    /// The loaded model has the primary size, attribute 35, which the light-industry form's size
    /// field fills; every card of the form must then carry it (CatalogClothingSize.ValidatePrimary).
    /// </summary>
    private bool FormUsesPrimarySize => _isLightIndustry && _attributes.Any(a => a.AttributeId == 35 && !a.IsBlocked);

    /// <summary>
    /// Every size of the run must suit the size system chosen now (a size added under one system
    /// may not suit another chosen later), and the primary size needs a system. A problem is
    /// thrown as InvalidOperationException; no size at all is left to the callers.
    /// </summary>
    private void ValidateSizeSelection()
    {
        var sizes = SelectedSizes();
        if (sizes.Count == 0) return;
        if (FormUsesPrimarySize && string.IsNullOrWhiteSpace(SelectedSizeSystem))
            throw new InvalidOperationException("Выберите систему размера.");
        foreach (var size in sizes) CatalogClothingSize.Normalize(size, SelectedSizeSystem);
    }

    /// <summary>
    /// Shows the cards the size run makes, one per size with its name (BuildSizedName); empty while
    /// no size is added.
    /// </summary>
    private void UpdateSizePreview()
    {
        if (SizePreviewText is null) return;
        var sizes = SelectedSizes();
        var baseName = GoodNameTextBox.Text.Trim();
        SizePreviewText.Text = sizes.Count == 0 ? ""
            : $"Карточек в размерном ряду: {sizes.Count}" + (baseName.Length == 0 ? ""
                : Environment.NewLine + string.Join(Environment.NewLine, sizes.Select(size => BuildSizedName(baseName, size))));
    }

    /// <summary>Required attributes filled so far against all required ones of the model.</summary>
    private void UpdateRequiredCounter()
    {
        var required = _attributes.Where(a => a.Required && !a.IsBlocked && !a.IsPermissionDocument).ToList();
        var missing = required.Count(a => a.HasMissingRequiredValue);
        RequiredCounterText.Text = required.Count == 0 ? "" : $"Обязательные заполнены: {required.Count - missing} из {required.Count}";
    }

    /// <summary>
    /// Runs on every add, remove or reset of the attribute rows. Each row also reports its value
    /// edits (hooked once), so the counter and the dependent attributes follow what is typed.
    /// </summary>
    private void UpdateRequiredAttributesSummary()
    {
        foreach (var row in _attributes)
        {
            row.PropertyChanged -= AttributeRow_PropertyChanged;
            row.PropertyChanged += AttributeRow_PropertyChanged;
        }
        UpdateRequiredCounter();
    }

    /// <summary>
    /// A changed value can require or free other attributes, so the dependencies are applied again
    /// (the editors are rebuilt only when a flag changes).
    /// </summary>
    private void AttributeRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NationalCatalogAttributeRow.Value)) return;
        ApplyDependencies();
        UpdateRequiredCounter();
    }

    /// <summary>
    /// A draft attribute as the feed sends it, typed the way the editor checks it
    /// (CatalogFieldOrder.TypedValues with the row's one value type): a multiple field gives one
    /// attribute per value, and a size gets its system's spelling.
    /// </summary>
    private static IEnumerable<NationalCatalogFeedAttribute> ToFeedAttributes(ProductDraftAttribute attribute) =>
        CatalogFieldOrder.TypedValues(new NationalCatalogAttributeDefinition
        {
            AttrId = attribute.AttributeId,
            AttrName = attribute.Name,
            ValueTypes = string.IsNullOrWhiteSpace(attribute.ValueType) ? [] : [attribute.ValueType],
            Multiplicity = attribute.Multiplicity
        }, attribute.Value, attribute.ValueType ?? "", true);
}
