/*
 * Result of one scanned page: source, codes, optional error, path, count.
 */
using System.Windows;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public record ScanPageResult(string Source, IReadOnlyList<string> Codes, string? Error = null, string? FilePath = null, int ItemsProcessed = 1);
