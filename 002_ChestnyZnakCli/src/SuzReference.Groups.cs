namespace ChestnyZnakCli;

public static partial class SuzReference
{
    /// <summary>cisType of an ordered product when the order line gives none: individual units.</summary>
    public const string CisTypeProduced = CisTypeUnit;

    // Release methods under the names the order code uses.
    public const string ReleaseProductionOrder = CisWithdrawMarksRequest.ReleaseIntroduction;
    public const string ReleaseImportation = CisWithdrawMarksRequest.ReleaseImport;
    public const string RetailReleaseMethod = CisWithdrawMarksRequest.ReleaseTransfer;
    public const string ExportReleaseMethod = CisWithdrawMarksRequest.ReleaseIntroductionPartner;
    /// <summary>Remarking: the groups of ReapplyEmissionOnlyGroups order it with payment type 1.</summary>
    public const string SuzReapplyEmissionOnlyReleaseMethodTypeId = CisWithdrawMarksRequest.ReleaseManual;

    // Where printed codes go next (also stored as the prepared document of the pooled codes): the
    // release methods for remarking, stock labels and introduction, and the utilisation report.
    public const string ReleaseMethodRemark = CisWithdrawMarksRequest.ReleaseManual;
    public const string ReleaseMethodWarehouse = CisWithdrawMarksRequest.ReleaseSampleExcised;
    public const string ReleaseMethodEmission = CisWithdrawMarksRequest.ReleaseIntroduction;
    public const string ReleaseMethodUtilisation = "UTILISATION";

    // Product groups (True API codes, lower case). The names whose True API code the code around
    // does not tell keep a code of their own that matches no real group, so their rules and
    // templates stay unused rather than being applied to another group.
    public const string ApparelGroup = "lp";
    public const string ElectronicsGroup = "electronics";
    public const string CosmeticsGroup = "perfumery";
    public const string WaterGroup = "water";
    public const string NcpGroup = "ncp";
    public const string MilkGroup = "milk";
    public const string TobaccoGroup = "tobacco";
    public const string ChemistryGroup = "chemistry";
    public const string SpiritsGroup = "alcohol";
    public const string MedsGroup = "pharma";
    public const string CatGroup = "petfood";
    public const string NaturalFurGoodsGroup = "furs";
    public const string VehiclesGroup = "bicycle";
    public const string AutopartsGroup = "carparts";
    public const string SnuffGroup = "otp";
    public const string CleaningagentGroup = "antiseptic";
    public const string EtpletiSigaretGroup = "etpleti-sigaret";
    public const string ArmamentGroup = "armament";
    public const string SigaretUnformedFilterprodGroup = "sigaret-unformed-filterprod";
    public const string ConsumerLaminateGroup = "consumer-laminate";
    public const string GasGroup = "gas";
    public const string FlowersGroup = "flowers";
    public const string CameraFilmGroup = "camera-film";
    public const string FolkArtsGroup = "folk-arts";
    public const string CounterfeitGroupRaw = "counterfeit-raw";
    public const string HolographicGroup = "holographic";
    public const string TheaterGroup = "theater";
    public const string TobaccoFilterGroup = "tobacco-filter";
    public const string TobaccoCouponGroup = "tobacco-coupon";
    public const string WatchesGroup = "watches";
    public const string DentifrashiaGroup = "dentifrashia";
    public const string WasteGroup = "waste";
    public const string AlcosnuffGroup = "alcosnuff";
    public const string AnotherclassGroup = "anotherclass";
    public const string PackageCigarettesShortGroup = "package-cigarettes-short";
    public const string RebutGroup = "rebut";
    public const string SigaretUnformedTibbiesGroup = "sigaret-unformed-tibbies";
    public const string LiquitrsGroup = "liquitrs";
    public const string UniversalRedGroup = "universal-red";
    public const string UniversalBlueGroup = "universal-blue";
    public const string SugartobaccoGroup = "sugartobacco";
    public const string EtpletiGroup = "etpleti";
    public const string ConvSigaretUnformedTibbiesGroup = "conv-sigaret-unformed-tibbies";
    public const string DrugCouponGroup = "drug-coupon";
    public const string LiqourLabelGroup = "liqour-label";
    public const string SiggretLabelGroup = "siggret-label";
    public const string SetGroup = "set";
    public const string Rilised = "rilised";

    /// <summary>Group codes the card type rules name directly.</summary>
    public static class ProductGroups
    {
        public const string shoes = "shoes";
    }
}
