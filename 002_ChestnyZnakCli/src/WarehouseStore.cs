/*
 * Persists each INN's warehouse state as indented JSON under local application data, in a file
 * named by the SHA-256 of the trimmed INN. All reads and writes share one process-wide lock. Each
 * change is a read-modify-write through Change, which writes a temporary file and moves it over
 * the original. AddPrinted merges printed codes into a matching open draft, and UpdateFromSuz
 * applies SUZ results to a report found by Id.
 */
namespace ChestnyZnakCli;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class WarehouseStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Hashing gives a fixed 64-character hex file name, and trimming maps " 123 " and "123" to the
    /// same file.
    /// </summary>
    private static string FileFor(string inn) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CISMobile", "Warehouse", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inn.Trim()))) + ".json");
    public static WarehouseState Load(string inn)
    {
        lock (Gate)
        {
            var file = FileFor(inn);
            // Any read or parse failure yields an empty state, so callers cannot tell a broken
            // file from a missing one.
            try { return File.Exists(file) ? JsonSerializer.Deserialize<WarehouseState>(File.ReadAllText(file, Encoding.UTF8)) ?? new() : new(); }
            catch { return new(); }
        }
    }
    public static void Change(string inn, Action<WarehouseState> change)
    {
        lock (Gate)
        {
            // The file is read without Load's fallback: a file that exists but cannot be read fails
            // the change instead of being replaced by an empty state.
            var file = FileFor(inn); var state = File.Exists(file) ? JsonSerializer.Deserialize<WarehouseState>(File.ReadAllText(file, Encoding.UTF8)) ?? new() : new(); change(state);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // If serializing or writing fails partway, only the .tmp file is affected and the
            // existing file stays intact.
            var temp = file + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(state, Options), Encoding.UTF8); File.Move(temp, file, true);
        }
    }
    public static void SetEnabled(string inn, bool enabled) => Change(inn, state =>
    {
        state.Enabled = enabled;
        // ??= keeps the first enable time on later enables; disabling leaves EnabledAt unchanged.
        if (enabled) state.EnabledAt ??= DateTime.Now;
    });
    public static WarehouseReport AddPrinted(string inn, string productGroup, string releaseMethod, DateTime productionDate, IEnumerable<string> codes)
    {
        WarehouseReport? target = null;
        var date = productionDate.ToString("dd.MM.yyyy");
        Change(inn, state =>
        {
            // A draft is reused only when group, method and formatted date all match, so two
            // prints on the same day for the same group and method land in one report.
            target = state.Reports.FirstOrDefault(r => !r.Archived && r.Status == WarehouseReport.Draft && r.ProductGroup == productGroup && r.ReleaseMethod == releaseMethod && r.ProductionDate == date);
            if (target == null) state.Reports.Add(target = new() { ProductGroup = productGroup, ReleaseMethod = releaseMethod, ProductionDate = date });
            var existing = target.Codes.ToHashSet(StringComparer.Ordinal);
            // existing.Add returns false for codes already stored or repeated in the input, so
            // duplicates are dropped ordinally while input order is kept.
            target.Codes.AddRange(codes.Where(existing.Add));
            target.UpdatedAt = DateTime.Now;
        });
        return target!;
    }
    public static void UpdateFromSuz(string inn, string reportId, IReadOnlyList<string> suzReportIds, string suzStatus, string error) => Change(inn, state =>
    {
        var report = state.Reports.FirstOrDefault(r => r.Id == reportId);
        if (report == null) return;
        // Blank and already known ids are skipped, so repeated updates do not duplicate them.
        foreach (var id in suzReportIds.Where(id => !string.IsNullOrWhiteSpace(id) && !report.ReportIds.Contains(id))) report.ReportIds.Add(id);
        report.UpdatedAt = DateTime.Now;
        // Matching is case-insensitive; any status other than SUCCESS or the three error values
        // sets the report to Sent.
        switch (suzStatus.ToUpperInvariant())
        {
            case "SUCCESS": report.Status = WarehouseReport.Processed; report.StatusText = ""; report.ArchivedAt = DateTime.Now; break;
            case "REJECTED": case "TECHNICAL_ERROR": case "FORMAT_ERROR": report.Status = WarehouseReport.Error; report.StatusText = string.IsNullOrWhiteSpace(error) ? suzStatus : error; break;
            default: report.Status = WarehouseReport.Sent; report.StatusText = ""; break;
        }
    });
}
