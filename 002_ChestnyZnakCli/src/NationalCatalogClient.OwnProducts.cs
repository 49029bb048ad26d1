using System.Globalization;

namespace ChestnyZnakCli;

public sealed partial class NationalCatalogClient
{
    /// <summary>The catalog gives at most 1000 goods per list page.</summary>
    private const int ProductListPageSize = 1000;
    /// <summary>
    /// The list is paged only through its first 10 000 goods; a period holding more is split in
    /// halves until each half fits.
    /// </summary>
    private const int ProductListWindow = 10_000;
    /// <summary>The request status of the list's pages, which the catalog window's cards tab shows.</summary>
    public const string ListStatus = "Национальный каталог: список товаров";

    /// <summary>
    /// Справочник своих карточек организации (сеанс, общий с подбором товаров СУЗ). The catalog
    /// list spans every product group, so it is kept under "lp", the key under which the saved
    /// rows of all the organisation's groups are read together.
    /// </summary>
    public SuzCatalogSession GetDirectorySession(string ownerInn) => SuzCatalogSession.For(_auth, ownerInn, "lp");

    /// <summary>
    /// Свои товары из GET /v3/product-list за период (по дате изменения), страницами по 1000.
    /// With a checkpoint the periods it still holds are listed in order: after each page the
    /// page goes to onPage, the period's offset moves on and checkpointSaved runs, so an
    /// interrupted download resumes at the next page. A finished period leaves the checkpoint.
    /// Without dates the whole list is read. Returns every good read by this call.
    /// </summary>
    public async Task<NationalCatalogProductListResult> GetOwnProductsAsync(DateTime? from, DateTime? to, string? status = null,
        string? detailedStatus = null, CancellationToken cancellationToken = default,
        Action<IReadOnlyList<NationalCatalogProductListItem>>? onPage = null, CatalogListCheckpoint? checkpoint = null,
        Func<Task>? checkpointSaved = null)
    {
        var all = new List<NationalCatalogProductListItem>();
        // A period given without a checkpoint is listed through one of this call's own, so it can
        // be split as well.
        if (checkpoint is null && from is { } periodStart && to is { } periodEnd)
            checkpoint = new CatalogListCheckpoint { Remaining = [new CatalogListPeriod(periodStart, periodEnd, status!, 0)] };
        if (checkpoint is null)
        {
            var offset = 0;
            while (await ReadPageAsync(from, to, status, offset).ConfigureAwait(false) is { } page)
            {
                onPage?.Invoke(page.Goods);
                offset = page.Next;
                if (page.Done) break;
            }
        }
        else
        {
            while (checkpoint.Remaining.Count > 0)
            {
                var period = checkpoint.Remaining[0];
                var page = await ReadPageAsync(period.From, period.To, period.Status ?? status, period.Offset).ConfigureAwait(false);
                if (page is null)
                {
                    // Too many goods for one listing: the period is replaced by its two halves.
                    var middle = period.From + TimeSpan.FromTicks((period.To - period.From).Ticks / 2);
                    checkpoint.Remaining[0] = period with { To = middle, Offset = 0 };
                    checkpoint.Remaining.Insert(1, period with { From = middle.AddSeconds(1), Offset = 0 });
                }
                else
                {
                    onPage?.Invoke(page.Goods);
                    if (page.Done) checkpoint.Remaining.RemoveAt(0);
                    else checkpoint.Remaining[0] = period with { Offset = page.Next };
                }
                if (checkpointSaved is not null) await checkpointSaved().ConfigureAwait(false);
            }
        }
        return new NationalCatalogProductListResult { Limit = ProductListPageSize, Offset = 0, Total = all.Count, Goods = all };

        // One page; null when the period holds more goods than one listing can page through and
        // can still be split (at least two seconds long).
        async Task<ListPage?> ReadPageAsync(DateTime? periodFrom, DateTime? periodTo, string? periodStatus, int offset)
        {
            var body = await SendAsync(HttpMethod.Get, "/v3/product-list" + Query(
                    ("limit", ProductListPageSize.ToString(CultureInfo.InvariantCulture)),
                    ("offset", offset.ToString(CultureInfo.InvariantCulture)),
                    ("from_date", periodFrom?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                    ("to_date", periodTo?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                    ("good_status", periodStatus),
                    ("good_detailed_status", detailedStatus)),
                $"{ListStatus}, получено {all.Count}", cancellationToken).ConfigureAwait(false);
            var result = Deserialize<NationalCatalogProductListResponse>(body)?.Result;
            var goods = result?.Goods ?? [];
            var total = result?.Total ?? 0;
            if (offset == 0 && total > ProductListWindow && periodFrom is { } start && periodTo is { } end && end - start >= TimeSpan.FromSeconds(2))
                return null;
            all.AddRange(goods);
            var next = offset + goods.Count;
            // An empty page ends the period even if the total promised more.
            return new ListPage(goods, next, goods.Count == 0 || next >= total);
        }
    }

    private sealed record ListPage(List<NationalCatalogProductListItem> Goods, int Next, bool Done);
}
