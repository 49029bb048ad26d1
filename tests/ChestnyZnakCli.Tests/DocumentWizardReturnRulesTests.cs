using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The return wizard's rule for the primary document: which return reasons ask for it, as the
/// wizard shows the document fields and builds the return document.
/// </summary>
public class DocumentWizardReturnRulesTests
{
    [Fact]
    public void Two_reasons_always_need_the_primary_document_and_a_third_only_when_the_sale_was_paid()
    {
        Assert.True(ReturnDocumentRules.RequiresPrimaryDocument(OsReasons.Code.s15, paid: false));
        Assert.True(ReturnDocumentRules.RequiresPrimaryDocument(OsReasons.Code.s9, paid: false));
        Assert.True(ReturnDocumentRules.RequiresPrimaryDocument(OsReasons.Code.s24, paid: true));
        Assert.False(ReturnDocumentRules.RequiresPrimaryDocument(OsReasons.Code.s24, paid: false));
    }

    [Fact]
    public void Without_a_chosen_reason_no_primary_document_is_asked_for()
    {
        Assert.False(ReturnDocumentRules.RequiresPrimaryDocument("", paid: true));
    }
}
