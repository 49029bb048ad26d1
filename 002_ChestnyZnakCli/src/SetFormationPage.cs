using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

/// <summary>
/// Set formation (the wizard's set operation): the set codes and the codes of their components,
/// read through cises/info; the sets that can be assembled go to the checked set workflow, which
/// takes the components from these codes and from the code pool.
/// </summary>
public sealed class SetFormationPage : PackagingEditor
{
    readonly TrueApiClient _client;
    readonly NationalCatalogClient? _catalog;
    readonly string _thumbprint, _group, _inn;

    public SetFormationPage(TrueApiClient client, string thumbprint, string group, string inn, IReadOnlyList<string> codes, NationalCatalogClient? catalog = null)
    {
        _client = client; _thumbprint = thumbprint; _group = group; _inn = inn; _catalog = catalog;
        Panel.Children.Add(new TextBlock { Text = "Формирование наборов", FontSize = 18, FontWeight = FontWeights.SemiBold });
        Label(ProductGroups.ToRu(group));
        Label("Коды наборов и коды их компонентов. Недостающие компоненты берутся из пула кодов или заказываются в СУЗ.");
        AddCodeEditor();
        Codes.Text = string.Join(Environment.NewLine, codes);
        var tools = Toolbar();
        ActionButton(tools, "Собрать наборы", AssembleAsync).ClearValue(FrameworkElement.StyleProperty);
        Panel.Children.Add(Result);
    }

    async Task AssembleAsync()
    {
        if (!ProductGroupRules.CanFormSets(_group)) throw new InvalidOperationException("Формирование наборов недоступно для этой товарной группы.");
        var catalog = _catalog ?? throw new InvalidOperationException(CodeUi.CatalogMissingText);
        var codes = Lines().Distinct(StringComparer.Ordinal).ToList();
        if (codes.Count == 0) throw new InvalidOperationException("Добавьте коды наборов, по одному в строке.");
        Result.Text = "Проверяю коды …";
        var entries = await _client.GetCisInfoBatchAsync(codes, _group);
        var sets = new List<(string Code, string Emission)>();
        var refused = new List<string>();
        // Entries come in the order of the codes asked, one for each.
        foreach (var (code, entry) in codes.Zip(entries))
        {
            var info = entry.CisInfo;
            if (info is null || !string.Equals(info.GeneralPackageType, "SET", StringComparison.OrdinalIgnoreCase)) continue;
            // A set is assembled only from a code of this group that reads without error, is
            // emitted, not yet emitted or applied and paid, sits in no package and belongs to
            // nobody else (the wizard's rule for its checked sets).
            var ready = string.IsNullOrWhiteSpace(entry.ErrorMessage) && info.ProductGroup == _group
                && info.Status is ApiDictionaries.StatusEmitted or ApiDictionaries.StatusNotYetEmitted or ApiDictionaries.StatusAppliedPaid
                && string.IsNullOrWhiteSpace(info.Parent)
                && (string.IsNullOrWhiteSpace(info.OwnerInn) || InputValidation.InnsEqual(info.OwnerInn, _inn));
            if (ready) sets.Add((code, info.EmissionType ?? ""));
            else refused.Add(code + " — " + CodeUi.SetAssemblyUnavailable);
        }
        if (sets.Count == 0)
        {
            Result.Text = string.Join(Environment.NewLine, refused.Prepend("Среди кодов нет наборов, которые можно собрать."));
            return;
        }
        var method = SuzFollowUp.ResolveMethod(null, sets.Select(set => set.Emission));
        if (method is not (ReleaseMethodType.SelfMade or ApiDictionaries.EmissionOwnAccount or ApiDictionaries.EmissionToOrder or ApiDictionaries.EmissionMarkedGoodsCreation))
            throw new InvalidOperationException(CodeUi.SetAssemblyMethodError);
        Result.Text = string.Join(Environment.NewLine, refused.Prepend($"Наборов к сборке: {sets.Count}"));
        CheckedSetWorkflow.Create(OwnerWindow, _client, catalog,
            () => (Application.Current.MainWindow as MainWindow
                ?? throw new InvalidOperationException(CodeUi.MainWindowMissingText)).CreateSetSuzClient(_inn, _client), _thumbprint,
            _inn, _group, method, sets.Select(set => set.Code), codes, CodeUi.CheckedSetsTitle).ShowDialog();
    }
}
