/*
 * Turns a list of scanned unit marking codes into an aggregation plan, saves it as a JSON draft,
 * and walks the user through labels, checks, submission and introduction. A plan is either SSCC
 * boxes built from a GS1 company prefix, or group packs whose pack codes are already among the
 * scanned rows. The constructor filters and deduplicates the rows and groups them by GTIN.
 * Calculate turns the form settings into a PlanState, and Render redraws the summary, the grid and
 * the step cards from that state. Every button goes through Run, which takes an exclusive lock
 * file on the current draft and reloads it from disk before the action. FormAsync saves
 * SubmissionUncertain before each upload and records each returned document id, so an interrupted
 * upload resumes at the first unsent batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

/// <summary>
/// Holds at most one plan at a time in _state, either freshly calculated or picked from the drafts
/// combo. Disk is the reference copy: Run replaces _state with the stored file before every action.
/// </summary>
public sealed class AggregationWindow : Window
{
    /// <summary>
    /// Used for the code status queries in EvaluateAsync and IntroduceAsync, and for document
    /// upload and status polling.
    /// </summary>
    private readonly TrueApiClient _trueApi;
    /// <summary>
    /// EvaluateAsync needs the catalog only for group packs, to confirm the pack multiplier. It is
    /// also handed to the label print windows and the document wizard.
    /// </summary>
    private readonly NationalCatalogClient _catalog;
    /// <summary>
    /// Certificate thumbprint passed to Signing.SignBytes for each aggregation document, and to the
    /// document wizard.
    /// </summary>
    private readonly string _thumbprint;
    /// <summary>
    /// The INN is part of every draft file name, so drafts of other INNs in the same folder are
    /// never listed.
    /// </summary>
    private readonly string _inn;
    private readonly string _group;
    /// <summary>
    /// Valid, deduplicated unit codes in scan order, with the parsed GTIN, product name and
    /// upper-cased package type. Filled only by the constructor and never changed afterwards.
    /// </summary>
    private readonly List<(string Sgtin, string Gtin, string ProductName, string PackageType)> _rows = [];
    /// <summary>
    /// One entry per distinct GTIN in _rows, with its unit count. These entries drive the
    /// checkboxes, the capacity inputs, both GTIN combos and the ProductNames saved with a plan.
    /// </summary>
    private readonly List<GtinItem> _gtins = [];
    /// <summary>
    /// Counts rows dropped as unparseable or duplicate. The header shows it only when it is
    /// non-zero.
    /// </summary>
    private readonly int _skippedRows;
    /// <summary>
    /// Null means the "new calculation" placeholder is selected or a draft was just deleted; Render
    /// then shows only a placeholder text.
    /// </summary>
    private PlanState? _state;
    private LabelLayoutSettings _boxLayout = BoxLabel.LoadLayout();
    /// <summary>
    /// _busy is set by Busy around network calls, while _running covers a whole Run action. Either
    /// flag blocks a second Run and cancels window closing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// See _busy. Busy keeps _body disabled while this is true, even after an inner step calls
    /// Busy(false).
    /// </summary>
    private bool _running;
    private readonly StackPanel _body = new();
    private readonly ComboBox _kindCombo = new()
    {
        Width = 300,
        Height = 34,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 18, 0)
    };
    /// <summary>
    /// The selected index, not the text, drives Calculate, UpdateAutoCount, UpdateKindVisibility
    /// and OnPlanSelected. Index 0 sets OneBoxPerGtin, 1 sets MixedBox, 2 uses the single _perBox
    /// count, and 3 uses per-GTIN capacities. Reordering these items changes what each mode does.
    /// </summary>
    private readonly ComboBox _boxMode = new()
    {
        ItemsSource = new[]
        {
            "Одноразмерная: одна коробка на одну единицу",
            "Разной вместимости: несколько единиц в каждой коробке",
            "Одинаковые полные коробки",
            "Разные полные расчётные коробки"
        },
        SelectedIndex = 0,
        Margin = new Thickness(0, 0, 14, 6)
    };
    /// <summary>
    /// Preview of box count and used units, written by UpdateAutoCount; visible only for box
    /// aggregation.
    /// </summary>
    private readonly TextBlock _autoCount = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Units per aggregate. Calculate reads it only in mode 2 and for group packs; the other box
    /// modes use a fixed value of 1.
    /// </summary>
    private readonly TextBox _perBox = new()
    {
        Width = 70,
        Height = 34,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 18, 0)
    };
    /// <summary>
    /// GS1 company prefix for new SSCC codes. An empty prefix lets Calculate prepare a plan, but
    /// FormAsync refuses to submit a box plan whose stored prefix is empty.
    /// </summary>
    private readonly TextBox _prefixBox = new()
    {
        Width = 130,
        Height = 34,
        VerticalContentAlignment = VerticalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 18, 0),
        MaxLength = 10
    };
    /// <summary>
    /// Used in modes 2 and 3: when checked, a remainder becomes one partial last box per GTIN;
    /// otherwise it stays as leftover codes.
    /// </summary>
    private readonly CheckBox _allowPartial = new()
    {
        Content = "Добавить неполную последнюю коробку",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 18, 0)
    };
    /// <summary>
    /// Group-pack mode: the GTIN whose scanned codes become the pack codes.
    /// </summary>
    private readonly ComboBox _packGtinCombo = new()
    {
        Width = 360,
        Height = 34,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 18, 0)
    };
    /// <summary>
    /// Group-pack mode: the GTIN whose scanned codes are put into those packs. Calculate requires
    /// it to differ from the pack GTIN.
    /// </summary>
    private readonly ComboBox _unitGtinCombo = new()
    {
        Width = 360,
        Height = 34,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 18, 0)
    };
    /// <summary>
    /// One checkbox per GTIN, keyed ordinally. Only checked GTINs are counted in the preview or
    /// included in a box plan.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _gtinChecks = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-GTIN capacity inputs, read only in mode 3. A binding keeps each one enabled only while
    /// its GTIN checkbox is checked.
    /// </summary>
    private readonly Dictionary<string, TextBox> _capacityInputs = new();
    private readonly WrapPanel _gtinPanel = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _prefixHint = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 380,
        Margin = new Thickness(0, 0, 18, 0)
    };
    /// <summary>
    /// Elements shown only for box aggregation. BuildUi fills this list and the Label helper adds
    /// to it; UpdateKindVisibility toggles the whole list.
    /// </summary>
    private readonly List<FrameworkElement> _boxOnly = [];
    /// <summary>
    /// Elements shown only for group packs, toggled opposite to _boxOnly.
    /// </summary>
    private readonly List<FrameworkElement> _packOnly = [];
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly ComboBox _plansCombo = new()
    {
        Width = 520,
        Height = 34,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 12, 0)
    };
    /// <summary>
    /// Plan overview, one row per aggregate. Double-clicking a row opens that aggregate's unit
    /// list.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        MaxHeight = 280,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        Margin = new Thickness(0, 8, 0, 0)
    };
    /// <summary>
    /// Holds the step cards; Render clears and rebuilds it each time.
    /// </summary>
    private readonly StackPanel _steps = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Busy indicator toggled by Busy together with the status text.
    /// </summary>
    private readonly BusyBear _bear = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// While true, SelectionChanged on _plansCombo is ignored, so repopulating the combo does not
    /// rebind the form or replace _state.
    /// </summary>
    private bool _loadingPlans;
    /// <summary>
    /// Render enables this button only for a plan that has no sent documents, is not formed and is
    /// not uncertain.
    /// </summary>
    private readonly Button _deletePlan = new() { Content = "Удалить черновик", Height = 34 };
    private readonly TextBlock _modeHelp = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };

    /// <summary>
    /// Captured once when the window opens. FormAsync compares it with the current scope and
    /// refuses to submit if the API mode changed afterwards.
    /// </summary>
    private readonly string _scope = EnvironmentMode.CacheScope;
    /// <summary>
    /// Drafts of the default scope (production, "prod") sit directly in aggregation-state. Other
    /// scopes get their own subfolder, so drafts from different API modes never appear in the same
    /// list.
    /// </summary>
    private string StateFolder => _scope == "prod"
        ? AppDataPaths.Combine("aggregation-state")
        : AppDataPaths.Combine("aggregation-state", _scope);
    /// <summary>
    /// A single preferences file shared by all INNs and scopes; it holds only the last prefix and
    /// the default counts.
    /// </summary>
    private static string PreferencesPath => AppDataPaths.Combine("aggregation-ui.json");
    /// <summary>
    /// The draft file is named INN + ".aggregation." + Id + ".json". LoadSavedPlans lists files
    /// with the matching wildcard, Save writes via path + ".tmp", and LockCurrentPlan uses path +
    /// ".lock".
    /// </summary>
    private string StatePath(PlanState state) => Path.Combine(
        StateFolder,
        _inn + ".aggregation." + state.Id + ".json");

    /// <summary>
    /// Falls back to Box when nothing is selected in the kind combo.
    /// </summary>
    private AggregateKind SelectedKind => (_kindCombo.SelectedItem as KindItem)?.Kind ?? AggregateKind.Box;

    /// <summary>
    /// Application-level brush lookup. FindResource throws if the key is not defined in the
    /// application resources.
    /// </summary>
    private static System.Windows.Media.Brush Res(string key) => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);
    private static Style Secondary => (Style)System.Windows.Application.Current.FindResource("BtnSecondary");

    /// <summary>
    /// savedPlans = true opens the window to continue an existing draft. In that case rows may be
    /// empty, and the newest draft for this group is selected at once.
    /// </summary>
    public AggregationWindow(TrueApiClient trueApi, NationalCatalogClient catalog, string thumbprint,
                             string inn, string group,
                             IReadOnlyList<CisResult> rows, bool savedPlans = false)
    {
        _trueApi = trueApi;
        _catalog = catalog;
        _thumbprint = thumbprint;
        _inn = inn;
        _group = group;
        // Refuses to build the window for a group that does not allow box aggregation, before any
        // UI is created.
        if (!ProductGroupRules.CanAggregateBoxes(group))
            throw new InvalidOperationException("Агрегация доступна только для одноуровневых групп с обязательной маркировкой в паллете.");
        // Duplicates are detected on the identification part returned by Identification, not on
        // the whole code, with ordinal comparison. The || order matters: Identification throws on
        // a code with no identification key, so it runs only for codes that Parse already
        // accepted.
        var seenRows = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var code = row.Cis ?? "";
            // A missing CIS becomes an empty string and is then counted as skipped, assuming Parse
            // rejects it.
            var structure = MarkingCodeStructure.Parse(code, group);
            // SGTIN is case-sensitive, while a keyboard-wedge reader may send a broken case lock.
            // Keep genuinely different case variants, but never upload the same Data Matrix twice.
            if (!structure.IsValid || !seenRows.Add(Identification(code))) { _skippedRows++; continue; }
            // The package type is upper-cased so that later comparisons with "КОРОБ" and
            // "НЕ_УКАЗАНО" do not depend on how the source table spelled it.
            _rows.Add((code, structure.Gtin, row.ProductName ?? "", (row.PackageType ?? "").ToUpperInvariant()));
        }
        // A fresh calculation needs at least one usable row. A window opened for saved drafts can
        // work with none, because plans carry their own codes.
        if (_rows.Count == 0 && !savedPlans)
            throw new InvalidOperationException("В таблице нет кодов единиц товара для агрегации.");
        // LINQ GroupBy keeps first-appearance order, so GTINs are listed in scan order. Each GTIN
        // takes the first non-empty product name and package type among its rows.
        foreach (var product in _rows.GroupBy(r => r.Gtin, StringComparer.Ordinal))
            _gtins.Add(new GtinItem(
                product.Key,
                product.Select(r => r.ProductName).FirstOrDefault(n => n.Length > 0) ?? "",
                product.Count(),
                product.Select(r => r.PackageType).FirstOrDefault(t => t.Length > 0) ?? ""));
        Title = "Агрегация";
        Width = 1040;
        Height = 860;
        MinWidth = 720;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Res("BgPage");
        // BuildUi must run before LoadPreferences and LoadSavedPlans, because both write into
        // controls it creates and configures.
        BuildUi();
        LoadPreferences();
        LoadSavedPlans();
        if (savedPlans)
        {
            // Index 0 is always the "new calculation" placeholder, so fewer than two items means
            // no draft exists. Selecting index 1 picks the newest draft; _loadingPlans is already
            // false here, so OnPlanSelected runs and binds the form.
            if (_plansCombo.Items.Count < 2) throw new InvalidOperationException("Нет несохранённых черновиков агрегации.");
            _plansCombo.SelectedIndex = 1;
        }
        // Runs after any draft was bound, so control visibility and the preview match the restored
        // mode.
        UpdateKindVisibility();
        Render();
        // Closing is cancelled, not just warned about, while an action or network step runs,
        // because the flag logic cannot tell whether a document is half-sent.
        Closing += (_, e) =>
        {
            if (_running || _busy)
            {
                e.Cancel = true;
                _status.Text = "Дождитесь окончания текущей операции. Закрытие во время операции может оставить открытый документ.";
            }
        };
    }


    private void BuildUi()
    {
        // The header is docked to the top and the status to the bottom. The ScrollViewer is added
        // last so that it fills the remaining space.
        var root = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Агрегация", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Res("UpPrimary") });
        header.Children.Add(new TextBlock
        {
            Text = $"{ProductGroups.ToRu(_group)}: считанных единиц {_rows.Count}" +
                   (_skippedRows > 0 ? $", строк не распознано {_skippedRows}" : ""),
            Foreground = Res("UpFgMuted"),
            Margin = new Thickness(0, 2, 0, 12)
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var statusPanel = new StackPanel();
        statusPanel.Children.Add(_bear);
        statusPanel.Children.Add(_status);
        DockPanel.SetDock(statusPanel, Dock.Bottom);
        root.Children.Add(statusPanel);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        var plansPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        plansPanel.Children.Add(new TextBlock { Text = "Черновик:", VerticalAlignment = VerticalAlignment.Center });
        plansPanel.Children.Add(_plansCombo);
        _deletePlan.Style = Secondary;
        // Deletion also goes through Run, so it holds the plan lock and sees the reloaded copy of
        // the draft.
        _deletePlan.Click += (_, _) => Run("Удаление черновика", () => { DeletePlan(); return Task.CompletedTask; });
        plansPanel.Children.Add(_deletePlan);
        // Ignored while LoadSavedPlans repopulates the combo; otherwise choosing a draft rebinds
        // every form control from it.
        _plansCombo.SelectionChanged += (_, _) => { if (!_loadingPlans) OnPlanSelected(); };
        _body.Children.Add(plansPanel);
        var kinds = new List<KindItem>();
        // Kinds offered depend on the group rules, and the first allowed one becomes the default.
        if (ProductGroupRules.CanAggregateBoxes(_group)) kinds.Add(new KindItem("Коробки на паллету", AggregateKind.Box));
        if (ProductGroupRules.CanAggregateGroupPacks(_group)) kinds.Add(new KindItem("Короба с коробками", AggregateKind.GroupPack));
        _kindCombo.ItemsSource = kinds;
        _kindCombo.SelectedIndex = 0;
        // Switching kind reloads the per-aggregate default from preferences, because boxes and
        // group packs keep separate defaults.
        _kindCombo.SelectionChanged += (_, _) => { UpdateKindVisibility(); UpdatePerDefault(); };
        var panel = new Border
        {
            Background = Res("BgSubtle"),
            BorderBrush = Res("UpBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var panelBody = new StackPanel();
        panel.Child = panelBody;
        var controls = new WrapPanel();
        controls.Children.Add(Label("Тип упаковки:", _kindCombo));
        _boxOnly.Add(_boxMode);
        controls.Children.Add(_boxMode);
        _boxMode.SelectionChanged += (_, _) => UpdateKindVisibility();
        controls.Children.Add(Label("Количество единиц в каждой одинаковой коробке:", _perBox));
        // boxMode: true registers this labelled row in _boxOnly, so it hides for group packs.
        controls.Children.Add(Label("Префикс компании GS1 (7–10 цифр):", _prefixBox, boxMode: true));
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        hint.Children.Add(_prefixHint);
        _boxOnly.Add(hint);
        controls.Children.Add(hint);
        _allowPartial.Margin = new Thickness(0, 0, 18, 6);
        _boxOnly.Add(_allowPartial);
        controls.Children.Add(_allowPartial);
        controls.Children.Add(Label("Код новой коробки:", _packGtinCombo, packMode: true));
        controls.Children.Add(Label("Коды коробок:", _unitGtinCombo, packMode: true));
        panelBody.Children.Add(controls);
        panelBody.Children.Add(_modeHelp);
        _boxOnly.Add(_modeHelp);
        _perBox.TextChanged += (_, _) => UpdateAutoCount();
        _allowPartial.Checked += (_, _) => UpdateAutoCount();
        _allowPartial.Unchecked += (_, _) => UpdateAutoCount();
        _prefixBox.TextChanged += (_, _) => UpdatePrefixHint();
        var gtinNote = new TextBlock { Text = "В одну коробку можно добавить только единицы выбранного кода:", Margin = new Thickness(0, 4, 0, 0) };
        _boxOnly.Add(gtinNote);
        panelBody.Children.Add(gtinNote);
        foreach (var g in _gtins)
        {
            // GTINs whose package type is "КОРОБ" or "НЕ_УКАЗАНО" start unchecked; any other type,
            // including empty, starts checked for box aggregation.
            var check = new CheckBox
            {
                Content = g.Display,
                IsChecked = g.PackageType is not ("КОРОБ" or "НЕ_УКАЗАНО"),
                Margin = new Thickness(0, 2, 18, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            check.Checked += (_, _) => UpdateAutoCount();
            check.Unchecked += (_, _) => UpdateAutoCount();
            _gtinChecks[g.Gtin] = check;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // The capacity starts at the GTIN's count, capped at 10000 to match the accepted
            // range. For example, 25 units start at 25 and 20000 units start at 10000.
            var capacity = new TextBox { Width = 70, Text = Math.Min(g.Count, 10000).ToString(), ToolTip = "Сколько единиц этого кода входит в каждую коробку", Margin = new Thickness(0, 2, 14, 2) };
            capacity.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = check });
            _capacityInputs.Add(g.Gtin, capacity);
            capacity.TextChanged += (_, _) => UpdateAutoCount();
            row.Children.Add(check);
            row.Children.Add(capacity);
            _gtinPanel.Children.Add(row);
        }
        _boxOnly.Add(_gtinPanel);
        panelBody.Children.Add(_gtinPanel);
        // Both group-pack combos list every GTIN; GtinItem.ToString supplies the displayed text.
        foreach (var g in _gtins) { _packGtinCombo.Items.Add(g); _unitGtinCombo.Items.Add(g); }
        // The pack combo preselects the first GTIN typed "КОРОБ", or nothing if none exists. The
        // unit combo prefers an empty or "НЕ_УКАЗАНО" type, and otherwise the first GTIN that is
        // not the chosen pack.
        var pack = _gtins.FirstOrDefault(g => g.PackageType == "КОРОБ");
        _packGtinCombo.SelectedItem = pack;
        _unitGtinCombo.SelectedItem = _gtins.FirstOrDefault(g => g.PackageType is "" or "НЕ_УКАЗАНО")
                                      ?? _gtins.FirstOrDefault(g => g != pack);
        panelBody.Children.Add(_autoCount);
        var calcButton = new Button { Content = "Рассчитать", Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Height = 34 };
        // Calculate is synchronous but is wrapped in Run, so it shares the lock, error dialog and
        // Render afterwards.
        calcButton.Click += (_, _) => Run("Расчёт агрегации", () => { Calculate(); return Task.CompletedTask; });
        panelBody.Children.Add(calcButton);
        panelBody.Children.Add(_summary);
        _body.Children.Add(panel);
        _grid.Columns.Add(new DataGridTextColumn { Header = "№", Binding = new System.Windows.Data.Binding("Number"), Width = 60 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "SSCC", Binding = new System.Windows.Data.Binding("Code"), Width = 250 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "GTIN", Binding = new System.Windows.Data.Binding("Gtin"), Width = 150 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Товар", Binding = new System.Windows.Data.Binding("ProductName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 180 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Единиц", Binding = new System.Windows.Data.Binding("UnitsCount"), Width = 100 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Замечание", Binding = new System.Windows.Data.Binding("Note"), Width = 100 });
        _body.Children.Add(_grid);
        // Only a selected AggregateRow opens the composition window; double-clicking a header or
        // empty space does nothing.
        _grid.MouseDoubleClick += (_, _) => { if (_grid.SelectedItem is AggregateRow) ShowComposition(); };
        _steps.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(_steps);

        // Wraps a control with a caption in a horizontal StackPanel. That panel becomes the
        // control's Parent, which UpdateKindVisibility uses to hide the _perBox row.
        StackPanel Label(string label, UIElement box, bool boxMode = false, bool packMode = false)
        {
            var labelled = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            labelled.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            labelled.Children.Add(box);
            if (boxMode) _boxOnly.Add(labelled);
            if (packMode) _packOnly.Add(labelled);
            return labelled;
        }
    }

    /// <summary>
    /// Applies the kind and box mode to control visibility, then refreshes the preview and the
    /// prefix hint.
    /// </summary>
    private void UpdateKindVisibility()
    {
        var box = SelectedKind == AggregateKind.Box;
        foreach (var element in _boxOnly) element.Visibility = box ? Visibility.Visible : Visibility.Collapsed;
        foreach (var element in _packOnly) element.Visibility = box ? Visibility.Collapsed : Visibility.Visible;
        // The single count box is needed only for box mode 2 and for group packs. Box modes 0, 1
        // and 3 hide it; mode 3 uses the per-GTIN inputs instead.
        var fixedPerBox = box && _boxMode.SelectedIndex != 2;
        if (_perBox.Parent is FrameworkElement inputPanel) inputPanel.Visibility = fixedPerBox ? Visibility.Collapsed : Visibility.Visible;
        foreach (var input in _capacityInputs.Values)
            input.Visibility = box && _boxMode.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        // The partial-box option matters only in modes 2 and 3, where a remainder can occur.
        _allowPartial.Visibility = box && _boxMode.SelectedIndex >= 2 ? Visibility.Visible : Visibility.Collapsed;
        _autoCount.Visibility = box ? Visibility.Visible : Visibility.Collapsed;
        UpdateAutoCount();
        UpdatePrefixHint();
    }

    /// <summary>
    /// Preview only: it counts boxes from the checked GTINs without reserving codes or building a
    /// plan. It also runs for group packs, where its text stays hidden. Invalid input replaces the
    /// preview text with an error and returns.
    /// </summary>
    private void UpdateAutoCount()
    {
        var chosen = _gtins.Where(g => _gtinChecks.TryGetValue(g.Gtin, out var c) && c.IsChecked == true).ToList();
        // In the default branch, mode 0, the box count stays equal to the number of checked GTINs
        // and every unit is counted as used.
        var units = chosen.Sum(g => g.Count);
        var boxes = chosen.Count;
        var leftover = 0;
        if (_boxMode.SelectedIndex == 1)
        {
            // Mode 1 previews a single box whenever any unit is selected.
            boxes = units == 0 ? 0 : 1;
            _modeHelp.Text = "В каждую новую коробку автоматически выбирается следующий доступный код. Вместимость подбирается так, чтобы все единицы попали в коробки.";
        }
        else if (_boxMode.SelectedIndex == 3)
        {
            _modeHelp.Text = "Укажите, сколько единиц каждого кода входит в каждую коробку. Например: 12 и 8, затем 12 и 8.";
            // Mode 3 example: 20 units with capacity 12 give 1 full box and a remainder of 8. With
            // the partial option that makes 2 boxes; without it, 1 box and 8 leftover codes.
            boxes = 0;
            foreach (var g in chosen)
            {
                if (!TryCapacity(g.Gtin, out var capacity)) { _autoCount.Text = $"Вместимость кода {g.Gtin} должна быть целым числом от 1 до {10000}"; return; }
                boxes += g.Count / capacity;
                if (_allowPartial.IsChecked == true && g.Count % capacity != 0) boxes++;
                else leftover += g.Count % capacity;
            }
        }
        else if (_boxMode.SelectedIndex == 2)
        {
            var partial = _allowPartial.IsChecked == true;
            _modeHelp.Text = "Коробки содержат одну и ту же вместимость. " + (partial ? "Последняя неполная коробка настраивается отдельно." : "Остаток совсем без коробки остаётся в плане неподтверждённым.");
            // The count must parse as an integer in 1..10000; otherwise only an error is shown and
            // _modeHelp keeps the text just set.
            if (!int.TryParse(_perBox.Text, out var perBox) || perBox is < 1 or > 10000)
            {
                _autoCount.Text = $"Укажите целое количество единиц от 1 до {10000}";
                return;
            }
            // Mode 2 example: GTINs with 25 and 10 units and 12 per box. With the partial option
            // this gives 3 + 1 = 4 boxes. Without it, it gives 2 + 0 = 2 boxes and 1 + 10 = 11
            // leftover codes, so 24 units are used.
            boxes = chosen.Sum(g => g.Count / perBox + (partial && g.Count % perBox != 0 ? 1 : 0));
            if (!partial) leftover = chosen.Sum(g => g.Count % perBox);
        }
        else
        {
            _modeHelp.Text = "Каждая коробка получает одинаковую настраиваемую вместимость; неполная последняя коробка — только по кнопке ниже.";
        }
        _autoCount.Text = $"Коробок: {boxes}, будет использовано единиц: {units - leftover}" +
                          (leftover > 0 ? $", останется кодов: {leftover}" : "");
    }

    /// <summary>
    /// Returns false when the GTIN has no input, the text is not an integer, or the value is
    /// outside 1..10000. Callers use size only when the result is true.
    /// </summary>
    private bool TryCapacity(string gtin, out int size)
    {
        size = 0;
        return _capacityInputs.TryGetValue(gtin, out var input) && int.TryParse(input.Text, out size) && size is >= 1 and <= 10000;
    }

    /// <summary>
    /// Three outcomes: an invalid prefix gives the shared length message in red; a valid empty
    /// prefix gives an orange warning; any other valid prefix gives a muted description of the SSCC
    /// layout.
    /// </summary>
    private void UpdatePrefixHint()
    {
        var prefix = _prefixBox.Text.Trim();
        if (!Sscc.IsValidCompanyPrefix(prefix))
        {
            _prefixHint.Text = UiText.SsccCompanyPrefixLength;
            _prefixHint.Foreground = Brushes.Firebrick;
            return;
        }
        var suggested = prefix == "";
        _prefixHint.Text = suggested
            ? "Это только формат для новых кодов. Если уже есть свой пул, укажите его: префикс и расчётный номер при Modulo-10 тоже станут номером коробки."
            : $"Пул SSCC: {prefix.Length}-значный префикс + номер коробки + 1 контрольная цифра.";
        _prefixHint.Foreground = suggested ? Brushes.DarkOrange : Res("UpFgMuted");
    }

    /// <summary>
    /// Reads the preferences file on every call. Box kind takes PerBox and group packs take
    /// PerGroupPack; each defaults to 12 when no file exists.
    /// </summary>
    private void UpdatePerDefault()
    {
        var preferences = ReadPreferences();
        _perBox.Text = (SelectedKind == AggregateKind.Box ? preferences.PerBox : preferences.PerGroupPack).ToString();
    }

    /// <summary>
    /// JSON shape of aggregation-ui.json; a property missing from the file keeps its default here.
    /// </summary>
    private sealed class Preferences
    {
        public string Prefix { get; set; } = "";
        public int PerBox { get; set; } = 12;
        public int PerGroupPack { get; set; } = 12;
    }

    /// <summary>
    /// A missing file, a null result or any read or parse exception all yield fresh defaults, so
    /// preferences never block the window.
    /// </summary>
    private static Preferences ReadPreferences()
    {
        try
        {
            if (File.Exists(PreferencesPath)) return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PreferencesPath)) ?? new Preferences();
        }
        catch
        {
            // A damaged UI preference must never prevent aggregation.
        }
        return new Preferences();
    }

    private void LoadPreferences()
    {
        var preferences = ReadPreferences();
        // A stored prefix that no longer passes validation is replaced by an empty field rather
        // than shown.
        _prefixBox.Text = Sscc.IsValidCompanyPrefix(preferences.Prefix) ? preferences.Prefix : "";
        UpdatePerDefault();
    }

    /// <summary>
    /// Read-modify-write keeps the value of the other kind. PerBox is stored only in mode 2,
    /// because other box modes pass the fixed 1. The prefix is stored for any box plan, and group
    /// packs store only their count.
    /// </summary>
    private void SavePreferences(int per)
    {
        var preferences = ReadPreferences();
        if (SelectedKind == AggregateKind.Box)
        {
            if (_boxMode.SelectedIndex == 2)
                preferences.PerBox = per;
            preferences.Prefix = _prefixBox.Text.Trim();
        }
        else preferences.PerGroupPack = per;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(preferences));
        }
        catch
        {
            // Preferences are only a convenience.
        }
    }

    /// <summary>
    /// Writes the draft atomically: serialize to a .tmp file, flush it to disk, then replace the
    /// target with File.Move overwrite. A crash mid-write leaves the previous draft intact. Write
    /// errors propagate to Run, which shows them. Does nothing when no plan is selected.
    /// </summary>
    private void Save()
    {
        if (_state == null) return;
        Directory.CreateDirectory(StateFolder);
        var path = StatePath(_state);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, _state);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Text used in the drafts combo and the delete prompt. The state label is chosen by
    /// precedence: formed, then documents sent, then labels printed, then plain draft.
    /// </summary>
    private static string Describe(PlanState s)
        => $"{s.CreatedAt:dd.MM.yyyy HH:mm}, {(s.Kind == AggregateKind.Box ? "коробки" : "короба")}, {s.Aggregates.Count} шт."
           + (s.Formed ? ", оформлен"
               : s.DocumentIds.Count > 0 ? ", в обработке"
               : s.PrintedAggregates || s.PrintedUnits ? ", этикетки напечатаны"
               : ", черновик");

    /// <summary>
    /// Rebuilds the drafts combo: the placeholder first, then every readable draft of this INN and
    /// group in the current scope, newest first. select re-selects a plan by Id, because the combo
    /// holds newly deserialized objects; if no match is found, the placeholder is selected.
    /// </summary>
    private void LoadSavedPlans(PlanState? select = null)
    {
        _loadingPlans = true;
        try
        {
            var items = new List<PlanItem> { new(null, "Новый расчёт") };
            if (Directory.Exists(StateFolder))
            {
                foreach (var file in Directory.EnumerateFiles(StateFolder, _inn + ".aggregation.*.json"))
                {
                    try
                    {
                        var state = JsonSerializer.Deserialize<PlanState>(File.ReadAllText(file));
                        // Drafts of other product groups in the same folder are hidden rather than
                        // offered.
                        if (state != null && state.Group == _group) items.Add(new PlanItem(state, Describe(state)));
                    }
                    catch
                    {
                        // A damaged draft file is skipped.
                    }
                }
            }
            // items[0] is the placeholder with a null State, so only the following items are
            // sorted; the ! is valid because only they carry a state.
            var ordered = new[] { items[0] }.Concat(items.Skip(1).OrderByDescending(i => i.State!.CreatedAt)).ToList();
            _plansCombo.ItemsSource = ordered;
            _plansCombo.SelectedItem = select != null
                ? ordered.FirstOrDefault(i => i.State?.Id == select.Id) ?? ordered[0]
                : ordered[0];
        }
        finally
        {
            _loadingPlans = false;
        }
    }

    /// <summary>
    /// Persisted draft: the settings used for calculation, the resulting aggregates and leftovers,
    /// and the progress flags for each step.
    /// </summary>
    public sealed class PlanState
    {
        // Stable identifier prevents accidentally updating a different order with the same GTIN/count.
        public string Id { get; set; } = Guid.NewGuid().ToString("n");
        /// <summary>
        /// Local time of calculation, used both for newest-first ordering and for the combo title.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public AggregateKind Kind { get; set; }
        public string Group { get; set; } = "";
        /// <summary>
        /// A non-empty map means mode 3 when OnPlanSelected restores the form.
        /// </summary>
        public Dictionary<string, int> Capacities { get; set; } = new();
        public bool AllowPartial { get; set; } = true;
        /// <summary>
        /// MixedBox selects mode 1 and OneBoxPerGtin selects mode 0 on restore. Both stay false for
        /// group packs.
        /// </summary>
        public bool MixedBox { get; set; }
        public bool OneBoxPerGtin { get; set; }
        /// <summary>
        /// 0 for box modes 0, 1 and 3. Otherwise it is the count entered in _perBox, which
        /// OnPlanSelected restores into the field.
        /// </summary>
        public int PerAggregate { get; set; }
        // Prefix selected by the user. Keeping it with the plan allows continuing and
        // printing an unfinished order after the program is reopened.
        public string CompanyPrefix { get; set; } = "";
        public List<PlannedAggregate> Aggregates { get; set; } = [];
        /// <summary>
        /// Codes of selected units that the planner left outside every aggregate. Render reports
        /// how many there are.
        /// </summary>
        public List<string> Leftover { get; set; } = [];
        /// <summary>
        /// GTIN-to-name map copied from the scanned rows at calculation time, so a reopened draft
        /// shows names even without rows.
        /// </summary>
        public Dictionary<string, string> ProductNames { get; set; } = new();
        public bool PrintedAggregates { get; set; }
        public bool PrintedUnits { get; set; }
        // Preserving this exact aggregate sequence lets a partially uploaded order be completed safely.
        public List<string> DocumentIds { get; set; } = [];
        /// <summary>
        /// Set and saved before each upload, and cleared only after the document id is stored or
        /// the server rejected the document before creation. While it is true, FormAsync refuses to
        /// send and Render offers no form button.
        /// </summary>
        public bool SubmissionUncertain { get; set; }
        /// <summary>
        /// Set only by CheckDocumentsAsync, once every batch of the plan has a successfully
        /// processed document.
        /// </summary>
        public bool Formed { get; set; }
        /// <summary>
        /// Holds the single status shared by all unit codes at the last whole-plan check, or an
        /// empty string when statuses differ or are missing.
        /// </summary>
        public string UnitStatus { get; set; } = "";
        public bool IntroductionDone { get; set; }
    }

    /// <summary>
    /// Display row of the main grid. Number is 1-based, and CreateCompositionWindow turns it back
    /// into an index into Aggregates.
    /// </summary>
    public sealed class AggregateRow
    {
        public int Number { get; set; }
        public string Code { get; set; } = "";
        public string Gtin { get; set; } = "";
        public string ProductName { get; set; } = "";
        public int UnitsCount { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// An empty GTIN gets a fixed caption. Otherwise the stored product name is used, or the GTIN
    /// itself when the plan has no name for it.
    /// </summary>
    private string NameOf(string gtin)
    {
        if (gtin.Length == 0) return "тара без товарной позиции";
        return _state?.ProductNames.TryGetValue(gtin, out var name) == true ? name : gtin;
    }

    private void ShowComposition()
    {
        if (_state == null) return;
        // Modal, so the plan cannot change while the composition is shown.
        CreateCompositionWindow().ShowDialog();
    }

    /// <summary>
    /// Uses the first aggregate as the designer sample. Calculate never saves a plan without
    /// aggregates. The layout is kept and saved only when the designer returns true.
    /// </summary>
    private Task EditBoxLayout()
    {
        var first = _state!.Aggregates[0];
        var sample = BoxLabel.CreateItem(first, 1, NameOf(first.Gtin), _state.CompanyPrefix);
        var designer = new LabelDesignerWindow(new[] { sample }, _boxLayout, true) { Owner = this };
        if (designer.ShowDialog() == true)
        {
            _boxLayout = designer.Layout;
            BoxLabel.SaveLayout(_boxLayout);
            _status.Text = "Макет этикетки коробки сохранён.";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Labels are numbered 1-based in plan order. BoxLabel.Show gets a callback that marks the box
    /// labels printed and saves the draft, and its returned layout replaces the current one.
    /// </summary>
    private Task PrintBoxLabels()
    {
        var state = _state!;
        var labels = state.Aggregates
            .Select((aggregate, index) => BoxLabel.CreateItem(aggregate, index + 1, NameOf(aggregate.Gtin), state.CompanyPrefix))
            .ToList();
        _boxLayout = BoxLabel.Show(this, labels, _boxLayout, () =>
        {
            state.PrintedAggregates = true;
            Save();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// One label per unit code, tagged with the 1-based number of its box so printed pages can be
    /// matched to the box labels. Queuing a print marks only the unit labels as printed.
    /// </summary>
    private Task PrintUnits()
    {
        var state = _state!;
        var items = new List<LabelCodeItem>();
        for (var i = 0; i < state.Aggregates.Count; i++)
            foreach (var code in state.Aggregates[i].Units)
                items.Add(new LabelCodeItem
                {
                    Code = code,
                    ProductGroup = _group,
                    Gtin = MarkingCodeStructure.Parse(code).Gtin,
                    SequenceNumber = i + 1
                });
        var printer = new LabelPrintWindow(items, _catalog, true) { Owner = this };
        printer.PrintQueued += (_, _) =>
        {
            state.PrintedUnits = true;
            Save();
        };
        printer.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Group-pack printing puts each pack code first, followed by its units, all with the same
    /// sequence number. Queuing marks both flags printed. If nothing was queued, the user can still
    /// confirm that labels were applied in another way.
    /// </summary>
    private Task PrintPacks()
    {
        var state = _state!;
        var items = new List<LabelCodeItem>();
        for (var i = 0; i < state.Aggregates.Count; i++)
            foreach (var code in new[] { state.Aggregates[i].Code }.Concat(state.Aggregates[i].Units))
                items.Add(new LabelCodeItem
                {
                    Code = code,
                    ProductGroup = _group,
                    Gtin = MarkingCodeStructure.Parse(code).Gtin,
                    SequenceNumber = i + 1
                });
        var printer = new LabelPrintWindow(items, _catalog, true) { Owner = this };
        printer.PrintQueued += (_, _) =>
        {
            state.PrintedAggregates = true;
            state.PrintedUnits = true;
            Save();
        };
        printer.ShowDialog();
        if (!state.PrintedAggregates && MessageBox.Show(this,
            "Подтвердить, что этикетки упаковок напечатаны или надёжно приклеены?",
            "Печать упаковок", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            state.PrintedAggregates = true;
            state.PrintedUnits = true;
            Save();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first part from MarkingCodeStructure.Split of the trimmed code, with trailing GS
    /// (0x1D) characters removed. Throws when that part is empty. It serves as the deduplication
    /// key, as input to AggregationDocument.Build, and as the text of the composition window.
    /// </summary>
    private static string Identification(string code)
    {
        var id = MarkingCodeStructure.Split(code.Trim()).Item1.TrimEnd('\u001D');
        return id.Length == 0 ? throw new InvalidOperationException("В коде отсутствует Identification Key") : id;
    }

    /// <summary>
    /// Checks either the whole plan or only the aggregates still to be sent. Transport errors and
    /// incomplete API answers throw. Failed rules come back as problems in the result. The draft is
    /// saved before returning, to keep UnitStatus.
    /// </summary>
    private async Task<AggregationCheckResult> EvaluateAsync(IReadOnlyList<PlannedAggregate>? pending = null)
    {
        var state = _state!;
        var aggregates = pending ?? state.Aggregates;
        Busy(true, $"Проверяю коды в True API и FGIS ({aggregates.Sum(a => a.Units.Count)} кодов) …");
        try
        {
            var unitCodes = aggregates.SelectMany(a => a.Units).ToList();
            var unitInfos = await _trueApi.GetCisInfoBatchAsync(unitCodes, _group, null, default, null, true);
            // Every unit code must come back in the batch answer; a short answer is treated as an
            // error, not as a partial pass.
            if (unitInfos.Count != unitCodes.Count)
                throw new InvalidOperationException("API «Честный знак» вернул неполную проверку состава агрегации.");
            List<CisInfoEntry>? packInfos = null;
            // Pack codes are queried only for group packs, because box SSCCs are checked
            // separately below.
            if (state.Kind == AggregateKind.GroupPack)
                packInfos = await _trueApi.GetCisInfoBatchAsync(aggregates.Select(a => a.Code).ToList(), _group, null, default, null, true);
            if (packInfos is not null && packInfos.Count != aggregates.Count)
                throw new InvalidOperationException("API «Честный знак» вернул неполную проверку коробок.");
            var result = AggregationChecks.Evaluate(state.Kind, unitInfos, packInfos, _inn, _group);
            // For group packs that pass the API rules, the catalog result replaces the problem
            // list while the warnings are kept. The catalog therefore decides whether the packs
            // may be sent.
            if (result.CanSend && state.Kind == AggregateKind.GroupPack)
            {
                if (_catalog is null)
                    throw new InvalidOperationException("Для короба без кода агрегации нужен исправный расширенный каталог товаров: кода 13, с которым выполнялась эмиссия, API «Честный знак» может не вернуть.");
                var products = await _catalog.GetProductInfoAsync(aggregates.Select(a => a.Gtin).Distinct().ToList(), null, default, false, null);
                result = new AggregationCheckResult(CheckCatalogComposition(aggregates, products), result.Warnings);
            }
            // Collects the distinct Status values of all units that have CIS info.
            var tnvedCodes = unitInfos.Where(e => e.CisInfo is not null)
                .Select(e => e.CisInfo!.Status ?? "").Distinct().ToList();
            // Only a whole-plan check writes UnitStatus, so checking a pending subset does not
            // overwrite it. Statuses {A} give A; {A, B} give an empty string.
            if (aggregates.Count == state.Aggregates.Count)
                state.UnitStatus = tnvedCodes.Count == 1 ? tnvedCodes[0] : "";
            // Validate the whole plan before uploading any part of it.
            if (state.Kind == AggregateKind.Box && !state.Formed && (pending is not null || state.DocumentIds.Count == 0))
            {
                var warnings = result.Warnings.ToList();
                var messages = result.Problems.ToList();
                try
                {
                    // The SSCC query is made without a product group; each code must come back
                    // either as existing or as confirmed missing.
                    var burned = await _trueApi.GetCisInfoBatchAsync(aggregates.Select(a => a.Code).ToList(), null, null, default, null, true);
                    var reusedCount = burned.Count(e => !string.IsNullOrWhiteSpace(e.CisInfo?.Cis) && string.IsNullOrWhiteSpace(e.ErrorMessage));
                    var freeCount = burned.Count(e => e.IsConfirmedMissing);
                    // Example: 10 boxes with 9 confirmed missing and 1 answer that has neither CIS
                    // info nor a missing confirmation give 9 + 0 ≠ 10, so a problem is added.
                    if (reusedCount + freeCount != aggregates.Count)
                        messages.Add("API «Честный знак» вернул неполную проверку кодов коробок: часть серийных номеров не подтверждена как свободная.");
                    if (reusedCount > 0)
                        messages.Add($"Кодов коробок, которые уже существуют в API «Честный знак»: {reusedCount}. Нельзя ни пересоздавать документ для этих позиций, ни выдавать уже напечатанные этикетки.");
                }
                catch (Exception ex) { messages.Add($"Не удалось проверить, что коды коробок ещё свободны: {ex.Message}"); }
                // A failed SSCC query becomes a problem instead of an exception, so the plan
                // cannot be sent while code availability is unknown.
                result = new AggregationCheckResult(messages, warnings);
            }
            Save();
            return result;
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// For each aggregate, finds the catalog cards whose ITEM-level GTIN equals the aggregate's
    /// GTIN. It collects the distinct multipliers of their PACKAGE-level GTIN equal to the pack's
    /// GTIN. Values are left-padded to 14 digits so 13-digit entries match. It passes only with
    /// exactly one multiplier equal to the unit count and every unit of that GTIN. For example, a
    /// multiplier of 6 accepts 6 units but rejects 5, and cards listing 6 and 12 reject any count.
    /// </summary>
    internal static List<string> CheckCatalogComposition(
        IReadOnlyList<PlannedAggregate> aggregates, IReadOnlyList<ProductCardInfo> cards)
    {
        // A HashSet collapses identical messages from aggregates with the same pack GTIN, unit
        // count and item GTIN.
        var messages = new HashSet<string>();
        foreach (var aggregate in aggregates)
        {
            var packGtin = MarkingCodeStructure.Parse(aggregate.Code).Gtin;
            var quantities = cards
                .Where(c => c.IdentifiedBy?.Any(i => i.Type == "GTIN" && i.Level == "ITEM"
                    && i.Value?.PadLeft(14, '0') == aggregate.Gtin) == true)
                .SelectMany(c => c.IdentifiedBy!)
                .Where(i => i.Type == "GTIN" && i.Level == "PACKAGE" && i.Value?.PadLeft(14, '0') == packGtin)
                .Select(i => i.Multiplier)
                .Distinct().ToList();
            if (quantities.Count == 1 && quantities[0] == aggregate.Units.Count
                && !aggregate.Units.Any(u => MarkingCodeStructure.Parse(u).Gtin != aggregate.Gtin))
                continue;
            messages.Add($"Каталог не подтверждает состав упаковки {packGtin}: {aggregate.Units.Count} кодов товара {aggregate.Gtin}. Количество PACKAGE в карточке отсутствует, неоднозначно или отличается.");
        }
        return messages.ToList();
    }

    /// <summary>
    /// Runs the whole-plan check. The status line is always updated; the detailed dialog appears
    /// only when report is true.
    /// </summary>
    private async Task CheckAsync(bool report)
    {
        var result = await EvaluateAsync();
        var message = result.CanSend
            ? "Входные данные подтверждены."
            : "Агрегация пока не проходит обязательные проверки:" + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", result.Problems);
        if (result.Warnings.Count > 0)
            message += Environment.NewLine + Environment.NewLine + "Предупреждения:" + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", result.Warnings);
        _status.Text = result.CanSend ? "Все обязательные проверки пройдены." : "Есть замечания, документ оформлять нельзя.";
        if (report) MessageBox.Show(this, message, "Проверка данных", MessageBoxButton.OK, result.CanSend ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Sends the remaining batches one signed document at a time, then polls their processing.
    /// Guards run in order: same API scope, not yet formed, no uncertain earlier attempt, and a
    /// company prefix for box plans.
    /// </summary>
    private async Task FormAsync()
    {
        // Refusing a changed mode avoids a plan reserved for test API being uploaded to production API.
        if (_scope != EnvironmentMode.CacheScope)
            throw new InvalidOperationException("Оформление доступно только в режиме, в котором создавался черновик агрегации.");
        var state = _state!;
        if (state.Formed) { _status.Text = "Агрегация уже была успешно передана, документ повторно не отправлялся."; return; }
        if (state.SubmissionUncertain)
            throw new InvalidOperationException("По прошлой отправке невозможно определить судьбу документа. Корректная проверка пока невозможна, автоматическая отправка заблокирована во избежание дубля.");
        if (state.Kind == AggregateKind.Box && state.CompanyPrefix == "")
            throw new InvalidOperationException("Если код компании не указан, агрегацию можно только подготовить. Выдача кода компании для формирования документов не поддерживается. Вернитесь к расчёту и укажите префикс, выданный владельцем префиксного пула.");
        // DocumentIds[i] belongs to batches[i], so resuming relies on Build producing the same
        // batches for the same saved aggregates.
        var batches = AggregationDocument.Build(_inn, state.Aggregates, Identification);
        if (state.DocumentIds.Count < batches.Count)
        {
            var burned = state.PrintedAggregates || state.PrintedUnits;
            // The extra confirmation appears only on the first upload of a plan whose labels were
            // never printed, while the plan can still be recalculated instead.
            if (state.DocumentIds.Count == 0 && !burned && MessageBox.Show(this,
                "Коды коробок, по которым ещё ничего не печаталось, можно изменить расчётом и перегенерировать.\n\nПосле начала обработки расчётный план больше не перезаписывается. Продолжить оформление с сохранёнными номерами?",
                "Подтверждение оформления", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only aggregates of unsent batches are checked. Their SSCCs must still be free, while
            // boxes already sent may exist.
            var pending = batches.Skip(state.DocumentIds.Count).SelectMany(b => b.AggregateIndexes).Select(i => state.Aggregates[i]).ToList();
            var check = await EvaluateAsync(pending);
            if (!check.CanSend) throw new InvalidOperationException("Агрегация пока не проходит обязательные проверки:" + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", check.Problems));
            if (check.Warnings.Count > 0 && MessageBox.Show(this,
                "Предупреждения:" + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", check.Warnings) + Environment.NewLine + Environment.NewLine + "Продолжить отправку?",
                "Подтверждение оформления", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The warning prompt and this final prompt both default to No, so pressing Enter does
            // not send.
            if (MessageBox.Show(this,
                $"Будут отправлены упаковки: {state.Aggregates.Count}, единицы товара: {state.Aggregates.Sum(a => a.Units.Count)}, документы оборота: {batches.Count - state.DocumentIds.Count}.\n\n" +
                "Убедитесь, что выбран правильный режим API и сертификат. Отправить агрегацию?", "Подтверждение оформления", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            for (var i = state.DocumentIds.Count; i < batches.Count; i++)
            {
                // The loop starts at the first unsent batch, so a resumed run never resends an
                // accepted document.
                Busy(true, $"Подписываю и отправляю документ AggregationDocument {i + 1} из {batches.Count} …");
                var sign = Signing.SignBytes(_thumbprint, batches[i].Json, true);
                // The flag is persisted before the network call. If the process dies or the call
                // fails in an unclear way, the draft stays blocked instead of risking a duplicate
                // document.
                state.SubmissionUncertain = true;
                Save();
                CreatedDocumentResult created;
                try
                {
                    created = await _trueApi.CreateDocumentAsync(_group, "AGGREGATION_DOCUMENT", "MANUAL", batches[i].Json, sign);
                }
                catch (DocumentRejectedBeforeCreation)
                {
                    // The document was rejected before creation, so a retry cannot create a duplicate.
                    state.SubmissionUncertain = false;
                    Save();
                    throw;
                }
                // An empty id keeps SubmissionUncertain true, because the document may exist
                // without its id having been recorded.
                if (string.IsNullOrWhiteSpace(created.DocumentId))
                    throw new InvalidOperationException("Документ создан, но API не вернул documentId");
                state.DocumentIds.Add(created.DocumentId);
                state.SubmissionUncertain = false;
                Save();
            }
            Busy(false, $"Отправлено документов агрегации: {batches.Count}. Ожидаю начала обработки …");
            // Short pause before the first status poll of the new documents.
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
        await CheckDocumentsAsync();
    }

    /// <summary>
    /// Polls every sent document every 5 seconds until all succeed or one fails. A failure updates
    /// the status line and throws. Polling stops once the status block is unloaded, meaning the
    /// window has closed.
    /// </summary>
    private async Task CheckDocumentsAsync()
    {
        var state = _state!;
        if (state.DocumentIds.Count == 0)
            throw new InvalidOperationException("Сначала отправьте документ агрегации.");
        Busy(true, "Ожидаю окончательный результат обработки. При большом документе это может занять около 10 минут …");
        try
        {
            do
            {
                var pending = 0;
                foreach (var id in state.DocumentIds)
                {
                    var status = DocumentProcessingResult.Parse(await _trueApi.GetDocumentStatusJsonAsync(id, _group));
                    if (status.Failed)
                    {
                        var text = $"Документ агрегации {id}. {status.Description}. Ошибочный документ нужно исправить и отправить заново, не вводя его в оборот.";
                        ProcessingStatusText.Show(_status, status.Status, text);
                        throw new InvalidOperationException(text);
                    }
                    if (!status.Success) pending++;
                }
                if (pending == 0)
                {
                    // Formed only when no attempt is uncertain and every batch has a document. For
                    // example, 2 successful ids out of 3 batches leave Formed false with a
                    // "continue" message.
                    state.Formed = !state.SubmissionUncertain && state.DocumentIds.Count == AggregationDocument.Build(_inn, state.Aggregates, Identification).Count;
                    Save();
                    ProcessingStatusText.Show(_status,
                        state.Formed ? ProductGroups.SuccessStatus : null,
                        state.Formed
                            ? "Агрегация успешно сформирована. Теперь можно переходить к вводу в оборот."
                            : "Все пакеты агрегации обработаны без ошибки, но не все пакеты этого черновика отправлены. Продолжите выполнение шагов.");
                    return;
                }
                _status.Text = $"Документов ещё обрабатывается: {pending}. Проверяем снова через 5 с…";
                await Task.Delay(TimeSpan.FromSeconds(5));
            } while (_status.IsLoaded);
            _status.Text = "Проверка документов остановлена: окно закрыто.";
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// Requires a formed aggregation and opens the document wizard for the box codes. Whatever the
    /// wizard did, it then re-reads the unit statuses and marks introduction done only when all
    /// units share the introduced status.
    /// </summary>
    private async Task IntroduceAsync()
    {
        var state = _state!;
        if (!state.Formed)
            throw new InvalidOperationException("Ввод заблокирован: нет подтверждения успешной передачи агрегации. Дождитесь завершения проверки документа.");
        var documents = new DocumentWizardWindow(_trueApi, _thumbprint, _group, _inn,
            state.Aggregates.Select(a => a.Code), _catalog, "Ввод агрегации по кодам",
            true, false, true, true)
        { Owner = this };
        documents.ShowDialog();

        Busy(true, "Проверяю итоговый статус кодов товара …");
        try
        {
            var unitInfos = await _trueApi.GetCisInfoBatchAsync(
                state.Aggregates.SelectMany(a => a.Units).ToList(), _group, null, default, null, true);
            var statuses = unitInfos.Where(e => e.CisInfo is not null)
                .Select(e => e.CisInfo!.Status ?? "").Distinct().ToList();
            state.UnitStatus = statuses.Count == 1 ? statuses[0] : "";
            state.IntroductionDone = state.UnitStatus == ProductGroups.IntroducedStatus;
            Save();
            _status.Text = state.IntroductionDone
                ? "Коды товара подтверждены в обороте."
                : "После документов проверка не подтвердила статус оборота. Продолжите по подсказкам мастера.";
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// _body is re-enabled only when neither a network step nor a Run action is active; inside Run,
    /// Busy(false) leaves it disabled until Run ends.
    /// </summary>
    private void Busy(bool busy, string? text = null)
    {
        _busy = busy;
        _bear.Show(busy);
        _body.IsEnabled = !busy && !_running;
        if (text != null) _status.Text = text;
    }

    private async Task ExportComposition()
    {
        // Capture one logical plan so a late background completion cannot export a different one.
        var plan = _state!;
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Состав агрегации.xlsx" };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FileName;
        // The workbook is written on a thread-pool thread with the captured plan and path; a write
        // error surfaces through Run.
        await Task.Run(() => SaveCompositionWorkbook(plan, path));
        _status.Text = "Состав агрегации выгружен: " + path;
    }

    /// <summary>
    /// Writes one row per unit code below a header row, with the 1-based box number in column 1. GS
    /// (0x1D) in the codes is replaced by the visible ␝ symbol. For example, boxes with 3 and 2
    /// units fill rows 2 to 6.
    /// </summary>
    public static void SaveCompositionWorkbook(PlanState plan, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Состав агрегации");
        string[] headers = ["Коробка/сейф (мастер-код)", "SSCC", "Код товара", "Товар", "Код маркировки"];
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var row = 1;
        for (var a = 0; a < plan.Aggregates.Count; a++)
        {
            var aggregate = plan.Aggregates[a];
            foreach (var code in aggregate.Units)
            {
                row++;
                var gtin = MarkingCodeStructure.Parse(code).Gtin;
                ws.Cell(row, 1).Value = a + 1;
                ws.Cell(row, 2).Value = aggregate.Code.Replace('\u001D', '␝');
                ws.Cell(row, 3).Value = gtin;
                ws.Cell(row, 4).Value = plan.ProductNames.GetValueOrDefault(gtin, "");
                ws.Cell(row, 5).Value = code.Replace('\u001D', '␝');
            }
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        // A range is always used because the header row is written, so the ! holds even for a plan
        // without units.
        ws.RangeUsed()!.SetAutoFilter();
        // Column widths are measured on at most the first 100 rows, which keeps large plans fast
        // to export.
        ws.Columns().AdjustToContents(1, Math.Min(row, 100));
        wb.SaveAs(path);
    }

    /// <summary>
    /// Without a selection it shows the first aggregate. Otherwise the 1-based row number is turned
    /// back into an index into Aggregates.
    /// </summary>
    private Window CreateCompositionWindow()
    {
        var result = _grid.SelectedItem as AggregateRow;
        var index = result is null ? 0 : result.Number - 1;
        var aggregate = _state!.Aggregates[index];
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            Margin = new Thickness(16)
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "№", Binding = new System.Windows.Data.Binding("Number"), Width = 55 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Код маркировки", Binding = new System.Windows.Data.Binding("Code"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Units are shown by their identification part only, numbered 1-based within the box.
        grid.ItemsSource = aggregate.Units.Select((code, i) => new { Number = i + 1, Code = Identification(code) }).ToList();
        return new Window { Title = $"Состав упаковки №{index + 1}, {NameOf(aggregate.Gtin)}, {aggregate.Units.Count} ед.", Width = 850, Height = 540, MinWidth = 600, MinHeight = 350, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = grid };
    }

    /// <summary>
    /// Binds the form to the selected draft; the placeholder sets _state to null. These control
    /// changes are not suppressed, so their change handlers also run.
    /// </summary>
    private void OnPlanSelected()
    {
        _state = (_plansCombo.SelectedItem as PlanItem)?.State;
        if (_state != null)
        {
            // Bind the whole form to the selected draft.
            if (_kindCombo.ItemsSource is List<KindItem> kinds)
                if (kinds.FirstOrDefault(k => k.Kind == _state.Kind) is KindItem stored)
                    _kindCombo.SelectedItem = stored;
            // Restores the mode from stored flags: non-empty Capacities gives 3, MixedBox gives 1,
            // OneBoxPerGtin gives 0, and anything else gives 2. Group-pack plans therefore land in
            // 2, which is what makes PerAggregate flow back into _perBox below.
            _boxMode.SelectedIndex = _state.Capacities.Count > 0 ? 3 : _state.MixedBox ? 1 : (_state.OneBoxPerGtin ? 0 : 2);
            _allowPartial.IsChecked = _state.AllowPartial;
            if (_boxMode.SelectedIndex == 3)
                foreach (var (gtin, checkBox) in _gtinChecks)
                {
                    // In mode 3, the checkboxes are reset to exactly the GTINs that have a stored
                    // capacity, and those capacities are written back into their inputs.
                    checkBox.IsChecked = _state.Capacities.TryGetValue(gtin, out var capacity);
                    if (checkBox.IsChecked == true) _capacityInputs[gtin].Text = capacity.ToString();
                }
            // Must run after the kind change above, whose handler reloads _perBox from preferences
            // and would otherwise replace the stored count.
            if (_boxMode.SelectedIndex == 2) _perBox.Text = _state.PerAggregate.ToString();
            // An empty stored prefix leaves the field unchanged rather than clearing it.
            if (_state.CompanyPrefix.Length > 0) _prefixBox.Text = _state.CompanyPrefix;
        }
        _status.Text = "";
        Render();
    }

    /// <summary>
    /// Deletes only a draft that no document was ever sent for; formed, uncertain or partly sent
    /// plans keep their file so their document ids are not lost. The prompt defaults to No.
    /// </summary>
    private void DeletePlan()
    {
        if (_state == null)
        {
            _status.Text = "Сохранённого черновика ещё нет, есть только результат текущего расчёта.";
            return;
        }
        if (_state.Formed || _state.SubmissionUncertain || _state.DocumentIds.Count > 0)
        {
            _status.Text = "Выполненные или находящиеся в обработке планы не удаляются, чтобы не потерять номера отправленных документов.";
            return;
        }
        var decision = MessageBox.Show(this,
            "Удалить выбранный черновик: " + Describe(_state) + "?\n\nЭто не отменяет серийные номера, уже созданные на сервере." + Environment.NewLine + "Этикетки, уже напечатанные ранее, останутся в бумажном архиве.",
            "Агрегация",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (decision != MessageBoxResult.Yes) return;
        RemoveSelectedDraft();
    }

    private void RemoveSelectedDraft()
    {
        // Runs inside Run, so the lock file is still open next to it; the lock file deletes itself
        // when Run disposes it.
        File.Delete(StatePath(_state!));
        _state = null;
        LoadSavedPlans();
        _status.Text = "Черновик удалён. Чтобы создать новый, рассчитайте агрегацию заново.";
        Render();
    }

    /// <summary>
    /// Builds a new plan from the form, saves it as a new draft with a new Id and selects it. Each
    /// invalid setting throws with a message, so nothing is saved for invalid input.
    /// </summary>
    private void Calculate()
    {
        var kind = SelectedKind;
        var fixedPerBox = kind == AggregateKind.Box && _boxMode.SelectedIndex != 2;
        var per = 1;
        // per stays 1 for box modes 0, 1 and 3; mode 2 and group packs must enter 1..10000.
        if (!fixedPerBox && (!int.TryParse(_perBox.Text.Trim(), out per) || per < 1 || per > 10000))
            throw new InvalidOperationException($"Укажите целое количество единиц от 1 до {10000}");
        var capacities = new Dictionary<string, int>();
        var prefix = "";
        AggregationPlanResult aggregates;
        if (kind == AggregateKind.Box)
        {
            prefix = _prefixBox.Text.Trim();
            if (!Sscc.IsValidCompanyPrefix(prefix))
                throw new InvalidOperationException(UiText.SsccCompanyPrefixLength);
            // Only units whose GTIN is checked take part; rows of unchecked GTINs are ignored
            // entirely.
            var chosen = _gtinChecks.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
            var selected = _rows.Where(r => chosen.Contains(r.Gtin)).Select(r => new AggregateUnit(r.Sgtin, r.Gtin)).ToList();
            if (selected.Count == 0) throw new InvalidOperationException("Выберите хотя бы один товарный код для агрегации");
            var allowPartial = _allowPartial.IsChecked == true;
            // Applies to box modes 0 and 1: a GTIN with more than 10000 selected units is
            // rejected.
            if (fixedPerBox && _boxMode.SelectedIndex != 3)
            {
                var oversized = selected.GroupBy(u => u.Gtin).Where(g => g.Count() > 10000).ToList();
                if (oversized.Count > 0) throw new InvalidOperationException($"Одноразмерный режим создаёт отдельную коробку для каждого кода, поэтому для кода с количеством более {10000} укажите одинаковые полные коробки широкого формата 4.20.1");
            }
            var mixed = _boxMode.SelectedIndex == 1;
            if (mixed && selected.Count > 10000)
                throw new InvalidOperationException($"Режим разной вместимости создаёт более {10000} отдельных коробок. Каждый код должен быть уникальным в коробке, поэтому используйте полные коробки широкого формата 4.20.1 или одну коробку на товар.");
            // capacitySlots is the number of SSCC serials to reserve. Mode 1 reserves 1, and modes
            // 0 and 3 start from the number of checked GTINs. Mode 2 uses, per GTIN, the ceiling
            // with the partial option and the floor without it: 25 units at 12 per box give 3 or
            // 2.
            var capacitySlots = mixed ? 1
                : fixedPerBox ? chosen.Count
                : selected.GroupBy(u => u.Gtin).Sum(g => allowPartial ? (g.Count() + per - 1) / per : g.Count() / per);
            // Mode 3 recomputes the slots from per-GTIN capacities and stores each capacity for
            // the planner and for the saved plan.
            if (_boxMode.SelectedIndex == 3)
            {
                capacitySlots = 0;
                foreach (var group in selected.GroupBy(u => u.Gtin))
                {
                    if (!TryCapacity(group.Key, out var capacity)) throw new InvalidOperationException($"Вместимость должна быть целым числом от 1 до {10000} для кода {group.Key}");
                    capacities.Add(group.Key, capacity);
                    capacitySlots += group.Count() / capacity + (allowPartial && group.Count() % capacity != 0 ? 1 : 0);
                }
            }
            // Zero slots can happen in mode 2 or 3 without the partial option, when every GTIN has
            // fewer units than its capacity.
            if (capacitySlots == 0) throw new InvalidOperationException("Выбранные коды не могут быть использованы для агрегации");
            // The generator below starts at the returned serial and increments it on every call,
            // building each SSCC from extension digit '0', the prefix and that serial.
            var serial = SsccStore.Default.Reserve(prefix, capacitySlots);
            aggregates = AggregationPlanner.Plan(selected, kind, per, () => Sscc.ToKitu(Sscc.Build('0', prefix, serial++)), null,
                allowPartial, _boxMode.SelectedIndex == 0, mixed,
                capacities.Count > 0 ? capacities : null);
        }
        else
        {
            // Group packs use no prefix and no generated codes: scanned codes of the pack GTIN
            // become the pack codes, and units of the unit GTIN are distributed into them.
            if (_packGtinCombo.SelectedItem is not GtinItem packGtin || _unitGtinCombo.SelectedItem is not GtinItem unitGtin)
                throw new InvalidOperationException("Выберите отдельные товарные коды для короба и для коробок");
            if (packGtin.Gtin == unitGtin.Gtin)
                throw new InvalidOperationException("Код короба должен отличаться от кода коробок");
            // This mode has no prefix and must not silently reuse the last aggregation prefix.
            var all = _rows.Where(r => r.Gtin == unitGtin.Gtin)
                .Select(r => new AggregateUnit(r.Sgtin, r.Gtin)).ToList();
            var packs = _rows.Where(r => r.Gtin == packGtin.Gtin).Select(r => r.Sgtin).ToList();
            aggregates = AggregationPlanner.Plan(all, kind, per, null, packs, false, false, false, null);
        }
        // An empty plan is reported with the planner's warnings, or with a generic message when
        // there are none.
        if (aggregates.Aggregates.Count == 0) throw new InvalidOperationException(string.Join(Environment.NewLine, aggregates.Warnings.DefaultIfEmpty("Не удалось рассчитать упаковки")));
        // MixedBox and OneBoxPerGtin can only be true for box plans, and PerAggregate is 0 in
        // fixed box modes. ProductNames covers every scanned GTIN that has a name, including
        // unchecked ones.
        _state = new PlanState { Kind = kind, Group = _group, Capacities = capacities, AllowPartial = _allowPartial.IsChecked == true,
            MixedBox = fixedPerBox && _boxMode.SelectedIndex == 1, OneBoxPerGtin = fixedPerBox && _boxMode.SelectedIndex == 0,
            PerAggregate = fixedPerBox ? 0 : per, CompanyPrefix = prefix,
            Aggregates = aggregates.Aggregates.ToList(), Leftover = aggregates.Leftover.ToList(),
            ProductNames = _gtins.Where(g => g.Name.Length > 0).ToDictionary(g => g.Gtin, g => g.Name, StringComparer.Ordinal) };
        SavePreferences(per);
        // The plan records how many documents were completed, so a short upload can run again
        // without duplicating its already accepted parts.
        Save();
        // Reselects the new draft by Id under _loadingPlans, so OnPlanSelected does not rebind the
        // form from the just-saved state.
        LoadSavedPlans(_state);
        _status.Text = aggregates.Warnings.Count == 0
            ? "Корректный черновик сохранён. В коробке могут быть разные товары; возможность вывода конкретной коробки будет проверяться на шаге выпуска."
            : "Внимание: " + string.Join("; ", aggregates.Warnings);
        Render();
    }

    /// <summary>
    /// Rebuilds everything that depends on _state: the delete button, the summary, the grid and the
    /// step cards. Run calls it after every action, including failed ones.
    /// </summary>
    private void Render()
    {
        _deletePlan.IsEnabled = _state is { Formed: false, SubmissionUncertain: false } && _state.DocumentIds.Count == 0;
        _deletePlan.ToolTip = _state is null ? "Сначала рассчитайте или загрузите черновик"
            : _deletePlan.IsEnabled ? "Удалить только ошибочный черновик" : "Выполненный или уже начатый план удалить нельзя";
        // Lets the tooltip explain why the delete button is disabled.
        ToolTipService.SetShowOnDisabled(_deletePlan, true);
        _grid.ItemsSource = null;
        _steps.Children.Clear();
        if (_state is null)
        {
            _summary.Text = "Текущий результат ещё не рассчитан.";
            _grid.Visibility = Visibility.Collapsed;
            return;
        }
        var state = _state;
        var box = state.Kind == AggregateKind.Box;
        var packed = state.Aggregates.Sum(a => a.Units.Count);
        // Example summary for 10 boxes, 115 units and 5 leftover codes: "Коробок: 10; товарных
        // единиц: 115; осталось без упаковки: 5". The partial count is added only for box plans
        // that have partial boxes.
        _summary.Text = $"Коробок: {state.Aggregates.Count}; товарных единиц: {packed}" + (state.Leftover.Count > 0 ? $"; осталось без упаковки: {state.Leftover.Count}" : "") + (box && state.Aggregates.Any(a => a.Partial) ? $"; неполных: {state.Aggregates.Count(a => a.Partial)}" : "");
        _grid.Visibility = Visibility.Visible;
        // Box codes are formatted with the plan's prefix through Sscc.Format; pack codes show only
        // their identification part.
        _grid.ItemsSource = state.Aggregates.Select((a, i) => new AggregateRow
        {
            Number = i + 1,
            Code = box ? Sscc.Format(a.Code, state.CompanyPrefix) : MarkingCodeStructure.Split(a.Code).Item1.TrimEnd('\u001D'),
            Gtin = a.Gtin,
            ProductName = NameOf(a.Gtin),
            UnitsCount = a.Units.Count,
            Note = a.Partial ? "Неполная" : ""
        }).ToList();
        var number = 1;
        Step(number++, "Проверить состав",
            $"Убедитесь, что {(box ? "первоначальные SSCC-коробки сгруппированы верно. После передачи документа проверка оборота обязательна" : "короба сгруппированы по товару верно")}. Изменение состава создаёт новый набор кодов и поэтому требует нового черновика.",
            true,
            new StepButton("Состав", () => { ShowComposition(); return Task.CompletedTask; }),
            new StepButton("Excel", ExportComposition));
        if (box) Step(number++, "Напечатать этикетки коробок",
            "Макет применяется автоматически. Окно открывается без переключения личности пользователя; выбранный принтер и набор задания Label Print не меняются",
            state.PrintedAggregates,
            new StepButton("Макет…", EditBoxLayout),
            new StepButton("Печать этикеток «Честный Знак»", PrintBoxLabels, true),
            new StepButton("Печать страниц упаковок", PrintUnits));
        else Step(number++, "Напечатать этикетки коробок", "Коды надо распечатать и наклеить перед включением в документ", state.PrintedAggregates, new StepButton("Печатать", PrintPacks, true));
        // Check is always offered. Status refresh appears once any document was sent. The form
        // button is hidden once formed or uncertain, and it changes its caption once a partial
        // upload exists.
        var aggregationButtons = new List<StepButton> { new("Проверить", () => CheckAsync(report: true)) };
        if (state.DocumentIds.Count > 0) aggregationButtons.Add(new StepButton("Актуализировать статус документов агрегации", CheckDocumentsAsync));
        if (!state.Formed && !state.SubmissionUncertain) aggregationButtons.Add(new StepButton(state.DocumentIds.Count == 0 ? "Сформировать агрегацию" : "Дооформить агрегацию", FormAsync, true));
        Step(number++, "Пачка передана в «Честный знак»", state.SubmissionUncertain ? "Не удалось подтвердить результат прошлой попытки: создание этого документа заблокировано во избежание дубля" : "Сначала проверка, затем отправка и обязательное дождаться обработки", state.Formed, aggregationButtons.ToArray());
        // Either the last check found the introduced status for every unit, or IntroduceAsync
        // confirmed it.
        var introduced = state.UnitStatus == ProductGroups.IntroducedStatus || state.IntroductionDone;
        // Introduction opens once the aggregation is confirmed (IntroduceAsync refuses it before).
        Step(number, "Ввод по кодам в оборот",
            introduced
                ? "Коды товаров по данным «Честного знака» уже в продажной группе — ввод не требуется"
                : "Создание, проверка и обязательное ожидание обработки документов ввода; после этого обязательна актуализация статуса и окончательная проверка оборота.",
            introduced,
            state.Formed && !introduced ? new[] { new StepButton("Ввести в оборот", IntroduceAsync, true) } : Array.Empty<StepButton>());
    }

    /// <summary>
    /// Appends one step card. A finished step gets a 2-pixel primary border and the "Готово:"
    /// prefix instead of its number. Each button runs its action through Run, with the step title
    /// as the error dialog caption.
    /// </summary>
    private void Step(int no, string title, string text, bool done, params StepButton[] buttons)
    {
        var card = new Border
        {
            Background = Res("BgSubtle"),
            BorderBrush = done ? Res("UpPrimary") : Res("UpBorder"),
            BorderThickness = new Thickness(done ? 2 : 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = (done ? "Готово: " : $"{no}. ") + title, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 14 });
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Res("UpFgMuted"), Margin = new Thickness(0, 3, 0, 8) });
        if (buttons.Length > 0)
        {
            var row = new WrapPanel();
            foreach (var item in buttons)
            {
                var button = new Button { Content = item.Text, Height = 34, Margin = new Thickness(0, 0, 8, 4) };
                if (!item.Primary) button.Style = Secondary;
                // Locals are copied per iteration so each click handler keeps its own action and
                // title.
                var action = item.Action;
                var stepTitle = title;
                button.Click += (_, _) => Run(stepTitle, action);
                row.Children.Add(button);
            }
            panel.Children.Add(row);
        }
        card.Child = panel;
        _steps.Children.Add(card);
    }

    /// <summary>
    /// Returns null when no draft is selected, which the using in Run accepts. Otherwise it opens
    /// path + ".lock" exclusively with DeleteOnClose and reloads the draft from disk into _state.
    /// The caller owns the stream and must dispose it to release the lock.
    /// </summary>
    private FileStream? LockCurrentPlan()
    {
        if (_state == null) return null;
        var path = StatePath(_state);
        FileStream lockFile;
        try
        {
            lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            throw new InvalidOperationException("Этот черновик уже открыт в другом окне агрегации.", ex);
        }
        try
        {
            // A vanished draft clears the selection and refreshes the combo before throwing, so
            // Render afterwards shows the placeholder.
            if (!File.Exists(path))
            {
                _state = null;
                LoadSavedPlans();
                throw new InvalidOperationException("Файл черновика больше не существует. Выберите черновик заново.");
            }
            var stored = JsonSerializer.Deserialize<PlanState>(File.ReadAllText(path));
            // The file must still carry the same Id and group; otherwise the action is refused
            // rather than run on other data.
            if (stored == null || stored.Id != _state.Id || stored.Group != _group)
                throw new InvalidOperationException("Файл черновика изменён или повреждён.");
            // Replaces the in-memory plan with the stored copy, so the action works on whatever
            // another window last saved.
            _state = stored;
            return lockFile;
        }
        catch
        {
            // On any failure after opening, the lock is released before rethrowing, so a failed
            // check never leaves the draft locked.
            lockFile.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Combo entry; a null State marks the "new calculation" placeholder. ToString supplies the
    /// displayed text.
    /// </summary>
    private sealed record PlanItem(PlanState? State, string Title)
    {
        public override string ToString() => Title;
    }

    private sealed record GtinItem(string Gtin, string Name, int Count, string PackageType)
    {
        /// <summary>
        /// Shows the GTIN, then " — name" only when a name exists, then the unit count, for example
        /// "GTIN — name (25 шт.)".
        /// </summary>
        public string Display => $"{Gtin}{(Name.Length > 0 ? " — " + Name : "")} ({Count} шт.)";
        public override string ToString() => Display;
    }

    private sealed record KindItem(string Title, AggregateKind Kind)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Primary buttons keep the default style; the others get BtnSecondary.
    /// </summary>
    private sealed record StepButton(string Text, Func<Task> Action, bool Primary = false);

    // All network-updating operations share this guard, so a second click cannot create a
    // second document and the status text is written from one logical operation only.
    private async void Run(string title, Func<Task> action)
    {
        // A click during another action is ignored silently rather than queued.
        if (_busy || _running) return;
        _running = true;
        _body.IsEnabled = false;
        try
        {
            // Every user operation can persist PlanState. A second window for the same plan
            // would otherwise be able to overwrite print/form/check results (lost update).
            using var _ = LockCurrentPlan();
            // The lock is held until the action's task completes, including every await inside it.
            await action();
        }
        catch (Exception ex) { Busy(false); MessageBox.Show(this, AppErrorLog.ForUser(ex), title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally
        {
            // Cleared before Busy(false), so that call re-enables _body.
            _running = false;
            Busy(false);
        }
        // Runs after both success and failure, so the delete state and the step cards always
        // reflect the reloaded or updated plan.
        Render();
    }
}
