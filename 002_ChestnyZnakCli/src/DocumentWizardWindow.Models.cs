/*
 * Nested row and item models back the document wizard's grids. A goods row formats money and a
 * progress status from its first member and its member list. Immutable records hold set-table rows
 * and operation and API option choices. A per-code row keeps the marking code, its product data
 * and its check outcome as settable strings.
 */
using System.Globalization;
using System.Linq;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : System.Windows.Window {
    private sealed partial class EaeuGoodsRow {
        /// <summary>
        /// Two decimals in ru-RU culture, so the separator is a comma and there is no grouping:
        /// 1234.5 gives "1234,50". A null gives an em dash.
        /// </summary>
        private static string Money(decimal? value) => value?.ToString("F2", CultureInfo.GetCultureInfo("ru-RU")) ?? "—";
        /// <summary>
        /// Net and Total use only the first member's cost and tax. For example, cost 10 times Count
        /// 3 gives "30,00".
        /// </summary>
        public string Net => Money(Amount(First.EaeuCost) - Amount(First.EaeuTax));
        public string Total => Money(Amount(First.EaeuCost) * Count);
        public string VatMode => First.EaeuVatMode;

        /// <summary>
        /// Errors take priority and show the error count against Count. Next, "ready" shows only
        /// when every member has a non-blank Result. Otherwise it shows how many members still lack
        /// a Result.
        /// </summary>
        public string Status => Members.Any(IsRowError)
            ? $"ошибок: {Members.Count(IsRowError)} · всего {Count}"
            : Members.All(r => !string.IsNullOrWhiteSpace(r.Result)) ? $"готово · {Count}" : $"в работе · {Members.Count(r => string.IsNullOrWhiteSpace(r.Result))}";
    }
    private sealed record SetTableRow(string Gtin, string Name, int Quantity, int Added, string Codes, string Result);
    private sealed record OperationItem(string Code, string Name, string Help);
    private sealed record ApiOptionItem(string Code, string Name);

    private sealed class WizardCodeRow {
        public const string PackageBundle = "BUNDLE";
        public const string PackageGroup = Strings.PackagingOperator;
        /// <summary>
        /// CheckResult and CheckDescription expose Result and Status under other names.
        /// </summary>
        public string CheckResult => Result;
        public string CheckDescription => Status;
        /// <summary>
        /// Shows the first part of the split code with trailing GS (0x1D) characters trimmed. It
        /// falls back to the full code when that part is empty.
        /// </summary>
        public string CodeDisplay {
            get {
                var parts = MarkingCodeStructure.Split(Code);
                var nomenclature = parts.Item1.TrimEnd('\u001D');
                return string.IsNullOrEmpty(nomenclature) ? Code : nomenclature;
            }
        }
        public bool IsSetCode { get; set; }
        public bool CanAssembleSet { get; set; }
        public int Number { get; set; }
        public bool HasError { get; set; }
        public bool? EaeuVariable { get; set; }
        /// <summary>
        /// Cost and tax are held as strings and shown through EaeuPricing.Rubles.
        /// </summary>
        public string EaeuCostRubles => EaeuPricing.Rubles(EaeuCost);
        public string EaeuTaxRubles => EaeuPricing.Rubles(EaeuTax);
        public string Code { get; set; } = "";
        public string Gtin { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Tnved { get; set; } = "";
        public string Color { get; set; } = "";
        public string ProductSize { get; set; } = "";
        public string ApiStatus { get; set; } = "";
        public string ApiPackageType { get; set; } = "";
        public string BeerCost { get; set; } = "";
        public string BeerTax { get; set; } = "";
        public string BeerExcise { get; set; } = "";
        public string ApiEmissionType { get; set; } = "";
        public string ApiParent { get; set; } = "";
        /// <summary>
        /// Status stays an em dash until a check sets it.
        /// </summary>
        public string Status { get; set; } = "—";
        public string Result { get; set; } = "";
        public string CurProduction { get; set; } = "";
        public string CurExpiration { get; set; } = "";
        public string CurVsd { get; set; } = "";
        public string CurTnved { get; set; } = "";
        public string CurWeight { get; set; } = "";
        public string CurEmission { get; set; } = "";
        public string CurPermit { get; set; } = "";
        public string Permit { get; set; } = "";
        public string EaeuProduction { get; set; } = "";
        public string EaeuExpiration { get; set; } = "";
        public string EaeuWeight { get; set; } = "";
        public string EaeuCost { get; set; } = "";
        public string EaeuTax { get; set; } = "";
        public string EaeuVatMode { get; set; } = "";
    }
}
