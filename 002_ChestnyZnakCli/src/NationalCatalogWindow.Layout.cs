/*
 * Builds the national catalog window's two-tab WPF layout in code and holds the small input checks
 * and helpers that the window's handlers use. InitializeComponent puts a cards-list tab and a
 * card-editor tab into a TabControl. BuildCardsTab and BuildEditorTab create each control, store
 * it in the class's named fields and attach event handlers. The Layout* helpers stack these
 * controls with fixed margins. RunAsync wraps an async action with the busy state, the status line
 * and an error dialog. The Required* helpers throw InvalidOperationException with a user-facing
 * Russian message, so a check that fails inside a RunAsync action ends as that dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Data.Sqlite;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow
{
    /// <summary>
    /// Returns the trimmed regulation picked in the combo. A missing selection, a selected item
    /// that is not a string (the `as` cast yields null) or a blank string all throw the same
    /// InvalidOperationException.
    /// </summary>
    private string SelectedTechnicalRegulation()
    {
        var value = TechnicalRegulationCombo.SelectedItem as string;
        if (value is null || string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Выберите нормативный документ. Калькулятор ИСПП может отображаться только в конкретном контексте.");
        return value.Trim();
    }

    /// <summary>
    /// Reads the editable TNVED combo's text, trimmed, with null text becoming "". A picked entry
    /// of the form "code - description" is reduced to its code: "6109100000 - Футболки" returns
    /// "6109100000". Any other text comes back whole, so the result can still hold non-digits or
    /// the wrong length.
    /// </summary>
    internal string CurrentTnvedInput()
    {
        var value = TnvedTextBox.Text?.Trim() ?? "";
        // The pattern needs 4–10 leading digits and whitespace on both sides of the hyphen.
        // "6109100000-x" does not match and is returned unchanged.
        var legacy = Regex.Match(value, @"^(\d{4,10})\s+-\s+");
        return legacy.Success ? legacy.Groups[1].Value : value;
    }

    /// <summary>
    /// Goes through CurrentTnvedInput, so a "code - description" entry passes as its bare code. The
    /// exception message depends on _isLightIndustry, which also decides whether a 4-digit value is
    /// accepted.
    /// </summary>
    private string RequiredCurrentTnved()
    {
        var value = CurrentTnvedInput();
        // Light industry also accepts a 4-digit group code; other groups accept only 10 digits.
        // A 6- or 8-digit code is rejected in both cases.
        if (!((value.Length == 10 || (_isLightIndustry && value.Length == 4)) && value.All(char.IsDigit))) throw new InvalidOperationException(_isLightIndustry
            ? "Введите или выберите существующий 4–10-значный код ТН ВЭД лёгкой промышленности."
            : "Введите или выберите существующий 10-значный код ТН ВЭД.");
        return value;
    }

    /// <summary>
    /// A name counts as a size value when ContainsAny finds "размер" in it and finds none of the
    /// excluded fragments. For example, "размер одежды" passes, and "размер цифровой" fails because
    /// of "цифров".
    /// </summary>
    private static bool IsSizeValueAttribute(string name)
        => ContainsAny(name, "размер") && !ContainsAny(name, "европейс", "международн", "цифров", "азиат", "маркировк");

    /// <summary>
    /// When any loaded attribute has id 35, that id alone is the form's size field and names are
    /// ignored. Otherwise, every row except id 15452 whose name passes IsSelectedSizeAttribute for
    /// the current SelectedSizeSystem qualifies, so several rows can match at once.
    /// </summary>
    private bool IsFormSizeField(NationalCatalogAttributeRow row)
        => _attributes.Any(a => a.AttributeId == 35) ? row.AttributeId == 35 : row.AttributeId != 15452 && IsSelectedSizeAttribute(row.Name, SelectedSizeSystem);

    /// <summary>
    /// A name that fails IsSizeValueAttribute never matches, whatever system is given. For example,
    /// "размер одежды" matches with an empty system, because it is not Russian and names neither
    /// excluded country. It does not match when the system contains "росс".
    /// </summary>
    private static bool IsSelectedSizeAttribute(string name, string sizeSystem)
    {
        if (!IsSizeValueAttribute(name)) return false;
        // A name is treated as Russian when ContainsAny finds either fragment in it.
        var russian = ContainsAny(name, "росс", "оте");
        // With a Russian size system selected, only Russian size attributes match. With none
        // selected or any other system, Russian ones match, and so do the rest unless they name
        // Spain or the USA.
        if (!string.IsNullOrWhiteSpace(sizeSystem) && sizeSystem.Contains("росс", StringComparison.OrdinalIgnoreCase))
            return russian;
        return russian || !ContainsAny(name, "испания", "сша");
    }

    /// <summary>
    /// Runs one user operation. Its controls are disabled and its status is shown while it runs,
    /// and "Готово." replaces the status only if the action completes. The `when` filter catches
    /// any exception, of whatever type, once _context reports cancellation; the status then keeps
    /// its starting text. Every other exception sets the stopped status and shows a dialog with
    /// AppErrorLog.ForUser text, owned by OwnerWindow. The finally block re-enables the controls on
    /// every path, including cancellation.
    /// </summary>
    private async Task RunAsync(string status, Func<Task> action)
    {
        try
        {
            SetBusy(true);
            StatusText.Text = status;
            await action();
            StatusText.Text = "Готово.";
        }
        catch when (_context.IsCancellationRequested)
        {
            // Закрытие окна не требует отображения технической ошибки отменённой загрузки.
        }
        catch (Exception ex)
        {
            StatusText.Text = "Операция остановлена.";
            MessageBox.Show(OwnerWindow, AppErrorLog.ForUser(ex), "ГИС МТ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Turns the long-running actions on or off together. ModerateAllButton, SignVisibleButton and
    /// CancelCatalogLoad are not touched here, so busy does not disable them.
    /// </summary>
    private void SetBusy(bool busy)
    {
        CreateCardButton.IsEnabled = !busy;
        CatalogBusy.Show(busy);
        LoadFullCardsButton.IsEnabled = !busy;
        SaveDraftButton.IsEnabled = !busy;
        ModerateButton.IsEnabled = !busy;
        SignButton.IsEnabled = !busy;
        LoadModelButton.IsEnabled = !busy;
        LoadCardsButton.IsEnabled = !busy;
        // The batch count is read only when SetBusy runs. These three buttons reflect the batch
        // size as of the last call and stay disabled for an empty batch even when the window is
        // idle. The send-to-moderation button depends on the busy flag alone.
        SaveBatchDraftsButton.IsEnabled = !busy && _productBatch.Count > 0;
        CheckBatchButton.IsEnabled = !busy && _productBatch.Count > 0;
        RemoveBatchButton.IsEnabled = !busy && _productBatch.Count > 0;
        SendBatchModerationButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws "Укажите поле: &lt;name&gt;."; otherwise the
    /// value is returned trimmed. For example, "  abc " returns "abc".
    /// </summary>
    private static string Required(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Укажите поле: " + name + ".");
        return value.Trim();
    }

    /// <summary>
    /// Collects the digits of value and checks their count against min..max. It also requires that
    /// count to equal the trimmed length, so surrounding spaces are allowed and inner spaces or
    /// letters are not. " 1234 " gives 4 digits against a trimmed length of 4 and returns "1234".
    /// "12 34" gives 4 digits against 5 and throws. char.IsDigit accepts any Unicode decimal digit,
    /// not only ASCII 0–9.
    /// </summary>
    private static string RequiredDigits(string value, string name, int min, int max)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length < min || digits.Length > max || digits.Length != value.Trim().Length)
            throw new InvalidOperationException($"{name} должен содержать только цифры и быть длиной {(min == max ? min.ToString() : $"{min}–{max}")} символов.");
        return digits;
    }

    /// <summary>
    /// Takes the 4-digit group used for directory lookups from a 4–10 digit code. "6109100000"
    /// gives "6109", and "610" throws from RequiredDigits before Substring runs.
    /// </summary>
    private static string TnvedDirectoryGroup(string value)
        => RequiredDigits(value, "код ТН ВЭД", 4, 10).Substring(0, 4);

    /// <summary>
    /// Maps the four known status codes to Russian labels and null or "" to "Неизвестно". Any other
    /// value is returned unchanged. Matching is exact and case-sensitive, so "draft" is shown as
    /// "draft".
    /// </summary>
    private static string TranslateStatus(string value) => value switch
    {
        "DRAFT" => "Черновик",
        "MODERATION" => "На модерации",
        "PUBLISHED" => "Опубликовано",
        "REJECTED" => "Отклонено",
        "" or null => "Неизвестно",
        _ => value
    };

    /// <summary>
    /// Builds the whole window in code; no XAML is used. Both tabs must be built before SetBusy or
    /// RunAsync runs, because SetBusy touches buttons from the cards tab (CreateCardButton,
    /// CatalogBusy) and from the editor tab (SaveDraftButton, the batch buttons). RunAsync also
    /// writes StatusText, which the editor tab creates. PreviewKeyDown is hooked on the window
    /// itself, so it sees keys from either tab before the focused control does.
    /// </summary>
    public void InitializeComponent()
    {
        PreviewKeyDown += NationalCatalogWindow_PreviewKeyDown;

        WorkspaceTabs = new TabControl();
        CardsTab = new TabItem { Header = "Карточки" };
        EditorTab = new TabItem { Header = "Карточка товара" };
        WorkspaceTabs.Items.Add(CardsTab);
        WorkspaceTabs.Items.Add(EditorTab);
        CardsTab.Content = BuildCardsTab();
        EditorTab.Content = BuildEditorTab();
        Content = WorkspaceTabs;
    }

    /// <summary>
    /// Adds a right and bottom margin of 6, so buttons placed side by side in a row get even
    /// spacing. The click handler is attached exactly once, here.
    /// </summary>
    private static Button LayoutButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Lays children out left to right in argument order with a 6-unit gap below the row. A WPF
    /// element can have only one parent, so a control already placed in another panel cannot be
    /// passed here.
    /// </summary>
    private static StackPanel LayoutRow(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Same as LayoutRow but stacks children top to bottom. The same single-parent rule applies to
    /// each element passed in.
    /// </summary>
    private static StackPanel LayoutStack(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Puts a plain text label directly above its editor, inside one LayoutStack.
    /// </summary>
    private static StackPanel LayoutField(string label, UIElement editor)
        => LayoutStack(new TextBlock { Text = label }, editor);

    /// <summary>
    /// One attribute's editor (NationalCatalogAttributeRow): its name, the value typed or picked
    /// from its presets, the value type where the attribute has types, the axis note and the
    /// problem found in the value. The hint is the name's and the value's tool tip.
    /// </summary>
    private static DataTemplate AttributeEditorTemplate()
    {
        // Each call builds a new template; the required list and the optional list each call it to
        // get their own copy.
        var item = new FrameworkElementFactory(typeof(StackPanel));
        item.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 6));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(NationalCatalogAttributeRow.DisplayName)));
        name.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(NationalCatalogAttributeRow.InputHint)));
        var value = new FrameworkElementFactory(typeof(ComboBox));
        // The value combo is editable, so the user can type a value that is not among
        // PresetValues. The two-way Text binding writes the typed or picked text back into Value.
        value.SetValue(ComboBox.IsEditableProperty, true);
        value.SetValue(FrameworkElement.MinWidthProperty, 240.0);
        value.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        value.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(NationalCatalogAttributeRow.PresetValues)));
        value.SetBinding(ComboBox.TextProperty, new Binding(nameof(NationalCatalogAttributeRow.Value)) { Mode = BindingMode.TwoWay });
        value.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(NationalCatalogAttributeRow.InputHint)));
        var unit = new FrameworkElementFactory(typeof(ComboBox));
        unit.SetValue(FrameworkElement.MinWidthProperty, 90.0);
        unit.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        unit.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(NationalCatalogAttributeRow.ValueTypeOptions)));
        // Picking a type writes the row's ValueType back. UnitVisibility decides whether this
        // combo appears at all.
        unit.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(NationalCatalogAttributeRow.ValueType)) { Mode = BindingMode.TwoWay });
        unit.SetBinding(VisibilityProperty, new Binding(nameof(NationalCatalogAttributeRow.UnitVisibility)));
        var axis = new FrameworkElementFactory(typeof(TextBlock));
        axis.SetBinding(TextBlock.TextProperty, new Binding(nameof(NationalCatalogAttributeRow.AxisNote)));
        axis.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(value);
        row.AppendChild(unit);
        row.AppendChild(axis);
        var problem = new FrameworkElementFactory(typeof(TextBlock));
        problem.SetBinding(TextBlock.TextProperty, new Binding(nameof(NationalCatalogAttributeRow.Problem)));
        // The problem line is drawn in Firebrick and wraps, so long messages stay under the editor
        // instead of widening the list.
        problem.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Firebrick);
        problem.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        item.AppendChild(name);
        item.AppendChild(row);
        item.AppendChild(problem);
        return new DataTemplate { VisualTree = item };
    }

    /// <summary>
    /// Builds the cards list tab: three top rows (filters, actions, quick status filters), a
    /// fixed-width side panel on the right and the cards grid filling the rest. Every control is
    /// stored in a field, so the handlers defined elsewhere in the class can reach it.
    /// </summary>
    private UIElement BuildCardsTab()
    {
        CatalogGroupFilter = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 6, 6) };
        CatalogGroupFilter.SelectionChanged += LocalFilter_Changed;
        ListStatusCombo = new ComboBox { MinWidth = 130, Margin = new Thickness(0, 0, 6, 6) };
        // ListStatusCombo is the only filter wired to ServerFilter_Changed; every other filter
        // control on this row goes to LocalFilter_Changed.
        ListStatusCombo.SelectionChanged += ServerFilter_Changed;
        DetailedStatusCombo = new ComboBox { MinWidth = 130, Margin = new Thickness(0, 0, 6, 6) };
        DetailedStatusCombo.SelectionChanged += LocalFilter_Changed;
        CardsFromDatePicker = new DatePicker { Margin = new Thickness(0, 0, 6, 6) };
        CardsFromDatePicker.SelectedDateChanged += LocalFilter_Changed;
        CardsToDatePicker = new DatePicker { Margin = new Thickness(0, 0, 6, 6) };
        CardsToDatePicker.SelectedDateChanged += LocalFilter_Changed;
        TnvedFilterTextBox = new TextBox { MinWidth = 100, Margin = new Thickness(0, 0, 6, 6) };
        TnvedFilterTextBox.TextChanged += LocalFilter_Changed;
        BrandFilterTextBox = new TextBox { MinWidth = 100, Margin = new Thickness(0, 0, 6, 6) };
        BrandFilterTextBox.TextChanged += LocalFilter_Changed;
        CardSearchTextBox = new TextBox { MinWidth = 160, Margin = new Thickness(0, 0, 6, 6) };
        CardSearchTextBox.TextChanged += LocalFilter_Changed;
        // The order of the arguments is the left-to-right order of the filter row, with the "all
        // cards" button first and the reset button last.
        var filters = LayoutRow(
            LayoutButton("Все карточки", ShowAllCardsButton_Click),
            CatalogGroupFilter, ListStatusCombo, DetailedStatusCombo,
            CardsFromDatePicker, CardsToDatePicker,
            TnvedFilterTextBox, BrandFilterTextBox, CardSearchTextBox,
            LayoutButton("Сбросить", ResetFiltersButton_Click));

        CreateCardButton = LayoutButton("Создать карточку", NewCardButton_Click);
        LoadCardsButton = LayoutButton("Загрузить", LoadCardsButton_Click);
        ModerateAllButton = LayoutButton("На модерацию все", ModerateAllButton_Click);
        SignVisibleButton = LayoutButton("Подписать", SignVisibleButton_Click);
        LoadFullCardsButton = LayoutButton("Полные карточки", LoadFullCardsButton_Click);
        LastLoadText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
        CatalogBusy = new BusyBear();
        CancelCatalogLoad = LayoutButton("Отмена", CancelCatalogLoad_Click);
        // LastLoadText, the busy indicator and the cancel button come last, so they sit at the
        // right end of the actions row.
        var actions = LayoutRow(
            CreateCardButton,
            LayoutButton("Массовый импорт", BulkImportButton_Click),
            LoadCardsButton, ModerateAllButton, SignVisibleButton, LoadFullCardsButton,
            LayoutButton("Экспорт", ExportCardsButton_Click),
            LayoutButton("Штрихкоды маркетплейсов", MarketplaceButton_Click),
            LayoutButton("Колонки", ConfigureCardColumnsButton_Click),
            LastLoadText, CatalogBusy, CancelCatalogLoad);

        // Each quick filter's Tag is the status kind it keeps (QuickFilter_Checked); "Все" keeps all.
        QuickAll = new RadioButton { Content = "Все", Tag = "", IsChecked = true, Margin = new Thickness(0, 0, 10, 0) };
        // The quick filters are radio buttons with no GroupName, so they share one exclusive group
        // through their common parent row. QuickAll starts checked.
        QuickAll.Checked += QuickFilter_Checked;
        QuickPublished = new RadioButton { Content = "Опубликованные", Tag = AppText.AppCatalogPublishedStatus, Margin = new Thickness(0, 0, 10, 0) };
        QuickPublished.Checked += QuickFilter_Checked;
        QuickDraft = new RadioButton { Content = "Черновики", Tag = AppText.AppCatalogDraftStatus, Margin = new Thickness(0, 0, 10, 0) };
        QuickDraft.Checked += QuickFilter_Checked;
        QuickNotSigned = new RadioButton { Content = "Не подписаны", Tag = AppText.AppCatalogSignRequiredStatus, Margin = new Thickness(0, 0, 10, 0) };
        QuickNotSigned.Checked += QuickFilter_Checked;
        QuickModeration = new RadioButton { Content = "На модерации", Tag = AppText.AppCatalogModerationStatus, Margin = new Thickness(0, 0, 10, 0) };
        QuickModeration.Checked += QuickFilter_Checked;
        QuickErrors = new RadioButton { Content = "С ошибками", Tag = AppText.AppCatalogErrorStatus, Margin = new Thickness(0, 0, 10, 0) };
        QuickErrors.Checked += QuickFilter_Checked;
        CardsCountText = new TextBlock();
        // CardsCountText shares the quick-filter row and sits after the last radio button.
        var quick = LayoutRow(QuickAll, QuickPublished, QuickDraft, QuickNotSigned, QuickModeration, QuickErrors, CardsCountText);

        // The row's own columns; attribute columns follow them (AddAttributeColumn). The
        // constructor shows the manager-facing ones by header and hides the rest.
        CardsGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
        // The order of the array is the column order. Each entry becomes a read-only text column
        // bound by property name, and nameof keeps each path in step with renames in
        // NationalCatalogCardRow.
        foreach (var (header, path) in new[]
        {
            ("№", nameof(NationalCatalogCardRow.Number)),
            ("Статус", nameof(NationalCatalogCardRow.StatusChipText)),
            ("GTIN", nameof(NationalCatalogCardRow.DisplayGtin)),
            ("Наименование товара", nameof(NationalCatalogCardRow.GoodName)),
            ("Бренд", nameof(NationalCatalogCardRow.BrandName)),
            ("ТН ВЭД", nameof(NationalCatalogCardRow.Tnved)),
            ("Товарная группа", nameof(NationalCatalogCardRow.Categories)),
            ("Обновление", nameof(NationalCatalogCardRow.ChangedDateDisplay)),
            ("Время обновления", nameof(NationalCatalogCardRow.ChangedTimeDisplay)),
            ("ID товара", nameof(NationalCatalogCardRow.GoodId)),
            ("Статус в каталоге", nameof(NationalCatalogCardRow.StatusDisplay)),
            ("Детальный статус", nameof(NationalCatalogCardRow.DetailedStatusDisplay)),
            ("Артикул", nameof(NationalCatalogCardRow.Article)),
            ("Вид товара", nameof(NationalCatalogCardRow.Kind)),
            ("Цвет", nameof(NationalCatalogCardRow.Color)),
            ("Пол", nameof(NationalCatalogCardRow.Gender)),
            ("Размер", nameof(NationalCatalogCardRow.Size)),
            ("Система размера", nameof(NationalCatalogCardRow.SizeType)),
            ("Состав", nameof(NationalCatalogCardRow.Composition)),
            ("Технический регламент", nameof(NationalCatalogCardRow.TechnicalRegulations)),
            ("Декларация", nameof(NationalCatalogCardRow.Declaration)),
            ("Производитель", nameof(NationalCatalogCardRow.ProducerName)),
            ("ИНН производителя", nameof(NationalCatalogCardRow.ProducerInn)),
            ("Создана", nameof(NationalCatalogCardRow.CreatedDisplay)),
            ("Опубликована", nameof(NationalCatalogCardRow.PublishedDisplay)),
            ("Карточка загружена", nameof(NationalCatalogCardRow.DetailsLoadedDisplay))
        })
            CardsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        // Grid selection and double-click go to their own handlers. AutoGenerateColumns is off, so
        // only the columns added above (plus any added later) appear.
        CardsGrid.SelectionChanged += CardsGrid_SelectionChanged;
        CardsGrid.MouseDoubleClick += CardsGrid_MouseDoubleClick;

        SideTitleText = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        SideSubtitleText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SideTnvedText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SideCheckTnved = LayoutButton("Проверить ТН ВЭД", SideCheckTnved_Click);
        SideErrorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The error text sits in a padded Border, so that Border can be styled or hidden as a
        // single block.
        SideErrorBox = new Border { Child = SideErrorText, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 6) };
        ModerateSelectedButton = LayoutButton("На модерацию", ModerateSelectedButton_Click);
        // Each attribute shows its group's heading only where a new group starts (GroupVisibility).
        var sideItem = new FrameworkElementFactory(typeof(StackPanel));
        // The side list item stacks the group heading, the attribute name at 0.7 opacity and the
        // value, all wrapping within the panel's width.
        sideItem.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));
        var sideGroup = new FrameworkElementFactory(typeof(TextBlock));
        sideGroup.SetBinding(TextBlock.TextProperty, new Binding(nameof(SideAttribute.Group)));
        sideGroup.SetBinding(VisibilityProperty, new Binding(nameof(SideAttribute.GroupVisibility)));
        sideGroup.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        sideGroup.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 2));
        var sideName = new FrameworkElementFactory(typeof(TextBlock));
        sideName.SetBinding(TextBlock.TextProperty, new Binding(nameof(SideAttribute.Name)));
        sideName.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        sideName.SetValue(UIElement.OpacityProperty, 0.7);
        var sideValue = new FrameworkElementFactory(typeof(TextBlock));
        sideValue.SetBinding(TextBlock.TextProperty, new Binding(nameof(SideAttribute.Value)));
        sideValue.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        sideItem.AppendChild(sideGroup);
        sideItem.AppendChild(sideName);
        sideItem.AppendChild(sideValue);
        // Each SideAttribute is drawn with the template built above. The list's double-click goes
        // to ViewCardGrid_MouseDoubleClick.
        SideAttributesList = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = sideItem } };
        SideAttributesList.MouseDoubleClick += ViewCardGrid_MouseDoubleClick;
        // The side panel has a fixed width of 320, and its content scrolls vertically when it is
        // taller than the window.
        CardSidePanel = new Border
        {
            Width = 320,
            Padding = new Thickness(8),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = LayoutStack(
                    LayoutButton("Закрыть", CloseSidePanel_Click),
                    SideTitleText, SideSubtitleText,
                    LayoutRow(SideTnvedText, SideCheckTnved),
                    SideErrorBox,
                    LayoutRow(
                        LayoutButton("Открыть", OpenSelectedCardButton_Click),
                        LayoutButton("Просмотр", ViewCardButton_Click),
                        LayoutButton("Копировать GTIN", CopySelectedGtinButton_Click),
                        ModerateSelectedButton),
                    SideAttributesList)
            }
        };

        // DockPanel fills its last child by default. The order of adding matters: the three top
        // rows stack downward in the order added, the side panel takes the right edge, and
        // CardsGrid, added last, takes the remaining space.
        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(filters, Dock.Top);
        DockPanel.SetDock(actions, Dock.Top);
        DockPanel.SetDock(quick, Dock.Top);
        DockPanel.SetDock(CardSidePanel, Dock.Right);
        root.Children.Add(filters);
        root.Children.Add(actions);
        root.Children.Add(quick);
        root.Children.Add(CardSidePanel);
        root.Children.Add(CardsGrid);
        return root;
    }

    /// <summary>
    /// Builds the editor tab: a header row on top, the batch area docked at the bottom and the
    /// scrolling card form filling the space between them.
    /// </summary>
    private UIElement BuildEditorTab()
    {
        EditorTitleText = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        ProductGroupContextText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        var header = LayoutRow(LayoutButton("К списку карточек", ShowAllCardsButton_Click),
            LayoutButton("Новая карточка", NewCard_Click), EditorTitleText, ProductGroupContextText);

        GtinTextBox = new TextBox();
        GoodIdTextBox = new TextBox();
        TnvedPromptText = new TextBlock { Text = "Код ТН ВЭД" };
        // TnvedTextBox is an editable ComboBox. Its Text is what CurrentTnvedInput reads, whether
        // typed or picked from the drop-down.
        TnvedTextBox = new ComboBox { IsEditable = true, MinWidth = 240, Margin = new Thickness(0, 0, 6, 0) };
        TnvedTextBox.KeyUp += TnvedTextBox_KeyUp;
        TnvedTextBox.DropDownClosed += TnvedCombo_DropDownClosed;
        CategoryCombo = new ComboBox();
        CategoryCombo.SelectionChanged += CategoryCombo_SelectionChanged;
        OkpdLabel = new TextBlock { Text = "ОКПД2" };
        OkpdCombo = new ComboBox { IsEditable = true };
        // Several fields report a change through StructuredField_Changed only on LostFocus, so
        // typing does not trigger it keystroke by keystroke.
        OkpdCombo.LostFocus += StructuredField_Changed;
        OkpdHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        LoadModelButton = LayoutButton("Загрузить атрибуты", LoadModelButton_Click);
        BrandTextBox = new TextBox();
        BrandTextBox.LostFocus += StructuredField_Changed;
        CardTypeCombo = new ComboBox();
        // Changing the card type goes to CardTypeChanged. SetContentsPanel, which holds the set
        // contents and the package unit, is a separate panel that can be shown or hidden as a
        // unit.
        CardTypeCombo.SelectionChanged += CardTypeChanged;
        SetContentsBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        PackageUnitCombo = new ComboBox();
        SetContentsPanel = LayoutStack(LayoutField("Состав набора", SetContentsBox), LayoutField("Единица упаковки", PackageUnitCombo));

        ArticleLabel = new TextBlock { Text = "Артикул" };
        ArticleTypeCombo = new ComboBox { MinWidth = 140, Margin = new Thickness(0, 0, 6, 0) };
        ArticleTypeCombo.SelectionChanged += StructuredField_Changed;
        ArticleTextBox = new TextBox();
        ArticleTextBox.LostFocus += ProductIdentity_Changed;
        // The type combo sits in an Auto column and the text box in a star column, so the article
        // text box takes all the remaining width.
        ArticlePanel = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        ArticlePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ArticlePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(ArticleTypeCombo, 0);
        Grid.SetColumn(ArticleTextBox, 1);
        ArticlePanel.Children.Add(ArticleTypeCombo);
        ArticlePanel.Children.Add(ArticleTextBox);

        ProductKindLabel = new TextBlock { Text = "Вид товара" };
        ProductKindCombo = new ComboBox { IsEditable = true };
        ProductKindCombo.KeyUp += ProductKindCombo_KeyUp;
        ProductKindCombo.LostFocus += ProductIdentity_Changed;
        // The product kind and gender combos call ProductIdentity_Changed on both SelectionChanged
        // and LostFocus, so that handler can run more than once for a single edit.
        ProductKindCombo.SelectionChanged += ProductIdentity_Changed;
        ColorLabel = new TextBlock { Text = "Цвет" };
        ColorTextBox = new ComboBox { IsEditable = true };
        ColorTextBox.KeyUp += ColorCombo_KeyUp;
        ColorTextBox.LostFocus += StructuredField_Changed;
        GenderLabel = new TextBlock { Text = "Целевой пол" };
        GenderCombo = new ComboBox();
        GenderCombo.LostFocus += ProductIdentity_Changed;
        GenderCombo.SelectionChanged += ProductIdentity_Changed;

        SizeLabel = new TextBlock { Text = "Размер" };
        SizeSystemCombo = new ComboBox { MinWidth = 140, Margin = new Thickness(0, 0, 6, 0) };
        SizeSystemCombo.SelectionChanged += SizeSystemCombo_SelectionChanged;
        SizeTextBox = new TextBox { MinWidth = 100, Margin = new Thickness(0, 0, 6, 0) };
        // The size box handles KeyDown, while the TNVED, kind and color combos handle KeyUp.
        SizeTextBox.KeyDown += SizeTextBox_KeyDown;
        SizeHintText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var chip = new FrameworkElementFactory(typeof(StackPanel));
        chip.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        chip.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        var chipText = new FrameworkElementFactory(typeof(TextBlock));
        // A Binding with no path binds to the item itself, so each chip's text is the size item.
        // The remove button carries the same item in its Tag for RemoveSizeChip_Click.
        chipText.SetBinding(TextBlock.TextProperty, new Binding());
        var chipRemove = new FrameworkElementFactory(typeof(Button));
        chipRemove.SetValue(ContentControl.ContentProperty, "×");
        chipRemove.SetBinding(FrameworkElement.TagProperty, new Binding());
        chipRemove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RemoveSizeChip_Click));
        chip.AppendChild(chipText);
        chip.AppendChild(chipRemove);
        // The chips use a WrapPanel as the items panel, so they flow onto new lines instead of
        // growing one long row.
        var chipsPanel = new FrameworkElementFactory(typeof(WrapPanel));
        SizeChipsControl = new ItemsControl
        {
            ItemTemplate = new DataTemplate { VisualTree = chip },
            ItemsPanel = new ItemsPanelTemplate(chipsPanel)
        };
        // Extended selection lets the user pick several sizes with Ctrl or Shift. The list is
        // capped at 160 units high.
        SizeOptionsList = new ListBox { MaxHeight = 160, SelectionMode = SelectionMode.Extended };
        SizeOptionsList.SelectionChanged += SizeOptionsList_SelectionChanged;
        SizePreviewText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SizePanel = LayoutStack(
            LayoutRow(SizeSystemCombo, SizeTextBox, LayoutButton("Добавить", AddSizeButton_Click)),
            SizeHintText, SizeChipsControl, SizeOptionsList,
            LayoutButton("Удалить выбранные размеры", RemoveSizeButton_Click), SizePreviewText);

        TechnicalRegulationLabel = new TextBlock { Text = "Нормативный документ" };
        TechnicalRegulationCombo = new ComboBox();
        TechnicalRegulationCombo.LostFocus += StructuredField_Changed;
        CompositionLabel = new TextBlock { Text = "Состав" };
        CompositionTextBox = new TextBox();
        CompositionTextBox.LostFocus += StructuredField_Changed;
        GoodNameTextBox = new TextBox { TextWrapping = TextWrapping.Wrap };
        // The name box reacts both while typing (TextChanged) and when focus leaves (LostFocus).
        // NameHintText below it wraps.
        GoodNameTextBox.TextChanged += GoodNameTextBox_TextChanged;
        GoodNameTextBox.LostFocus += GoodNameTextBox_LostFocus;
        NameHintText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // The order of the LayoutStack arguments is the top-to-bottom order of the main form
        // fields.
        CardIdentifiersGroup = new GroupBox
        {
            Header = "Основные данные",
            Margin = new Thickness(0, 0, 0, 8),
            Content = LayoutStack(
                LayoutField("GTIN", GtinTextBox),
                LayoutRow(LayoutButton("Загрузить карточку", LoadCardButton_Click), LayoutButton("Создать GTIN", GenerateGtinButton_Click)),
                LayoutField("ID товара", GoodIdTextBox),
                LayoutStack(TnvedPromptText, LayoutRow(TnvedTextBox, LayoutButton("Проверить", EditorCheckTnved_Click))),
                LayoutField("Категория", CategoryCombo),
                LayoutStack(OkpdLabel, OkpdCombo, OkpdHint),
                LoadModelButton,
                LayoutField("Товарный знак", BrandTextBox),
                LayoutField("Тип карточки", CardTypeCombo),
                SetContentsPanel,
                LayoutStack(ArticleLabel, ArticlePanel),
                LayoutStack(ProductKindLabel, ProductKindCombo),
                LayoutStack(ColorLabel, ColorTextBox),
                LayoutStack(GenderLabel, GenderCombo),
                LayoutStack(SizeLabel, SizePanel),
                LayoutStack(TechnicalRegulationLabel, TechnicalRegulationCombo),
                LayoutStack(CompositionLabel, CompositionTextBox),
                LayoutField("Наименование", GoodNameTextBox),
                NameHintText)
        };

        CategoryAttributesTitleText = new TextBlock { FontWeight = FontWeights.SemiBold };
        RequiredCounterText = new TextBlock();
        // Required and optional attributes get separate copies of the same editor template.
        RequiredAttributesControl = new ItemsControl { ItemTemplate = AttributeEditorTemplate() };
        // The required editors are grouped by EditorGroup (the constructor); each group gets its heading.
        var groupHeader = new FrameworkElementFactory(typeof(TextBlock));
        groupHeader.SetBinding(TextBlock.TextProperty, new Binding(nameof(CollectionViewGroup.Name)));
        groupHeader.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        groupHeader.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 2));
        // A GroupStyle shows headers only when the ItemsSource is a grouped collection view. Each
        // header binds to CollectionViewGroup.Name, which is the group key.
        RequiredAttributesControl.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = groupHeader } });
        OptionalAttributesControl = new ItemsControl { ItemTemplate = AttributeEditorTemplate() };
        // An Expander starts collapsed by default, so optional attributes stay hidden until the
        // user opens them.
        OptionalAttributesExpander = new Expander { Header = "Необязательные атрибуты", Content = OptionalAttributesControl };
        AttributesGrid = new DataGrid { MaxHeight = 240 };
        PermissionRequirementText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CategoryAttributesGroup = new GroupBox
        {
            Header = "Атрибуты категории",
            Margin = new Thickness(0, 0, 0, 8),
            Content = LayoutStack(
                LayoutRow(CategoryAttributesTitleText, RequiredCounterText),
                RequiredAttributesControl,
                OptionalAttributesExpander,
                AttributesGrid,
                LayoutRow(LayoutButton("Добавить атрибут", AddAttributeButton_Click), LayoutButton("Удалить атрибут", RemoveAttributeButton_Click)),
                PermissionRequirementText)
        };

        PermissionTypeCombo = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 6, 0) };
        PermissionNumberTextBox = new TextBox { MinWidth = 160, Margin = new Thickness(0, 0, 6, 0) };
        PermissionDatePicker = new DatePicker { Margin = new Thickness(0, 0, 6, 0) };
        PermissionDocumentsList = new ListBox { MaxHeight = 160 };
        // The permission row stacks the type, the number, the date and a check button above the
        // list of documents.
        PermissionDocumentsGroup = new GroupBox
        {
            Header = "Разрешительные документы",
            Margin = new Thickness(0, 0, 0, 8),
            Content = LayoutStack(
                LayoutRow(PermissionTypeCombo, PermissionNumberTextBox, PermissionDatePicker, LayoutButton("Проверить", CheckPermissionButton_Click)),
                PermissionDocumentsList)
        };

        ValidationErrorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        PublicationAgreementCheckBox = new CheckBox { Content = "Согласен на публикацию сведений", Margin = new Thickness(0, 0, 0, 6) };
        SaveDraftButton = LayoutButton("Сохранить черновик", SaveDraftButton_Click);
        ModerateButton = LayoutButton("На модерацию", ModerateButton_Click);
        SignButton = LayoutButton("Подписать", SignButton_Click);
        FeedIdTextBox = new TextBox { MinWidth = 160, Margin = new Thickness(0, 0, 6, 6) };
        DownloadTemplateButton = LayoutButton("Скачать шаблон", DownloadTemplateButton_Click);
        BulkImportButton = LayoutButton("Массовый импорт", BulkImportButton_Click);
        // The result box is read-only and wraps. It is at least 80 units high and scrolls when its
        // text is longer than that.
        ResultTextBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // StatusText lives on the editor form, but RunAsync writes it for operations started from
        // either tab.
        StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // The whole card form scrolls as one unit, from the identifiers group down to StatusText
        // at the bottom.
        EditorFormScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = LayoutStack(
                CardIdentifiersGroup,
                CategoryAttributesGroup,
                PermissionDocumentsGroup,
                LayoutButton("Добавить в пакет", AddProductToBatchButton_Click),
                ValidationErrorText,
                PublicationAgreementCheckBox,
                LayoutRow(LayoutButton("Проверить", ValidateButton_Click), SaveDraftButton, ModerateButton, SignButton),
                LayoutRow(FeedIdTextBox, LayoutButton("Статус обработки", FeedStatusButton_Click), DownloadTemplateButton, BulkImportButton),
                ResultTextBox,
                StatusText)
        };

        BatchDescriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The status button binds nothing itself. As in any cell template, its DataContext is that
        // row's item when BatchStatusButton_Click runs.
        var statusButton = new FrameworkElementFactory(typeof(Button));
        statusButton.SetValue(ContentControl.ContentProperty, "Статус");
        statusButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(BatchStatusButton_Click));
        ProductBatchGrid = new DataGrid { MaxHeight = 240 };
        ProductBatchGrid.Columns.Add(new DataGridTemplateColumn { Header = "Статус", CellTemplate = new DataTemplate { VisualTree = statusButton } });
        ProductBatchGrid.PreviewKeyDown += ProductBatchGrid_PreviewKeyDown;
        ProductBatchGrid.MouseDoubleClick += ProductBatchGrid_MouseDoubleClick;
        EmptyBatchHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BatchStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RemoveBatchButton = LayoutButton("Удалить строки", RemoveBatchRowsButton_Click);
        CheckBatchButton = LayoutButton("Проверить пакет", ValidateBatchButton_Click);
        SaveBatchDraftsButton = LayoutButton("Сохранить черновики", SaveBatchDraftsButton_Click);
        SendBatchModerationButton = LayoutButton("Отправить на модерацию", SendBatchModerationButton_Click);
        // The batch area stacks its description, grid, empty hint, status line and a row of batch
        // actions.
        var batch = LayoutStack(
            BatchDescriptionText,
            ProductBatchGrid,
            EmptyBatchHint,
            BatchStatusText,
            LayoutRow(RemoveBatchButton, LayoutButton("Создать GTIN", GenerateBatchGtinsButton_Click), CheckBatchButton,
                LayoutButton("Показать ошибку", ShowBatchErrorButton_Click), SaveBatchDraftsButton, SendBatchModerationButton));

        // The header docks at the top and the batch at the bottom before the form is added. The
        // form, added last, fills the space between them, so the batch panel stays visible while
        // the form scrolls.
        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(batch, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(batch);
        root.Children.Add(EditorFormScrollViewer);
        return root;
    }

    /// <summary>
    /// Lookups ignore case, so "gtin" matches "GTIN". The set is static and shared by every window
    /// instance.
    /// </summary>
    private static readonly HashSet<string> FixedAttributeColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "GTIN", "Наименование товара", "Товарный знак", "код ТН ВЭД"
    };
}
