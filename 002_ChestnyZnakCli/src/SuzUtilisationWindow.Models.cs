/*
 * Nested data types for the utilisation window: records describe sent report parts, receipt
 * batches, code-check summaries and quantity targets, and UtilisationCodeRow holds one code with
 * its measure value. A row keeps a value typed by hand apart from one merely suggested, and
 * changing its code wipes all measure data.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZXing;
using ZXing.Common;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    // A sent report as the receipt file keeps it.
    private sealed partial record SentPart(
        string Id,
        DateTime? Expiration,
        int Count,
        string[]? Keys = null,
        string Status = "IN_PROGRESS",
        string? Error = null);

    sealed record ShelfLifeUnitItem(string Code, string DisplayName);

    sealed record ReceiptBatch(int Planned, List<SentPart> Parts, int Start = 0);

    sealed record CodeCheckSummary(
        int Total,
        List<string> CodesForReport,
        List<CisInfoDetail> AppliedInfo,
        List<string> Errors);

    sealed record QuantityTarget(string Label, List<UtilisationCodeRow> Rows);

    sealed class UtilisationCodeRow
    {
        string _code = "", _value = "";

        public string Code
        {
            get => _code;
            set
            {
                // Assigning an equal code returns early, so the measure value already entered for
                // it is kept.
                if (_code == value)
                    return;
                _code = value;
                ResetMeasure();
            }
        }

        public void ResetMeasure()
        {
            _value = "";
            // Clearing the flag here lets later Suggest calls fill the value again for the new
            // code.
            HasManualValue = false;
            MeasureHint = "";
            MeasurePrefix = null;
            QuantityRule = null;
        }

        public string MeasurePrefix { get; set; }
        public string MeasureHint { get; set; } = "";
        public SuzPackageMeasure QuantityRule { get; set; }

        public bool HasManualValue { get; private set; }

        public string MeasureValue
        {
            get => _value;
            set
            {
                _value = value;
                // Whitespace-only input such as "  " is stored but not counted as manual, so a
                // later Suggest may overwrite it.
                HasManualValue = !string.IsNullOrWhiteSpace(value);
            }
        }

        public void Suggest(string value)
        {
            // A suggestion never replaces a value the user typed; it only fills an empty or
            // suggested one.
            if (!HasManualValue)
                _value = value;
        }

        public int Number { get; set; }
        public string ProductName { get; set; } = "";
        public string StatusRu { get; set; } = "";
        public string CheckResult { get; set; } = "находится в базе Честного Знака";
    }
}
