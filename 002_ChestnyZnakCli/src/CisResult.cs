namespace ChestnyZnakCli;

/// <summary>
/// One row of the codes table: a code with what True API (cises/info, cises/search), the catalog,
/// the verification and a loaded file said about it. Grids are refreshed by their owners, so the
/// row raises no change notifications.
/// </summary>
public sealed class CisResult
{
    public string? Cis { get; set; }
    /// <summary>The code as cises/search names it.</summary>
    public string? Sgtin { get; set; }
    public string? Gtin { get; set; }
    public string? ProductName { get; set; }
    public string? Brand { get; set; }
    public string? Status { get; set; }
    public string? StatusEx { get; set; }
    public string? EmissionType { get; set; }
    public string? EmissionDate { get; set; }
    public string? ProducedDate { get; set; }
    public string? ExpirationDate { get; set; }
    public string? IntroducedDate { get; set; }
    public string? PackageType { get; set; }
    public string? TnVedEaes { get; set; }
    public string? TnVedEaesGroup { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerInn { get; set; }
    public string? ProducerName { get; set; }
    public string? ProducerInn { get; set; }
    public bool? MarkWithdraw { get; set; }
    public string? CertDocuments { get; set; }
    public string? Licences { get; set; }

    /// <summary>The product group the registry gave the code.</summary>
    public string? RegistryGroup { get; set; }
    /// <summary>The group the code's structure was checked against.</summary>
    public string? StructureProductGroup { get; set; }
    /// <summary>Null until the structure is checked.</summary>
    public bool? StructureValid { get; set; }
    public string? StructureError { get; set; }

    public bool InfoRequested { get; set; }
    public bool InfoLoading { get; set; }
    public string? InfoError { get; set; }

    public bool? VerificationPassed { get; set; }
    public string? VerificationError { get; set; }

    public string? TransferDocumentId { get; set; }
    public string? TransferDocumentInfo { get; set; }

    /// <summary>The catalog card found for the code.</summary>
    public ProductCardInfo? CatalogCard { get; set; }
    public string? CatalogAttributes { get; set; }
    public string? CatalogArticle { get; set; }
    public string? CatalogModel { get; set; }
    public string? CatalogColor { get; set; }
    public string? CatalogSize { get; set; }
    public string? CatalogComposition { get; set; }
    public string? CatalogKind { get; set; }
    public string? CatalogSizeType { get; set; }
    public string? CatalogGender { get; set; }
    public string? CatalogCountry { get; set; }
    public string? CatalogShelfLife { get; set; }
    public string? CatalogShelfLifeType { get; set; }

    /// <summary>Column values read from the loaded file; they win over the service's data.</summary>
    public Dictionary<string, string>? FileFields { get; set; }
    public string MarketplaceBarcode { get; set; } = "";
    public bool Selected { get; set; }

    /// <summary>The code as True API takes it in cises/info and documents (no crypto tail).</summary>
    public string IdentificationCode => MarkingCodeStructure.ForTrueApi(Cis ?? Sgtin, RegistryGroup ?? StructureProductGroup);

    public string ProductNameDisplay => ProductName ?? "";
    public string RegistryGroupDisplay => string.IsNullOrWhiteSpace(RegistryGroup) ? "" : ProductGroups.ToRu(RegistryGroup);
    public string StatusDisplay => ApiDictionaries.Format(CisStatuses.NamesRu, Status);
    public string StatusExDisplay => ApiDictionaries.Format(ApiDictionaries.StatusExtensions, StatusEx);
    public string EmissionTypeDisplay => ApiDictionaries.Format(ApiDictionaries.EmissionTypes, EmissionType);
    public string PackageTypeDisplay => ApiDictionaries.Format(ApiDictionaries.PackageTypes, PackageType);
    public string EmissionDateDisplay => DateFormat.ToRuDateTime(EmissionDate);
    public string IntroducedDateDisplay => DateFormat.ToRuDateTime(IntroducedDate);
    public string ProducedDateDisplay => DateFormat.ToRuDate(ProducedDate);
    public string ExpirationDateDisplay => DateFormat.ToRuDate(ExpirationDate);
    public string MarkWithdrawDisplay => MarkWithdraw switch { true => "да", false => "нет", null => "" };

    /// <summary>The crypto tail after the identification code, with its group separators shown as ␝.</summary>
    public string CryptoTailDisplay =>
        MarkingCodeStructure.Split(Cis ?? Sgtin, RegistryGroup ?? StructureProductGroup).Item2.TrimStart('\u001d').Replace("\u001d", "␝");

    public string VerificationDisplay => VerificationPassed switch
    {
        true => "подлинен",
        false => VerificationError ?? "подделка / подпись не принята",
        null => VerificationError ?? "не проверялся",
    };
}
