/*
 * Wraps a catalog list item as a grid and export row. The row starts from the list fields, and
 * ApplyDetails later fills the detail columns and a name-keyed attribute map from a loaded
 * ProductCardInfo. ApplyStatus and SetWorkflowStatus write statuses both to the row and back to
 * the wrapped item, so the two stay in step. StatusKind reduces GoodStatus and DetailedStatuses to
 * one filter code, which in turn drives CanSubmitForModeration and StatusChipText. Attributes
 * exposes the attribute map by column position through attributeNames.
 */
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public sealed partial class NationalCatalogCardRow(
    NationalCatalogProductListItem item,
    List<string> attributeNames)
{
    /// <summary>
    /// Keys compare ordinally, so an attribute name must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, string> _attributeValues = new(StringComparer.Ordinal);
    public string Categories { get; private set; } = "";
    public string Article { get; private set; } = "";
    public string Composition { get; private set; } = "";
    public string Kind { get; private set; } = "";
    public string Gender { get; private set; } = "";
    public string Size { get; private set; } = "";
    public string SizeType { get; private set; } = "";
    public string Color { get; private set; } = "";
    public string TechnicalRegulations { get; private set; } = "";
    public string Declaration { get; private set; } = "";
    public string CreatedDisplay { get; private set; } = "";
    public string PublishedDisplay { get; private set; } = "";

    public long GoodId { get; } = item.GoodId;
    public string Gtin { get; } = item.Gtin;
    /// <summary>
    /// Falls back to the raw GTIN when ToGtinKey returns null.
    /// </summary>
    public string DisplayGtin => InputValidation.ToGtinKey(Gtin) ?? Gtin;
    public string GoodName { get; } = item.GoodName;
    public string Tnved { get; private set; } = item.Tnved;
    public string BrandName { get; } = item.BrandName;
    public string GoodStatus { get; private set; } = item.GoodStatus;
    public List<string> DetailedStatuses { get; private set; } = item.DetailedStatuses ?? [];
    public string UpdatedAt { get; } = item.UpdatedAt;
    /// <summary>
    /// The producer fields have no initializer and stay null until ApplyDetails sets them.
    /// </summary>
    public string ProducerName { get; private set; }
    public string ProducerInn { get; private set; }
    public bool DetailsLoaded { get; private set; }

    public string AttributeValue(string name) =>
        _attributeValues.TryGetValue(name, out var value) ? value : "";

    /// <summary>
    /// Position i maps to attributeNames[i]. A position past the list, or a name missing from the
    /// map, gives "". Each read builds a new indexer over the current map.
    /// </summary>
    public AttributeIndexer Attributes => new(i =>
        i < attributeNames.Count && _attributeValues.TryGetValue(attributeNames[i], out var v) ? v : "");
    public DateTime? DetailsLoadedAt { get; private set; }
    /// <summary>
    /// The date is parsed with the current culture, and a value that fails to parse shows as "".
    /// </summary>
    private static string NkDate(string value) =>
        DateTime.TryParse(value, out var d) ? d.ToString("dd.MM.yyyy") : "";
    public string DetailsLoadedDisplay => DetailsLoadedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";

    /// <summary>
    /// Without loadedAt the statuses are refreshed from the card and the load time is now. With
    /// loadedAt the given time is kept and the row's statuses are left untouched.
    /// </summary>
    public void ApplyDetails(ProductCardInfo card, DateTime? loadedAt = null)
    {
        if (loadedAt is null) ApplyStatus(card);
        DetailsLoadedAt = loadedAt ?? DateTime.Now;
        CreatedDisplay = NkDate(card.CreateDate);
        PublishedDisplay = NkDate(card.PublishedDate);
        // The map is cleared so that attributes absent from the newly loaded card do not linger
        // from an earlier load.
        _attributeValues.Clear();
        // Entries with a blank name or value are skipped. Values sharing a name are joined with ";
        // ", each with its unit appended, and exact repeats are removed after the unit is added,
        // e.g. 42 см, 42 см and 44 см give "42 см; 44 см".
        foreach (var group in (card.GoodAttrs ?? []).Where(a =>
                     !string.IsNullOrWhiteSpace(a.AttrName) && !string.IsNullOrWhiteSpace(a.AttrValue))
                     .GroupBy(a => a.AttrName))
        {
            _attributeValues[group.Key] = string.Join("; ", group.Select(a =>
                a.AttrValue + (string.IsNullOrWhiteSpace(a.AttrValueType) ? "" : " " + a.AttrValueType)).Distinct());
        }

        // When the card has no 10-digit code, the list's TN VED is kept.
        Tnved = card.Tnved10 ?? Tnved;
        ProducerName = card.ProducerName;
        ProducerInn = card.ProducerInn;
        Categories = card.CategoriesSummary;
        Article = card.AttributeValues(ProductCardInfo.ArticleAttr, ProductCardInfo.ColorCodeAttr);
        Composition = card.AttributeValues(ProductCardInfo.CompositionAttr, ProductCardInfo.UpperMaterialAttr, ProductCardInfo.MaterialAttr);
        Kind = card.ProductKind;
        Gender = card.AttributeValues(ProductCardInfo.GenderAttr, ProductCardInfo.ChildGenderAttr);
        SizeType = card.SizeTypeValues;
        Size = card.SizeValues;
        Color = card.AttributeValues(ProductCardInfo.ColorAttr);
        TechnicalRegulations = card.AttributeValues(ProductCardInfo.TechnicalRegulationsAttr, NationalCatalogWindow.TnVedTechnicalRegulationAttribute);
        Declaration = card.AttributeValues(ProductCardInfo.SaleDeclarationAttr, ProductCardInfo.DeclarationAuxiliaryAttr);
        DetailsLoaded = true;
    }

    public void SetWorkflowStatus(string status)
    {
        // A workflow status replaces the whole detailed list with a single entry. GoodStatus
        // changes only for the moderation-returned status.
        item.DetailedStatuses = DetailedStatuses = [status];
        if (status == NationalCatalogWindow.GoodStatus.ModerationReturned)
            GoodStatus = item.GoodStatus = status;
    }

    public void ApplyStatus(ProductCardInfo card)
    {
        // Null statuses from the card keep the current ones.
        item.GoodStatus = GoodStatus = card.GoodStatus ?? GoodStatus;
        item.DetailedStatuses = DetailedStatuses = card.DetailedStatuses ?? DetailedStatuses;
    }

    public int Number { get; set; }

    /// <summary>
    /// Export columns kept as text (ExcelHelper). The catalog's card list carries no such dates,
    /// so nothing fills them and they stay empty.
    /// </summary>
    public string IndicatorTime { get; set; } = "";
    public string EstimatedDate { get; set; } = "";
    public string UtilisationReportDate { get; set; } = "";

    // Виды отображаемого статуса: the codes of the status filter (CatalogStatusOption) and of the
    // quick filters (AppText.AppCatalog*Status), which compare them with StatusKind. Pre-moderation
    // and a card the register does not know have no filter code of their own.
    public const string StatusKind_Moderated = AppText.AppCatalogPublishedStatus;
    public const string StatusKind_InModeration = AppText.AppCatalogModerationStatus;
    public const string StatusKind_PreModeration = "pre_moderation";
    public const string StatusKind_Returned = AppText.AppCatalogErrorStatus;
    public const string StatusKind_ReturnedDraft = AppText.AppCatalogDraftStatus;
    public const string StatusKind_NotModerated = AppText.AppCatalogSignRequiredStatus;
    public const string StatusKind_Other = "inactive";
    /// <summary>
    /// Checks run in priority order: a moderated GoodStatus, then the detailed statuses for active
    /// moderation, pre-moderation and rejection, then a returned GoodStatus, then a detailed
    /// "created". Detailed statuses compare case-insensitively, and GoodStatus is lower-cased
    /// first.
    /// </summary>
    public string StatusKind
    {
        get
        {
            var details = DetailedStatuses.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var status = GoodStatus?.ToLowerInvariant() ?? "";
            if (status == NationalCatalogWindow.GoodStatus.Moderated) return StatusKind_Moderated;
            if (details.Contains(NationalCatalogWindow.GoodStatus.ActiveModeration)) return StatusKind_InModeration;
            if (details.Contains(NationalCatalogWindow.GoodStatus.ActivePreModeration)) return StatusKind_PreModeration;
            if (details.Contains(NationalCatalogWindow.GoodStatus.Rejected)) return StatusKind_Returned;
            if (status == NationalCatalogWindow.GoodStatus.ModerationReturned) return StatusKind_ReturnedDraft;
            if (details.Contains(NationalCatalogWindow.GoodStatus.Created)) return StatusKind_NotModerated;
            // When none of those match, the lower-cased sole detailed status decides, or
            // GoodStatus when there is not exactly one. E.g. no detailed statuses and GoodStatus
            // "created" give StatusKind_NotModerated, and anything unmatched gives
            // StatusKind_Other.
            var value = details.Count == 1 ? details.First().ToLowerInvariant() : status;
            return value switch
            {
                NationalCatalogWindow.GoodStatus.Rejected => StatusKind_Returned,
                NationalCatalogWindow.GoodStatus.ModerationReturned => StatusKind_ReturnedDraft,
                NationalCatalogWindow.GoodStatus.Moderated => StatusKind_Moderated,
                NationalCatalogWindow.GoodStatus.Created when details.Count == 0 => StatusKind_NotModerated,
                NationalCatalogWindow.GoodStatus.ActiveModeration => StatusKind_InModeration,
                NationalCatalogWindow.GoodStatus.ActivePreModeration => StatusKind_PreModeration,
                _ => StatusKind_Other
            };
        }
    }
    /// <summary>
    /// Only rows with a GTIN whose kind is not-moderated or rejected can be sent.
    /// </summary>
    public bool CanSubmitForModeration =>
        !string.IsNullOrWhiteSpace(Gtin) &&
        StatusKind is StatusKind_NotModerated or StatusKind_Returned;
    /// <summary>
    /// A returned draft shows "В черновиках" while its detailed statuses still include "created",
    /// and "Отредактирована" otherwise. The not-moderated kind falls through to the translated
    /// GoodStatus.
    /// </summary>
    public string StatusChipText => StatusKind switch
    {
        StatusKind_ReturnedDraft => DetailedStatuses.Any(x =>
            x.Equals(NationalCatalogWindow.GoodStatus.Created, StringComparison.OrdinalIgnoreCase))
            ? "В черновиках"
            : "Отредактирована",
        StatusKind_InModeration => "На модерации",
        StatusKind_PreModeration => "На предмодерации",
        StatusKind_Moderated => "Модерация",
        StatusKind_Other => "Нет в реестре",
        StatusKind_Returned => "Отклонена",
        _ => Translate(GoodStatus)
    };
    public string StatusDisplay => Translate(GoodStatus);
    public string DetailedStatusDisplay => DetailedStatuses.Count == 0
        ? "—"
        : string.Join(", ", DetailedStatuses.Select(Translate));
    /// <summary>
    /// UpdatedAt is parsed with the current culture, and on failure the date shows empty and the
    /// time shows "—".
    /// </summary>
    private DateTime? ChangedAt => DateTime.TryParse(UpdatedAt, out var value) ? value : null;
    public string ChangedDateDisplay => ChangedAt?.ToString("dd.MM.yyyy") ?? "";
    public string ChangedTimeDisplay => ChangedAt?.ToString("HH:mm") ?? "—";

    /// <summary>
    /// Matching is case-insensitive through lower-casing. Null or empty gives "—", and an unknown
    /// status is returned unchanged.
    /// </summary>
    private static string Translate(string? value) => value?.ToLowerInvariant() switch
    {
        NationalCatalogWindow.GoodStatus.Created => "Создана",
        NationalCatalogWindow.GoodStatus.Moderated => "Модерация пройдена",
        NationalCatalogWindow.GoodStatus.ActiveModeration => "На модерации",
        NationalCatalogWindow.GoodStatus.ActivePreModeration => "На предмодерации",
        NationalCatalogWindow.GoodStatus.Rejected => "Отклонена",
        NationalCatalogWindow.GoodStatus.ModerationReturned => "Отредактирована",
        null or "" => "—",
        _ => value
    };
    /// <summary>
    /// Gives an integer indexer over a lookup function, so a column can read Attributes[n].
    /// </summary>
    public sealed class AttributeIndexer(Func<int, string> get)
    {
        public string this[int index] => get(index);
    }
}
