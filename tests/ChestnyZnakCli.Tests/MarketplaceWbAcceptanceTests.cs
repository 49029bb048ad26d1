/*
 * Checks how WbAcceptanceCheck.Evaluate decides each report row from Честный знак answers matched
 * by code, and what the draft built from that check contains. A code answered as INTRODUCED and
 * owned by the seller INN is ready. A code owned by the buyer INN, one not yet introduced and a
 * row with no code are excluded. A code with no answer needs a retry, and that blocks the draft
 * altogether.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The WB acceptance review: each row of a report is decided from Честный знак's answers, and the
/// draft for the EDO wizard keeps only the admitted codes.
/// </summary>
public class MarketplaceWbAcceptanceTests
{
    private const string SellerInn = "7707083893";
    private const string BuyerInn = "7721546864";
    private const string Ready = "0104600000000015215aaaaaaaaaaaaa";
    private const string HeldByWb = "0104600000000015215bbbbbbbbbbbbb";
    private const string NotIntroduced = "0104600000000015215ccccccccccccc";
    private const string Unanswered = "0104600000000015215ddddddddddddd";

    private static MarketplaceItem Item(int row, string code, string problem = "") =>
        new(row, "Кроссовки", "ART-1", "42", "", code, code.Length > 0 ? code.Substring(2, 14) : "", 1, problem) { Price = 2500m };

    private static WbAcceptanceReport Report(params MarketplaceItem[] items) =>
        new() { Number = "7", Date = new DateTime(2024, 3, 5), SellerInn = SellerInn, BuyerInn = BuyerInn, Items = [.. items] };

    private static CisInfoEntry Answer(string code, string status, string owner) =>
        new() { CisInfo = new CisInfoDetail { RequestedCis = code, Cis = code, Status = status, OwnerInn = owner } };

    [Fact]
    public void Rows_are_admitted_or_excluded_by_status_and_owner_and_the_draft_keeps_the_admitted_codes()
    {
        var report = Report(Item(12, Ready), Item(13, HeldByWb), Item(14, NotIntroduced), Item(15, "", "нет кода в строке"));
        var check = WbAcceptanceCheck.Evaluate(report,
        [
            Answer(Ready, "INTRODUCED", SellerInn),
            Answer(HeldByWb, "INTRODUCED", BuyerInn),
            Answer(NotIntroduced, "EMITTED", SellerInn),
        ]);

        Assert.Equal([WbCodeDecision.Ready, WbCodeDecision.Exclude, WbCodeDecision.Exclude, WbCodeDecision.Exclude],
            check.Rows.Select(x => x.Decision));
        Assert.Equal("владелец соответствует получателю WB", check.Rows[1].Reason);
        Assert.Equal("нет кода в строке", check.Rows[3].Reason);
        // Three excluded rows of quantity 1 each give 3; the single ready row gives ReadyCount 1,
        // and no code is left for a retry.
        Assert.Equal((1, 3m, 0), (check.ReadyCount, check.ExcludedQuantity, check.RetryCount));
        Assert.True(check.CanCreateDraft);

        var draft = check.CreateDraft();
        Assert.Equal(report.SubmissionKey, draft.SubmissionKey);
        Assert.Equal([Ready], draft.ReadyItems.Select(x => x.Code));
        // The draft still lists every source row in order; only ReadyItems narrows to the admitted
        // code, and the three other rows carry a problem text.
        Assert.Equal([12, 13, 14, 15], draft.Items.Select(x => x.SourceRow));
        Assert.All(draft.Items.Skip(1), x => Assert.NotEmpty(x.Problem));
        // Total is price times quantity: 2500 × 1.
        Assert.Equal(2500m, draft.Items[0].Total);
    }

    [Fact]
    public void A_code_missing_from_the_answer_is_checked_again_and_no_draft_is_made()
    {
        var check = WbAcceptanceCheck.Evaluate(Report(Item(12, Ready), Item(13, Unanswered)), [Answer(Ready, "INTRODUCED", SellerInn)]);

        // The second code is absent from the answers, so it is marked for another lookup rather
        // than excluded.
        Assert.Equal(WbCodeDecision.Retry, check.Rows[1].Decision);
        Assert.False(check.CanCreateDraft);
        Assert.Throws<InvalidOperationException>(() => check.CreateDraft());
    }
}
