/*
 * Holds the static reference data for product groups, keyed by group strings. It says which
 * release methods and utilisation types a group may use, which groups need factory details or
 * belong to the payment-type set, and which template numbers go with each group. The list builders
 * start from a base entry and append further entries when the group matches, some only inside a
 * date window, so the order of the checks fixes the order of the result. The code-to-Russian-name
 * lookups return the code itself when it is unknown and an empty string for null. Every dictionary
 * and set compares keys ordinally, so strings must match exactly, including case.
 */
namespace ChestnyZnakCli;

public static partial class SuzReference
{
    public const string CisTypeUnit = "UNIT";

    /// <summary>
    /// Keys are all six release-method constants. GetReleaseMethods reads this dictionary through
    /// the indexer, so any code it can add must have a key here or it throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string> ReleaseMethodTypeNamesRu = new(StringComparer.Ordinal)
    {
        [CisWithdrawMarksRequest.ReleaseIntroduction] = "Ввод в оборот",
        [CisWithdrawMarksRequest.ReleaseIntroductionPartner] = "Ввод в оборот через прямые контракты",
        [CisWithdrawMarksRequest.ReleaseImport] = "Ввоз товаров",
        [CisWithdrawMarksRequest.ReleaseSampleExcised] = "Выборка",
        [CisWithdrawMarksRequest.ReleaseTransfer] = "Отгрузка в адрес другого участника",
        [CisWithdrawMarksRequest.ReleaseManual] = "Вывод из оборота вручную"
    };

    /// <summary>
    /// Two serial-number type codes mapped to display names, matched ordinally.
    /// </summary>
    public static readonly Dictionary<string, string> SerialNumberTypeNamesRu = new(StringComparer.Ordinal)
    {
        [CisWithdrawMarksRequest.SerialSelfMadeOwn] = "Документ оператора",
        [CisWithdrawMarksRequest.SerialIdentificationCode] = "Коды из других систем маркировки"
    };

    public static List<ReleaseMethodTypeItem> GetReleaseMethods(string group, DateTime? date = null)
    {
        // Defaults to the current day and drops the time part, so a time late on the last day of a
        // window still passes the <= checks.
        var effectiveDate = (date ?? DateTime.Today).Date;
        // Introduction is always first, so the result is never empty.
        var items = new List<string>
        {
            CisWithdrawMarksRequest.ReleaseIntroduction
        };

        // Every group except the watches group gets the partner method, including unrecognised
        // group strings.
        if (group != SuzReference.WatchesGroup)
        {
            items.Add(CisWithdrawMarksRequest.ReleaseIntroductionPartner);
        }

        // Because && binds tighter than ||, each group is paired only with its own date window.
        // Import is added only for these three groups, and only while the effective date falls in
        // that group's window.
        if (group == SuzReference.SpiritsGroup && effectiveDate < new DateTime(2026, 12, 1)
            || group == SuzReference.CatGroup && effectiveDate >= new DateTime(2025, 10, 1) && effectiveDate <= new DateTime(2026, 8, 31)
            || group == SuzReference.FlowersGroup && effectiveDate >= new DateTime(2026, 3, 31) && effectiveDate < new DateTime(2027, 9, 1))
        {
            items.Add(CisWithdrawMarksRequest.ReleaseImport);
        }

        // Groups allowed the sample-excised method, with no date condition.
        if (group is SuzReference.SpiritsGroup or SuzReference.ElectronicsGroup or SuzReference.CatGroup or SuzReference.CosmeticsGroup
            or SuzReference.EtpletiSigaretGroup or SuzReference.ConsumerLaminateGroup or SuzReference.FolkArtsGroup or SuzReference.MedsGroup
            or SuzReference.AnotherclassGroup or SuzReference.GasGroup or SuzReference.FlowersGroup or SuzReference.TheaterGroup)
        {
            items.Add(CisWithdrawMarksRequest.ReleaseSampleExcised);
        }

        // Transfer is offered only to these two groups.
        if (group is SuzReference.SpiritsGroup or SuzReference.EtpletiSigaretGroup)
        {
            items.Add(CisWithdrawMarksRequest.ReleaseTransfer);
        }

        // The first eight groups get manual withdrawal unconditionally. Set, milk and tobacco get
        // it only from or within their dates. For example, the spirits group before its import
        // cutoff gets Introduction, Partner, Import, SampleExcised and Transfer, five items in
        // that order, while the watches group gets only Introduction.
        if (group is SuzReference.VehiclesGroup or SuzReference.TobaccoCouponGroup or SuzReference.WasteGroup or SuzReference.NaturalFurGoodsGroup
                or SuzReference.SnuffGroup or SuzReference.CatGroup or SuzReference.ElectronicsGroup or SuzReference.PackageCigarettesShortGroup
            || group == SuzReference.SetGroup && effectiveDate >= new DateTime(2026, 3, 1)
            || group == SuzReference.MilkGroup && effectiveDate >= new DateTime(2026, 5, 1) && effectiveDate <= new DateTime(2026, 11, 30)
            || group == SuzReference.TobaccoGroup && effectiveDate >= new DateTime(2026, 11, 1))
        {
            items.Add(CisWithdrawMarksRequest.ReleaseManual);
        }

        // Every code that can reach this point is a key of ReleaseMethodTypeNamesRu, so the
        // indexer lookup succeeds.
        return items
            .Select(code => new ReleaseMethodTypeItem(code, ReleaseMethodTypeNamesRu[code]))
            .ToList();
    }

