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
