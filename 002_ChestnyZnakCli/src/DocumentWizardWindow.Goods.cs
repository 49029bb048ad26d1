using System.Globalization;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : System.Windows.Window
{
    /// <summary>
    /// One position of the EAEU export: the code rows of one product with the same package, price
    /// and export fields (an aggregate is a position of its own). The editable export fields are
    /// read from the first row and written to every row of the position.
    /// </summary>
    private sealed partial class EaeuGoodsRow
    {
        public EaeuGoodsRow(List<WizardCodeRow> members) => Members = members;

        public List<WizardCodeRow> Members { get; }
        public WizardCodeRow First => Members[0];
        public int Count => Members.Count;
        public string Name => First.ProductName;
        public string Gtin => First.Gtin;
        public string ProductName => Name;

        /// <summary>A one-code position shows its code, a larger one how many codes it holds.</summary>
        public string Positions => Count == 1 ? First.CodeDisplay : $"{Count:N0} кодов";

        /// <summary>The statuses of the position's codes, each once.</summary>
        public string EaeuStatus => string.Join(", ", Members.Select(row => row.Status).Distinct());

        public string EaeuProduction
        {
            get => First.EaeuProduction;
            set { foreach (var row in Members) row.EaeuProduction = value?.Trim() ?? ""; }
        }

        public string EaeuExpiration
        {
            get => First.EaeuExpiration;
            set { foreach (var row in Members) row.EaeuExpiration = value?.Trim() ?? ""; }
        }

        public string EaeuWeight
        {
            get => First.EaeuWeight;
            set { foreach (var row in Members) row.EaeuWeight = value?.Trim() ?? ""; }
        }

        public bool? EaeuVariable
        {
            get => First.EaeuVariable;
            set { foreach (var row in Members) row.EaeuVariable = value; }
        }

        // The price columns of the position: its state, the VAT mode, the net price, the total
        // and the total tax.
        public string DisposalMethod => Status;
        public string DisposalReasoning => VatMode;
        public string UtilisationBasis => Net;
        public string DisposalCard => Total;
        public string DisposalCashback => Money(Amount(First.EaeuTax) * Count);

        public string GtinsText => string.Join(", ", Members.Select(row => row.Gtin).Where(gtin => gtin.Length > 0).Distinct());

        /// <summary>An amount in kopecks as rubles; null when it is blank or not a number.</summary>
        private static decimal? Amount(string kopecks) =>
            decimal.TryParse(kopecks.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                ? value / 100m
                : null;
    }
}
