/*
 * Holds one INN's warehouse state: an enabled flag with its first enable time, and a list of
 * reports. Each report gathers marking codes for one product group, release method and production
 * date. Each report also carries a status (draft, sent, processed or error) and the SUZ report ids
 * collected for it.
 */
namespace ChestnyZnakCli;

public sealed class WarehouseState
{
    public bool Enabled { get; set; }
    public DateTime? EnabledAt { get; set; }
    public List<WarehouseReport> Reports { get; set; } = [];
}

public sealed partial class WarehouseReport
{
    public const string Draft = "DRAFT";
    public const string Sent = "SENT";
    public const string Processed = "PROCESSED";
    public const string Error = "ERROR";

    /// <summary>
    /// A dashless 32-character hex GUID; UpdateFromSuz finds the report by this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProductGroup { get; set; } = "";
    public string ReleaseMethod { get; set; } = "";
    public string ProductionDate { get; set; } = "";
    public List<string> Codes { get; set; } = [];
    public string Status { get; set; } = Draft;
    public List<string> ReportIds { get; set; } = [];
    public string StatusText { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime? ArchivedAt { get; set; }
    /// <summary>A processed report is archived (UpdateFromSuz sets ArchivedAt); drafts and sent reports are not.</summary>
    public bool Archived => ArchivedAt != null;
    /// <summary>
    /// ProductionDate is text (AddPrinted writes dd.MM.yyyy) parsed with the current culture; an
    /// unparsable value falls back to today.
    /// </summary>
    public DateTime ProductionDateValue => DateTime.TryParse(ProductionDate, out var d) ? d : DateTime.Today;
    /// <summary>
    /// An unknown status shows its raw value, and Error appends the stored SUZ message.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        Draft => "Черновик",
        Sent => "Отправлен в СУЗ",
        Processed => "Обработан",
        Error => "Ошибка СУЗ: " + StatusText,
        _ => Status
    };
}
