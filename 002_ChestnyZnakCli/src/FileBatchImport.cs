/*
 * Reads values from many files through a caller-supplied reader and merges them into one set with
 * ordinal comparison, so each distinct string appears once. A file that throws adds an error line
 * and does not stop the import. The count of processed files is reported at most about every 150
 * ms, and once more at the end.
 */
namespace ChestnyZnakCli;

public static class FileBatchImport
{
    public sealed record Result(List<string> Values, List<string> Errors, int FileCount);

    public static Result Read(
        IEnumerable<string> paths,
        Func<string, IEnumerable<string>> readFile,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Ordinal comparison keeps "abc" and "ABC" as two separate values.
        var values = new HashSet<string>(StringComparer.Ordinal);
        var errors = new List<string>();
        var processed = 0;
        var timer = System.Diagnostics.Stopwatch.StartNew();

        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                foreach (var value in readFile(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    values.Add(value);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation ends the whole import instead of being recorded as
                // a file error by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Values read from this file before the failure stay in the set.
                errors.Add($"{System.IO.Path.GetFileName(path)}: {ex.Message}");
            }

            // Failed files count too, so FileCount equals the number of paths visited.
            processed++;
            // Несколько событий в секунду плавно ведут полоску, а не телепортируют её,
            // и при этом обработчик в UI не становится основным расходом длинного файла.
            if (timer.ElapsedMilliseconds >= 150)
            {
                progress?.Report(processed);
                timer.Restart();
            }
        }
        // Delivers the final count even when the last interval was shorter than 150 ms.
        progress?.Report(processed);
        return new Result(values.ToList(), errors, processed);
    }
}
