namespace ChestnyZnakCli;

/// <summary>
/// The wizard's operation codes, its permit kinds and the hints that go with them. Where the
/// wizard's code reads an operation by a literal code, the constant is that code; the operations
/// the order station (SUZ) opens the wizard with are the documents it names.
/// </summary>
internal static class Api
{
    public const string LkOut = "17";
    public const string DocWithdraw = "29";
    public const string LkReturn = "product.return";
    public const string DocEdoIn = "FillTransportationData.params";
    public const string LkWriteOff = "permit.restriction";
    public const string SellFss = "signs.replace";
    public const string LkReceipt = "seller.choose";
    public const string Utilisation = "RemoveNoncodedProductionOrder.params";
    public const string LkLoad = "LP_CROSS_BORDER";
    public const string LkImport = "LP_INTRODUCE_M2M";
    public const string LkRemainsMarking = CisWithdrawMarksRequest.ReleaseSampleExcised;
    public const string LkAggregation = "AGGREGATION_DOCUMENT";
    public const string LkSetsAggregation = "SETS_AGGREGATION";
    public const string DocEdoOut = SuzWorkspaceOperations.DocumentOperations.Open;
    public const string LkCorrections = "UNIVERSAL_TRANSFER_DOCUMENT_FIX";
    public const string EaeuReceipt = "LP_ACCEPT_GOODS";

    // Permit kinds of the permit combo: the card's documents from the National Catalog, none at
    // all, and the kinds whose number and date are typed in (sent as the permit data's type, as
    // NationalCatalogPermitDocument.TrueApiType names the card's documents).
    public const string PermitDirectExport = Strings.PermitFromCard;
    public const string PermitEaeuEntry = Strings.RuleOnly;
    public const string PermitAfterImport = "CERTIFICATE";
    public const string PermitApi = "DECLARATION";
    public const string PermitCommonEaeu = "STATE_REGISTRATION";

    // Texts of the permit column for the kinds that need no number.
    public const string PermitReasonAfterImport = "без разрешительного документа";
    public const string PermitReasonEdoIn = "по сведениям декларации на товары";

    // Hints under the codes table.
    public const string CodeHint = "Загрузите коды из файла, вставьте из буфера обмена (Ctrl+V) или перетащите файл в таблицу; затем проверьте коды.";
    public const string RbCodeHint = "Для этой операции коды не нужны: документ указывается номером.";
}

/// <summary>Operations the wizard hands to their own workspaces, and the labelling operations.</summary>
internal static class DocumentOperationCodes
{
    public const string Eaeu = Api.LkOut;
    public const string SetFormation = Api.LkSetsAggregation;
    public const string Packaging = Api.LkAggregation;
    public const string AtkTransfer = "ATK_TRANSFER";
    // The labelling operations take the production date (SetProductionDate) instead of today.
    public const string LabelApply = "531";
    public const string LabelWrite = "532";
}

/// <summary>Groups whose codes carry a veterinary document (VSD) in the correction of code data.</summary>
internal static class CorrectionVsdGroups
{
    private static readonly HashSet<string> Groups = new(StringComparer.OrdinalIgnoreCase) { Gr.Milk, Strings.GroupFish, Gr.PetFood };
    public static bool Contains(string group) => Groups.Contains(group);
}

/// <summary>Groups whose codes carry an expiration date in the correction of code data.</summary>
internal static class CorrectionExpirationGroups
{
    private static readonly HashSet<string> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        Gr.Milk, Gr.WaterProcessing, Gr.Beverages, Gr.PetFood, Gr.DietaryTherapeutic, ProductGroups.Beer, Strings.GroupFish, Strings.GroupUhtOlivePet,
    };
    public static bool Contains(string group) => Groups.Contains(group);
}

/// <summary>Groups whose codes carry the product weight (goods sold by weight).</summary>
internal static class CorrectionWeightGroups
{
    private static readonly HashSet<string> Groups = new(StringComparer.OrdinalIgnoreCase) { Gr.Milk, Strings.GroupFish };
    public static bool Contains(string group) => Groups.Contains(group);
}

/// <summary>Groups whose TN VED code is not corrected. No group is known to be one.</summary>
internal static class CorrectionNoTnvedGroups
{
    public static bool Contains(string group) => false;
}

/// <summary>Groups whose codes carry no permit documents. No group is known to be one.</summary>
internal static class CorrectionNoPermitGroups
{
    public static bool Contains(string group) => false;
}

/// <summary>Groups whose emission type is not corrected. No group is known to be one.</summary>
internal static class CorrectionNoEmissionGroups
{
    public static bool Contains(string group) => false;
}
