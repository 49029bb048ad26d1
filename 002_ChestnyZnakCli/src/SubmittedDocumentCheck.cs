/*
 * Polls TrueAPI for the processing status of a submitted document and keeps at most one such check
 * running at a time. RunAsync starts a check with its own cancellation source unless one is
 * already active, and Detach cancels it. ReadAsync is the polling loop such a check can run: it
 * repeats every five seconds until the status counts as done, polling is no longer wanted, or
 * errors repeat. While waiting it can also count how many new codes TrueAPI already shows as
 * applied and add that progress to the message.
 */
using System.Net.Http;

namespace ChestnyZnakCli
{
    /// <summary>Manual/timer-triggered check of a document that has no active modal run.</summary>
    internal sealed class SubmittedDocumentCheck
    {
        private CancellationTokenSource? _active;

        public void Detach()
        {
            // _active is cleared before cancelling, so a new RunAsync can start at once while the
            // old check winds down.
            var previous = _active; _active = null; previous?.Cancel();
        }

        public async Task RunAsync(Func<CancellationToken, Task> check)
        {
            // A call made while another check is active returns at once without running its check.
            if (_active != null) return;
            using var source = new CancellationTokenSource();
            // Errors from a check that was cancelled are swallowed, and other errors propagate.
            // The finally clears _active only if it still points at this source, so it never drops
            // a newer check started after Detach.
            try
            {
                _active = source;
                await check(source.Token);
            }
            catch (Exception) when (source.IsCancellationRequested) { }
            finally { if (ReferenceEquals(_active, source)) _active = null; }
        }

        public static async Task<DocumentProcessingResult> ReadAsync(
            TrueApiClient client, string id, string group, Func<bool> keepPolling,
            Action<string> show, CancellationToken token,
            bool acceptedIsFinal = false, Func<List<string>?>? newCodeIds = null)
        {
            int failures = 0;
            // Starting at the current time makes the first pass check codes at once; later code
            // checks are at least 30 seconds apart.
            var nextCodeCheck = DateTime.UtcNow;
            var progress = UiText.Empty;
            show(UiText.Document + id + UiText.DocumentIsCheckedInTrueAPI);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    DocumentProcessingResult receipt;
                    using (var request = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // A single request must return within 20s.
                        request.CancelAfter(TimeSpan.FromSeconds(20));
                        receipt = DocumentProcessingResult.Parse(await client.GetDocumentStatusJsonAsync(id, group, request.Token));
                    }
                    token.ThrowIfCancellationRequested();
                    var summary = UiText.Document + id + UiText.DocumentIs + ApiDictionaries.FormatDocumentStatus(receipt.Status);
                    // Polling stops on a final status, on the wait-acceptance status, or on the
                    // accepted status when acceptedIsFinal is set.
                    var stop = receipt.Final || receipt.Status == UiText.StatusWaitAcceptance
                        || (acceptedIsFinal && receipt.Status == UiText.StatusAccepted);
                    if (!stop) summary = UiText.Document + id + UiText.StatusWaitingProcessed + ApiDictionaries.FormatDocumentStatus(receipt.Status) + ".";
                    show(stop ? summary : summary + progress);
                    if (stop) return receipt;
                    if (newCodeIds != null && DateTime.UtcNow >= nextCodeCheck)
                    {
                        var codes = newCodeIds();
                        // Up to 1000 codes are checked on every due pass; a larger list is checked
                        // only on the pass where keepPolling has turned false.
                        if (codes is { Count: > 0 } && (codes.Count <= 1000 || !keepPolling()))
                        {
                            try
                            {
                                // Ask TrueAPI how many of the new codes are already available;
                                // a failed check does not stop the receipt from being shown.
                                var items = await client.GetCisInfoBatchAsync(codes, group, null, token, null, true);
                                token.ThrowIfCancellationRequested();
                                int ready = items.Where(e => e.CisInfo?.Status == UiText.CisStatusApplied)
                                    .Select(e => e.CisInfo!.RequestedCis ?? e.CisInfo.Cis)
                                    .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().Count();
                                progress = UiText.CodesReadyPrefix + ready + UiText.From + codes.Count + ".";
                                // Once every code is applied, code checks stop for the rest of the
                                // loop.
                                if (ready == codes.Count) newCodeIds = null;
                            }
                            catch (Exception ex) when (!token.IsCancellationRequested)
                            {
                                AppErrorLog.Write(ex, UiText.CodeCheckFailedLog);
                                progress = UiText.CodeCheckUnavailable;
                            }
                            show(summary + progress);
                        }
                        nextCodeCheck = DateTime.UtcNow.AddSeconds(30);
                    }
                    // When polling is no longer wanted, the last receipt is returned even though
                    // it is not final.
                    if (!keepPolling()) { show(summary + progress + UiText.StillProcessingCheckLater); return receipt; }
                    show(summary + progress + UiText.NextCheckIn + UiText.In5Seconds);
                    // A successful pass resets the failure count.
                    failures = 0;
                }
                catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !token.IsCancellationRequested && keepPolling())
                {
                    // HTTP errors and cancellations not caused by the outer token, such as the
                    // 20-second request timeout, count as failures while polling is wanted. The
                    // third in a row is rethrown, and the waits between them grow to 5 and then 10
                    // seconds.
                    failures++; if (failures >= 3) throw;
                    show(UiText.Document + id + UiText.StatusTrueAPIIsTemporarilyUnavailable + 5 * failures + UiText.SecondsSuffix);
                }
                // The wait is 5 seconds after a normal pass and 5 × failures after an error;
                // cancelling the token ends the wait with an exception.
                await Task.Delay(TimeSpan.FromSeconds(5 * Math.Max(1, failures)), token);
            }
        }
    }
}
