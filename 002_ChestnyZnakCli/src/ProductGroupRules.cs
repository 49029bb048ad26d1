/*
 * Answers, for a product group code, which capabilities and documents the program offers, by
 * testing whether the code is in fixed sets of group codes. Every set is built through Set, so
 * group lookups ignore case, while operation and workspace keys are compared exactly. The Can… and
 * RequiresManualUtilisation checks each test their own sets. IsDocumentAvailable first normalises
 * the group and rejects any group absent from ProductGroups.Ids, then sends a few operations to
 * those checks and the rest to the Documents table. IsWorkspaceAvailable maps workspace keys onto
 * those paths, and Describe bundles the per-group checks into one GroupCapabilities value.
 */
namespace ChestnyZnakCli;
 
/// <summary>
/// Static field initializers run in textual order, so a new field built from another field must be
/// declared after it, or it will read null; the sets below depend only on the Set method.
/// </summary>
public static class ProductGroupRules
{
    /// <summary>
    /// CanAggregateAtk tests this set, and IsDocumentAvailable reaches it through its first two
    /// switch arms.
    /// </summary>
    private static readonly HashSet<string> AtkGroups = Set(
        j.daltedor.reg(), j.daltedor.rdg(), j.daltedor.rdj(), j.daltedor.rdo(), j.daltedor.rei(), j.daltedor.rek(), j.daltedor.rdr(), j.daltedor.rdt(),
        j.daltedor.rde(), j.daltedor.rdk(), j.daltedor.rds(), j.daltedor.rdb(), j.daltedor.qip(), j.daltedor.rdu(), j.daltedor.rdl(), j.daltedor.rdh(),
        j.daltedor.rdv(), j.daltedor.rdp(), j.daltedor.rdz(), j.daltedor.rel(), j.daltedor.sjc(), j.daltedor.rec(), j.daltedor.rdn(), j.daltedor.ree(),
        j.daltedor.rdq(), j.daltedor.rdi(), j.daltedor.rea(), j.daltedor.syr(), j.daltedor.rej(), j.daltedor.rdx(), j.daltedor.rem(), j.daltedor.rdy(), j.daltedor.ren());

    /// <summary>
    /// Null returns false before Contains is reached. The set's comparer makes the test ignore
    /// case, but nothing trims the value, so " abc " is not found even when "abc" is a member.
    /// </summary>
    public static bool CanAggregateAtk(string? group) => group is not null && AtkGroups.Contains(group);

