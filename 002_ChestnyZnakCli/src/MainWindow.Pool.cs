using System.Windows;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Printing from the warehouse page queues the codes for the warehouse reserve, the destination
    /// the SUZ order page gives codes of that release method.
    /// </summary>
    private const string WarehousePrintSource = SuzReference.ReleaseMethodWarehouse;

    /// <summary>A warehouse report whose utilisation SUZ processed is not reopened for resubmission.</summary>
    private const string StatusUtilised = WarehouseReport.Processed;

    /// <summary>
    /// A report whose receipt came back with an error: the warehouse report's error status, which
    /// is also SUZ's final error status of a report batch.
    /// </summary>
    private const string StatusReceiptError = WarehouseReport.Error;

    /// <summary>The status the utilisation window is given for such a report: the final error, so it is not watched again.</summary>
    private const string ReceiptErrorText = StatusReceiptError;
}
