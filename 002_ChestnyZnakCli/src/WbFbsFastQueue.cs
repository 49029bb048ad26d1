/*
 * Sends sendable documents one at a time, checking their codes in shared batches.
 * WbFbsFastQueue.SendAsync builds a WbFbsBatchPreflight over those documents. The preflight
 * fetches check entries for up to 25 documents or 1000 codes at once and reuses them for later
 * documents while they are under 15 seconds old. Check requests go through a pacer that spaces
 * them at least 150 ms apart, and the same pace delegate is passed to WbFbsSender. The first
 * failing document stops the queue.
 */
using System.Diagnostics;

namespace ChestnyZnakCli;

public sealed class WbFbsRequestPacer {
    /// <summary>
    /// Holding the gate through the delay queues concurrent callers, so each waits for its own
    /// slot.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Stopwatch _clock = Stopwatch.StartNew();
    TimeSpan _next;

    public async Task WaitAsync(CancellationToken ct) {
        await _gate.WaitAsync(ct);
        try {
            var delay = _next - _clock.Elapsed;
            if (delay > TimeSpan.Zero) await Task.Delay(delay, ct);
            ct.ThrowIfCancellationRequested();
            // The next slot counts from when this caller is let through, not from when it arrived.
            _next = _clock.Elapsed + TimeSpan.FromMilliseconds(150);
        } finally { _gate.Release(); }
    }
}

public sealed class WbFbsBatchPreflight(IReadOnlyList<WbFbsDocument> documents,
    Func<List<string>, CancellationToken, Task<List<CisInfoEntry>>> fetch, Func<TimeSpan>? now = null) {
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(15);
    readonly Func<TimeSpan> _now = now ?? ElapsedOf(Stopwatch.StartNew());
    /// <summary>
    /// Batches start at the position of the document being sent and only look forward.
    /// </summary>
    readonly Dictionary<WbFbsDocument, int> _positions = documents
        .Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
    public bool IsFresh => _checkedAt is { } t && _now() - t < MaxAge;
    Dictionary<string, CisInfoEntry> _entries = new(StringComparer.Ordinal);
    HashSet<string> _requested = new(StringComparer.Ordinal);
    TimeSpan? _checkedAt;

    static Func<TimeSpan> ElapsedOf(Stopwatch clock) => () => clock.Elapsed;

    public async Task<List<CisInfoEntry>> GetAsync(WbFbsDocument document, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        if (!_positions.TryGetValue(document, out var start))
            throw new InvalidOperationException("Документ не входит в отправляемый пакет.");
        if (!IsFresh || document.Rows.Any(r => !_requested.Contains(r.Code))) {
            // State is cleared before fetching, so a fetch that throws leaves nothing fresh and
            // the next call fetches again.
            _checkedAt = null; _entries.Clear(); _requested.Clear();
            var codes = new List<string>();
            // For example, documents of 400, 400 and 300 codes give a batch of 800, because the
            // third would reach 1100. A first document over 1000 leaves the batch empty and fails
            // below.
            for (var docs = 0; start < documents.Count && docs < 25; start++) {
                var next = documents[start];
                if (!next.CanSend) continue;
                // A document is the atomic upload unit; oversized ones must fail.
                if (codes.Count + next.Count > 1000) break;
                codes.AddRange(next.Rows.Select(r => r.Code));
                docs++;
            }
            if (codes.Count == 0 ||
                document.Rows.Any(r => !codes.Contains(r.Code, StringComparer.Ordinal)))
                throw new InvalidOperationException("Проверка не вернула строки документа.");
            var entries = await fetch(codes, ct);
            ct.ThrowIfCancellationRequested();
            _entries = WbFbsRules.Index(entries);
            // Every requested code is recorded, so later documents in the batch are served without
            // a new request while within MaxAge.
            _requested = codes.ToHashSet(StringComparer.Ordinal);
            _checkedAt = _now();
        }
        // Rows with no returned entry are left out; the rest come back in row order.
        return document.Rows.Where(r => _entries.ContainsKey(r.Code)).Select(r => _entries[r.Code]).ToList();
    }
}

public static class WbFbsFastQueue {
    public static async Task SendAsync(IReadOnlyList<WbFbsDocument> documents, string inn, string group,
        WbFbsJournal journal, Func<List<string>, CancellationToken, Task<List<CisInfoEntry>>> check,
        Func<byte[], string> sign, Func<WbFbsDocument, string, CancellationToken, Task<string>> send,
        Func<bool> current, Action<WbFbsDocument, int> progress, CancellationToken ct,
        Func<CancellationToken, Task>? pace = null, Func<TimeSpan>? now = null) {
        // Only sendable documents are queued and preflighted, so batch positions match the send
        // order.
        var ready = documents.Where(d => d.CanSend).ToList();
        pace ??= new WbFbsRequestPacer().WaitAsync;
        // Each batch request first waits for the pacer, then is refused if current() reports
        // false.
        var preflight = new WbFbsBatchPreflight(ready, async (codes, token) => {
            await pace(token);
            if (!current()) throw new InvalidOperationException("Проверка устарела: смените накладную заново.");
            return await check(codes, token);
        }, now);
        var accepted = 0;
        foreach (var document in ready) {
            ct.ThrowIfCancellationRequested();
            // Called before and after each send with the count accepted so far.
            progress(document, accepted);
            try {
                await WbFbsSender.SendAsync(document, inn, group, journal,
                    (_, token) => preflight.GetAsync(document, token),
                    sign, (_, signature, token) => send(document, signature, token),
                    current, ct, () => preflight.IsFresh, pace);
                accepted++;
                foreach (var row in document.Rows) { row.Ready = row.Selected = false; row.Result = document.Result; }
                progress(document, accepted);
            } catch (Exception ex) {
                // A document that got an ID keeps the result already set. Otherwise the message
                // depends on Attempted. Rethrowing ends the whole queue.
                if (document.DocumentId is null)
                    document.Result = document.Attempted
                        ? "Статус не записан; строка заблокирована: " + ex.Message
                        : "Не отправлено: " + (ex is OperationCanceledException ? "программа закрыта" : ex.Message);
                throw;
            }
        }
    }
}