    /// <summary>
    /// Every set in the class is created here with OrdinalIgnoreCase, so "ABC" and "abc" count as
    /// one member, and a value listed twice in a call collapses into a single entry without error.
    /// </summary>
    private static HashSet<string> Set(params string[] values) => new(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads ManualUtilisationGroups directly, without the ProductGroups.Ids check that
    /// IsDocumentAvailable applies, so a code listed there but absent from Ids would still give
    /// true here.
    /// </summary>
    public static bool RequiresManualUtilisation(string? productGroup) =>
        productGroup is not null && ManualUtilisationGroups.Contains(productGroup);

    /// <summary>
    /// Same null and case rules as CanAggregateAtk, applied to SetFormationGroups;
    /// IsDocumentAvailable also routes one of its operations here.
    /// </summary>
    public static bool CanFormSets(string? productGroup) =>
        productGroup is not null && SetFormationGroups.Contains(productGroup);

    /// <summary>
    /// Each code passes through ProductGroups.ToRu, which returns the code itself when NamesRu has
    /// no entry for it. The list is then sorted with the current culture, so the order can differ
    /// between cultures, and a new list is built on every call.
    /// </summary>
    public static IReadOnlyList<string> SetFormationGroupNames() =>
        SetFormationGroups.Select(ProductGroups.ToRu).OrderBy(name => name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Membership in SuzSetCodeGroups; null gives false, case is ignored.
    /// </summary>
    public static bool CanOrderSetCodes(string? productGroup) =>
        productGroup is not null && SuzSetCodeGroups.Contains(productGroup);

    /// <summary>
    /// Unlike the set checks, this compares with one code using Ordinal, so case matters here and
    /// "ABC" fails where "abc" passes; a null group gives false because string.Equals with a single
    /// null returns false.
    /// </summary>
    public static bool CanOrderBundleCodes(string? productGroup) =>
        string.Equals(productGroup, j.daltedor.rdb(), StringComparison.Ordinal);

    /// <summary>
    /// Membership in SuzGroupPackCodeGroups; null gives false, case is ignored.
    /// </summary>
    public static bool CanOrderGroupPackCodes(string? productGroup) =>
        productGroup is not null && SuzGroupPackCodeGroups.Contains(productGroup);

    /// <summary>
    /// Membership in AggregationGroups; IsDocumentAvailable uses this check for two of its named
    /// operations as well.
    /// </summary>
    public static bool CanAggregateBoxes(string? productGroup) =>
        productGroup is not null && AggregationGroups.Contains(productGroup);

    /// <summary>
    /// The group must be in both GroupPackAggregationGroups and AggregationGroups, so adding a code
    /// to the first set alone never makes this true.
    /// </summary>
    public static bool CanAggregateGroupPacks(string? productGroup) =>
        productGroup is not null && GroupPackAggregationGroups.Contains(productGroup) && AggregationGroups.Contains(productGroup);

    /// <summary>
    /// IsDocumentAvailable reads this for one operation; the field's IReadOnlySet type keeps
    /// callers from adding members through it, and lookups ignore case like every set built by Set.
    /// </summary>
    public static readonly IReadOnlySet<string> EaeuExportGroups = Set(
        j.daltedor.rdj(), j.daltedor.rde(), j.daltedor.rdk(), j.daltedor.rdb(), j.daltedor.rdu(), j.daltedor.rdl(), j.daltedor.rdh(), j.daltedor.rdp(),
        j.daltedor.rel(), j.daltedor.rdn(), j.daltedor.ree(), j.daltedor.rdi(), j.daltedor.rem(), j.daltedor.ren());

    /// <summary>
    /// Exposed as a read-only, case-insensitive set in the same way as EaeuExportGroups.
    /// </summary>
    public static readonly IReadOnlySet<string> NewGroups750 = Set(
        j.daltedor.rdd(), j.daltedor.rdf(), j.daltedor.rdx(), j.daltedor.sor(), j.daltedor.red(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.tae(),
        j.daltedor.rdm(), j.daltedor.rdq(), j.daltedor.rdv(), j.daltedor.rec(), j.daltedor.reb(), j.daltedor.xnr(), j.daltedor.rep(), j.daltedor.reh(),
        j.daltedor.rdw(), j.daltedor.reo());

    /// <summary>
    /// RequiresManualUtilisation tests this set, and IsWorkspaceAvailable reaches it for one
    /// workspace key without the group being trimmed or checked against Ids.
    /// </summary>
    private static readonly HashSet<string> ManualUtilisationGroups = Set(
        j.daltedor.rej(), j.daltedor.rdu(), j.daltedor.xns(), j.daltedor.reg(), j.daltedor.rem(), j.daltedor.sjc(), j.daltedor.rdz(), j.daltedor.rea(),
        j.daltedor.rdg(), j.daltedor.rdo(), j.daltedor.qip(), j.daltedor.rdi(), j.daltedor.rdl(), j.daltedor.rdk(), j.daltedor.rdt(), j.daltedor.reo(),
        j.daltedor.rec(), j.daltedor.reh(), j.daltedor.ree(), j.daltedor.rds(), j.daltedor.rde(), j.daltedor.rek(), j.daltedor.rei(), j.daltedor.syr(),
        j.daltedor.rdw(), j.daltedor.reb(), j.daltedor.xnr(), j.daltedor.rdj(), j.daltedor.rep(), j.daltedor.rdh(), j.daltedor.rdm(), j.daltedor.rdq(),
        j.daltedor.rdd(), j.daltedor.tae(), j.daltedor.rdn(), j.daltedor.rdv(), j.daltedor.xnt(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdx(),
        j.daltedor.sor(), j.daltedor.rdp(), j.daltedor.red());

    /// <summary>Формирование наборов.</summary>
    private static readonly HashSet<string> SetFormationGroups = Set(
        j.daltedor.rdg(), j.daltedor.rdj(), j.daltedor.rdo(), j.daltedor.rdr(), j.daltedor.rdt(),
        j.daltedor.rde(), j.daltedor.rdk(), j.daltedor.rds(), j.daltedor.rdb(), j.daltedor.qip(), j.daltedor.rdu(), j.daltedor.rdl(), j.daltedor.rdh(),
        j.daltedor.reb(), j.daltedor.ree(), j.daltedor.rdq(), j.daltedor.rdi(), j.daltedor.rea(), j.daltedor.rdw(), j.daltedor.rdy());

    /// <summary>Группы, по которым доступен заказ кодов наборов.</summary>
    private static readonly HashSet<string> SuzSetCodeGroups = Set(
        j.daltedor.rdb(), j.daltedor.rdr(), j.daltedor.rdy(), j.daltedor.rdu(), j.daltedor.rdz(), j.daltedor.qip(), j.daltedor.rdi(), j.daltedor.rea(),
        j.daltedor.rdg(), j.daltedor.rdl(), j.daltedor.rdt(), j.daltedor.rdm(), j.daltedor.rdw(), j.daltedor.rde(), j.daltedor.rdk(), j.daltedor.ree(),
        j.daltedor.rdo(), j.daltedor.rdj(), j.daltedor.rds(), j.daltedor.rdh(), j.daltedor.rdq(), j.daltedor.rdd(), j.daltedor.reb(), j.daltedor.rec(),
        j.daltedor.rdn(), j.daltedor.rdv(), j.daltedor.rdf(), j.daltedor.rdx(), j.daltedor.sor(), j.daltedor.rdp(), j.daltedor.red(), j.daltedor.sos());

    /// <summary>
    /// CanOrderGroupPackCodes tests this set.
    /// </summary>
    private static readonly HashSet<string> SuzGroupPackCodeGroups = Set(
        j.daltedor.rdu(), j.daltedor.rem(), j.daltedor.reg(), j.daltedor.sjc(), j.daltedor.rdz(), j.daltedor.qip(), j.daltedor.rdl(), j.daltedor.rdi(),
        j.daltedor.rdg(), j.daltedor.rea(), j.daltedor.reh(), j.daltedor.rec(), j.daltedor.rdk(), j.daltedor.rek(), j.daltedor.rej(), j.daltedor.syr(),
        j.daltedor.rdw(), j.daltedor.rde(), j.daltedor.rdj(), j.daltedor.rds(), j.daltedor.ree(), j.daltedor.rdh(), j.daltedor.rep(), j.daltedor.rdo(),
        j.daltedor.rdt(), j.daltedor.rdm(), j.daltedor.rdq(), j.daltedor.rdd(), j.daltedor.xnr(), j.daltedor.rei(), j.daltedor.rdn(), j.daltedor.rdv(),
        j.daltedor.rdf(), j.daltedor.rdx(), j.daltedor.sor(), j.daltedor.red(), j.daltedor.reb(), j.daltedor.sos(), j.daltedor.xnt());

    /// <summary>Агрегирование в транспортные упаковки.</summary>
    private static readonly HashSet<string> AggregationGroups = Set(
        j.daltedor.xnu(), j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(),
        j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(), j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(),
        j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(),
        j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.tae(), j.daltedor.reh(), j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rdm(), j.daltedor.red(),
        j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(), j.daltedor.rdt(), j.daltedor.ree(),
        j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip());

    /// <summary>
    /// Exposed as a read-only, case-insensitive set like EaeuExportGroups.
    /// </summary>
    public static readonly IReadOnlySet<string> VerifiedGroups = Set(
        j.daltedor.rdb(), j.daltedor.rel(), j.daltedor.rds(), j.daltedor.rdt(), j.daltedor.rdr(), j.daltedor.ren(), j.daltedor.rei());

    /// <summary>
    /// This set is read only inside CanAggregateGroupPacks, together with AggregationGroups, so a
    /// code here that is missing from AggregationGroups never yields true.
    /// </summary>
    private static readonly HashSet<string> GroupPackAggregationGroups = Set(
        j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(),
        j.daltedor.syr(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.rdf(), j.daltedor.rdv(),
        j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.reh(), j.daltedor.rdk(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rdi(), j.daltedor.rdq(),
        j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip(), j.daltedor.reb(), j.daltedor.sos(), j.daltedor.rdm(), j.daltedor.red());

    /// <summary>
    /// Maps an operation key to the groups allowed for it. Keys compare with Ordinal, so an
    /// operation must match in case, while each value set ignores case for the group. The
    /// initializer uses the indexer, so a key written twice keeps the later set without an error.
    /// An operation that is not a key gives false in IsDocumentAvailable's last arm.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Documents = new(StringComparer.Ordinal)
    {
        [j.daltedor.pzk()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.xnr(),
            j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(), j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.tae(), j.daltedor.reh(), j.daltedor.rdr(),
            j.daltedor.rdk(), j.daltedor.rdm(), j.daltedor.red(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(),
            j.daltedor.reo(), j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qab()] = Set(
            j.daltedor.rei(), j.daltedor.rdy(), j.daltedor.sys(), j.daltedor.rdb(), j.daltedor.rdr(), j.daltedor.rel(), j.daltedor.ren(), j.daltedor.rdt()),
        [j.daltedor.pue()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rdd(), j.daltedor.rds(),
            j.daltedor.rde(), j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(),
            j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(), j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.tae(), j.daltedor.reh(),
            j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rdm(), j.daltedor.red(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(),
            j.daltedor.ren(), j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qag()] = Set(
            j.daltedor.rds(), j.daltedor.rdx(), j.daltedor.rdn(), j.daltedor.rdb(), j.daltedor.rec(), j.daltedor.rdt(), j.daltedor.qip()),
        [j.daltedor.pzy()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.sys(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(),
            j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(), j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.tae(), j.daltedor.rdr(),
            j.daltedor.rdk(), j.daltedor.rdm(), j.daltedor.red(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(), j.daltedor.reo(),
            j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.pzq()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.rdb(), j.daltedor.rdv(), j.daltedor.rdu(),
            j.daltedor.rdo(), j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(),
            j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qbf()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.sys(), j.daltedor.rdj(), j.daltedor.rdb(), j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.rdz(), j.daltedor.reg(),
            j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.ren(), j.daltedor.rej(), j.daltedor.ree(), j.daltedor.rek(),
            j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qar()] = Set(
            j.daltedor.rei(), j.daltedor.rdy(), j.daltedor.sys(),
            j.daltedor.rdb(), j.daltedor.rdr(), j.daltedor.rel(), j.daltedor.ren(), j.daltedor.rem()),
        [j.daltedor.qao()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rds(), j.daltedor.rde(), j.daltedor.syr(),
            j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.rdb(), j.daltedor.rdv(), j.daltedor.rdu(),
            j.daltedor.tae(), j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(),
            j.daltedor.ren(), j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qav()] = Set(
            j.daltedor.xnu(), j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(),
            j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.sys(), j.daltedor.rdp(),
            j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(),
            j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.rdz(), j.daltedor.tae(),
            j.daltedor.reh(), j.daltedor.reg(), j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.rdm(), j.daltedor.red(), j.daltedor.rec(),
            j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(), j.daltedor.reo(), j.daltedor.rej(), j.daltedor.rdt(),
            j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qaz()] = Set(
            j.daltedor.xnu(), j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(),
            j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.sys(), j.daltedor.rdp(),
            j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(),
            j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.rdz(), j.daltedor.tae(),
            j.daltedor.reh(), j.daltedor.reg(), j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.red(), j.daltedor.rec(),
            j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.ren(), j.daltedor.reo(), j.daltedor.rej(), j.daltedor.rdt(), j.daltedor.ree(),
            j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.pzg()] = Set(
            j.daltedor.xnu(), j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(),
            j.daltedor.rei(), j.daltedor.rea(), j.daltedor.reb(), j.daltedor.rep(), j.daltedor.rdd(), j.daltedor.syr(),
            j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.rdp(),
            j.daltedor.rdn(), j.daltedor.xnr(), j.daltedor.rdf(), j.daltedor.sos(), j.daltedor.rdb(), j.daltedor.rdv(),
            j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.rdz(), j.daltedor.tae(),
            j.daltedor.reg(), j.daltedor.rdr(), j.daltedor.xnv(), j.daltedor.rdm(), j.daltedor.red(),
            j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(), j.daltedor.rej(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.qbi()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.sjc(),
            j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rdd(), j.daltedor.rds(), j.daltedor.rde(),
            j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdx(), j.daltedor.rdw(), j.daltedor.sor(), j.daltedor.sys(),
            j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdj(), j.daltedor.rdb(), j.daltedor.rdv(),
            j.daltedor.rdu(), j.daltedor.rdo(), j.daltedor.rdz(), j.daltedor.reg(),
            j.daltedor.rdr(), j.daltedor.rdk(), j.daltedor.red(), j.daltedor.rec(), j.daltedor.rdl(), j.daltedor.rel(), j.daltedor.rdi(), j.daltedor.rdq(), j.daltedor.ren(),
            j.daltedor.rej(), j.daltedor.rdt(), j.daltedor.ree(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip()),
        [j.daltedor.plm()] = Set(
            j.daltedor.rdg(), j.daltedor.rdh(), j.daltedor.rei(), j.daltedor.rea(), j.daltedor.rds(), j.daltedor.syr(), j.daltedor.rdy(),
            j.daltedor.rdx(), j.daltedor.rdp(), j.daltedor.rdn(), j.daltedor.rdb(), j.daltedor.rdo(), j.daltedor.rdr(),
            j.daltedor.rec(), j.daltedor.rel(), j.daltedor.ren(), j.daltedor.rdt(), j.daltedor.rek(), j.daltedor.rem(), j.daltedor.qip())
    };

    /// <summary>
    /// The group is normalised and checked against Ids before the operation is looked at, so an
    /// unknown group gives false for every operation.
    /// </summary>
    public static bool IsDocumentAvailable(string? operation, string? productGroup)
    {
        // Trims and lowercases with the invariant culture, so " ABC " becomes "abc" before any
        // lookup; a null group is replaced by a fixed fallback code, which then goes through the
        // same checks.
        var group = productGroup?.Trim().ToLowerInvariant() ?? j.daltedor.ple();
        // Ids uses the default comparer, which is case-sensitive, so this lookup depends on the
        // lowercasing above. A group missing from Ids returns false here whatever the sets below
        // contain.
        if (!ProductGroups.Ids.ContainsKey(group))
            return false;

        // Arms are tried top to bottom, and their guards use ==, which is ordinal and
        // case-sensitive. Only an operation that matches none of the named ones is looked up in
        // Documents, and an operation absent there gives false.
        var available = operation switch
        {
            _ when operation == j.daltedor.pyw() || operation == j.daltedor.pzb() => CanAggregateAtk(group),
            _ when operation == j.daltedor.pyz()                              => CanAggregateAtk(group),
            _ when operation == j.daltedor.qcf()                              => EaeuExportGroups.Contains(group),
            _ when operation == j.daltedor.pzd()                              => CanFormSets(group),
            _ when operation == j.daltedor.pyo() || operation == j.daltedor.pyr() => CanAggregateBoxes(group),
            _                                                            => Documents.TryGetValue(operation!, out var groups) && groups.Contains(group)
        };
        return available;
    }

    /// <summary>
    /// The key must not be null, since StartsWith is called on it. Branches are checked in order,
    /// and a key matching none of them returns true for any group, including null.
    /// </summary>
    public static bool IsWorkspaceAvailable(string key, string? group)
    {
        // The prefix check is Ordinal. Slicing off exactly the prefix's length leaves the
        // operation, which is passed to IsDocumentAvailable, so the rest of the key must match an
        // operation name there exactly, case included.
        if (key.StartsWith(j.daltedor.vld(), StringComparison.Ordinal))
            return IsDocumentAvailable(key[j.daltedor.vld().Length..], group);
        // This path passes the raw group to RequiresManualUtilisation, so unlike the document
        // paths no trimming or Ids check applies.
        if (key == j.daltedor.vhk())
            return RequiresManualUtilisation(group);
        // Delegates to one fixed Documents operation, with IsDocumentAvailable's normalisation and
        // Ids check.
        if (key == j.daltedor.vkh())
            return IsDocumentAvailable(j.daltedor.plm(), group);
        // True if any of the six listed operations is available for the group; Any stops at the
        // first true, so the order only changes how many lookups run.
        if (key == j.daltedor.vkg())
            return new[] { j.daltedor.pzk(), j.daltedor.pzq(), j.daltedor.pue(), j.daltedor.qag(), j.daltedor.pzy(), j.daltedor.qab() }
                .Any(operation => IsDocumentAvailable(operation, group));
        // Keys that match none of the branches above get true.
        return true;
    }

    /// <summary>
    /// The caller's productGroup goes unchanged to every check, so a padded value like " abc " gets
    /// false from the case-insensitive membership tests even where IsDocumentAvailable, which
    /// trims, would accept it. The arguments bind by position, so their order here must match
    /// GroupCapabilities' parameters.
    /// </summary>
    public static GroupCapabilities Describe(string? productGroup) => new(
        productGroup, RequiresManualUtilisation(productGroup), CanFormSets(productGroup),
        CanOrderSetCodes(productGroup), CanOrderBundleCodes(productGroup), CanOrderGroupPackCodes(productGroup),
        CanAggregateBoxes(productGroup), CanAggregateGroupPacks(productGroup));
}
