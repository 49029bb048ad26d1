/*
 * Runs SubmittedDocumentCheck.ReadAsync against a scripted True API handler. The check polls the
 * document's info, reports each status through a message callback and returns a receipt with the
 * status and a final flag. A callback decides whether to keep waiting, and with newCodeIds the
 * check also asks cises/info which new codes are ready. The instance method RunAsync lets only one
 * check run at a time, and Detach cancels the running one.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The check of a sent document as the wizard runs it after sending: SubmittedDocumentCheck polls
/// the document's status in True API (a stand-in of the test's own) and reports each step.
/// </summary>
public class DocumentProcessingCheckTests : DataFolderTest
{
    private const string Code1 = "0104600000000017215aaaaaaaaaaaaa";
    private const string Code2 = "0104600000000017215bbbbbbbbbbbbb";


    [Fact]
    public async Task Polls_until_the_document_is_processed_and_counts_the_new_codes_ready_meanwhile()
    {
        // The queue supplies the status reads in order; a third document request would throw on
        // Dequeue, so the check reads the status exactly twice.
        var statuses = new Queue<string>(["""{"status":"IN_PROGRESS"}""", """{"status":"CHECKED_OK"}"""]);
        // cises/info reports Code1 as APPLIED and Code2 as EMITTED, which the check counts as one
        // of two codes ready.
        var handler = new TrueApiStandIn(seen => seen.Uri.AbsolutePath.EndsWith("/cises/info", StringComparison.Ordinal)
            ? TrueApiStandIn.Json($$$"""
                [{"cisInfo":{"requestedCis":"{{{Code1}}}","cis":"{{{Code1}}}","productName":"Молоко 1 л","status":"APPLIED"}},
                 {"cisInfo":{"requestedCis":"{{{Code2}}}","cis":"{{{Code2}}}","productName":"Молоко 1 л","status":"EMITTED"}}]
                """)
            : TrueApiStandIn.Json(statuses.Dequeue()));
        var shown = new List<string>();

        var receipt = await SubmittedDocumentCheck.ReadAsync(TrueApiStandIn.Client(handler), "DOC-1", "milk",
            () => true, shown.Add, CancellationToken.None, newCodeIds: () => [Code1, Code2]);

        Assert.True(receipt.Success);
        // While waiting, the message grows step by step: the status, then the ready-code count,
        // then when the next check is due. The final status replaces it.
        Assert.Equal(
        [
            "Документ DOC-1: проверяю статус в Честном знаке...",
            "Документ DOC-1: ждёт обработки, статус — Проверяется.",
            "Документ DOC-1: ждёт обработки, статус — Проверяется. Новые коды доступны для ввода в оборот: 1 из 2.",
            "Документ DOC-1: ждёт обработки, статус — Проверяется. Новые коды доступны для ввода в оборот: 1 из 2. Следующая проверка через 5 секунд.",
            "Документ DOC-1: Обработан",
        ], shown);
        // The new-code query falls between the two status reads.
        Assert.Equal(
        [
            "/api/v4/true-api/doc/DOC-1/info",
            "/api/v3/true-api/cises/info",
            "/api/v4/true-api/doc/DOC-1/info",
        ], handler.Requests.Select(request => request.Uri.AbsolutePath));
    }

    [Fact]
    public async Task An_accepted_document_ends_the_check_when_acceptance_is_final_for_the_operation()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("""{"status":"ACCEPTED"}"""));
        var shown = new List<string>();

        var receipt = await SubmittedDocumentCheck.ReadAsync(TrueApiStandIn.Client(handler), "DOC-2", "milk",
            () => true, shown.Add, CancellationToken.None, acceptedIsFinal: true);

        // ACCEPTED with acceptedIsFinal stops polling after one request, though the receipt's
        // Final flag stays false.
        Assert.Equal("ACCEPTED", receipt.Status);
        Assert.False(receipt.Final);
        Assert.Equal("Документ DOC-2: Принят", shown[^1]);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Without_waiting_the_check_reads_the_status_once_and_says_to_look_later()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("""{"status":"IN_PROGRESS"}"""));
        var shown = new List<string>();

        // The wait callback returns false, so after one non-final read the check stops and tells
        // the user to look later.
        var receipt = await SubmittedDocumentCheck.ReadAsync(TrueApiStandIn.Client(handler), "DOC-3", "milk",
            () => false, shown.Add, CancellationToken.None);

        Assert.Equal("IN_PROGRESS", receipt.Status);
        Assert.False(receipt.Final);
        Assert.Equal("Документ DOC-3: ждёт обработки, статус — Проверяется. Документ ещё обрабатывается: проверьте статус позже.", shown[^1]);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task One_check_runs_at_a_time_and_a_detached_one_ends_quietly()
    {
        var check = new SubmittedDocumentCheck();
        var started = new TaskCompletionSource();
        // The first check blocks on an infinite delay, so only cancelling its token can end it.
        var running = check.RunAsync(async token =>
        {
            started.SetResult();
            await Task.Delay(Timeout.Infinite, token);
        });
        await started.Task;

        var secondRan = false;
        // A second check started while the first is still running returns without running its
        // work.
        await check.RunAsync(_ => { secondRan = true; return Task.CompletedTask; });
        Assert.False(secondRan);

        check.Detach();
        // Detach cancels the first check, and awaiting it completes without throwing; after that a
        // new check runs.
        await running;
        await check.RunAsync(_ => { secondRan = true; return Task.CompletedTask; });
        Assert.True(secondRan);
    }
}
