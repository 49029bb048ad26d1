/*
 * Checks and assembles the request body for an EAEU cross-border export document as nested
 * dictionaries ready for JSON. Build first runs ValidateHeader. It then walks every listed code,
 * and recursively every child of an aggregate, against the verified CisInfoDetail map, testing
 * each one with CodeProblem. Only after the whole tree passes does it turn each product into an
 * item with dates, optional weight, cost and tax. The per-group rules used by these checks also
 * drive VisibleFields. Every failure is thrown as InvalidOperationException carrying a message.
 */
using System.Text.Json;

namespace ChestnyZnakCli;
public static class EaeuExport
{
    public const string Operation = "EAS_CROSSBORDER_EXPORT";
    /// <summary>
    /// MaxProducts caps the top-level product list. MaxTotalCodes caps the distinct codes seen
    /// across the whole walked tree, children included.
    /// </summary>
    public const int MaxProducts = 30000, MaxTotalCodes = 100000;
    /// <summary>The document wizard's operation code of the EAEU export.</summary>
    public const string VvodVChestnyZnakDocumentCode = DocumentOperationCodes.Eaeu;
    /// <summary>The EAEU operation as the group rules name it (the export's own arm there).</summary>
    public static string DocumentType => j.daltedor.qcf();
    /// <summary>The AI that leads a logistic unit's code before its 18-digit SSCC.</summary>
    public const string Sscc = UiText.KituPrefix;
    /// <summary>
    /// An empty list means the group cannot be exported. VisibleFields, AllowsProduction and
    /// ValidateHeader all read the list's count or contents that way.
    /// </summary>
    public static IReadOnlyList<string> Countries(string group) => group switch
    {
        _ when group == j.daltedor.rdu() || group == j.daltedor.rdi() => [j.daltedor.szp(), j.daltedor.swj()],
        _ when group == j.daltedor.rdh() || group == j.daltedor.rde() => [j.daltedor.szp()],
        _ when group == j.daltedor.rel() => [j.daltedor.swj(), j.daltedor.tcf()],
        _ when group == j.daltedor.rdp() || group == j.daltedor.rdn() || group == j.daltedor.rdb() || group == j.daltedor.ren() => [j.daltedor.swj()],
        _ when group == j.daltedor.rem() || group == j.daltedor.rdj() || group == j.daltedor.rdk() || group == j.daltedor.rdl() => [j.daltedor.szp()],
        _ when group == j.daltedor.ree() => [j.daltedor.szp()],
        _ => [],
    };
    public static bool RequiresProduction(string group) => group == j.daltedor.rdu() || group == j.daltedor.rdh() || group == j.daltedor.rdi() || group == j.daltedor.rem() || group == j.daltedor.rde() || group == j.daltedor.rdj() || group == j.daltedor.rdk() || group == j.daltedor.rdn() || group == j.daltedor.ree() || group == j.daltedor.rdl();
    /// <summary>
    /// Expiration is required for every group that requires production, except rdn.
    /// </summary>
    public static bool RequiresExpiration(string group) => RequiresProduction(group) && group != j.daltedor.rdn();
    /// <summary>
    /// Production is never shown for rdp, and Build rejects any production date given for that
    /// group.
    /// </summary>
    public static bool AllowsProduction(string group) => Countries(group).Count > 0 && group != j.daltedor.rdp();
    public sealed record Fields(bool Production, bool Expiration, bool VariableWeight);
    public sealed record Header(string Group, string SenderInn, string ReceiverInn, string ReceiverName, string Country, string Gln, string DocumentNumber, DateTime DocumentDate, DateTime TransferDate);
    public sealed record Product(string Code, string ProductionDate = "", string ExpirationDate = "", bool? VariableQuantity = null, string Weight = "", string Cost = "", string Tax = "");
    /// <summary>
    /// Each field shows when the group requires it, when optional is set, or when the user already
    /// filled it, so entered data stays visible. For example, rdp with nothing filled and optional
    /// false yields all three false.
    /// </summary>
    public static Fields VisibleFields(string group, bool optional, bool productionFilled = false, bool expirationFilled = false, bool weightFilled = false) =>
        Countries(group).Count == 0 ? new(false, false, false) :
        new(AllowsProduction(group) && (RequiresProduction(group) || optional || productionFilled),
            RequiresExpiration(group) || optional || expirationFilled,
            RequiresQuantityFlag(group) || optional || weightFilled);
    public static bool RequiresQuantityFlag(string group) => group == j.daltedor.rdk() || group == j.daltedor.rdu() || group == j.daltedor.rdl();
    public static bool AllowsAggregates(string group, string country) => group == j.daltedor.ree() && country == j.daltedor.szp();
    /// <summary>
    /// A non-blank GeneralPackageType wins. Otherwise PackageType is used, falling back to ple()
    /// when info or PackageType is null.
    /// </summary>
    public static string PackageKind(CisInfoDetail info) => !string.IsNullOrWhiteSpace(info?.GeneralPackageType) ? info.GeneralPackageType : info?.PackageType ?? j.daltedor.ple();
    /// <summary>
    /// Trailing 0x1D separators are trimmed, so a code with or without them maps to the same key in
    /// verified and seen.
    /// </summary>
    public static string Id(string code) => MarkingCodeStructure.Split(code).Item1.TrimEnd('\u001D');
    public static void ValidateHeader(Header h, DateTime today)
    {
        // The country is checked first, so a group with no allowed countries fails here whatever
        // country is given.
        if (!Countries(h.Group).Contains(h.Country)) throw new InvalidOperationException(j.daltedor.tcg() + ProductGroups.ToRu(h.Group) + j.daltedor.tch() + h.Country + j.daltedor.tci());
        if (!InputValidation.TryNormalizeInn(h.SenderInn, out _)) Fail(j.daltedor.tcj());
        if (!System.Text.RegularExpressions.Regex.IsMatch(h.ReceiverInn, j.daltedor.tck())) Fail(j.daltedor.tcl());
        if (h.ReceiverName.Length > 255) Fail(j.daltedor.tcm());
        if (string.IsNullOrWhiteSpace(h.DocumentNumber) || h.DocumentNumber.Length > 255) Fail(j.daltedor.tcn());
        // A GLN must be present and valid for the swj country; for other countries it is only
        // checked when given.
        if ((h.Country == j.daltedor.swj() || h.Gln.Length > 0) && !System.Text.RegularExpressions.Regex.IsMatch(h.Gln, j.daltedor.tco())) Fail(j.daltedor.tcp());
        // The document date may be up to 20 years back and the transfer date up to 5 years back;
        // both may be as late as tomorrow.
        ValidateDate(h.DocumentDate, today.AddYears(-20), today.AddDays(1), j.daltedor.tcq());
        ValidateDate(h.TransferDate, today.AddYears(-5), today.AddDays(1), j.daltedor.tcr());
    }
    /// <summary>
    /// Returns the message of the first failed check, or null when the code may be exported. Checks
    /// run in this order: presence, group (case-insensitive), owner INN, package kind, status,
    /// extended status, parent, GTIN.
    /// </summary>
    public static string? CodeProblem(CisInfoDetail info, string group, string country, string senderInn)
    {
        if (info is null) return j.daltedor.tcs();
        if (!string.Equals(info.ProductGroup, group, StringComparison.OrdinalIgnoreCase)) return j.daltedor.tct();
        if (string.IsNullOrWhiteSpace(info.OwnerInn) || !InputValidation.InnsEqual(info.OwnerInn, senderInn)) return j.daltedor.tcu();
        var kind = PackageKind(info);
        var aggregate = AllowsAggregates(group, country);
        // pwb is always allowed, pwf only for country swj, and ppb or ppa only when
        // AllowsAggregates holds.
        if (kind != j.daltedor.pwb() && !(kind == j.daltedor.pwf() && country == j.daltedor.swj()) && !(aggregate && (kind == j.daltedor.ppb() || kind == j.daltedor.ppa()))) return j.daltedor.tcv();
        // A ppb only needs a non-blank status other than rpe; every other kind must have exactly
        // status pkz.
        if (kind == j.daltedor.ppb() ? string.IsNullOrWhiteSpace(info.Status) || info.Status == j.daltedor.rpe() : info.Status != j.daltedor.pkz())
            return kind == j.daltedor.ppb() ? j.daltedor.tcx() : j.daltedor.tcw();
        if (!string.IsNullOrWhiteSpace(info.StatusEx) && !string.Equals(info.StatusEx, j.daltedor.pul(), StringComparison.OrdinalIgnoreCase)) return j.daltedor.tcy() + info.StatusEx;
        // A code that sits inside a parent is rejected unless aggregates are allowed for this
        // group and country.
        if (!aggregate && !string.IsNullOrWhiteSpace(info.Parent)) return j.daltedor.tcz();
        // Without a Gtin, the 14 characters after the first two of the code's Id are used,
        // provided the Id is at least 16 long and starts with suv(). Otherwise ple() is used.
        var gtin = info.Gtin ?? (Id(info.Cis ?? info.RequestedCis ?? j.daltedor.ple()) is { Length: >= 16 } id && id.StartsWith(j.daltedor.suv()) ? id.Substring(2, 14) : j.daltedor.ple());
        // The GTIN is left-padded with zeros to 14 digits before the prefix test, so a 13-digit
        // GTIN is compared in its 14-digit form. A ppb skips this check.
        if (kind != j.daltedor.ppb() && (gtin.Length == 0 || gtin.PadLeft(14, '0').StartsWith(j.daltedor.tda(), StringComparison.Ordinal))) return j.daltedor.tdb();
        return null;
    }
    public static Dictionary<string, object> Build(Header h, IReadOnlyList<Product> products, IReadOnlyDictionary<string, CisInfoDetail> verified, DateTime today)
    {
        // Dropping the time lets every date bound below compare whole days.
        today = today.Date;
        ValidateHeader(h, today);
        if (products.Count is < 1 or > MaxProducts) Fail(j.daltedor.tdc());
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Walks depth-first, allowing at most 5 levels below a listed product. seen spans all
        // products, so a code that is listed twice, or listed and also nested in another listed
        // aggregate, fails as a duplicate.
        void Walk(string id, int depth, string? expectedParent)
        {
            if (depth > 5) Fail(j.daltedor.tdv());
            if (!seen.Add(id)) Fail(j.daltedor.tdw() + id);
            if (seen.Count > MaxTotalCodes) Fail(j.daltedor.tdx());
            if (!verified.TryGetValue(id, out var info)) Fail(j.daltedor.tdy()+id);
            info = verified[id];
            if (CodeProblem(info, h.Group, h.Country, h.SenderInn) is { } problem) Fail(id + j.daltedor.plz() + problem);
            // A child's declared parent must match the aggregate it was reached from. Top-level
            // products pass null and skip this check.
            if (expectedParent is not null && !string.IsNullOrWhiteSpace(info.Parent) && Id(info.Parent!) != expectedParent) Fail(j.daltedor.tdz()+id);
            var kind = PackageKind(info);
            if (kind == j.daltedor.ppb() || kind == j.daltedor.ppa())
            {
                // An aggregate must list between 1 and 10000 children.
                if (info.Child is not { Count:> 0 and <= 10000 }) Fail(j.daltedor.tea()+id);
                foreach (var child in info.Child!) Walk(Id(child), depth+1, id);
            }
        }
        // The whole tree is validated before any item is built, so a failure returns no partial
        // body.
        foreach (var product in products) Walk(Id(product.Code), 0, null);
        var items = new List<Dictionary<string, object>>();
        foreach (var product in products)
        {
            var id = Id(product.Code); var item = new Dictionary<string, object> { [j.daltedor.saj()] = id };
            if (h.Group == j.daltedor.rdp() && product.ProductionDate.Length > 0) Fail(j.daltedor.tdd());
            // verified[id] exists because Walk checked every top-level id. Dates are required only
            // for the pwb unit kind.
            var unit = PackageKind(verified[id]) == j.daltedor.pwb();
            AddDate(item, j.daltedor.sql(), product.ProductionDate, RequiresProduction(h.Group) && unit, today.AddYears(-20), today.AddDays(1));
            // Expiration may fall between yesterday and the end of 2099.
            AddDate(item, j.daltedor.taf(), product.ExpirationDate, RequiresExpiration(h.Group) && unit, today.AddDays(-1), new(2099, 12, 31));
            if (RequiresQuantityFlag(h.Group) && product.VariableQuantity is null) Fail(j.daltedor.tde()+id+j.daltedor.tdf());
            // A weight is accepted only when VariableQuantity is true.
            if (product.Weight.Length > 0 && product.VariableQuantity is not true) Fail(j.daltedor.tdg()+id);
            if (product.VariableQuantity is true)
            {
                // With VariableQuantity true, an empty weight adds no key unless the group
                // requires the flag. In that case the empty text fails the parse below.
                if (product.Weight.Length > 0 || RequiresQuantityFlag(h.Group))
                {
                    // NumberStyles.None rejects signs, spaces and separators, so "1500" gives 1500
                    // while "1,500" or "-5" fails.
                    if (!int.TryParse(product.Weight, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var weight) || weight is < 1 or > 999999) Fail(j.daltedor.tdh()+id);
                    item[j.daltedor.taz()] = weight;
                }
            }
            // If either amount is given, both are validated, and a blank partner fails Money
            // because an empty string does not parse.
            if (product.Cost.Length > 0 || product.Tax.Length > 0)
            {
                var (cost, tax) = ValidateAmounts(product.Cost, product.Tax);
                item[j.daltedor.tdi()] = cost;
                item[j.daltedor.tdj()] = tax;
            }
            items.Add(item);
        }
        // Header dates use the same rjh() format as item dates.
        var root = new Dictionary<string, object>
        {
            [j.daltedor.szl()] = h.SenderInn, [j.daltedor.szj()] = h.ReceiverInn, [j.daltedor.tdk()] = h.Country,
            [j.daltedor.tdl()] = h.DocumentNumber, [j.daltedor.srd()] = h.DocumentDate.ToString(j.daltedor.rjh()),
            [j.daltedor.sup()] = h.TransferDate.ToString(j.daltedor.rjh()), [j.daltedor.sqn()] = items
        };
        // The receiver name and GLN keys are added only when non-empty.
        if (h.ReceiverName.Length > 0) root[j.daltedor.tdm()] = h.ReceiverName;
        if (h.Gln.Length > 0) root[j.daltedor.tdn()] = h.Gln;
        return root;
    }
    public static (decimal Cost, decimal Tax) ValidateAmounts(string costText, string taxText)
    {
        // Trims, turns a comma into a dot, then rejects values over 17 characters or that fail the
        // pattern or the parse. " 1234,50 " becomes "1234.50" and then 1234.50 if the pattern
        // accepts it.
        static decimal Money(string value) =>
            (value = value.Trim().Replace(',', '.')).Length > 17 ||
            !System.Text.RegularExpressions.Regex.IsMatch(value, j.daltedor.tdp()) ||
            !decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var result)
                ? throw new InvalidOperationException(j.daltedor.tdq())
                : result;
        var cost = Money(costText);
        var tax = Money(taxText);
        // Tax must be non-negative and strictly below cost; cost 100 with tax 100 fails.
        if (tax < 0 || cost <= tax) Fail(j.daltedor.tdo());
        return (cost, tax);
    }
    /// <summary>
    /// An empty value adds no key unless required. Otherwise either accepted format is parsed,
    /// range-checked and written back in rjh() format.
    /// </summary>
    private static void AddDate(Dictionary<string, object> item, string key, string value, bool required, DateTime min, DateTime max)
    {
        var name = key == j.daltedor.sql() ? j.daltedor.sbp() : j.daltedor.san();
        // The message names the item by the id that Build stored under saj() before calling
        // AddDate.
        if (value.Length == 0) { if (required) Fail(j.daltedor.tdr()+name+j.daltedor.tcd()+item[j.daltedor.saj()]?.ToString()); return; }
        if (!DateTime.TryParseExact(value, [j.daltedor.rjh(), j.daltedor.scr()], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) Fail(name+j.daltedor.tds());
        ValidateDate(d, min, max, name); item[key] = d.ToString(j.daltedor.rjh());
    }
    private static void ValidateDate(DateTime date, DateTime min, DateTime max, string name)
    {
        // Only the date parts are compared, so a time of day never pushes a value out of range.
        if (date.Date < min.Date || date.Date > max.Date) Fail(name + j.daltedor.tdt() + min.ToString(j.daltedor.scr()) + j.daltedor.tdu() + max.ToString(j.daltedor.scr()) + j.daltedor.pmj());
    }
    /// <summary>
    /// Always throws, so code after a failed check never runs.
    /// </summary>
    private static void Fail(string message) => throw new InvalidOperationException(message);
}
