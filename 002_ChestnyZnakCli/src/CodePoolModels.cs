/*
 * Data holders for a pool of marking codes: CodePoolEntry is a mutable record of one code, and
 * CodePoolGroupSummary is an init-only record of group, order, GTIN, release method, status,
 * receipt time and a count.
 */
namespace ChestnyZnakCli;

public sealed class CodePoolEntry {
	public string OrganisationInn { get; set; } = "";
	public string ProductGroup { get; set; } = "";
	public string OrderId { get; set; } = "";
	public string Gtin { get; set; } = "";
	public string ReleaseMethod { get; set; } = "";
	public string Code { get; set; } = "";
	public string Status { get; set; } = "Active";
	/// <summary>
	/// Local time, taken each time an entry is constructed unless overwritten.
	/// </summary>
	public DateTime ReceivedAt { get; set; } = DateTime.Now;
	public DateTime? PrintQueuedAt { get; set; }
	public int PrintCount { get; set; }
	public string PreparedDocumentType { get; set; } = "";
	public string PreparedDocumentStatus { get; set; } = "";
}

public sealed class CodePoolGroupSummary {
	public string ProductGroup { get; init; } = "";
	public string OrderId { get; init; } = "";
	public string Gtin { get; init; } = "";
	public string ReleaseMethod { get; init; } = "";
	public string Status { get; init; } = "";
	public DateTime ReceivedAt { get; init; }
	public int Count { get; init; }
}
