/*
 * Builds a product-group profile from a group code and derives per-group presentation settings
 * from it. For trims and lower-cases the code, looks up the display name through ProductGroups,
 * and picks a data file and prompt depending on whether the code equals one particular group. That
 * same flag fills both UsesLightIndustryEditor and SupportsSizeVariants. The computed members
 * compare Code with exact string equality, so they only match codes already normalized the way For
 * does it. AttributeOrder turns an attribute name into a sort key from a per-group ordered list.
 */
namespace ChestnyZnakCli;

/// <summary>
/// Профиль товарной группы.
/// </summary>
public sealed record NationalCatalogProductGroupProfile(
    string Code,
    string DisplayName,
    bool UsesLightIndustryEditor,
    bool SupportsSizeVariants,
    string TnvedDataFile,
    string TnvedPrompt)
{
    /// <summary>
    /// The id is nullable and comes straight from ProductGroups.ToId for the stored code.
    /// </summary>
    public int? CatalogGroupId => ProductGroups.ToId(Code);
    public bool IsClothingGroup => UsesLightIndustryEditor; // the light-industry group is the clothing one
    /// <summary>
    /// True only for four codes; the comparison is exact and case-sensitive.
    /// </summary>
    public bool IsIndustrialMarking => Code == j.daltedor.rec() || Code == j.daltedor.rdn() || Code == j.daltedor.rep() || Code == j.daltedor.reh();
    /// <summary>
    /// Arms are tested top to bottom and the first matching code wins. Two codes share one title,
    /// and any code not listed gets a fixed prefix joined to DisplayName.
    /// </summary>
    public string TemplateTitle => Code switch {
        _ when Code == j.daltedor.rds() => j.daltedor.wbd(),
        _ when Code == j.daltedor.rdd() => j.daltedor.wbe(),
        _ when Code == j.daltedor.rdf() => j.daltedor.wbf(),
        _ when Code == j.daltedor.rdx() => j.daltedor.wbg(),
        _ when Code == j.daltedor.sor() => j.daltedor.wbh(),
        _ when Code == j.daltedor.red() => j.daltedor.wbi(),
        _ when Code == j.daltedor.tae() => j.daltedor.wbj(),
        _ when Code == j.daltedor.rel() => j.daltedor.wbk(),
        _ when Code == j.daltedor.syr() => j.daltedor.wbl(),
        _ when Code == j.daltedor.ren() => j.daltedor.wbm(),
        _ when Code == j.daltedor.rdr() => j.daltedor.wbn(),
        _ when Code == j.daltedor.rea() => j.daltedor.wbo(),
        _ when Code == j.daltedor.rdg() => j.daltedor.wbp(),
        _ when Code == j.daltedor.rdt() => j.daltedor.wbq(),
        _ when Code == j.daltedor.rdh() => j.daltedor.wbr(),
        _ when Code == j.daltedor.qip() => j.daltedor.wbs(),
        _ when Code == j.daltedor.rei() => j.daltedor.wbt(),
        _ when Code == j.daltedor.rec() => j.daltedor.wbu(),
        _ when Code == j.daltedor.rdn() => j.daltedor.wbv(),
        _ when Code == j.daltedor.sys() || Code == j.daltedor.rdp() => j.daltedor.wbw(),
        _ => j.daltedor.wbx() + DisplayName
    };
    /// <summary>
    /// Returns the index of the first entry in this group's list that occurs as a case-insensitive
    /// substring of attributeName. For example, a name matching only the third entry returns 2.
    /// List order decides ties, so an earlier entry contained in a name beats any later entry it
    /// also contains.
    /// </summary>
    public int AttributeOrder(string attributeName) {
        // Two pairs of codes share one list each. A group with no list gets an empty array, so
        // every attribute of that group ranks 1000.
        string[] order = Code switch {
            _ when Code == j.daltedor.rds() => [j.daltedor.qkj(), j.daltedor.wby(), j.daltedor.wbz(), j.daltedor.qkn(), j.daltedor.qkp(), j.daltedor.uet(), j.daltedor.qjz(), j.daltedor.wca(), j.daltedor.qjt(), j.daltedor.qkm(), j.daltedor.qki()],
            _ when Code == j.daltedor.rdd() => [j.daltedor.qkj(), j.daltedor.wcb(), j.daltedor.wcc(), j.daltedor.wcd(), j.daltedor.wce(), j.daltedor.wcf(), j.daltedor.wcg(), j.daltedor.uhr(), j.daltedor.qki()],
            _ when Code == j.daltedor.rdf() => [j.daltedor.qkj(), j.daltedor.wby(), j.daltedor.uhr(), j.daltedor.qjw(), j.daltedor.qjt(), j.daltedor.wch(), j.daltedor.qki()],
            _ when Code == j.daltedor.rdx() => [j.daltedor.wci(), j.daltedor.qjx(), j.daltedor.wby(), j.daltedor.qjz(), j.daltedor.qkp(), j.daltedor.qkn(), j.daltedor.qkm(), j.daltedor.qki()],
            _ when Code == j.daltedor.sor() => [j.daltedor.qkj(), j.daltedor.qjz(), j.daltedor.qkp(), j.daltedor.wcj(), j.daltedor.wck(), j.daltedor.qkm(), j.daltedor.qki()],
            _ when Code == j.daltedor.red() => [j.daltedor.qkj(), j.daltedor.wcl(), j.daltedor.wby(), j.daltedor.uet(), j.daltedor.qkm(), j.daltedor.wcm()],
            _ when Code == j.daltedor.tae() => [j.daltedor.qkj(), j.daltedor.wcn(), j.daltedor.tlm(), j.daltedor.wcm(), j.daltedor.wco(), j.daltedor.qjt()],
            _ when Code == j.daltedor.rel() => [j.daltedor.wcp(), j.daltedor.voc(), j.daltedor.qjw(), j.daltedor.qjt(), j.daltedor.wcq(), j.daltedor.wcr(), j.daltedor.wcs(), j.daltedor.wct()],
            _ when Code == j.daltedor.ren() => [j.daltedor.qkj(), j.daltedor.wcu(), j.daltedor.wcv(), j.daltedor.wcw(), j.daltedor.wct(), j.daltedor.wcx(), j.daltedor.wcy()],
            _ when Code == j.daltedor.rdr() => [j.daltedor.qkj(), j.daltedor.qkn(), j.daltedor.qju(), j.daltedor.wca(), j.daltedor.wcz(), j.daltedor.qki()],
            _ when Code == j.daltedor.rea() => [j.daltedor.qkj(), j.daltedor.wbz(), j.daltedor.uet(), j.daltedor.qkp(), j.daltedor.qjz(), j.daltedor.wda(), j.daltedor.qkm()],
            _ when Code == j.daltedor.rdg() => [j.daltedor.qkj(), j.daltedor.wby(), j.daltedor.wbz(), j.daltedor.qkn(), j.daltedor.wcz(), j.daltedor.qjz(), j.daltedor.qkm()],
            _ when Code == j.daltedor.rdt() => [j.daltedor.qkj(), j.daltedor.wdb(), j.daltedor.uhr(), j.daltedor.qjt(), j.daltedor.wch(), j.daltedor.qki()],
            _ when Code == j.daltedor.rdh() => [j.daltedor.qkj(), j.daltedor.wdc(), j.daltedor.wdd(), j.daltedor.wde(), j.daltedor.wdf(), j.daltedor.qkn(), j.daltedor.wdg()],
            _ when Code == j.daltedor.qip() => [j.daltedor.qkj(), j.daltedor.wdh(), j.daltedor.tlm(), j.daltedor.wdi(), j.daltedor.wcm()],
            _ when Code == j.daltedor.rei() => [j.daltedor.qkj(), j.daltedor.wdj(), j.daltedor.ues(), j.daltedor.wdk(), j.daltedor.wdl(), j.daltedor.qjt()],
            _ when Code == j.daltedor.syr() => [j.daltedor.wdm(), j.daltedor.qkj(), j.daltedor.wby(), j.daltedor.wce(), j.daltedor.qkp(), j.daltedor.wdn(), j.daltedor.wdo(), j.daltedor.qkm()],
            _ when Code == j.daltedor.rec() || Code == j.daltedor.rdn() => [j.daltedor.qkj(), j.daltedor.qkk(), j.daltedor.wcn(), j.daltedor.wdp(), j.daltedor.wcm(), j.daltedor.wdq(), j.daltedor.wdr(), j.daltedor.wds(), j.daltedor.wdt(), j.daltedor.wdu(), j.daltedor.qjt(), j.daltedor.wdv(), j.daltedor.wdw()],
            _ when Code == j.daltedor.rdp() || Code == j.daltedor.sys() => [j.daltedor.qkk(), j.daltedor.wdx(), j.daltedor.voc(), j.daltedor.qjw(), j.daltedor.qjt()],
            _ => Array.Empty<string>()
        };
        // A null attributeName throws NullReferenceException here.
        var normalized = attributeName.ToLowerInvariant();
        var index = Array.FindIndex(order, value => normalized.Contains(value, StringComparison.OrdinalIgnoreCase));
        // The longest list has 13 entries, so 1000 is above every real index. Unmatched attributes
        // therefore sort after all matched ones, and they tie with each other.
        return index >= 0 ? index : 1000;
    }
    /// <summary>
    /// A null code falls back to a fixed value instead of throwing. Codes such as " X " and "x"
    /// normalize to the same profile.
    /// </summary>
    public static NationalCatalogProductGroupProfile For(string code) {
        var normalized = code?.Trim().ToLowerInvariant() ?? j.daltedor.ple();
        var displayName = ProductGroups.ToRu(normalized);
        var light = normalized == j.daltedor.rdb();
        // A non-light group's data file name embeds the normalized code, so each such group gets
        // its own file.
        var dataFile = light ? j.daltedor.wea() : j.daltedor.wdy() + normalized + j.daltedor.wdz();
        var prompt = light ? j.daltedor.wec() : j.daltedor.web();
        // The single light flag is passed twice, so a group supports size variants exactly when it
        // uses the light-industry editor.
        return new(normalized, displayName, light, light, dataFile, prompt);
    }
}
