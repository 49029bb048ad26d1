using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;

namespace ChestnyZnakCli;

public sealed partial class SuzCatalogSession
{
    /// <summary>
    /// Sessions live for the whole process and are never evicted, so filters and rows survive
    /// closing and reopening the form.
    /// </summary>
    private static readonly Dictionary<string, SuzCatalogSession> Sessions = new();
    public static SuzCatalogSession For(TrueApiAuth auth, string organisationInn, string group)
    {
        var scope = EnvironmentMode.CacheScope;
        // The key joins environment scope, auth archive scope and INN, so a sandbox session never
        // shares rows with production, nor one organisation with another.
        var key = scope + "|" + auth.ArchiveScope + "|" + organisationInn;
        if (!Sessions.TryGetValue(key, out var session))
        {
            Sessions[key] = session = new SuzCatalogSession(organisationInn, "suz-catalog-" + scope);
            // Saved rows are restored only when the session is first created, never in the
            // sandbox, and only when a group is given. They are read under the session's own
            // cache key, the one Save writes under.
            if (!EnvironmentMode.IsSandbox && session.Rows.Count == 0 && !string.IsNullOrEmpty(group))
            {
                var saved = Settings.LoadSuzCatalogCache(organisationInn, session._group);
                if (saved != null)
                {
                    session.Rows.AddRange(saved.Items.Select(item => new SuzCatalogProductRow(item)));
                    session.LastSuccessfulSync = saved.LastSuccessfulSync;
                    session.Pending = saved.Pending;
                }
            }
        }
        return session;
    }
    /// <param name="organisationInn">Organisation whose catalog products the session holds.</param>
    /// <param name="cacheKey">Key of the saved snapshot in the settings, one per environment.</param>
    public SuzCatalogSession(string organisationInn, string cacheKey)
    {
        _organisationInn = organisationInn;
        _group = cacheKey;
    }
    public List<SuzCatalogProductRow> Rows { get; } = new();
    /// <summary>
    /// One slot, so only one load runs against Rows at a time.
    /// </summary>
    public SemaphoreSlim LoadLock { get; } = new(1, 1);
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int StatusIndex { get; set; }
    public string Search { get; set; } = "";
    public bool Complete { get; set; }
    private readonly string _organisationInn;
    private readonly string _group;
    public DateTime? SavedAt { get; private set; }
    public DateTime? LastSuccessfulSync { get; set; }
    public CatalogListCheckpoint? Pending { get; set; }
    public void Save() => SaveSnapshot(Snapshot());
    public SuzCatalogCacheEntry Snapshot()
    {
        SavedAt = DateTime.Now;
        // Copies under the Rows lock, so writers must take the same lock for the snapshot to be
        // consistent.
        lock (Rows)
        {
            return new SuzCatalogCacheEntry(SavedAt.Value, Rows.Select(row => row.ToCache()).ToList(), LastSuccessfulSync, Pending);
        }
    }
    public void SaveSnapshot(SuzCatalogCacheEntry entry) => Settings.SaveSuzCatalogCache(_organisationInn, _group, entry);
    /// <summary>
    /// The page handler of the National Catalog window's directory download: each listed card is
    /// merged into Rows by GoodId/GTIN and Rows is rebuilt from the merge after every page, so the
    /// list shows new cards and the checkpoint save that follows the page keeps them.
    /// </summary>
    public Action<IReadOnlyList<NationalCatalogProductListItem>> DirectoryMerger()
    {
        // Копируем в локальный словарь каждую строку один раз по GoodId/GTIN, без перебора всего
        // справочника на каждую позицию новой страницы.
        var merged = Rows.ToDictionary(row => row.Source.GoodId > 0
            ? "own:" + row.Source.GoodId : "gtin:" + LabelCatalogData.NormalizeGtin(row.Gtin));
        return page =>
        {
            foreach (var item in page)
            {
                SuzCatalogProductRow buffered;
                // Rows with GoodId 0 or less are never matched by id. Each one gets a new
                // row under "own:0", or whatever its id is, and replaces the earlier entry
                // in the dictionary.
                if (item.GoodId > 0 && merged.TryGetValue("own:" + item.GoodId, out buffered))
                    buffered.Update(item);
                else
                {
                    buffered = new SuzCatalogProductRow(item);
                    merged["own:" + item.GoodId] = buffered;
                }
                var gtinKey = LabelCatalogData.NormalizeGtin(buffered.Gtin);
                if (!string.IsNullOrEmpty(gtinKey))
                {
                    var gtinRowKey = "gtin:" + gtinKey;
                    var owner = merged.GetValueOrDefault(gtinRowKey);
                    if (owner == null)
                        merged[gtinRowKey] = buffered;
                    else
                    {
                        // When two rows share a GTIN, a row with role 4 or 2 wins.
                        // Otherwise the newer row replaces the owner unless the owner has
                        // role 4 or 2 and the new row does not.
                        var preferred = buffered.RoleTypeId is 4 or 2 || owner.RoleTypeId is not 4 and not 2
                            ? buffered : owner;
                        merged[gtinRowKey] = preferred;
                    }
                }
            }
            // Each row stands under its GoodId and often under its GTIN as well, so it is written
            // back once. Snapshot copies Rows under the same lock.
            lock (Rows) { var rows = merged.Values.Distinct().ToList(); Rows.Clear(); Rows.AddRange(rows); }
        };
    }
}
public sealed record SuzCatalogCacheEntry(
    DateTime SavedAt,
    List<SuzCatalogCacheItem> Items,
    DateTime? LastSuccessfulSync = null,
    CatalogListCheckpoint? Pending = null);
/// <summary>
/// Offset 0 means the period is listed from its start.
/// </summary>
public sealed record CatalogListPeriod(DateTime From, DateTime To, string Status, int Offset = 0);
public sealed class CatalogListCheckpoint
{
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public List<CatalogListPeriod> Remaining { get; set; } = new();
}
public sealed record SuzCatalogCacheItem(
    long GoodId,
    string? Gtin,
    string? GoodName,
    string? BrandName,
    string? Tnved,
    string? GoodStatus,
    List<string>? DetailedStatuses,
    string? UpdatedAt,
    string? CisType,
    string? Article = null,
    string? Size = null,
    string? SizeType = null,
    string? Color = null,
    bool DetailsLoaded = false,
    ProductCardInfo? FullCard = null,
    DateTime? FullCardLoadedAt = null);
