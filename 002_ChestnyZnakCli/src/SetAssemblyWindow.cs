/*
 * Builds and drives the assembly of sets from one batch of marking codes: it matches set codes
 * with free component codes, saves that pairing as a JSON plan per INN and order under the local
 * application data folder, and walks the user through six steps from printing to a checked
 * aggregation document. The plan is loaded or built when the window loads, changed in place by
 * each step, and saved after every change. Render rebuilds the whole step list from the plan flags
 * and from the status counters filled by ApplyWorkflowStatuses and ApplyComponentStatuses. Every
 * true-api status read goes through StatusesAsync. Aggregation is sent only when every set is in
 * the applied state and every component is introduced; FormSetsAsync runs the same route without
 * the step buttons.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>
/// One window instance works on one plan file, chosen by the INN and order id given to the
/// constructor. Status facts held in fields are valid only for the plan loaded now.
/// </summary>
public sealed class SetAssemblyWindow : Window
{
    private readonly TrueApiClient _trueApi;
    private readonly NationalCatalogClient _catalog;
    /// <summary>
    /// A factory rather than a client: a fresh SuzClient is requested each time a utilisation
    /// window is opened.
    /// </summary>
    private readonly Func<SuzClient> _suz;
    private readonly string _thumbprint;
    private readonly string _inn;
    private readonly string _group;
    private readonly string _orderId;
    private readonly string _releaseMethod;
    /// <summary>
    /// BuildPlanAsync calls this with an empty string and derives the GTINs to look up from what it
    /// returns. It calls it with a 14-digit GTIN to get the codes of that GTIN.
    /// </summary>
    private readonly Func<string, List<string>> _codesForGtin;
    /// <summary>
    /// Optional. It receives the missing count per component GTIN and returns the ids of the orders
    /// it created. When it is null, step 2 of the shortage view shows no order button.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, int>, Task<IReadOnlyList<string>>>? _orderComponents;
    /// <summary>
    /// Replaced as a whole by loading, building and resetting, and changed in place by the step
    /// actions. Each change that must survive a restart is followed by Save.
    /// </summary>
    private SetPlan _plan = new();
    /// <summary>
    /// Any entry here switches Render to the shortage view, where every true-api step is blocked.
    /// Entries are per-GTIN shortage lines or the names of sets that could not be filled.
    /// </summary>
    private readonly List<string> _shortage = [];
    /// <summary>
    /// Every unused set code with no components, so set labels can be printed while components are
    /// still short.
    /// </summary>
    private readonly List<SetUnit> _printOnlySets = [];
    /// <summary>
    /// Component GTIN mapped to how many codes are missing. This is what OrderComponents hands to
    /// the order callback.
    /// </summary>
    private readonly Dictionary<string, int> _missingComponents = new(StringComparer.Ordinal);
    /// <summary>
    /// Stops a second order request while the first is still running.
    /// </summary>
    private bool _orderingComponents;
    private readonly StackPanel _steps = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly BusyBear _bear = new()
    {
        Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly TextBlock _progressText = new()
    {
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 4)
    };
    /// <summary>
    /// The maximum of 6 matches the six steps counted by Render.
    /// </summary>
    private readonly ProgressBar _progress = new() { Height = 7, Minimum = 0, Maximum = 6, Value = 0 };
    /// <summary>
    /// Cache of the latest reply per component, keyed by identification and not by the full code.
    /// ApplyWorkflowStatuses clears it before filling it; RefreshPendingComponentsAsync only merges
    /// into it.
    /// </summary>
    private readonly Dictionary<string, CisInfoDetail> _componentStatuses = new(StringComparer.Ordinal);
    /// <summary>
    /// Set to true only at the end of a successful ApplyWorkflowStatuses. Steps 3 and 4 are never
    /// shown as done before a status read in this session, whatever the saved flags say.
    /// </summary>
    private bool _statusesKnown;
    /// <summary>
    /// Tick count taken when the last StatusesAsync call began. TakeVerifiedSets measures its 60
    /// second reuse window from it.
    /// </summary>
    private long _statusCheckStarted;
    /// <summary>
    /// Set replies kept for one aggregation attempt. They are cleared by every StatusesAsync call
    /// and taken only once.
    /// </summary>
    private List<CisInfoDetail>? _verifiedSets;
    /// <summary>
    /// Counters shown in the text of steps 3 and 4. The component counters are recomputed over the
    /// whole component cache.
    /// </summary>
    private int _setApplied;
    private int _setIntroduced;
    private int _componentEmitted;
    private int _componentApplied;
    private int _componentIntroduced;

    /// <summary>
    /// True when the saved set plan records a confirmed aggregation.
    /// </summary>
    public static bool IsFormed(string inn, string orderId)
    {
        // Any read or parse failure counts as not formed rather than raising an error to the
        // caller.
        try
        {
            // Builds the same file name as PlanPath, so both must change together.
            var path = Path.Combine(PlanFolder, inn + "_" + orderId + ".json");
            return File.Exists(path)
                && JsonSerializer.Deserialize<SetPlan>(File.ReadAllText(path))?.AggregationDone == true;
        }
        catch { return false; }
    }

    /// <summary>
    /// One folder holds the plans of all INNs; the file name prefix keeps them apart.
    /// </summary>
    private static string PlanFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "МаркАссист", "sets");
    /// <summary>
    /// One file per INN and order. UsedCodesInOtherPlans finds the sibling plans of the same INN by
    /// the INN prefix.
    /// </summary>
    private string PlanPath => Path.Combine(PlanFolder, _inn + "_" + _orderId + ".json");
    private bool NeedsUtilisation => ProductGroupRules.RequiresManualUtilisation(_group);

    /// <summary>
    /// Only stores the dependencies and builds the layout. The plan is read when the Loaded event
    /// fires, so the window can be shown before any file or network work starts.
    /// </summary>
    public SetAssemblyWindow(
        TrueApiClient trueApi,
        NationalCatalogClient catalog,
        Func<SuzClient> suz,
        string thumbprint,
        string inn,
        string group,
        string orderId,
        string releaseMethod,
        Func<string, List<string>> codesForGtin,
        Func<IReadOnlyDictionary<string, int>, Task<IReadOnlyList<string>>>? orderComponents = null,
        string? sourceLabel = null)
    {
        _trueApi = trueApi;
        _catalog = catalog;
        _suz = suz;
        _thumbprint = thumbprint;
        _inn = inn;
        _group = group;
        _orderId = orderId;
        _releaseMethod = releaseMethod;
        _codesForGtin = codesForGtin;
        _orderComponents = orderComponents;
        Title = "Формирование наборов";
        Width = 760; Height = 720; MinWidth = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("BgBrush");
        var root = new DockPanel { Margin = new Thickness(18) };
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = "Формирование наборов", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("OkFgBrush") });
        // A blank or missing source label falls back to a heading built from the order id.
        heading.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(sourceLabel) ? "Заказ «Мои коды из файла» № " + orderId : sourceLabel, Foreground = (Brush)Application.Current.FindResource("MutedBrush"), Margin = new Thickness(0, 2, 0, 12) });
        heading.Children.Add(_progressText);
        heading.Children.Add(_progress);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        var footer = new StackPanel();
        footer.Children.Add(_bear);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Added last so the DockPanel gives it the space left between the heading and the footer.
        root.Children.Add(new ScrollViewer { Content = _steps, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Loading starts only once the window is in the visual tree, so the status text and the
        // busy indicator can show progress.
        Loaded += async (_, _) => await LoadPlanAsync();
    }

    private async Task LoadPlanAsync()
    {
        try
        {
            // A saved plan wins over a rebuild, so codes already printed stay paired with the same
            // components.
            if (File.Exists(PlanPath))
                _plan = JsonSerializer.Deserialize<SetPlan>(File.ReadAllText(PlanPath)) ?? new SetPlan();
            // A saved plan with no units, such as one stored during a shortage, is rebuilt, and
            // the shortage is worked out again.
            if (_plan.Units.Count == 0)
                await BuildPlanAsync();
            // Restoring a saved plan must also restore its knowledge of the
            // true-api workflow. Otherwise the UI looks complete while
            // introduction, aggregation and introduction checks are disabled.
            if (_plan.Units.Count > 0 && _shortage.Count == 0)
                await RefreshWorkflowStatusesAsync();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        // Runs on success and on failure alike, so the steps always reflect whatever state was
        // reached.
        Render();
    }

    private async Task BuildPlanAsync()
    {
        // Status facts from any earlier plan are dropped before the pairing changes.
        _statusesKnown = false;
        _componentStatuses.Clear();
        Busy(true, "Подбираем наборы и компоненты…");
        try
        {
            // Collects the distinct 14-character GTINs of the batch, looks them up in the catalog,
            // and keeps only cards marked as sets that have a composition and a GTIN.
            var sets = (await _catalog.GetProductInfoAsync(_codesForGtin("")
                    .Select(c => MarkingCodeStructure.Parse(c).Gtin)
                    .Where(g => g.Length == 14)
                    .Distinct()
                    .ToList()))
                .Where(c => c.IsSet == true && c.SetGtins?.Count > 0 && !string.IsNullOrWhiteSpace(c.Gtin))
                .ToList();
            if (sets.Count == 0) throw new InvalidOperationException("В этой партии не найдены наборы.");

            // Codes already placed in another plan of the same INN are never offered again,
            // neither as sets nor as components.
            var used = UsedCodesInOtherPlans();
            _printOnlySets.Clear();
            foreach (var set in sets)
            {
                // GTINs are left-padded with zeros to 14 digits everywhere, so a 13-digit GTIN
                // gains one leading zero and matches the keys of the code source.
                var gtin = set.Gtin!.PadLeft(14, '0');
                _printOnlySets.AddRange(_codesForGtin(gtin).Where(c => !used.Contains(c))
                    .Select(c => new SetUnit { SetGtin = gtin, SetCode = c }));
            }
            // Used below to keep any code whose identification belongs to a set out of the
            // component pools.
            var setIds = _printOnlySets.Select(u => Identification(u.SetCode)).ToHashSet(StringComparer.Ordinal);
            var pools = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
            // Builds a component pool for a GTIN on first use and caches it. Duplicates by
            // identification are dropped, along with used codes and set identifications. The
            // shortage check and the assignment loop share the same queues, so counted codes are
            // the ones later dequeued.
            Queue<string> Pool(string gtin) => pools.TryGetValue(gtin, out var q) ? q :
                pools[gtin] = new(_codesForGtin(gtin).Where(c => !used.Contains(c) && !setIds.Contains(Identification(c))).DistinctBy(Identification, StringComparer.Ordinal));
            _shortage.Clear();
            _missingComponents.Clear();
            // Each set is given the number of its unused set codes and its padded composition. The
            // result is indexed by component GTIN.
            var required = SetCompositionCalculator.Required(sets.Select(set =>
                ((int)_codesForGtin(set.Gtin!.PadLeft(14, '0')).Count(c => !used.Contains(c)),
                    set.SetGtins!.Select(part => (part.Gtin.PadLeft(14, '0'), part.Quantity)))));
            // Missing compares the requirement with the current size of each component pool.
            var missing = SetCompositionCalculator.Missing(required, gtin => Pool(gtin).Count);
            foreach (var (gtin, count) in missing)
            {
                var available = Pool(gtin).Count;
                _missingComponents[gtin] = count;
                _shortage.Add("Компоненты GTIN " + gtin + " (нужно " + required[gtin] + ", доступно " + available + "): не хватает " + count);
            }
            // On any shortage the plan keeps no units, only the existing component order ids, and
            // is saved. The next load then rebuilds it and recomputes the shortage.
            if (_shortage.Count > 0)
            {
                _plan = new SetPlan { OrderId = _orderId, ComponentOrderIds = _plan.ComponentOrderIds ?? [] };
                Save();
                // Ends busy with a message. The outer finally calls Busy without text, so this
                // message stays on screen.
                Busy(false, "Нужно получить дополнительные коды компонентов.");
                return;
            }
            var plan = new SetPlan { OrderId = _orderId, ComponentOrderIds = _plan.ComponentOrderIds ?? [] };
            foreach (var set in sets)
            {
                var gtin = set.Gtin!.PadLeft(14, '0');
                // The list is materialised before the loop, so the code source is read once per
                // set GTIN.
                foreach (var setCode in _codesForGtin(gtin).Where(c => !used.Contains(c)).ToList())
                {
                    var unit = new SetUnit { SetGtin = gtin, SetCode = setCode };
                    var complete = true;
                    foreach (var part in set.SetGtins!)
                    {
                        var poolGtin = part.Gtin.PadLeft(14, '0');
                        var parts = Pool(poolGtin);
                        // Takes Quantity codes from the component's pool. If the pool runs dry,
                        // complete becomes false; the remaining parts are still tried, and the
                        // unit is dropped below.
                        for (var i = 0; i < part.Quantity; i++)
                        {
                            if (parts.Count == 0)
                            {
                                complete = false;
                                break;
                            }
                            unit.Components.Add(parts.Dequeue());
                        }
                    }
                    // A set that cannot be filled records its name or GTIN and stops taking
                    // further codes of that set GTIN. The other set GTINs are still processed.
                    if (!complete)
                    {
                        _shortage.Add(set.GoodName ?? gtin);
                        break;
                    }
                    plan.Units.Add(unit);
                }
            }
            // A plan with no complete unit is never saved.
            if (plan.Units.Count == 0)
                throw new InvalidOperationException("Не удалось сформировать ни одного комплекта: не хватает компонентов.");
            _plan = plan;
            Save();

            // Distinct is applied because one set name can be recorded more than once.
            var shortage = _shortage.Count == 0
                ? "Комплекты подобраны. Можно печатать маркировку."
                : "Не хватает компонентов: " + string.Join(", ", _shortage.Distinct())
                    + ". Подобрано комплектов: " + plan.Units.Count + ".";
            Busy(false, shortage);
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// Gathers every set code and component code from the other plan files of this INN. A missing
    /// folder gives an empty set.
    /// </summary>
    private HashSet<string> UsedCodesInOtherPlans()
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (!Directory.Exists(PlanFolder)) return result;
        foreach (var path in Directory.EnumerateFiles(PlanFolder, _inn + "_*.json"))
        {
            // The current plan file is skipped, compared without regard to case, so rebuilding
            // this order can reuse its own codes.
            if (string.Equals(path, PlanPath, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // An unreadable or invalid plan file contributes nothing instead of stopping the
                // build.
                foreach (var unit in JsonSerializer.Deserialize<SetPlan>(File.ReadAllText(path))?.Units ?? [])
                {
                    result.Add(unit.SetCode);
                    foreach (var component in unit.Components) result.Add(component);
                }
            }
            catch { }
        }
        return result;
    }

    private void Save()
    {
        // Creates the folder on demand, so the first save works on a fresh profile. The file is
        // overwritten in full each time.
        Directory.CreateDirectory(PlanFolder);
        File.WriteAllText(PlanPath, JsonSerializer.Serialize(_plan));
    }

    /// <summary>
    /// Lists each unit's set code followed by its components: a unit with set S and components A
    /// and B gives S, A, B.
    /// </summary>
    private IEnumerable<string> AllCodes => _plan.Units.SelectMany(u => u.Components.Prepend(u.SetCode));

    /// <summary>
    /// A null text leaves the current status message in place, so callers can hide the indicator
    /// without erasing a result.
    /// </summary>
    private void Busy(bool busy, string? text = null) { _bear.Show(busy); if (text != null) _status.Text = text; }

    /// <summary>
    /// Clears and rebuilds every step from the current plan and status fields. Callers therefore
    /// re-render after each change instead of updating controls.
    /// </summary>
    private void Render()
    {
        _steps.Children.Clear();
        var units = _plan.Units.Count;
        var components = _plan.Units.Sum(u => u.Components.Count);
        var readySteps = 0;
        if (_shortage.Count > 0)
        {
            // In the shortage view step 1 is shown as done and counts toward progress, so the bar
            // reads one of six.
            Step(1, "Не хватает обычных комплектов",
                "Заказ обычных комплектов создаётся с рассчитанным количеством. Просроченные, выведенные и уже использованные коды в расчёт не входят.",
                true);
            readySteps++;
            // Once an order exists, the button in step 2 opens the emission orders instead of
            // creating a second order.
            var o = _plan.ComponentOrderIds.Count > 0;
            var text = string.Join(Environment.NewLine, _shortage)
                + Environment.NewLine + "Отметьте их «В обороте» на клюкве, затем обновите план."
                + (o ? Environment.NewLine + "Заказ создан: " + string.Join(", ", _plan.ComponentOrderIds) + "." : "");
            Step(2, o ? "Создан заказ компонентов" : "Создать заказ компонентов", text, false,
                o ? "Открыть заказы эмиссии" : _orderComponents is null ? null : "Создать заказ",
                o ? OpenComponentOrders : _orderComponents is null ? null : OrderComponents);
            AddRefreshButton("Обновить план", "Перечитать статусы после прихода компонентов");
            // The print button appears only when at least one unused set code exists. It then
            // prints set labels without components.
            if (_printOnlySets.Count > 0)
            {
                var print = new Button
                {
                    Content = "Напечатать маркировку наборов",
                    Margin = new Thickness(0, 6, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                print.Click += async (_, _) => await Print();
                _steps.Children.Add(print);
            }
            // The print plan remains visible, but no true-api call is possible
            // until the missing release batches have been received.
            Step(3, "Оборот набора и компонентов", "Ожидает добавления компонентов.", false, null, null, blocked: true);
            Step(4, "Оборот, отчёт нанесения и ввод в оборот", "Ожидает компоненты для всех комплектов.", false, null, null, blocked: true);
            Step(5, "Агрегация наборов и упаковок", "Ожидает маркировки комплектов и компонентов.", false, null, null, blocked: true);
            Step(6, "Проверка агрегации и ввода в оборот", "Ожидает агрегации.", false, null, null, blocked: true);
            UpdateProgress(readySteps, "Ожидается получение недостающих кодов");
            return;
        }
        Step(1, "Наборный заказ под обычные комплекты", "Подобрано " + units + " из " + components + " компонентов. Код набора и кодов компонентов в пределах партии не повторяется.", units > 0);
        if (units > 0) readySteps++;
        Step(2, "Печать", "Маркировка наборов печатается один раз в конце подбора тем же CIS, GTIN-14 и DataMatrix, чтобы короб и контейнер не получили разные шаблоны." + (_plan.Printed ? "\nПечать подтверждена: " + SetPrintSelection.Name(_plan.LastPrintMode) + "." : ""), _plan.Printed, _plan.Printed ? "Открыть печать ещё раз" : "Открыть печать",
            Print);
        if (_plan.Printed) readySteps++;
        // Step 3 counts as done only when statuses were read in this window and every set and
        // component code is applied or introduced.
        var oborot = _statusesKnown && _plan.UtilisationDone;
        var oborotText = _statusesKnown
            ? $"True-api подтвердил: наборы — {_setApplied} в обороте, введено в оборот: {_setIntroduced}; компоненты — {_componentEmitted} количественных, {_componentApplied} в обороте, введено в оборот: {_componentIntroduced}."
            : "Код должен получить статус «В обороте» до ввода набора в оборот. Отчёт нанесения добавьте после маркировки компонентов; внутри окна будет собран полный поэтапный маршрут.";
        // The utilisation report is offered only for product groups that need it; other groups get
        // a plain status check instead.
        var utilisationMissing = NeedsUtilisation && !oborot;
        if (!NeedsUtilisation && !oborot) oborotText += " Для этого кода не нужен отчет нанесения.";
        Step(3, "Оборот набора и компонентов", oborotText, oborot,
            utilisationMissing ? "Открыть отчёт нанесения" : "Проверить оборот",
            utilisationMissing ? OpenUtilisationForMissingAsync : RefreshWorkflowStatusesAsync);
        if (oborot) readySteps++;
        var componentsIntroduced = _statusesKnown && _plan.ComponentsIntroduced;
        // Makes one line per GTIN, name and status for components not yet introduced, for example
        // five components of one GTIN still applied give one line ending in 5.
        var componentProblems = string.Join(Environment.NewLine,
            _componentStatuses.Values.Where(x => x.Status != CisStatus.Introduced)
                .GroupBy(x => (x.Gtin, x.ProductName, x.Status))
                .Select(g => g.Key.ProductName + " (" + g.Key.Gtin + "): " + CisStatuses.ToRu(g.Key.Status ?? "") + " — " + g.Count()));
        // The action is attached only after step 3 is confirmed, and the button is hidden once the
        // components are introduced.
        Step(4, "Ввод в оборот компонентов", componentsIntroduced
            ? $"True-api подтвердил ввод компонентов в оборот: {_componentIntroduced}."
            : (componentProblems.Length > 0 ? componentProblems
                : "Этот документ готовит кодам компонентов статус «В обороте» в true-api. Это отдельная ступень и не является вводом в оборот, выводом из оборота или агрегацией."),
            componentsIntroduced, oborot && !componentsIntroduced ? "Ввести компоненты" : null,
            oborot ? IntroduceComponentsAsync : null, blocked: !oborot);
        if (componentsIntroduced) readySteps++;
        // With components introduced, the action creates or checks the aggregation document. With
        // only step 3 confirmed, it re-reads the pending components. Otherwise the step is blocked
        // and has no action.
        Step(5, "Агрегация наборов и упаковок", _plan.AggregationDone ? "Документ принят true-api и привязал компоненты к наборам."
            : !string.IsNullOrEmpty(_plan.AggregationError) ? _plan.AggregationError
            : "Этот документ привязывает идентификаторы компонентов к идентификаторам наборов. Он не формирует крипто-КМ, не применяется к обороту и не уменьшает доступное количество.",
            _plan.AggregationDone, componentsIntroduced ? string.IsNullOrEmpty(_plan.AggregationDocumentId) ? "Создать документ агрегации" : "Проверить документ агрегации" : oborot ? "Обновить статусы компонентов" : null,
            componentsIntroduced ? Aggregate : oborot ? RefreshPendingComponentsAsync : null,
            blocked: !componentsIntroduced && !oborot);
        if (_plan.AggregationDone) readySteps++;
        // Checking is offered only after aggregation is accepted and before the introduction is
        // confirmed.
        Step(6, "Ввод набора в оборот", _plan.IntroductionDone
            ? "True-api подтвердил, что наборы имеют статус «Выведен из оборота»."
            : "После приёма документа агрегации уже привязанные компоненты выводятся из оборота вместе с наборами; отдельный подтвержденный шаг возвращается true-api.",
            _plan.IntroductionDone, _plan.AggregationDone && !_plan.IntroductionDone ? "Проверить ввод в оборот" : null,
            _plan.AggregationDone && !_plan.IntroductionDone ? CheckAggregationAsync : null, blocked: !_plan.AggregationDone);
        if (_plan.IntroductionDone) readySteps++;
        UpdateProgress(readySteps, _plan.IntroductionDone
            ? "Все 6 обязательных шагов подтверждены"
            : "Подтверждено обязательных шагов: " + readySteps + " из 6");
        // The plan is deliberately disposable progress state. Once it is
        // cleared, printed markings cannot be re-associated with CIS or GTIN.
        var rebuild = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A reset deletes the plan file and builds a new pairing from the codes left unused by
        // other plans.
        var startOver = new Button { Content = "Сбросить план и начать заново", Style = (Style)Application.Current.FindResource("SecondaryBtn"), ToolTip = "Только если маркировка не была напечатана" };
        startOver.Click += async (_, _) =>
        {
            // The warning is shown only when printing was confirmed, and anything but Yes keeps
            // the plan.
            if (_plan.Printed && MessageBox.Show(this, "Маркировка наборов уже была напечатана. После удаления плана снова получить CIS и GTIN нельзя. Сбросить?",
                    "Формирование наборов", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // A failed rebuild shows its message, and Render still runs below to show the
            // resulting state.
            try { if (File.Exists(PlanPath)) File.Delete(PlanPath); _plan = new(); await BuildPlanAsync(); } catch (Exception ex) { _status.Text = ex.Message; }
            Render();
        };
        rebuild.Children.Add(startOver);
        _steps.Children.Add(rebuild);
    }

    /// <summary>
    /// Creates at most one set of component orders per plan. Ids are stored only when the callback
    /// returns some, so an empty result leaves the order button in place.
    /// </summary>
    private async Task OrderComponents()
    {
        // Returns without action when there is no callback, a request is running, or orders were
        // already recorded.
        if (_orderComponents is null || _orderingComponents || _plan.ComponentOrderIds.Count > 0)
            return;
        _orderingComponents = true;
        try
        {
            Busy(true, "Создаём заказ эмиссии недостающих компонентов…");
            var ids = await _orderComponents(_missingComponents);
            if (ids.Count > 0)
            {
                _plan.ComponentOrderIds = ids.Distinct(StringComparer.Ordinal).ToList();
                Save();
            }
            Busy(false, ids.Count == 0 ? "Нечего заказывать." : "Создано заказов: " + ids.Count + ". После исполнения отметьте их на клюкве и обновите план.");
        }
        finally { _orderingComponents = false; }
    }

    /// <summary>
    /// Closes this window before asking the main window to show the emission orders. When the main
    /// window is not a MainWindow, it throws and the window stays open.
    /// </summary>
    private Task OpenComponentOrders()
    {
        if (Application.Current.MainWindow is not MainWindow main)
            throw new InvalidOperationException("Не удалось открыть заказы эмиссии: главное окно недоступно.");
        Close();
        main.NavigateToSuzOrders();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Used only in the shortage view. It rebuilds the plan, and when the shortage is gone it also
    /// reads true-api statuses.
    /// </summary>
    private void AddRefreshButton(string title, string tooltip)
    {
        var button = new Button
        {
            Content = title,
            ToolTip = tooltip,
            Style = (Style)Application.Current.FindResource("CompactActionButton"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ButtonIcon.SetIcon(button, (System.Windows.Media.Geometry)Application.Current.FindResource("RefreshIcon"));
        button.Click += async (_, _) =>
        {
            // The button is disabled while it works, so repeated clicks cannot start overlapping
            // rebuilds.
            button.IsEnabled = false;
            try
            {
                await BuildPlanAsync();
                if (_shortage.Count == 0) await RefreshWorkflowStatusesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), "МаркАссист",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                button.IsEnabled = true;
                // Runs after success and failure alike, so a cleared shortage switches the view at
                // once.
                Render();
            }
        };
        _steps.Children.Add(button);
    }

    /// <summary>
    /// Shows the number of confirmed obligatory steps out of six.
    /// </summary>
    private void UpdateProgress(int readySteps, string text)
    {
        // Values outside 0 to 6 are clamped. The progress text turns to the success colour only at
        // exactly 6.
        _progress.Value = Math.Clamp(readySteps, 0, 6);
        _progressText.Text = text;
        _progressText.Foreground = (Brush)Application.Current.FindResource(readySteps == 6 ? "OkFgBrush" : "Muted3Brush");
    }

    /// <summary>
    /// Builds one step card with three columns: text in column 0, the optional button in column 1,
    /// and the status badge in column 2. A button is added only when both its caption and its
    /// action are given.
    /// </summary>
    private void Step(int number, string title, string text, bool done,
        string? button = null, Func<Task>? action = null, bool blocked = false)
    {
        var panel = new Border
        {
            Background = (Brush)Application.Current.FindResource("SurfaceBrush"),
            BorderBrush = done ? (Brush)Application.Current.FindResource("OkFgBrush") : (Brush)Application.Current.FindResource("BorderBrushSoft"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8)
        };
        // Blocked steps are dimmed but remain in the list, so the order of steps stays visible.
        var row = new Grid { Opacity = blocked ? .58 : 1 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var status = new Border
        {
            Background = (Brush)Application.Current.FindResource(done ? "OkBgBrush" : "BgBrush"),
            Width = 120, MinHeight = 26, VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(13), Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock
            {
                Text = done ? "Готово" : blocked ? "Нажмите ещё раз" : "Ожидает",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.FindResource(done ? "OkFgBrush" : "MutedBrush")
            }
        };
        if (button is not null && action is not null)
        {
            var btn = new Button { Content = button, VerticalAlignment = VerticalAlignment.Center };
            if (done) btn.Style = (Style)Application.Current.FindResource("SecondaryBtn");
            // The whole step list is disabled while an action runs, so no other step can start at
            // the same time. Any exception hides the busy indicator and is shown in a message
            // titled with the step name.
            btn.Click += async (_, _) =>
            {
                if (!btn.IsEnabled) return;
                _steps.IsEnabled = false;
                try { await action(); }
                catch (Exception ex) { Busy(false); MessageBox.Show(this, AppErrorLog.ForUser(ex), title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { _steps.IsEnabled = true; Render(); }
            };
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
        }
        Grid.SetColumn(status, 2);
        row.Children.Add(status);
        var texts = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Done steps drop their number prefix.
        texts.Children.Add(new TextBlock { Text = (done ? "" : number + ". ") + title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        texts.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("MutedBrush"), Margin = new Thickness(0, 3, 0, 0) });
        row.Children.Add(texts);
        panel.Child = row;
        _steps.Children.Add(panel);
    }

    /// <summary>
    /// Falls back to the set-only units when the plan has none, as in the shortage view. Returns a
    /// completed task so it fits the step action signature.
    /// </summary>
    private Task Print()
    {
        var units = _plan.Units.Count > 0 ? _plan.Units : _printOnlySets;
        if (units.Count == 0) return Task.CompletedTask;
        var mode = SetPrintSelection.Choose(this, units, _plan.LastPrintMode);
        // A null mode means the selection dialog was cancelled, and the printed flag stays
        // unchanged.
        if (mode is null) return Task.CompletedTask;
        var items = SetPrintSelection.Build(units, mode.Value);
        var enqueued = false;
        var dialog = new LabelPrintWindow(items, _catalog, true)
        {
            Owner = this
        };
        // A queued print marks the plan as printed with the chosen mode and saves it at once.
        dialog.PrintQueued += (_, _) =>
        {
            enqueued = true;
            _plan.Printed = true;
            _plan.LastPrintMode = mode.Value;
            Save();
        };
        dialog.ShowDialog();
        // When nothing was queued, the user can still confirm that the sets were labelled in that
        // mode. Yes records the print as if it had been queued.
        if (!enqueued && MessageBox.Show(this, "Если наборы были промаркированы в «" + SetPrintSelection.Name(mode.Value) + "», выберите «Да». Пересоздайте план, если перепечатывать не нужно.", "Печать", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _plan.Printed = true; _plan.LastPrintMode = mode.Value; Save();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the utilisation report for every code in the plan, then re-reads all codes to decide
    /// whether utilisation is done.
    /// </summary>
    private Task Utilisation()
    {
        new SuzUtilisationWindow(_suz(), _group, AllCodes, null, null, null, _trueApi, _thumbprint, _inn, _catalog, _releaseMethod) { Owner = this }.ShowDialog();
        return CheckUtilisationAsync();
    }

    /// <summary>
    /// Opens the utilisation report for the codes true-api still reports as emitted.
    /// </summary>
    private async Task OpenUtilisationForMissingAsync()
    {
        // Reads every plan code and keeps only those true-api still reports as emitted. Matching
        // is done by identification, since a reply can carry either the requested code or its own
        // code.
        var codes = AllCodes.Distinct(StringComparer.Ordinal).ToList();
        var info = await StatusesAsync(codes);
        var emittedIds = info.Where(x => x.Status is CisStatus.Emitted or CisStatus.EmittedInt)
            .Select(x => x.RequestedCis ?? x.Cis ?? "")
            .Where(x => x.Length > 0)
            .Select(Identification)
            .ToHashSet(StringComparer.Ordinal);
        var eligible = codes.Where(code => emittedIds.Contains(Identification(code))).ToList();
        // When no code is still emitted, the statuses just read are applied and saved instead of
        // opening an empty report.
        if (eligible.Count == 0)
        {
            ApplyWorkflowStatuses(info);
            Save();
            Render();
            _status.Text = "У комплектов ещё нет подтверждённого оборота набора и компонентов. Дождитесь обновления статусов true-api и откройте отчёт нанесения снова.";
            return;
        }

        new SuzUtilisationWindow(_suz(), _group, eligible, null, null, null, _trueApi, _thumbprint, _inn, _catalog, _releaseMethod) { Owner = this }.ShowDialog();
        // After the report window closes, the whole workflow status is read again, so step 3 shows
        // the new state.
        await RefreshWorkflowStatusesAsync();
    }

    private async Task CheckUtilisationAsync()
    {
        var codes = AllCodes.Distinct(StringComparer.Ordinal).ToList();
        var info = await StatusesAsync(codes);
        var done = info.Count(x => x.Status is CisStatus.Applied or CisStatus.Introduced);
        // True only when there is one reply per code and all of them are applied or introduced.
        // For example, 12 codes with 10 applied gives false, and the message reports 10 of 12.
        _plan.UtilisationDone = info.Count == codes.Count && done == codes.Count && codes.Count > 0;
        Save();
        _status.Text = _plan.UtilisationDone ? "Оборот набора и компонентов подтверждён true-api."
            : "Отчет принят: выведено " + done + " из " + codes.Count + ". Статусы обновляются после задержки true-api.";
    }

    private async Task RefreshWorkflowStatusesAsync()
    {
        // With no units there is nothing to check, and the status fields are left unchanged.
        if (_plan.Units.Count == 0) return;
        // Cleared before the read, so a failed read or a rejected reply leaves the status treated
        // as unknown.
        _statusesKnown = false;
        ApplyWorkflowStatuses(await StatusesAsync(AllCodes.Distinct().ToList()));
        Save();
        Render();
    }

    private void ApplyWorkflowStatuses(
        List<CisInfoDetail> info)
    {
        // The set and component lists are made distinct, so repeated codes do not inflate the
        // counts that replies must match.
        var sets = _plan.Units.Select(u => u.SetCode).Distinct().ToList();
        var components = _plan.Units.SelectMany(u => u.Components).Distinct().ToList();
        // The UI must never retain true-api facts from a previous plan, query,
        // or failed refresh; only the current reply fills this cache.
        _statusesKnown = false;
        _verifiedSets = null;
        // Reset here and set again only by ApplyComponentStatuses for the current reply.
        _plan.ComponentsIntroduced = false;
        var setIds = sets.Select(Identification).ToHashSet(StringComparer.Ordinal);
        // A component with the same identification as a set would be counted as a set reply below,
        // so this is refused before any status is applied.
        if (components.Any(c => setIds.Contains(Identification(c))))
            throw new InvalidOperationException("True-api вернул статус набора вместо статуса компонента. Проверьте, что компоненты не перепутаны с идентификаторами наборов.");
        // Splits the replies by whether the identification of the requested code, or else of the
        // returned code, belongs to a set.
        var resultsById = info.ToLookup(c =>
            setIds.Contains(Identification(c.RequestedCis ?? c.Cis ?? "")));
        var setInfo = resultsById[true].ToList();
        // Needs exactly one reply, with a status, per set identification. A short or partial reply
        // throws, and the status stays unknown.
        if (!setIds.SetEquals(setInfo.Select(c => Identification(c.RequestedCis ?? c.Cis ?? "")))
            || setInfo.Count != setIds.Count
            || setInfo.Any(c => string.IsNullOrWhiteSpace(c.Status)))
            throw new InvalidOperationException("True-api не вернул полный ответ по кодам набора. Повторите проверку позже.");
        var componentInfo = resultsById[false].ToList();
        _componentStatuses.Clear();
        ApplyComponentStatuses(components, componentInfo);
        _setApplied = setInfo.Count(x => x.Status == CisStatus.Applied);
        _setIntroduced = setInfo.Count(x => x.Status == CisStatus.Introduced);
        _statusesKnown = true;
        _plan.UtilisationDone = setInfo.Count == sets.Count
            && componentInfo.Count == components.Count
            && setInfo.All(x => x.Status is CisStatus.Applied or CisStatus.Introduced)
            && componentInfo.All(x => x.Status is CisStatus.Applied or CisStatus.Introduced);
        // Introduction is confirmed when every set reports the introduced status. An empty reply
        // never confirms it.
        _plan.IntroductionDone = setInfo.Count == sets.Count && setInfo.Count > 0
            && setInfo.All(x => x.Status == CisStatus.Introduced);
        // Keeps this reply for a prompt aggregation only in the state that AggregateCoreAsync
        // accepts: components introduced and every set applied.
        if (_plan.ComponentsIntroduced && setInfo.Count > 0
            && setInfo.All(s => s.Status == CisStatus.Applied))
            _verifiedSets = setInfo;
    }

    /// <summary>
    /// Reads the statuses of the given component codes and records them.
    /// </summary>
    private async Task<List<CisInfoDetail>> ReadComponentStatusesAsync(List<string> componentCodes)
    {
        // Cleared first, so a failed read leaves the components treated as not introduced.
        _plan.ComponentsIntroduced = false;
        var setIds = _plan.Units.Select(u => u.SetCode).Select(Identification).ToHashSet(StringComparer.Ordinal);
        // Set codes are never sent as components. Step 5 would otherwise mix set replies into the
        // component counts.
        if (componentCodes.Any(c => setIds.Contains(Identification(c))))
            throw new InvalidOperationException("True-api вернул статус набора вместо статуса компонента. Проверьте, что компоненты не перепутаны с идентификаторами наборов.");
        var components = await StatusesAsync(componentCodes);
        ApplyComponentStatuses(componentCodes, components);
        return components;
    }

    /// <summary>
    /// Checks that the reply matches the requested codes one to one, merges it into the component
    /// cache, and recomputes the counters and the introduced flag over the whole cache.
    /// </summary>
    private void ApplyComponentStatuses(List<string> componentCodes, List<CisInfoDetail> components)
    {
        // Dropped or status-less replies make the counts differ, and nothing is merged.
        if (components.Count != componentCodes.Count
            || components.Any(c => string.IsNullOrWhiteSpace(c.Status)))
            throw new InvalidOperationException("True-api не вернул полный ответ по кодам компонентов. Повторите проверку позже.");
        var expectedIds = componentCodes.Select(Identification).ToHashSet(StringComparer.Ordinal);
        // Two replies with the same identification make ToDictionary throw, which also prevents a
        // partial merge.
        var resultsById = components.ToDictionary(
            c => Identification(c.RequestedCis ?? c.Cis ?? ""),
            StringComparer.Ordinal);
        if (!expectedIds.SetEquals(resultsById.Keys))
            throw new InvalidOperationException("True-api не вернул статус каждого кода компонента. Повторите проверку позже.");
        foreach (var pair in resultsById) _componentStatuses[pair.Key] = pair.Value;
        var all = _componentStatuses.Values;
        _componentEmitted = all.Count(x => x.Status is CisStatus.Emitted or CisStatus.EmittedInt);
        _componentApplied = all.Count(x => x.Status == CisStatus.Applied);
        _componentIntroduced = all.Count(x => x.Status == CisStatus.Introduced);
        // Needs the cache to hold as many entries as the plan has components, all introduced. For
        // example, 3 units with 2 components each need 6 cached entries.
        _plan.ComponentsIntroduced = all.Count == _plan.Units.Sum(u => u.Components.Count)
            && all.Count > 0 && all.All(x => x.Status == CisStatus.Introduced);
    }

    /// <summary>
    /// Sends the first stage document for the components that true-api reports as applied. This
    /// works only after a full status read in this window.
    /// </summary>
    private async Task IntroduceComponentsAsync()
    {
        var expectedComponents = _plan.Units.SelectMany(u => u.Components).Distinct().ToList();
        var components = _componentStatuses.Values.ToList();
        // The cache must cover every distinct plan component. Otherwise the selection below could
        // miss codes.
        if (!_statusesKnown || components.Count != expectedComponents.Count)
            throw new InvalidOperationException("Сначала обновите статусы: после документа агрегации нужно дождаться, пока true-api вернёт полный ответ по компонентам.");
        if (_plan.ComponentsIntroduced)
        {
            _status.Text = "Ввод компонентов в оборот уже подтвержден true-api.";
            return;
        }
        var setGtins = _plan.Units.Select(u => u.SetGtin.PadLeft(14, '0')).ToHashSet(StringComparer.Ordinal);
        // Applied components that report a box package type, or that carry a set GTIN, are refused
        // before any document is prepared.
        if (components.Any(c => c.Status == CisStatus.Applied
            && (string.Equals(c.GeneralPackageType, "BOX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.PackageType, "BOX", StringComparison.OrdinalIgnoreCase)
                || setGtins.Contains((c.Gtin ?? "").PadLeft(14, '0')))))
            throw new InvalidOperationException("Часть компонентов уже находится в обороте как самостоятельная упаковка. Их нельзя вводить в оборот как нетронутую коробку компонента: true-api отклонит этап.");
        // Collects the identifications of applied components, then keeps the plan codes whose
        // identification matches. The full codes go to the wizard.
        var componentIds = components
            .Where(c => c.Status == CisStatus.Applied)
            .Select(c => c.RequestedCis ?? c.Cis ?? "")
            .Where(x => x.Length > 0)
            .Select(Identification)
            .ToHashSet(StringComparer.Ordinal);
        var applicable = expectedComponents
            .Where(code => componentIds.Contains(Identification(code)))
            .ToList();
        if (applicable.Count == 0)
            throw new InvalidOperationException("Нет компонентов, подтвержденных true-api в состоянии «В обороте». Сначала выполните отчёт нанесения, затем обновите статусы компонентов.");
        // The document type depends on the release method, and a method with no such document
        // stops here.
        var followUp = SuzReference.FollowUpDocument(_releaseMethod)
            ?? throw new InvalidOperationException("Для способа ввода «" + SuzReference.ReleaseMethodTypeToRu(_releaseMethod) + "» не найден документ первого этапа оборота компонентов.");
        var wizard = new DocumentWizardWindow(
            _trueApi,
            _thumbprint,
            _group,
            _inn,
            applicable,
            _catalog,
            followUp,
            true,
            true,
            true,
            true) { Owner = this };
        wizard.ShowDialog();
        // Statuses are re-read only when the wizard reports a created document, so a cancelled
        // wizard costs no true-api call.
        if (!string.IsNullOrWhiteSpace(wizard.CreatedDocumentId))
            await RefreshPendingComponentsAsync();
    }

    /// <summary>
    /// Refreshes only codes whose previously observed status is not the
    /// verified introduction stage.
    /// </summary>
    private async Task RefreshPendingComponentsAsync()
    {
        // The cache keys are identifications, so the re-read sends identifications and not full
        // codes. Entries already introduced keep their earlier reply.
        var pending = _componentStatuses.Where(pair => pair.Value.Status != CisStatus.Introduced)
            .Select(pair => pair.Key).ToList();
        // An empty cache or a fully introduced one makes no call. The introduced flag is then left
        // as it was.
        if (pending.Count == 0) return;
        await ReadComponentStatusesAsync(pending);
        Save();
        _status.Text = _plan.ComponentsIntroduced
            ? "Компоненты подтверждены true-api в состоянии «Введен в оборот»."
            : "Статусы компонентов обновлены. Дождитесь целиком введенного состояния перед созданием набора.";
    }

    /// <summary>
    /// Every status read passes through here. It clears the cached set reply and stamps the read
    /// time before calling true-api.
    /// </summary>
    private async Task<List<CisInfoDetail>> StatusesAsync(List<string> codes)
    {
        _verifiedSets = null;
        _statusCheckStarted = Environment.TickCount64;
        Busy(true, "Проверяем статусы " + codes.Count + " КМ…");
        try
        {
            var results = await _trueApi.GetCisInfoBatchAsync(codes, _group, null, default, null, true);
            // Replies without status info are dropped, so the result can be shorter than the
            // request. Callers detect this by comparing counts.
            return results.Select(r => r.CisInfo).Where(c => c is not null).Select(c => c!).ToList();
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// Noninteractive formation: builds a missing plan, sends and checks the
    /// aggregation document, and reports progress.
    /// </summary>
    public async Task<string> FormSetsAsync(IProgress<string>? progress = null)
    {
        // Every change of the status text is also sent to the progress reporter. This lets step
        // methods that only write the status block report progress here.
        _status.TextWrapping = TextWrapping.Wrap;
        var watcher = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            TextBlock.TextProperty, typeof(TextBlock));
        EventHandler relay = (_, _) => progress?.Report(_status.Text);
        // The handler is removed in finally, so later status changes no longer reach the reporter
        // once this call returns or throws.
        watcher.AddValueChanged(_status, relay);
        try
        {
            // The plan is re-read from disk, so a plan saved by another window for the same order
            // is used.
            if (File.Exists(PlanPath))
                _plan = JsonSerializer.Deserialize<SetPlan>(File.ReadAllText(PlanPath)) ?? new SetPlan();
            if (_plan.AggregationDone)
                return "Агрегация уже подтверждена true-api.";
            // A document that was already submitted is only checked and never sent again.
            if (!string.IsNullOrEmpty(_plan.AggregationDocumentId))
            {
                await CheckAggregationAsync();
                return _status.Text;
            }
            if (_plan.Units.Count == 0)
            {
                _status.Text = "Подбираем наборы…";
                progress?.Report("Подбираем наборы…");
                await BuildPlanAsync();
                // A shortage is not kept as a saved plan here: the file is deleted, the plan
                // reset, and the shortage lines are thrown.
                if (_shortage.Count > 0)
                {
                    try { File.Delete(PlanPath); } catch { }
                    _plan = new();
                    throw new InvalidOperationException(
                        "Для формирования наборов не хватает кодов true-api: " + string.Join(", ", _shortage.Distinct())
                        + ". Оформите заявку на эмиссию или используйте родовую заявку. Коды, не переведенные в состояние «В обороте» на клюкве, в подбор не входят.");
                }
            }
            // A plan loaded with units goes straight to aggregation. AggregateCoreAsync then reads
            // the statuses itself and refuses when they are not ready.
            await AggregateCoreAsync();
            return _status.Text;
        }
        finally { watcher.RemoveValueChanged(_status, relay); }
    }

    /// <summary>
    /// Step 5 action: it checks an existing document, otherwise confirms with the user when
    /// printing was not recorded, and only then sends a new one.
    /// </summary>
    private async Task Aggregate()
    {
        if (!string.IsNullOrEmpty(_plan.AggregationDocumentId))
        {
            await CheckAggregationAsync();
            return;
        }
        // Any answer other than Yes cancels without a true-api call.
        if (!_plan.Printed && MessageBox.Show(this,
            "Документ агрегации отправляет в true-api, что указанные наборы уже содержат указанные компоненты.\n\n" +
            "Вы напечатали маркировку именно этих наборов, а не их отдельных компонентов?",
            "Агрегация", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await AggregateCoreAsync();
    }

    private async Task AggregateCoreAsync()
    {
        // The aggregation package links each set identification to its
        // component identifications, without crypto-KM tails.
        var sets = _plan.Units.Select(u => u.SetCode).ToList();
        // Components are taken from every unit in plan order, so the count compared below includes
        // repeated codes.
        var parts = _plan.Units.SelectMany(u => u.Components).ToList();

        // A status read from the last minute is reused; otherwise statuses
        // are read again.
        var verified = TakeVerifiedSets(sets, parts);
        // A fresh cached set reply is reused together with the component cache. Otherwise sets and
        // components are both read again.
        var setInfo = verified ?? await StatusesAsync(sets);
        var componentInfo = verified is null
            ? await ReadComponentStatusesAsync(parts)
            : _componentStatuses.Values.ToList();
        var blockers = new List<string>();
        // All blocking reasons are gathered first and reported together, and no document is sent
        // while any remain.
        if (setInfo.Count != _plan.Units.Count || componentInfo.Count != parts.Count || setInfo.Count == 0)
            blockers.Add("для части кодов true-api не вернул достоверный статус");
        if (setInfo.Any(x => x.Status != CisStatus.Applied))
            blockers.Add("не все наборы находятся в состоянии «В обороте»: " + setInfo.Count(x => x.Status != CisStatus.Applied));
        var componentStatuses = componentInfo.Select(x => x.Status).Distinct().ToList();
        // The distinct component statuses must be exactly one value, the introduced one. A mix of
        // introduced and applied gives two values and lists both in the message.
        if (componentStatuses.Count != 1 || componentStatuses[0] != CisStatus.Introduced)
            blockers.Add("не все компоненты введены в оборот с учетом детального статуса true-api ("
                + string.Join(", ", componentStatuses.Select(s => CisStatuses.ToRu(s ?? ""))) + ")");
        if (blockers.Count > 0)
            throw new InvalidOperationException("Агрегация отменена до отправки документа: " + string.Join("; ", blockers));

        // Each package sends a set identification with the identifications of its components; the
        // tails are cut by Identification. The JSON is encoded as UTF-8 bytes because those bytes
        // are what is signed and sent.
        var document = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["participantInn"] = _inn,
            ["packages"] = _plan.Units.Select(u => new Dictionary<string, object?>
            {
                ["id"] = Identification(u.SetCode),
                ["cis"] = u.Components.Select(Identification).ToList()
            }).ToList()
        }));
        Busy(true, "Подписываем документ агрегации…");
        var signature = await Signing.SignBytesAsync(_thumbprint, document, true);
        var created = await _trueApi.CreateDocumentAsync(_group, "DOCUMENT_AGGREGATION_NON_SERIALIZED_CSV_JSON", "ANY", document, signature);
        // The document id is saved before the wait. A closed window or a restart then resumes with
        // a check instead of a second submission.
        _plan.AggregationDocumentId = created.DocumentId ?? "";
        Save();
        Busy(false, "Документ отправлен. True-api ID: " + _plan.AggregationDocumentId + ". Проверка через несколько секунд…");
        // Waits five seconds before the first status check.
        await Task.Delay(TimeSpan.FromSeconds(5));
        await CheckAggregationAsync();
    }

    /// <summary>
    /// Returns the cached set reply only once and only when it is still usable. Otherwise it
    /// returns null, and the caller reads statuses again.
    /// </summary>
    private List<CisInfoDetail>? TakeVerifiedSets(List<string> sets, List<string> parts)
    {
        var verified = _verifiedSets;
        _verifiedSets = null;
        // Older than 60000 ms since the last read started means stale: a read at tick T is reused
        // at T plus 45000 but not at T plus 60000. Count differences also reject the cache.
        if (verified is null || Environment.TickCount64 - _statusCheckStarted >= 60000
            || sets.Count != verified.Count || parts.Count != _componentStatuses.Count)
            return null;
        var expectedSets = sets.Select(Identification).ToHashSet(StringComparer.Ordinal);
        var expectedParts = parts.Select(Identification).ToHashSet(StringComparer.Ordinal);
        // Set identifications must equal the cached reply exactly, and component identifications
        // must equal the cache keys.
        return expectedSets.SetEquals(verified.Select(c => Identification(c.RequestedCis ?? c.Cis ?? "")))
            && expectedParts.SetEquals(_componentStatuses.Keys)
            ? verified : null;
    }

    /// <summary>
    /// Builds the message for a document that true-api refused, limited to
    /// 1200 characters.
    /// </summary>
    internal static string RejectionMessage(string documentId, DocumentProcessingResult receipt)
    {
        var message = $"True-api отклонил документ {documentId}. Статус: {receipt.Status}; " +
            DocumentProcessingResult.Explain(receipt.Error);
        // Longer messages are cut to 1200 characters plus an ellipsis. A 1500-character message
        // becomes 1201 characters.
        return message.Length <= 1200 ? message : message[..1200] + "…";
    }

    private async Task CheckAggregationAsync()
    {
        Busy(true, "Ждём результат проверки документа…");
        try
        {
            // Polls every five seconds while the status block is loaded, that is while the window
            // is open. If the block is not loaded, only one poll runs.
            do
            {
                var receipt = DocumentProcessingResult.Parse(await _trueApi.GetDocumentStatusJsonAsync(_plan.AggregationDocumentId, _group));
                var state = receipt.Status;
                if (receipt.Failed)
                {
                    var rejection = RejectionMessage(_plan.AggregationDocumentId, receipt);
                    // The error is saved only when its text changed, which avoids rewriting the
                    // file for the same rejection.
                    if (_plan.AggregationError != rejection)
                    {
                        _plan.AggregationError = rejection;
                        Save();
                    }
                    ProcessingStatusText.Show(_status, state, rejection);
                    // Throwing ends the polling. In a step action the catch in Step shows this
                    // message, and Render then shows the saved error in step 5.
                    throw new InvalidOperationException(rejection);
                }
                // Success or the processed state marks aggregation done before the set statuses
                // are read, so a failed read cannot lose the accepted document.
                if (receipt.Success || state == TrueApiStates.Processed)
                {
                    _plan.AggregationError = "";
                    _plan.AggregationDone = true;
                    Save();
                    var sets = await StatusesAsync(_plan.Units.Select(u => u.SetCode).ToList());
                    // Every set must be present and introduced. Otherwise the acceptance is shown
                    // without the final confirmation, and step 6 stays open for a later check.
                    if (sets.Count == _plan.Units.Count && sets.Count > 0 && sets.All(x => x.Status == CisStatus.Introduced))
                    {
                        _plan.IntroductionDone = true;
                        Save();
                        ProcessingStatusText.Show(_status, state, "Документ принят. Все наборы имеют статус «Выведен из оборота» в true-api.");
                    }
                    else ProcessingStatusText.Show(_status, state,
                        "Документ принят. True-api ещё не подтвердил окончательный статус всех наборов.");
                    return;
                }
                _status.Text = "Статус документа: " + state + " — результат трудоемкого отбора появится позже.";
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            while (_status.IsLoaded);
            // Reached only after the window closed while the document was still processing. The
            // document id stays in the plan for a later check.
            _status.Text = "Окно закрыто — ID документа сохранён, статус можно проверить позже.";
        }
        finally { _bear.Show(false); }
    }

    /// <summary>
    /// Reduces a full marking code to its identification: surrounding whitespace and trailing group
    /// separator characters are removed. An empty result throws instead of matching other empty
    /// codes.
    /// </summary>
    private static string Identification(string code)
    {
        var id = MarkingCodeStructure.Split(code.Trim()).Id.TrimEnd('\u001D');
        return id.Length == 0
            ? throw new InvalidOperationException("Встречен пустой код маркировки.")
            : id;
    }

    /// <summary>
    /// One set code with the component codes assigned to it. This is the shape stored in the plan
    /// file.
    /// </summary>
    public sealed class SetUnit
    {
        public string SetGtin { get; set; } = "";
        public string SetCode { get; set; } = "";
        public List<string> Components { get; set; } = [];
    }

    /// <summary>
    /// The persisted state of one order. An empty AggregationDocumentId means no document was sent,
    /// AggregationError holds the last rejection text shown in step 5, and ComponentOrderIds are
    /// carried over across rebuilds.
    /// </summary>
    public sealed class SetPlan
    {
        public string OrderId { get; set; } = "";
        public List<SetUnit> Units { get; set; } = [];
        public bool Printed { get; set; }
        public SetPrintMode LastPrintMode { get; set; }
        public bool UtilisationDone { get; set; }
        public bool ComponentsIntroduced { get; set; }
        public string AggregationDocumentId { get; set; } = "";
        public string AggregationError { get; set; } = "";
        public bool AggregationDone { get; set; }
        public bool IntroductionDone { get; set; }
        public List<string> ComponentOrderIds { get; set; } = [];
    }
}
