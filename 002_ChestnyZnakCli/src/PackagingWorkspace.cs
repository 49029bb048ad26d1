using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

/// <summary>
/// Packaging (the wizard's aggregation operation): the unit codes, read through cises/info for
/// their names and package types, handed to the aggregation window; with no codes the window
/// opens the unsent aggregation drafts.
/// </summary>
public sealed class PackagingWorkspace : PackagingEditor
{
    readonly TrueApiClient _client;
    readonly NationalCatalogClient? _catalog;
    readonly string _thumbprint, _inn, _group;

    public PackagingWorkspace(TrueApiClient client, NationalCatalogClient? catalog, string thumbprint, string inn, string group)
    {
        _client = client; _catalog = catalog; _thumbprint = thumbprint; _inn = inn; _group = group;
        Panel.Children.Add(new TextBlock { Text = "Агрегация", FontSize = 18, FontWeight = FontWeights.SemiBold });
        Label(ProductGroups.ToRu(group));
        Label("Коды единиц товара для упаковки в короба и паллеты. Без кодов открываются несохранённые черновики агрегации.");
        AddCodeEditor();
        var tools = Toolbar();
        ActionButton(tools, "Открыть агрегацию", OpenAsync).ClearValue(FrameworkElement.StyleProperty);
        Panel.Children.Add(Result);
    }

    async Task OpenAsync()
    {
        var catalog = _catalog ?? throw new InvalidOperationException("Национальный каталог не подключён: агрегацию открыть нельзя.");
        var codes = Lines().Distinct(StringComparer.Ordinal).ToList();
        var rows = new List<CisResult>();
        if (codes.Count > 0)
        {
            Result.Text = "Проверяю коды …";
            var entries = await _client.GetCisInfoBatchAsync(codes, _group);
            // Entries come in the order of the codes asked, one for each; the rows keep the codes
            // as read, whose structure the aggregation checks.
            foreach (var (code, entry) in codes.Zip(entries))
            {
                var info = entry.CisInfo;
                rows.Add(new CisResult
                {
                    Cis = code, Gtin = info?.Gtin, ProductName = info?.ProductName, Status = info?.Status, OwnerInn = info?.OwnerInn,
                    PackageType = string.IsNullOrWhiteSpace(info?.GeneralPackageType) ? info?.PackageType : info.GeneralPackageType,
                    InfoRequested = true, InfoError = entry.ErrorMessage,
                });
            }
            var failed = rows.Count(row => !string.IsNullOrWhiteSpace(row.InfoError));
            Result.Text = $"Кодов: {rows.Count}" + (failed > 0 ? $"; без сведений ГИС МТ: {failed}" : "");
        }
        new AggregationWindow(_client, catalog, _thumbprint, _inn, _group, rows, rows.Count == 0) { Owner = OwnerWindow }.ShowDialog();
    }
}
