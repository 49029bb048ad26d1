namespace ChestnyZnakCli;

/// <summary>
/// Product groups (True API codes, lower case) that the EAEU acceptance and the document wizard
/// compare the working group with. Where another holder already names a group, the value is taken
/// from it; the rest are the True API codes of the groups the names tell.
/// </summary>
public static class ProductGroup
{
    public const string Beer = ProductGroups.Beer;
    public const string Nabeer = "nabeer";
    public const string Water = Gr.WaterProcessing;
    public const string Lp = Gr.LightIndustry;
    public const string Conserve = "conserve";
    public const string Milk = Gr.Milk;
    public const string Pharma = Gr.Pharmaceuticals;
    public const string VegetableOil = Strings.GroupUhtOlivePet;
    public const string Grocery = "grocery";
    public const string Petfood = Gr.PetFood;
    public const string Seafood = Strings.GroupFish;
    public const string Gadgets = "gadgets";
    public const string Autofluids = Gr.Lubricants;
    public const string Softdrinks = Gr.Beverages;
    public const string Shoes = Gr.Shoes;
    public const string Titan = "titan";
    public const string Perfumery = Gr.Perfumery;
    public const string Antiseptic = Gr.Antiseptics;
    public const string Vetpharma = "vetpharma";
    public const string Otp = Gr.AltTobacco;
    public const string Electronics = Gr.ElectronicEquipment;
    public const string Radio = Gr.Radio;
    public const string Bicycle = Gr.Bicycles;
    public const string Toys = Gr.ToysSafe;
    public const string Wheelchairs = Gr.Wheelchairs;
    public const string Tires = Gr.Tires;
    public const string Opticfiber = "opticfiber";
}

/// <summary>
/// Kinds of the positions of an incoming EAEU card ("goodsType"): a unit, a unit sold by
/// measure, and the packages a position may stand for (a bundle and a set).
/// </summary>
public static class PpKind
{
    public const string Unit = "UNIT";
    public const string UnitWareable = "UNIT_WAREABLE";
    public const string Bundle = "BUNDLE";
    public const string Set = "SET";
}

/// <summary>
/// Permit document kinds of an EAEU position ("documentType" of its permissionDocument), as the
/// catalog's documents name them: a declaration of conformity, a certificate of conformity and a
/// state registration certificate.
/// </summary>
public static class EaeuPermitType
{
    public const string Preliminary = "DECLARATION";
    public const string Instruction = "CERTIFICATE";
    public const string Previous = "STATE_REGISTRATION";
}

/// <summary>Statuses of an incoming EAEU card and of its positions on acceptance.</summary>
public static class EaeuStatus
{
    public const string Accepted = "ACCEPTED";
    public const string Rejected = "REJECTED";
    public static string Waiting => "WAIT_ACCEPTANCE";
}

/// <summary>Modes of the EAEU acceptance document and of the card it answers.</summary>
public static class EaeuDocumentMode
{
    /// <summary>The card's IndividualMark flag as its text reads when the goods are marked one by one.</summary>
    public static string IndividualMark => "true";
    /// <summary>The acceptance document's introduceDocType: goods accepted for disposal.</summary>
    public static string AcceptDisposalType => "ACCEPT_DISPOSAL";
    /// <summary>The acceptance document's introduceReceptionType: a new reception.</summary>
    public static string NewReception => "NEW_RECEPTION";
}

/// <summary>Package types of a code row that stand for an aggregate of their own.</summary>
public static class DocumentPackageType
{
    public const string Aggregate = Strings.PackagingAggregation;
}

/// <summary>Return reasons (the wizard's return operation).</summary>
public static class OsReasons
{
    /// <summary>
    /// The reasons whose return needs a primary document: a product found not to comply with the
    /// EAEU technical regulations, a changed composition of ingredients and a damaged unit.
    /// </summary>
    public static class Code
    {
        public const string s9 = "non_compliant";
        public const string s15 = "ingredient_composition_changed";
        public const string s24 = "damaged_unit";
    }
}