    public static bool RequiresFactoryDetails(string group)
    {
        // Uses ordinal string equality, so only these three exact group strings return true. Null
        // and any other string give false.
        return group == SuzReference.ArmamentGroup
            || group == SuzReference.CameraFilmGroup
            || group == SuzReference.HolographicGroup;
    }

    /// <summary>
    /// Membership set of groups, tested by exact ordinal match.
    /// </summary>
    public static readonly HashSet<string> PaymentTypeGroups = new(StringComparer.Ordinal)
    {
        SuzReference.SigaretUnformedFilterprodGroup, SuzReference.CounterfeitGroupRaw, SuzReference.ElectronicsGroup,
        SuzReference.FlowersGroup, SuzReference.FolkArtsGroup, SuzReference.VehiclesGroup,
        SuzReference.CatGroup, SuzReference.CosmeticsGroup, SuzReference.WaterGroup,
        SuzReference.AutopartsGroup, SuzReference.TheaterGroup, SuzReference.NcpGroup,
        SuzReference.TobaccoCouponGroup, SuzReference.NaturalFurGoodsGroup, SuzReference.EtpletiGroup,
        SuzReference.WasteGroup, SuzReference.AlcosnuffGroup, SuzReference.AnotherclassGroup,
        SuzReference.PackageCigarettesShortGroup, SuzReference.CleaningagentGroup, SuzReference.SnuffGroup,
        SuzReference.MilkGroup, SuzReference.TobaccoFilterGroup, SuzReference.TobaccoGroup,
        SuzReference.SetGroup, SuzReference.ChemistryGroup
    };

    /// <summary>
    /// All five of these groups are also in the unconditional part of the manual-withdrawal check
    /// in GetReleaseMethods.
    /// </summary>
    public static readonly HashSet<string> ReapplyEmissionOnlyGroups = new(StringComparer.Ordinal)
    {
        SuzReference.TobaccoCouponGroup, SuzReference.WasteGroup, SuzReference.VehiclesGroup,
        SuzReference.PackageCigarettesShortGroup, SuzReference.SnuffGroup
    };

    public static List<UtilisationTypeItem> GetUtilisationTypes(string group)
    {
        // PRODUCTION is always first, so every group, known or not, gets at least one item.
        var items = new List<UtilisationTypeItem>
        {
            new("PRODUCTION", "Производство")
        };

        if (group == SuzReference.VehiclesGroup)
        {
            items.Add(new UtilisationTypeItem("PRODUCTION_SUBITEM", "Нанесение корректора вкуса маркера"));
        }

        // The natural fur goods group ends up with three items: PRODUCTION, PRODUCTION_MERCH and
        // SAMPLE_PERMITTED.
        if (group == SuzReference.WasteGroup || group == SuzReference.NaturalFurGoodsGroup || group == SuzReference.TobaccoCouponGroup)
        {
            items.Add(new UtilisationTypeItem("PRODUCTION_MERCH", "Производство для самостоятельного товародвижения"));
        }

        if (group == SuzReference.NaturalFurGoodsGroup)
        {
            items.Add(new UtilisationTypeItem("SAMPLE_PERMITTED", "Производство специальной части выборки"));
        }

        // This reads DateTime.Today directly and takes no date parameter, so unlike
        // GetReleaseMethods the result depends on the clock at call time.
        if (group == SuzReference.WasteGroup && DateTime.Today >= new DateTime(2026, 8, 27))
        {
            // Reuses the release-method constant as a utilisation code, with the same display name
            // it has in ReleaseMethodTypeNamesRu.
            items.Add(new UtilisationTypeItem(CisWithdrawMarksRequest.ReleaseSampleExcised, "Выборка"));
        }

        return items;
    }

