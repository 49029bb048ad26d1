namespace ChestnyZnakCli;

/// <summary>Card (order) types of a SUZ order line.</summary>
public static partial class SuzCardType
{
    // Ordinary individual codes; also what an unresolved component card falls back to.
    public const string Standard = SuzReference.CisTypeUnit;
    public const string Bundle = "BUNDLE";
    // The two set types: SuzOrderLine.IsSet knows a set line by these values.
    public const string SetMarkedApi = "8";
    public const string SetMarked = "13";
    public const string Package24 = "GROUP";

    // The order types as the catalog picker lists them, in its order.
    public const string Product = Standard;
    public const string Tobacco = Bundle;
    public const string Footwear = SetMarkedApi;
    public const string Clothes = SetMarked;
    public const string Water = Package24;

    /// <summary>
    /// For the shoes group with these releases the code is ordered as an ordinary code, so
    /// technical cards are rejected.
    /// </summary>
    public static bool NeedsOrdinaryCard(string? group, string? release) => group == "shoes" && release is "KM_SU_2025" or "KM_SU_2023" or "MODERNIZATION_SU_2025";

    public static void CheckTechnicalCards(string? group, string? release, IEnumerable<ProductCardInfo> cards)
    {
        if (!NeedsOrdinaryCard(group, release))
            return;
        // Only an explicit true counts; a null IsTechGtin is not treated as technical.
        var technicalCard = cards.FirstOrDefault(static c => c.IsTechGtin == true);
        if (technicalCard != null)
            throw new InvalidOperationException($"Из API ЭК для GTIN {technicalCard.Gtin} вернулась техническая карточка–зависимая. ЦУ заказывается как ординарный код; попробуйте обновить карточку.");
    }

    public static string? Resolve(ProductCardInfo card, string gtin)
    {
        // A card flagged as both kit and set is ambiguous, so no type is resolved.
        if (card.IsKit == true && card.IsSet == true) return null;
        if (card.IsKit == true) return Bundle;
        if (card.IsSet == true) return SetMarkedApi;
        // GTINs are normalized on both sides so differently padded forms of the same GTIN still
        // match.
        var identifiedBy = card.IdentifiedBy?.FirstOrDefault(x => x.Type == "GTIN" && LabelCatalogData.NormalizeGtin(x.Value) == LabelCatalogData.NormalizeGtin(gtin));
        if (identifiedBy?.Level == "BUNDLE") return Package24;
        // Any level other than BUNDLE or UNIT leaves the type unresolved; an empty level is
        // treated like UNIT.
        if (!string.IsNullOrEmpty(identifiedBy?.Level) && identifiedBy.Level != "UNIT") return null;
        // Standard needs both flags explicitly false; a missing flag leaves the type unresolved.
        if (card.IsKit == false && card.IsSet == false)
            return Standard;
        return null;
    }

    public static string Display(string? type) => type switch
    {
        Standard => "стандартный",
        Bundle => "комплект",
        SetMarkedApi => "товары, входящие в набор",
        SetMarked => "набор",
        Package24 => "упаковка УКАЗ-ов с фАи на 24 ЮД",
        _ => "неотмечено"
    };
    /// <summary>
    /// The set type is sent under its API name, so SetMarked and SetMarkedApi map to the same
    /// template key.
    /// </summary>
    public static string? ToApi(string? type) => type == SetMarked ? SetMarkedApi : type;

    public static bool IsSupported(string? group, string type)
    {
        return type switch
        {
            Standard => SuzReference.TemplateIdByProductGroup.ContainsKey(group!),
            Bundle => ProductGroupRules.CanOrderBundleCodes(group),
            SetMarkedApi or SetMarked => ProductGroupRules.CanOrderSetCodes(group),
            Package24 => ProductGroupRules.CanOrderGroupPackCodes(group),
            _ => false
        };
    }

    public static int Template(string group, string type, bool shortCode = false)
    {
        var key = (group, ToApi(type));
        // Acts as a single guarded check: every path inside returns, so the loop never repeats,
        // and an unsupported type falls through to the exception.
        while (IsSupported(group, type))
        {
            switch (key)
            {
                // These groups use fixed template ids for Standard regardless of shortCode.
                case (SuzReference.ProductGroups.shoes, Standard):
                    return 4;
                case ("lp", Standard):
                    return 22;
                default:
                    // Groups with a full/short pair choose by shortCode; others use their single
                    // template id.
                    if (SuzReference.FullShortTemplates.TryGetValue(group, out var templates))
                        return shortCode ? templates.Short : templates.Full;
                    return SuzReference.TemplateIdByProductGroup[group];
            }
        }
        throw new InvalidOperationException($"{ProductGroups.ToRu(group)} ({Display(type)}): для типа заказа доступна только стандартная маркировка по GTIN.");
    }
}
