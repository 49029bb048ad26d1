namespace ChestnyZnakCli
{
    /// <summary>
    /// Группы товаров: идентификаторы и русские наименования.
    /// </summary>
    public static class ProductGroups
    {
        /// <summary>
        /// The code is trimmed and compared case-insensitively. Null returns false. Selectable is
        /// independent of Ids and NamesRu membership.
        /// </summary>
        public static bool IsSelectable(string? code) => code != null && SelectableGroups.Contains(code.Trim());

        /// <summary>
        /// Lookup is case-sensitive with no trimming. An unknown code is returned unchanged, so
        /// callers always get a non-null display string.
        /// </summary>
        public static string ToRu(string code) => NamesRu.TryGetValue(code, out var name) ? name : code;

        /// <summary>
        /// Lookup is case-sensitive. An unknown code gives null rather than 0, so callers can tell
        /// "no id" apart from a real number.
        /// </summary>
        public static int? ToId(string code) => Ids.TryGetValue(code, out var id) ? id : null;

        /// <summary>Status of a True API document that was processed successfully.</summary>
        public const string SuccessStatus = ДокументСтатусы.Выполнен;

        /// <summary>Status of a code (cises/info) that is in circulation.</summary>
        public const string IntroducedStatus = ApiDictionaries.StatusIntroduced;

        // Group codes the document wizard compares with: beer as its beer sums read it, tires and
        // nicotine-containing products as the order station names them.
        public const string Beer = "beer";
        public const string Wheels = Gr.Tires;
        public const string Nicotine = SuzReference.NcpGroup;
        // Groups the catalog window's group filter leaves out.
        public const string MedicalDevices = Gr.MedicalProducts;
        public const string Drugs = Gr.Pharmaceuticals;

        // Group codes the SUZ windows compare with: alcohol, whose orders take one release method
        // (the order texts' SuzOrderTexts.FixedReleaseGroup), and the groups whose True API code the code around
        // does not tell, which keep a code of their own that matches no real group (the order's
        // price column, the construction groups' registered places and package flag).
        public const string Alco = SuzReference.SpiritsGroup;
        public const string FurLiteApi = "fur-lite-api";
        public const string ConstructionObjectReconstruction = "construction-object-reconstruction";
        public const string UtilityNetwork = "utility-network";
        public const string StroyarmRemont = "stroyarm-remont";

        /// <summary>
        /// Ids are not contiguous, for example 6 is followed by 8 and 17 by 19, so do not derive an
        /// id from a position. This public Dictionary is mutable and also serves as the "known
        /// group" gate in IsDocumentAvailable.
        /// </summary>
        public static readonly Dictionary<string, int> Ids = new()
        {
            [j.daltedor.rdb()] = 1, [j.daltedor.rel()] = 2, [j.daltedor.rej()] = 3, [j.daltedor.rdr()] = 4, [j.daltedor.ren()] = 5,
            [j.daltedor.rdy()] = 6, [j.daltedor.rdu()] = 8, [j.daltedor.rei()] = 9, [j.daltedor.qip()] = 10, [j.daltedor.xnu()] = 11, [j.daltedor.reg()] = 12,
            [j.daltedor.rem()] = 13, [j.daltedor.sys()] = 14, [j.daltedor.sjc()] = 15, [j.daltedor.rdz()] = 16, [j.daltedor.rea()] = 17, [j.daltedor.rdg()] = 19,
            [j.daltedor.rdk()] = 20, [j.daltedor.rdl()] = 21, [j.daltedor.rdo()] = 22, [j.daltedor.rdi()] = 23, [j.daltedor.rdv()] = 25, [j.daltedor.rek()] = 26,
            [j.daltedor.rdt()] = 27, [j.daltedor.rec()] = 28, [j.daltedor.reo()] = 31, [j.daltedor.rde()] = 32, [j.daltedor.ree()] = 33, [j.daltedor.reh()] = 34,
            [j.daltedor.rds()] = 35, [j.daltedor.reb()] = 36, [j.daltedor.rdj()] = 37, [j.daltedor.xnv()] = 38, [j.daltedor.syr()] = 39, [j.daltedor.rdw()] = 40,
            [j.daltedor.xnr()] = 41, [j.daltedor.rep()] = 42, [j.daltedor.rdh()] = 43, [j.daltedor.rdm()] = 44, [j.daltedor.rdq()] = 45, [j.daltedor.rdd()] = 48,
            [j.daltedor.rdp()] = 49, [j.daltedor.tae()] = 50, [j.daltedor.rdn()] = 51, [j.daltedor.sor()] = 52, [j.daltedor.rdx()] = 53, [j.daltedor.rdf()] = 54,
            [j.daltedor.sos()] = 57, [j.daltedor.red()] = 59
        };

        /// <summary>
        /// This covers a few codes that Ids lacks, so a name existing for a group does not make the
        /// group usable for documents.
        /// </summary>
        public static readonly Dictionary<string, string> NamesRu = new()
        {
            [j.daltedor.rdb()] = j.daltedor.xnw(), [j.daltedor.rel()] = j.daltedor.xnx(), [j.daltedor.rej()] = j.daltedor.xny(), [j.daltedor.rdr()] = j.daltedor.qng(), [j.daltedor.ren()] = j.daltedor.qnc(), [j.daltedor.rdy()] = j.daltedor.xnz(), [j.daltedor.rdu()] = j.daltedor.qnp(), [j.daltedor.rei()] = j.daltedor.xoa(), [j.daltedor.qip()] = j.daltedor.xob(), [j.daltedor.xnu()] = j.daltedor.xoc(), [j.daltedor.xns()] = j.daltedor.xod(), [j.daltedor.reg()] = j.daltedor.xoe(), [j.daltedor.rem()] = j.daltedor.xof(), [j.daltedor.sys()] = j.daltedor.xog(), [j.daltedor.sjc()] = j.daltedor.qnz(),
            [j.daltedor.rdz()] = j.daltedor.xoh(), [j.daltedor.rea()] = j.daltedor.xoi(), [j.daltedor.rdg()] = j.daltedor.qoy(), [j.daltedor.rdk()] = j.daltedor.xoj(), [j.daltedor.rdl()] = j.daltedor.xok(), [j.daltedor.rdo()] = j.daltedor.xol(), [j.daltedor.rdi()] = j.daltedor.xom(), [j.daltedor.rdv()] = j.daltedor.xon(), [j.daltedor.rek()] = j.daltedor.xoo(), [j.daltedor.rdt()] = j.daltedor.xop(), [j.daltedor.rec()] = j.daltedor.xoq(), [j.daltedor.reo()] = j.daltedor.xor(), [j.daltedor.rde()] = j.daltedor.xos(), [j.daltedor.ree()] = j.daltedor.xot(), [j.daltedor.reh()] = j.daltedor.xou(), [j.daltedor.rds()] = j.daltedor.xov(), [j.daltedor.reb()] = j.daltedor.xow(), [j.daltedor.rdj()] = j.daltedor.xox(), [j.daltedor.xnv()] = j.daltedor.xoy(), [j.daltedor.syr()] = j.daltedor.xoz(), [j.daltedor.rdw()] = j.daltedor.xpa(), [j.daltedor.xnr()] = j.daltedor.xpb(), [j.daltedor.rep()] = j.daltedor.xpc(), [j.daltedor.rdh()] = j.daltedor.qpb(), [j.daltedor.rdm()] = j.daltedor.xpd(), [j.daltedor.rdq()] = j.daltedor.xpe(), [j.daltedor.rdd()] = j.daltedor.xpf(), [j.daltedor.rdp()] = j.daltedor.xpg(), [j.daltedor.tae()] = j.daltedor.xph(), [j.daltedor.rdn()] = j.daltedor.xpi(), [j.daltedor.sor()] = j.daltedor.xpj(), [j.daltedor.rdx()] = j.daltedor.xpk(), [j.daltedor.rdf()] = j.daltedor.xpl(), [j.daltedor.red()] = j.daltedor.xpm(),
            [j.daltedor.xnt()] = j.daltedor.xpn(), [j.daltedor.sos()] = j.daltedor.xpo()
        };

        /// <summary>
        /// This is case-insensitive, unlike Ids and NamesRu. A group can be selectable and still be
        /// rejected by ToId or IsDocumentAvailable if its case differs.
        /// </summary>
        private static readonly HashSet<string> SelectableGroups = new(StringComparer.OrdinalIgnoreCase)
        {
            j.daltedor.rdb(), j.daltedor.rel(), j.daltedor.rdr(), j.daltedor.rds(), j.daltedor.rdt(), j.daltedor.rdf(),
            j.daltedor.ren(), j.daltedor.rei(), j.daltedor.rdd(), j.daltedor.rec(), j.daltedor.syr(), j.daltedor.rdy(), j.daltedor.rdn(), j.daltedor.rdh()
        };

        // Group codes the remarking window compares with (True API codes, lower case): light
        // industry, natural fur, photo goods (the cameras and flash lamps group) and fish as the
        // order station and the wizard name them. Seasonal goods, birds and poultry products keep a
        // code of their own that matches no real group, since the code around does not tell theirs.
        public const string Lp = SuzReference.ApparelGroup;
        public const string Fur = SuzReference.NaturalFurGoodsGroup;
        public const string PhotoGoods = SuzReference.ElectronicsGroup;
        public const string Fish = Strings.GroupFish;
        public const string SeasonalGoods = "seasonal-goods";
        public const string Birds = "birds";
        public const string Poultry = "poultry";
    }
}