    public static string ReleaseMethodTypeToRu(string? code)
    {
        if (code is null)
        {
            return string.Empty;
        }

        // The lookup is ordinal and case-sensitive, unlike FollowUpDocument, so a code that
        // differs only in case is not found and comes back unchanged.
        return ReleaseMethodTypeNamesRu.TryGetValue(code, out string? result)
            ? result
            : code;
    }

    public static string OrderStatusToRu(string? code)
    {
        if (code is null)
        {
            return string.Empty;
        }

        // Same pattern as ReleaseMethodTypeToRu. An unlisted status is shown as its raw code.
        return OrderStatusNamesRu.TryGetValue(code, out string? result)
            ? result
            : code;
    }

    /// <summary>
    /// Six known order statuses. Keys must match exactly in upper case.
    /// </summary>
    public static readonly Dictionary<string, string> OrderStatusNamesRu = new(StringComparer.Ordinal)
    {
        ["RUNNING"] = "Заказ кодов идет",
        ["READY"] = "Заказ готов к скачиванию",
        ["EXPIRED"] = "Код не требуется к выпуску",
        ["CANCELED"] = "Заказ отменен",
        ["APPLYERROR"] = "Ошибка нанесения",
        ["WAITING_FOR_SGTIN"] = "На эмиссию поступили коды, не соответствующие заявленной кодом товара группе"
    };

    /// <summary>
    /// Matching is case-insensitive because the input is upper-cased first, which assumes the
    /// release constants are upper case. Each document is the document wizard's operation that
    /// builds it; a method whose document no wizard operation builds, manual withdrawal and unknown
    /// or null methods give null.
    /// </summary>
    public static string? FollowUpDocument(string? releaseMethod)
    {
        // The transfer method has no arm and so also falls to the discard and gives null.
        // Sample-excised maps to its own code, the same string GetUtilisationTypes uses as a
        // utilisation code.
        return releaseMethod?.ToUpperInvariant() switch
        {
            CisWithdrawMarksRequest.ReleaseIntroduction => Api.LkWriteOff,
            CisWithdrawMarksRequest.ReleaseIntroductionPartner => "LP_CROSS_BORDER",
            CisWithdrawMarksRequest.ReleaseImport => "LP_INTRODUCE_M2M",
            CisWithdrawMarksRequest.ReleaseSampleExcised => CisWithdrawMarksRequest.ReleaseSampleExcised,
            _ => null
        };
    }

    public static string FollowUpActionName(string? releaseMethod)
    {
        // Switches on the document code rather than the release method. A null document, and any
        // document not listed, takes the default name, so manual withdrawal and unknown methods
        // also get "Ввод в оборот".
        return FollowUpDocument(releaseMethod) switch
        {
            CisWithdrawMarksRequest.ReleaseSampleExcised => "Выборка",
            "LP_CROSS_BORDER" => "Ввод в оборот через прямые контракты",
            "LP_INTRODUCE_M2M" => "Ввоз товаров",
            "LK_CERTIFICATE" => "Заявление на формирование сертификата соответствия",
            _ => "Ввод в оборот"
        };
    }

