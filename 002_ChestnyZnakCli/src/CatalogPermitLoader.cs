/*
 * Fetches permit documents for each distinct gtin not yet in the cache, using up to four
 * concurrent workers that take items from a shared index. Each result is filtered and stored in
 * the cache under a lock, and progress is reported as done out of total. The first failure that is
 * not a cancellation cancels the linked token so the other workers stop, and it is rethrown with
 * its original stack. Cancellation by the caller surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ChestnyZnakCli
{
    internal static class CatalogPermitLoader
    {
        internal static async Task LoadAsync(
            IReadOnlyList<string> gtins,
            IDictionary<string, List<NationalCatalogPermitDocument>> cache,
            Func<string, CancellationToken, Task<List<NationalCatalogPermitDocument>>> fetch,
            Action<int, int> progress,
            CancellationToken cancellationToken)
        {
            List<string> all = gtins.Distinct(StringComparer.Ordinal).ToList();
            List<string> pending = all.Where(g => !cache.ContainsKey(g)).ToList();
            // Cached gtins count as done up front: with 10 distinct gtins and 3 cached, progress
            // starts at 3 of 10.
            int done = all.Count - pending.Count;
            int next = 0;
            progress(done, all.Count);

            using CancellationTokenSource workers = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Exception failure = null;

            try
            {
                // With nothing pending, no workers start and WhenAll completes at once.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(4, pending.Count)).Select(_ => WorkAsync()));
            }
            catch
            {
                // Caller cancellation takes precedence over a recorded worker failure.
                cancellationToken.ThrowIfCancellationRequested();
                if (failure != null)
                {
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
                // When there is neither caller cancellation nor a failure, this rethrows what
                // WhenAll raised, such as a worker's cancellation.
                throw;
            }
            cancellationToken.ThrowIfCancellationRequested();

            async Task WorkAsync()
            {
                try
                {
                    while (true)
                    {
                        workers.Token.ThrowIfCancellationRequested();
                        // Increment returns the new value, so subtracting one gives each worker a
                        // unique index starting at 0.
                        int index = Interlocked.Increment(ref next) - 1;
                        if (index >= pending.Count)
                        {
                            return;
                        }

                        string gtin = pending[index];
                        List<NationalCatalogPermitDocument> documents = await fetch(gtin, workers.Token);
                        workers.Token.ThrowIfCancellationRequested();
                        lock (cache)
                        {
                            // Checking again inside the lock stops any cache write or progress
                            // report after another worker has failed.
                            workers.Token.ThrowIfCancellationRequested();
                            // Only documents with a type, a non-blank number and a date are kept.
                            // An empty list is still cached, so that gtin is not fetched again.
                            cache[gtin] = documents
                                .Where(x => x.TrueApiType != null && !string.IsNullOrWhiteSpace(x.Number) && x.NormalizedDate != null)
                                .ToList();
                            done++;
                            progress(done, all.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException))
                    {
                        // Only the first failure is recorded. Later ones are ignored.
                        Interlocked.CompareExchange(ref failure, ex, null);
                    }
                    workers.Cancel();
                    throw;
                }
            }
        }
    }
}
