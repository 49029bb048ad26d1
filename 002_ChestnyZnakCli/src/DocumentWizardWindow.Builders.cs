using System.Text.RegularExpressions;
using System.Windows;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// Introduction of goods made under contract: the reason names the counterparty's side
    /// (the principal produces, the customer owns), ContractCommissioning gives the two INNs.
    /// </summary>
    private Dictionary<string, object?> BuildContractCommissioning(string inn, string counterparty, string reason,
        string productionDate, List<WizardCodeRow> rows, string tnved)
    {
        var parties = ContractCommissioning.Resolve(inn, counterparty,
            reason == "sold_executor" ? ContractCommissioning.ProducerRole : ContractCommissioning.OwnerRole);
        return new Dictionary<string, object?>
        {
            ["producerInn"] = parties.ProducerInn,
            ["ownerInn"] = parties.OwnerInn,
            ["productionDate"] = productionDate,
            ["products"] = IntroductionProducts(rows, "cis", tnved),
        };
    }

    /// <summary>Introduction of goods the participant made itself.</summary>
    private Dictionary<string, object?> BuildIndividualCommissioning(string inn, List<WizardCodeRow> rows,
        string productionDate, string tnved) => new()
    {
        ["inn"] = inn,
        ["productionDate"] = productionDate,
        ["products"] = IntroductionProducts(rows, "cis", tnved),
    };

    /// <summary>The declaration on goods (DT) number: customs office, date (yyMMdd) and serial number.</summary>
    private static string RequiredGtd(string value)
    {
        var gtd = Required(value.Trim(), "Номер декларации на товары");
        if (!Regex.IsMatch(gtd, @"^\d{8}/\d{6}/\d{7}$"))
            throw new InvalidOperationException("Номер декларации на товары указывается в виде 12345678/ГГММДД/1234567.");
        return gtd;
    }

    /// <summary>One package of the customs (FTS) introduction: the code it goes under.</summary>
    private static Dictionary<string, object> FtsProduct(WizardCodeRow row) => new()
    {
        ["cis"] = DocumentIdentificationCode(row.Code),
    };
}
