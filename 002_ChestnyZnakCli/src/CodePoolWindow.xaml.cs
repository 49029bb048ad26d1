using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

/// <summary>
/// Readable inventory of already fetched codes: codes are not generated from GTIN/date/rolls,
/// they are stored in a local file by organisation INN and then printed selectively.
/// </summary>
/// <remarks>
/// Opened from the warehouse section by <see cref="WarehousePage"/>'s «Пулы кодов» button: the whole
/// pool by GTIN and the printed list, whose «Вернуть в пул» makes printed codes printable again.
/// The page marks this window's prints as printed (PrintQueued) as it does its own. This file also
/// holds the pool's shared types (CodePoolGroup, PoolPrintQueuedEventArgs, CodeRowColors,
/// CodeRowHighlightConverter).
/// </remarks>
public partial class CodePoolWindow : UserControl
{
    private readonly string _organisationInn;
    private readonly string _productGroup;
    private readonly NationalCatalogClient _catalogClient;

    private readonly ObservableCollection<CodePoolGroup> _groups = new();
    private readonly ObservableCollection<CodePoolGroup> _printedGroups = new();

    private readonly Dictionary<string, string> _namesByGtin = new(StringComparer.Ordinal);

    public event EventHandler<PoolPrintQueuedEventArgs>? PrintQueued;

    public CodePoolWindow(string organisationInn, string productGroup, NationalCatalogClient catalogClient)
    {
        InitializeComponent();
        _organisationInn = organisationInn;
        _productGroup = productGroup;
        _catalogClient = catalogClient;
        PoolGrid.ItemsSource = _groups;
        PrintedGrid.ItemsSource = _printedGroups;
        PoolGrid.SelectionChanged += (_, _) => UpdateSelection();
        Reload();
        _ = EnrichNamesAsync();
    }

    /// <summary>Updates the view of the persistent pool. The data itself remains in a file.</summary>
    public void Refresh() => Reload();

    private void Reload()
    {
        // The files are not deleted: the pool remains a reusable inventory.
        // The upper list shows only codes available for printing.
        var groups = CodePoolStore.LoadGroups(
                _organisationInn,
                _productGroup,
                new[] { GeneratedCodeStates.Printable })
            .Select(x => new CodePoolGroup(x.OrderId, x.Gtin, x.ReleaseMethod, Array.Empty<string>(), NameFor(x.Gtin), x.Count, x.ProductGroup, x.Status))
            .OrderBy(x => x.Gtin)
            .ThenBy(x => x.OrderId)
            .ToList();
        _groups.Clear();
        foreach (var group in groups)
            _groups.Add(group);
        // Selecting the first row also fires SelectionChanged, which fills the quantity box with
        // that group's full count.
        if (_groups.Count > 0)
            PoolGrid.SelectedIndex = 0;
        SummaryText.Text = $"В фильтре доступно к печати: {_groups.Sum(x => x.AvailableCount)} шт.";

        // Excluded codes are not deleted; they can be returned to the pool if needed.
        var printed = CodePoolStore.LoadGroups(
                _organisationInn,
                _productGroup,
                new[]
                {
                    CisStatusSynchronizer.ExcludedBecauseConsumed,
                    CisStatusSynchronizer.ExcludedFromLocalList
                })
            .Select(x => new CodePoolGroup(
                x.OrderId,
                x.Gtin,
                x.ReleaseMethod,
                Array.Empty<string>(),
                NameFor(x.Gtin),
                x.Count,
                x.ProductGroup,
                x.Status)
            {
                StatusDisplay = x.Status == CisStatusSynchronizer.ExcludedFromLocalList
                    ? "Исключен из списка"
                    : "Выведен из пула"
            })
            .OrderBy(x => x.Gtin)
            .ThenBy(x => x.OrderId)
            .ToList();
        _printedGroups.Clear();
        foreach (var group in printed)
            _printedGroups.Add(group);
        PrintedSummaryText.Text = $"В excluded_from_list / cleared: {_printedGroups.Sum(x => x.AvailableCount)} шт.";
    }

    private string NameFor(string gtin) =>
        _namesByGtin.GetValueOrDefault(gtin, "");

    private async Task EnrichNamesAsync()
    {
        // Names are optional: the pool works without them
        try
        {
            // GTINs are read for the whole organisation and product group, not only the printable
            // ones, so the excluded list also receives names.
            var gtins = CodePoolStore.LoadDistinctGtins(_organisationInn, _productGroup).ToList();
            if (gtins.Count == 0)
                return;
            var cards = await _catalogClient.GetProductInfoAsync(gtins);
            foreach (var card in cards.Where(x => !string.IsNullOrWhiteSpace(x.Gtin)))
                _namesByGtin[LabelCatalogData.NormalizeGtin(card.Gtin)] = card.GoodName ?? "";
            // Reload runs again after names arrive so the rows, which take their name once at
            // construction, are rebuilt with it.
            Reload();
        }
        catch
        {
            // Catalog недоступен — пулы показываются по GTIN, без наименований
        }
    }

