/*
 * Checks the remarking document's rules directly through the static helpers the window uses.
 * Reasons are filtered per product group. A row may need the code it replaces, depending on group,
 * reason and package unit. A new code passes only in two statuses. The validation message either
 * lists the check's remarks or, with none to list, asks for the check to be run.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The remarking document's rules, as its window applies them: the reasons offered for a group,
/// the rows that need the code they replace, the new code's state and the message that stops
/// sending. The document itself is built from the window's fields, so it is not reached here.
/// </summary>
public class DocumentRemarkRulesTests
{
    /// <summary>
    /// Where keeps this array's order, so each expected reason list below is compared in the same
    /// order.
    /// </summary>
    private static readonly string[] ReasonCodes = ["08", "09", "10", "11", "12", "13", "14"];

    [Fact]
    public void Reasons_offered_follow_the_group()
    {
        Assert.Equal(["08", "11", "12"], ReasonCodes.Where(code => RemarkRequirements.AllowsReason(ProductGroups.Lp, code)));
        Assert.Equal(["08", "09", "10", "11", "12"], ReasonCodes.Where(code => RemarkRequirements.AllowsReason(ProductGroups.Fish, code)));
        // Against Lp, this group also allows "14", and Fish adds "09" and "10" but not "14".
        Assert.Equal(["08", "11", "12", "14"], ReasonCodes.Where(code => RemarkRequirements.AllowsReason(Gr.Bicycles, code)));
    }

    [Fact]
    public void A_row_needs_its_replaced_code_for_repackaging_for_fur_and_for_a_package()
    {
        // Traced cases: "09" needs the old code even with the package unit, Fur needs it for "12"
        // with no unit, and "11" needs it for "BOX" but not for the package unit; "08" without a
        // unit does not.
        Assert.True(RemarkRequirements.RequiresOldCode(ProductGroups.Lp, "09", ApiDictionaries.PackageUnit));
        Assert.True(RemarkRequirements.RequiresOldCode(ProductGroups.Fur, "12", null));
        Assert.True(RemarkRequirements.RequiresOldCode(ProductGroups.Lp, "11", "BOX"));
        Assert.False(RemarkRequirements.RequiresOldCode(ProductGroups.Lp, "11", ApiDictionaries.PackageUnit));
        Assert.False(RemarkRequirements.RequiresOldCode(ProductGroups.Lp, "08", null));
    }

    [Fact]
    public void A_new_code_must_be_issued_or_applied_and_found()
    {
        Assert.Null(RemarkRequirements.NewCodeProblem(new CisInfoDetail { Status = ApiDictionaries.StatusEmitted }));
        Assert.Null(RemarkRequirements.NewCodeProblem(new CisInfoDetail { Status = ApiDictionaries.StatusApplied }));
        // Any status other than the two accepted ones yields a problem text; the introduced status
        // is named in it.
        Assert.Equal("новый код уже использован: введён в оборот",
            RemarkRequirements.NewCodeProblem(new CisInfoDetail { Status = ApiDictionaries.StatusIntroduced }));
        Assert.Equal("новый код не найден в ГИС МТ", RemarkRequirements.NewCodeProblem(null));
    }

    [Fact]
    public void The_check_s_remarks_stop_sending_with_the_first_twenty_shown()
    {
        // Twenty-five remarks, five more than the message shows.
        var lines = Enumerable.Range(1, 25).Select(number => $"№{number}: нет нового кода").ToList();

        // Splitting on Environment.NewLine gives one element per line: a heading, the shown
        // remarks, then a tail.
        var message = RemarkValidationMessages.Build(lines).Split(Environment.NewLine);

        Assert.Equal("Документ не создан: исправьте замечания проверки кодов.", message[0]);
        Assert.Equal(lines.Take(20), message[1..21]);
        // The tail counts what was left out: 25 remarks minus 20 shown gives 5.
        Assert.Equal("…и ещё замечаний: 5", message[21]);
    }

    [Fact]
    public void No_remarks_to_list_still_gives_a_message_asking_for_the_check()
    {
        // An empty list does not give a heading with nothing under it but a separate one-line
        // message.
        Assert.Equal("Коды не прошли предварительную проверку: нажмите «Проверить коды» и исправьте замечания.",
            RemarkValidationMessages.Build([]));
    }
}
