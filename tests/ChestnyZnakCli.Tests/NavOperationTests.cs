namespace ChestnyZnakCli.Tests;

/// <summary>The operations that the sidebar's operation items open in the document wizard.</summary>
public class NavOperationTests
{
    [Fact]
    public void Write_off_opens_the_wizard_s_withdrawal_of_codes()
    {
        Assert.Equal(Api.Utilisation, ZnakRu.DocumentLpUtilisation);
    }
}