    /// <summary>
    /// One template number per group, matched by exact group string. A group missing from this map
    /// throws if read through the indexer. The template map is wider than FullShortTemplates:
    /// groups such as ArmamentGroup appear only here.
    /// </summary>
    public static readonly Dictionary<string, int> TemplateIdByProductGroup = new(StringComparer.Ordinal)
    {
        [SuzReference.EtpletiSigaretGroup] = 1, [SuzReference.ArmamentGroup] = 3, [SuzReference.SigaretUnformedFilterprodGroup] = 5,
        [SuzReference.ConsumerLaminateGroup] = 7, [SuzReference.GasGroup] = 8, [SuzReference.MedsGroup] = 9,
        [SuzReference.SpiritsGroup] = 10, [SuzReference.ElectronicsGroup] = 11, [SuzReference.FlowersGroup] = 12,
        [SuzReference.CameraFilmGroup] = 14, [SuzReference.FolkArtsGroup] = 16, [SuzReference.VehiclesGroup] = 18,
        [SuzReference.CounterfeitGroupRaw] = 20, [SuzReference.HolographicGroup] = 21, [SuzReference.CatGroup] = 23,
        [SuzReference.CosmeticsGroup] = 25, [SuzReference.WaterGroup] = 26, [SuzReference.AutopartsGroup] = 27,
        [SuzReference.TheaterGroup] = 28, [SuzReference.NcpGroup] = 29, [SuzReference.TobaccoFilterGroup] = 32,
        [SuzReference.TobaccoCouponGroup] = 34, [SuzReference.NaturalFurGoodsGroup] = 36, [SuzReference.WatchesGroup] = 39,
        [SuzReference.CleaningagentGroup] = 42, [SuzReference.DentifrashiaGroup] = 44, [SuzReference.WasteGroup] = 46,
        [SuzReference.AlcosnuffGroup] = 48, [SuzReference.AnotherclassGroup] = 50, [SuzReference.ApparelGroup] = 52,
        [SuzReference.PackageCigarettesShortGroup] = 53, [SuzReference.RebutGroup] = 55,
        [SuzReference.SigaretUnformedTibbiesGroup] = 57, [SuzReference.SnuffGroup] = 60, [SuzReference.LiquitrsGroup] = 62,
        [SuzReference.UniversalRedGroup] = 64, [SuzReference.ChemistryGroup] = 66, [SuzReference.UniversalBlueGroup] = 68,
        [SuzReference.SugartobaccoGroup] = 70, [SuzReference.MilkGroup] = 72, [SuzReference.EtpletiGroup] = 40,
        [SuzReference.ConvSigaretUnformedTibbiesGroup] = 75, [SuzReference.DrugCouponGroup] = 77, [SuzReference.LiqourLabelGroup] = 79,
        [SuzReference.TobaccoGroup] = 81, [SuzReference.SiggretLabelGroup] = 83, [SuzReference.SetGroup] = 85,
        [SuzReference.Rilised] = 86
    };

    /// <summary>
    /// Template pair per group for the short and full code variants. For most groups the full one
    /// equals the TemplateIdByProductGroup value, for example milk (73, 72) against 72, but the
    /// side varies: water (26, 41) matches on Short.
    /// </summary>
    public static readonly Dictionary<string, (int Short, int Full)> FullShortTemplates = new(StringComparer.Ordinal)
    {
        [SuzReference.CatGroup] = (30, 23), [SuzReference.CosmeticsGroup] = (31, 25), [SuzReference.WaterGroup] = (26, 41),
        [SuzReference.AutopartsGroup] = (27, 38), [SuzReference.TobaccoFilterGroup] = (74, 32), [SuzReference.TobaccoCouponGroup] = (34, 59),
        [SuzReference.NaturalFurGoodsGroup] = (36, 37), [SuzReference.CleaningagentGroup] = (42, 43), [SuzReference.DentifrashiaGroup] = (44, 45),
        [SuzReference.WasteGroup] = (46, 47), [SuzReference.AlcosnuffGroup] = (48, 49), [SuzReference.EtpletiGroup] = (51, 40),
        [SuzReference.PackageCigarettesShortGroup] = (54, 53), [SuzReference.RebutGroup] = (56, 55), [SuzReference.SigaretUnformedTibbiesGroup] = (58, 57),
        [SuzReference.SnuffGroup] = (61, 60), [SuzReference.LiquitrsGroup] = (63, 62), [SuzReference.UniversalRedGroup] = (65, 64),
        [SuzReference.ChemistryGroup] = (67, 66), [SuzReference.UniversalBlueGroup] = (69, 68), [SuzReference.SugartobaccoGroup] = (71, 70),
        [SuzReference.MilkGroup] = (73, 72), [SuzReference.ConvSigaretUnformedTibbiesGroup] = (76, 75), [SuzReference.DrugCouponGroup] = (78, 77),
        [SuzReference.LiqourLabelGroup] = (80, 79), [SuzReference.TobaccoGroup] = (82, 81), [SuzReference.SiggretLabelGroup] = (84, 83), [SuzReference.Rilised] = (87, 86)
    };
}
