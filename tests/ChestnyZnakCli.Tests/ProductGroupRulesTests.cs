namespace ChestnyZnakCli.Tests;

/// <summary>
/// Which documents and workspaces a product group opens. The group and operation codes are the
/// hidden table's values, so the tests take them from it as the program does.
/// </summary>
public class ProductGroupRulesTests
{
    [Fact]
    public void DocumentIsAvailableOnlyForListedGroupsThatTheOperationAllows()
    {
        string eaeuExport = j.daltedor.qcf(), exportGroup = j.daltedor.rdb(), otherGroup = j.daltedor.rdr();
        Assert.True(ProductGroupRules.IsDocumentAvailable(eaeuExport, " " + exportGroup.ToUpperInvariant() + " "));
        Assert.False(ProductGroupRules.IsDocumentAvailable(eaeuExport, otherGroup));
        Assert.False(ProductGroupRules.IsDocumentAvailable(eaeuExport, "unknown"));
        Assert.True(ProductGroups.IsSelectable(exportGroup));
        Assert.False(ProductGroups.IsSelectable("unknown"));
    }

    [Fact]
    public void WorkspaceRulesRouteByKey()
    {
        string manualUtilisation = j.daltedor.vhk(), group = j.daltedor.rdu();
        Assert.True(ProductGroupRules.IsWorkspaceAvailable(manualUtilisation, group));
        Assert.False(ProductGroupRules.IsWorkspaceAvailable(manualUtilisation, "unknown"));
        Assert.True(ProductGroupRules.IsWorkspaceAvailable("unlisted-workspace", "unknown"));
        Assert.False(ProductGroupRules.IsWorkspaceAvailable(j.daltedor.vld() + j.daltedor.qcf(), j.daltedor.rdr()));
    }
}