    private void UpdateSelection()
    {
        if (PoolGrid.SelectedItem is not CodePoolGroup group)
            return;
        // By default, the whole package is offered: "Print entire package" is one click
        QuantityTextBox.Text = group.AvailableCount.ToString();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PoolGrid.SelectedItem is not CodePoolGroup row)
                throw new InvalidOperationException("Выбери GTIN в списке пулов.");
            // The quantity must lie between 1 and the group's available count; with a count of 0
            // no value passes, so an empty group cannot be printed.
            if (!int.TryParse(QuantityTextBox.Text, out var quantity) || quantity < 1 || quantity > row.AvailableCount)
                throw new InvalidOperationException($"Количество должно быть от 1 до {row.AvailableCount}.");

            // Only the requested number of codes is taken; the file does not change.
            var liveCodes = CodePoolStore.LoadCodes(_organisationInn, row.ProductGroup, row.OrderId, row.Gtin, row.Status, quantity);

            var preselectedRows = liveCodes
                .Select(code => new LabelCodeItem
                {
                    Code = code,
                    ProductGroup = row.ProductGroup,
                    Gtin = row.Gtin,
                    ProductName = row.NomenclatureName
                })
                .ToList();

            var window = new LabelPrintWindow(preselectedRows, _catalogClient)
            {
                Owner = Window.GetWindow(this)
            };
            // The pool is reloaded only after the print window reports a queued print; closing the
            // dialog without printing leaves the lists untouched.
            window.PrintQueued += (_, args) =>
            {
                // The handler captures this row, so the release method passed on is that of the
                // group chosen when printing began.
                PrintQueued?.Invoke(this, new PoolPrintQueuedEventArgs(row.ReleaseMethod, args.Items));
                Reload();
            };
            window.ShowDialog();
        }
        catch (Exception error)
        {
            MessageBox.Show(Window.GetWindow(this), error.Message, "Пулы кодов", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReturnToPoolButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PrintedGrid.SelectedItem is not CodePoolGroup row)
                throw new InvalidOperationException("Выбери составной в списке отработавших кодов.");
            // All codes of the selected excluded group are loaded, using its full count as the
            // limit, so the whole group goes back to the pool at once.
            var codes = CodePoolStore.LoadCodes(_organisationInn, row.ProductGroup, row.OrderId, row.Gtin, row.Status, row.AvailableCount);
            CodePoolStore.ReturnToPool(_organisationInn, codes);
            // Reload is needed because both lists change: the group leaves the lower list and its
            // codes count towards the upper one again.
            Reload();
        }
        catch (Exception error)
        {
            MessageBox.Show(Window.GetWindow(this), error.Message, "Пулы кодов", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>The pool status of codes that can be printed (CodePoolWindow's upper list).</summary>
public static class GeneratedCodeStates
{
    public const string Printable = CodePoolStore.StatusAvailable;
}

/// <summary>
/// Pool statuses of codes out of the printable list (CodePoolWindow's lower list): printed codes
/// are excluded from the list and can be returned to the pool; applied codes are consumed.
/// </summary>
public static class CisStatusSynchronizer
{
    public const string ExcludedFromLocalList = CodePoolStore.StatusPrinted;
    public const string ExcludedBecauseConsumed = CodePoolStore.StatusApplied;
}

public sealed class CodePoolGroup
{
    private readonly int? _totalCount;

    /// <summary>
    /// With a total count given, AvailableCount reports it and the codes list may be empty, as the
    /// pool lists do; without one, the count is the list length.
    /// </summary>
    public CodePoolGroup(string orderId, string gtin, string releaseMethod, IReadOnlyList<string> codes, string nomenclatureName = "", int? totalCount = null, string productGroup = "", string status = "")
    {
        _totalCount = totalCount;
        OrderId = orderId;
        Gtin = gtin;
        NomenclatureName = nomenclatureName;
        ReleaseMethod = releaseMethod;
        ProductGroup = productGroup;
        Status = status;
        Codes = codes;
        StatusDisplay = "";
    }

    public string OrderId { get; }
    public string Gtin { get; }
    public string NomenclatureName { get; }

    /// <summary>Display name (or GTIN if the name is not loaded yet).</summary>
    public string GtinDisplay => string.IsNullOrWhiteSpace(NomenclatureName)
        ? Gtin
        : $"{NomenclatureName} (GTIN {Gtin})";
    public string ReleaseMethod { get; }
    public string ProductGroup { get; }
    public string Status { get; }
    /// <summary>
    /// Release methods without a known Russian name show the raw value, or a placeholder when it is
    /// empty.
    /// </summary>
    public string ReleaseMethodDisplay =>
        SuzReference.ReleaseMethodTypeNamesRu.GetValueOrDefault(ReleaseMethod, ReleaseMethod.Length == 0 ? "(метод выпуска не указан)" : ReleaseMethod);
    public IReadOnlyList<string> Codes { get; }

    /// <summary>How many codes from the group are available for printing.</summary>
    public int AvailableCount => _totalCount ?? Codes.Count;

    /// <summary>Status text shown for excluded groups.</summary>
    public string StatusDisplay { get; init; }
}

public sealed class PoolPrintQueuedEventArgs : EventArgs
{
    public PoolPrintQueuedEventArgs(string releaseMethod, IReadOnlyList<LabelCodeItem> items)
    {
        ReleaseMethod = releaseMethod;
        Items = items;
    }

    public string ReleaseMethod { get; }
    public IReadOnlyList<LabelCodeItem> Items { get; }
}

public static class CodeRowColors
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(string), typeof(CodeRowColors),
            new PropertyMetadata(""));

    /// <summary>The status properties of the code status window's rows (CodeStatusWindow).</summary>
    public static readonly string[] CisCode = ["Status", "ExtraStatus", "Result"];

    public static string GetKind(DependencyObject element) => (string)element.GetValue(KindProperty);
    public static void SetKind(DependencyObject element, string value) => element.SetValue(KindProperty, value);

    /// <summary>Maps combined CIS status and printing status to the row category in the table.</summary>
    public static string Classify(params string?[] statuses)
    {
        // Blank statuses are dropped before joining, and the text is lower-cased with ё folded to
        // е, so that "отклонён" and "отклонен" match the same substring.
        var combined = string.Join(' ', statuses.Where(s => !string.IsNullOrWhiteSpace(s)))
            .ToLowerInvariant().Replace('ё', 'е');
        if (combined.Length == 0) return "";

        // Problems have priority: withdrawal, rejection, incorrect owner,
        // discrepancy with order data, catalog error, cannot be fetched
        if (combined.Contains("выведен") || combined.Contains("отклонен")
            || combined.Contains("не принадлежит организации")
            || combined.Contains("отличается от сбор")
            || combined.Contains("неверн") || combined.Contains("нельзя запросить"))
            return "problem";

        // Already used in the printout: provider queue or selected fragment/print log
        if (combined.Contains("печатается на стороне") || combined.Contains("принят в очередь")
            || combined.Contains("печать запрошена"))
            return "printed";

        // Available for print process
        if (combined.Contains("доступен для печати") || combined.Contains("verified")
            || combined.Contains("справочнике"))
            return "good";

        // Text that matches no known marker gets an empty category, the same as an all-blank
        // input, so the row keeps the default background.
        return "";
    }

    /// <summary>
    /// Subscribes the grid to adding rows: on each LoadingRow the row item is read, the given status
    /// properties are taken from it and the row's Kind is set, which the row style uses for the background.
    /// </summary>
    public static void Attach(DataGrid grid, params string[] statusProperties)
    {
        grid.LoadingRow += (_, e) =>
        {
            var item = e.Row.Item;
            // Status properties are read by name via reflection; a missing property or a null
            // value yields null, which Classify skips, so a wrong name leaves the row uncoloured
            // rather than throwing.
            var statuses = item is null
                ? Array.Empty<string?>()
                : statusProperties.Select(name =>
                    item.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(item)?.ToString()).ToArray();
            // The Kind is set on every LoadingRow because rows are recycled and must not keep the
            // category of the item they showed before.
            SetKind(e.Row, Classify(statuses));
        };
    }
}

/// <summary>
/// Colors DataGridRow by the CIS status and the owner INN; the values come in
/// through a multibinding.
/// </summary>
public sealed class CodeRowHighlightConverter : System.Windows.Data.IMultiValueConverter
{
    // The colors are the same as the results window highlighting
    private static readonly System.Windows.Media.Brush ProblemBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFC, 0xE8, 0xE8));
    private static readonly System.Windows.Media.Brush GoodBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE3, 0xF3, 0xE9));
    private static readonly System.Windows.Media.Brush EmittedBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF4, 0xCC));
    private static readonly System.Windows.Media.Brush NeutralBrush = System.Windows.Media.Brushes.Transparent;

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A row still loading its info stays neutral, so a half-filled status or INN cannot
        // produce a false problem colour.
        if (values.Length < 2 || values[0] is not CisResult row || row.InfoLoading)
            return NeutralBrush;
        var gtinDigits = Digits(values[1]?.ToString());
        var inn = Digits(row.OwnerInn);
        var status = (row.Status ?? "").ToUpperInvariant();
        // An owner INN differing from the digits of the second bound value counts as a problem;
        // when either side has no digits, there is no comparison and no mismatch.
        var ownerMismatch = inn.Length > 0 && gtinDigits.Length > 0 && inn != gtinDigits;
        var withdrawn = row.MarkWithdraw == true || status == "WRITTEN_OFF" || status == "WITHDRAWN" || status == "RETIRED";
        // Withdrawal or owner mismatch wins over any status, so a withdrawn INTRODUCED code still
        // shows as a problem.
        if (withdrawn || ownerMismatch) return ProblemBrush;    // problems first
        if (status == "INTRODUCED") return GoodBrush;           // in use
        if (status == "EMITTED") return EmittedBrush;           // released but not printed yet
        return NeutralBrush;                                    // everything else: default, unchanged
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();

    /// <summary>
    /// Keeps only the digits, so spacing or prefixes do not affect the INN comparison; a null gives
    /// an empty string.
    /// </summary>
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
}
