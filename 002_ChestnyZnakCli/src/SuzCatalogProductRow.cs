/*
 * Wraps one national catalog list entry as a bindable row for a list view. List fields read
 * through to the shared Source object. Card details (type, article, size, size type, color) arrive
 * later through StoreFullCard or ApplyDetails, are copied from a replaced row by InheritDetails,
 * or are restored from a cache item. ToCache and the cache constructor round-trip the same fields.
 * Update, ApplyDetails, MarkNoDetails and the OrderCisType setter raise PropertyChanged for the
 * properties they affect, including computed ones.
 */
using System.ComponentModel;

namespace ChestnyZnakCli;

public sealed class SuzCatalogProductRow : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the user's manual order type. Null means nothing was chosen, so OrderCisType falls
    /// back to CisType.
    /// </summary>
    string? _orderCisType;
    public SuzCatalogProductRow(NationalCatalogProductListItem source)
    {
        Source = source;
        // Detail fields start as empty strings, not null, and DetailsLoaded stays false until a
        // card, the cache or MarkNoDetails sets it.
        QuantityText = "";
        Article = "";
        Size = "";
        SizeType = "";
        Color = "";
    }

    public SuzCatalogProductRow(SuzCatalogCacheItem cached) : this(new NationalCatalogProductListItem
    {
        GoodId = cached.GoodId,
        Gtin = cached.Gtin,
        GoodName = cached.GoodName,
        BrandName = cached.BrandName,
        Tnved = cached.Tnved,
        GoodStatus = cached.GoodStatus,
        DetailedStatuses = cached.DetailedStatuses,
        UpdatedAt = cached.UpdatedAt
    })
    {
        // Null cached strings become empty. DetailsLoaded is restored as stored, so a cached row
        // without details still shows the placeholder.
        FullCard = cached.FullCard;
        FullCardLoadedAt = cached.FullCardLoadedAt;
        CisType = cached.CisType;
        Article = cached.Article ?? "";
        Size = cached.Size ?? "";
        SizeType = cached.SizeType ?? "";
        Color = cached.Color ?? "";
        DetailsLoaded = cached.DetailsLoaded;
    }

    public NationalCatalogProductListItem Source { get; }
    public ProductCardInfo? FullCard { get; private set; }
    public DateTime? FullCardLoadedAt { get; private set; }

    public void StoreFullCard(ProductCardInfo card, DateTime loadedAt)
    {
        // A card status replaces the list status only when it is non-null.
        Source.GoodStatus = card.GoodStatus ?? Source.GoodStatus;
        Source.DetailedStatuses = card.DetailedStatuses ?? Source.DetailedStatuses;
        FullCard = card;
        FullCardLoadedAt = loadedAt;
        ApplyDetails(card);
    }

    /// <summary>
    /// Takes the newer list values of the same product (a later catalog page or sync); the card
    /// details already loaded and the chosen order type stay.
    /// </summary>
    public void Update(NationalCatalogProductListItem item)
    {
        Source.Gtin = item.Gtin;
        Source.GoodName = item.GoodName;
        Source.BrandName = item.BrandName;
        Source.Tnved = item.Tnved;
        Source.GoodStatus = item.GoodStatus;
        Source.DetailedStatuses = item.DetailedStatuses;
        Source.UpdatedAt = item.UpdatedAt;
        // StatusDisplay and SearchText are computed, so their names must be raised explicitly.
        // UpdatedAt and DetailedStatuses have no row property to notify.
        foreach (var name in new[] { nameof(Gtin), nameof(GoodName), nameof(BrandName), nameof(Tnved), nameof(StatusDisplay), nameof(SearchText) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Gtin => Source.Gtin;
    public string GoodName => Source.GoodName;
    public string BrandName => Source.BrandName;
    public string Tnved => Source.Tnved;
    public int? RoleTypeId => Source.RoleTypeId;
    public string QuantityText { get; set; }
    public string? CisType { get; private set; }
    public string Article { get; private set; }
    public string Size { get; private set; }
    public string SizeType { get; private set; }
    public string Color { get; private set; }
    public bool DetailsLoaded { get; private set; }
    /// <summary>
    /// Blank parts are dropped. For example, Gtin "123", GoodName "Shirt", Size "M" and empty
    /// others give "123 Shirt M".
    /// </summary>
    public string SearchText => string.Join(" ", new[] { Gtin, GoodName, BrandName, Tnved, Article, Size, SizeType, Color }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string TypeDisplay => SuzCardType.Display(CisType);
    /// <summary>
    /// Shows "…" until ApplyDetails, MarkNoDetails or a loaded cache/inherited row sets
    /// DetailsLoaded.
    /// </summary>
    public string TypeListDisplay => DetailsLoaded ? SuzCardType.Display(CisType) : "…";
    public bool OrderTypeChosenManually => _orderCisType != null;
    public string OrderCisType
    {
        // Manual choice wins, then the card type. With neither, the value is SuzCardType.Standard.
        get => _orderCisType ?? CisType ?? SuzCardType.Standard;
        set
        {
            _orderCisType = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderCisType)));
        }
    }
    /// <summary>
    /// Known status codes map to Russian labels. Unknown codes show as-is, and null shows as empty.
    /// </summary>
    public string StatusDisplay => Source.GoodStatus switch
    {
        "P" => "публикуется",
        "D" => "черновик",
        "M" => "промаркирован",
        _ => Source.GoodStatus ?? ""
    };

    /// <summary>
    /// Ends the lookup without a card, so the placeholder is replaced by SuzCardType.Display of the
    /// current CisType.
    /// </summary>
    public void MarkNoDetails()
    {
        DetailsLoaded = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeListDisplay)));
    }

    public void InheritDetails(SuzCatalogProductRow old)
    {
        // Copies nothing unless the old row had details. The manual order type is not copied, and
        // no PropertyChanged is raised.
        if (!old.DetailsLoaded) return;
        FullCard = old.FullCard;
        FullCardLoadedAt = old.FullCardLoadedAt;
        CisType = old.CisType;
        Article = old.Article;
        Size = old.Size;
        SizeType = old.SizeType;
        Color = old.Color;
        DetailsLoaded = true;
    }

    public void ApplyDetails(ProductCardInfo card)
    {
        CisType = SuzCardType.Resolve(card, Gtin);
        // Either attribute name may supply the article.
        Article = card.AttributeValues("Артикул", "Внутренний артикул");
        Size = card.SizeValues;
        SizeType = card.SizeTypeValues;
        Color = card.AttributeValues("Цвет");
        DetailsLoaded = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CisType)));
        // Raised because OrderCisType falls back to CisType when nothing was chosen manually.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderCisType)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeListDisplay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Article)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeType)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
    }

    /// <summary>
    /// Arguments are positional and must follow SuzCatalogCacheItem's parameter order. QuantityText
    /// and the manual order type are not cached.
    /// </summary>
    public SuzCatalogCacheItem ToCache() => new(Source.GoodId, Source.Gtin, Source.GoodName, Source.BrandName, Source.Tnved, Source.GoodStatus, Source.DetailedStatuses, Source.UpdatedAt, CisType, Article, Size, SizeType, Color, DetailsLoaded, FullCard, FullCardLoadedAt);

    public event PropertyChangedEventHandler? PropertyChanged;
}
