/*
 * One imported WB FBS row: init-only fields set at creation, plus settable fields for the import
 * problem, readiness, selection, result, status, owner and withdrawal reason.
 */
namespace ChestnyZnakCli;

using System.Text.Json;

public sealed class WbFbsRow
{
    public int SourceRow { get; init; }
    public string Code { get; init; } = "";
    public string Order { get; init; } = "";
    public DateTime? Date { get; init; }
    public string Operation { get; init; } = "";
    public string Receipt { get; init; } = "";
    public string FiscalNumber { get; init; } = "";
    public string Currency { get; init; } = "";
    public decimal? Rubles { get; init; }
    public string LegalSale { get; init; } = "";
    public string ImportProblem { get; set; } = "";
    public bool Ready { get; set; }
    public bool Selected { get; set; }
    public string Result { get; set; } = "не создавалось";
    public string Status { get; set; } = "";
    public string Owner { get; set; } = "";
    public string WithdrawalReason { get; set; } = "";
    public bool IsReturn => Operation == "Возврат";
    /// <summary>
    /// The key is a JSON array of INN, code, operation, receipt, fiscal number and dd.MM.yyyy date
    /// (null when missing), so values containing separators cannot collide.
    /// </summary>
    public string EventKey(string inn) => JsonSerializer.Serialize(new[] { inn, Code, Operation, Receipt, FiscalNumber, Date?.ToString("dd.MM.yyyy") });
}
